using System;
using System.Runtime.InteropServices;
using TALRORO.Common.Util.Win32;
using Win32;

namespace Win32
{
    /// <summary>
    /// The data block of a WM_COPYDATA message: dwData carries a number, lpData points at cbData
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    public static class NativeMethods
    {
        public const int WM_COPYDATA = 0x004A;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
    }
}

namespace TALRORO.Common.Util.Win32
{
    /// <summary>
    /// Packs a command for WM_COPYDATA: the command type in dwData and the text as UTF-16 with its
    /// terminating zero in lpData. The block must be freed after the message returns.
    /// </summary>
    public static class CopyDataCodec
    {
        public static COPYDATASTRUCT Encode(int type, string data)
        {
            string text = (data ?? "") + "\0";
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = new IntPtr(type);
            cds.cbData = text.Length * 2;
            cds.lpData = Marshal.StringToHGlobalUni(text);
            return cds;
        }

        public static void Free(COPYDATASTRUCT cds)
        {
            Marshal.FreeHGlobal(cds.lpData);
        }
    }
}

namespace TALRORO.Common.Util
{
    public class Win32APIUtil
    {
        /// <summary>
        /// Sends (type, data) as WM_COPYDATA to the top-level window with this exact title and
        /// returns true once it has been delivered. Returns false, and logs why, when no such
        /// window exists or the system has no window messages (not Windows), so the caller can
        /// fall back to another way.
        /// </summary>
        public static bool SendMessage_CODEC(string windowTitle, string data, int type)
        {
            IntPtr hWnd;
            try
            {
                hWnd = NativeMethods.FindWindow(null, windowTitle);
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("SendMessage_CODEC: no window \"" + windowTitle + "\" answered (type " + type + "), window messages are not available (" + ex.GetType().Name + ")");
                return false;
            }

            if (hWnd == IntPtr.Zero)
            {
                LogUtil.LogInfo("SendMessage_CODEC: no window \"" + windowTitle + "\" answered (type " + type + ")");
                return false;
            }

            COPYDATASTRUCT cds = CopyDataCodec.Encode(type, data);
            try
            {
                NativeMethods.SendMessage(hWnd, NativeMethods.WM_COPYDATA, IntPtr.Zero, ref cds);
            }
            finally
            {
                CopyDataCodec.Free(cds);
            }
            return true;
        }
    }
}
