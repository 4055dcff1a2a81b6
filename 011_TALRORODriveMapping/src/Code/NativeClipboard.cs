using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Puts text on the clipboard through user32, without the OLE clipboard that fails while
    /// another program holds it open (WPF's Clipboard.SetText throws then).
    /// </summary>
    public static class NativeClipboard
    {
        private const uint CF_UNICODETEXT = 13;
        private const uint GMEM_MOVEABLE = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll")]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr data);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Retries opening the clipboard for about a second; falls back to WPF's Clipboard.
        /// </summary>
        public static void SetText(string text)
        {
            text = text ?? "";
            for (int i = 0; i < 10; i++)
            {
                if (OpenClipboard(IntPtr.Zero))
                {
                    try
                    {
                        EmptyClipboard();
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(text + "\0");
                        IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)bytes.Length);
                        IntPtr target = GlobalLock(hGlobal);
                        Marshal.Copy(bytes, 0, target, bytes.Length);
                        GlobalUnlock(hGlobal);
                        // The clipboard owns the memory once SetClipboardData succeeds.
                        if (SetClipboardData(CF_UNICODETEXT, hGlobal) == IntPtr.Zero)
                            GlobalFree(hGlobal);
                        return;
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
                System.Threading.Thread.Sleep(100);
            }
            Clipboard.SetText(text);
        }
    }
}
