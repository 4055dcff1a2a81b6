/*
 * Fetches Windows shell icons through SHGetFileInfo, either for a file name or for a generic
 * folder, in large or small size. Each method builds SHGFI flags, asks the shell for an icon
 * handle, clones it into a managed Icon and then frees the native handle with DestroyIcon.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace TALRORO.DriveMapping.MainUI
{
    public class IconReader
    {
        public enum FolderType : int
        {
            Open,
            Closed
        }

        public enum IconSize : int
        {
            Large,
            Small
        }

        public static System.Drawing.Icon GetFileIcon(string name, IconSize size, bool linkOverlay)
        {
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            // UseFileAttributes makes the shell choose the icon from the name and the given
            // attributes, so the file need not exist.
            uint flags = (uint)((uint)Shell32.SHGFI.Icon | (uint)Shell32.SHGFI.UseFileAttributes);

            if (linkOverlay) flags += (uint)Shell32.SHGFI.LinkOverlay;

            if (IconReader.IconSize.Small == size)
                flags += (uint)Shell32.SHGFI.SmallIcon;

            Shell32.SHGetFileInfo(name, Shell32.FILE_ATTRIBUTE_NORMAL, ref shfi, (uint)Marshal.SizeOf(shfi), flags);

            // Icon.FromHandle does not own the handle, so it is cloned before DestroyIcon frees
            // the native handle; the caller owns the returned Icon.
            System.Drawing.Icon ico = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shfi.hIcon).Clone();
            User32.DestroyIcon(shfi.hIcon);

            return ico;
        }

        public static System.Drawing.Icon GetFolderIcon(IconSize size, FolderType folderType)
        {
            uint flags = (uint)((uint)Shell32.SHGFI.Icon | (uint)Shell32.SHGFI.UseFileAttributes);

            if ((int)FolderType.Open == (int)folderType)
                flags += (uint)Shell32.SHGFI.OpenIcon;

            if (IconReader.IconSize.Small == size)
                flags += (uint)Shell32.SHGFI.SmallIcon;

            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();

            // Combined with UseFileAttributes and the directory attribute, this path only serves
            // to request the generic folder icon.
            string name = "C:\\Windows";

            Shell32.SHGetFileInfo(name, Shell32.FILE_ATTRIBUTE_DIRECTORY, ref shfi, (uint) Marshal.SizeOf(shfi), flags);

            Icon rawIcon = System.Drawing.Icon.FromHandle(shfi.hIcon);
            System.Drawing.Icon ico = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shfi.hIcon).Clone();

            User32.DestroyIcon(shfi.hIcon);

            return ico;
        }
    }

    public class User32
    {
        [DllImport("User32.dll")]
        public static extern int DestroyIcon(IntPtr hIcon);
    }
}
