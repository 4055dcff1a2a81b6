using System;
using System.Runtime.InteropServices;

namespace TALRORO.DriveMapping.MainUI.Search
{
    public static class IconReader
    {
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        private const uint SHGFI_ICON = 0x000000100;     // get icon
        private const uint SHGFI_LARGEICON = 0x000000000;    // get large icon
        private const uint SHGFI_SMALLICON = 0x000000001;    // get small icon

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Returns null when the shell call fails. Otherwise the Icon wraps an icon handle that the
        /// shell created.
        /// </summary>
        public static System.Drawing.Icon GetDriveIcon(string drivePath, bool largeIcon)
        {
            // Define a SHFILEINFO variable to receive the icon information
            SHFILEINFO shfi = new SHFILEINFO();

            // Specify the icon size (large or small)
            uint flags = SHGFI_ICON | (largeIcon ? SHGFI_LARGEICON : SHGFI_SMALLICON);

            // Call the SHGetFileInfo function to retrieve the icon
            IntPtr hIcon = SHGetFileInfo(drivePath, 0, ref shfi, (uint)Marshal.SizeOf(shfi), flags);

            // Check if the function call succeeded
            if (hIcon == IntPtr.Zero)
            {
                return null;
            }

            // Convert the HICON to an Icon object
            return System.Drawing.Icon.FromHandle(shfi.hIcon);
        }

        /// <summary>
        /// OnLoad reads the whole file during EndInit, so the file is not kept open afterwards. A
        /// width or height of zero keeps that dimension at full decode size.
        /// </summary>
        public static System.Windows.Media.ImageSource LoadPngImage(string filePath, int width = 0, int height = 0)
        {
            var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();
            // filePath must be an absolute path or URI, otherwise the Uri constructor throws.
            bitmapImage.UriSource = new Uri(filePath, UriKind.Absolute);

            if (width > 0)
                bitmapImage.DecodePixelWidth = width;
            if (height > 0)
                bitmapImage.DecodePixelHeight = height;

            bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            return bitmapImage;
        }
    }
}
