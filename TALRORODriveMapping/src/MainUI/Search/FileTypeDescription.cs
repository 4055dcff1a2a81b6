/*
 * Turns a file path into a readable type label in one of three ways. GetFileTypeDescription can
 * format the uppercased extension into the "FileType" resource string. It can also look the
 * extension up under HKEY_CLASSES_ROOT, following the extension key's default value to a type key
 * and reading that key's FriendlyTypeName or default value. When the registry yields nothing it
 * falls back to the formatted label. GetFileTypeDescriptionEx instead asks the shell for the type
 * name through SHGetFileInfo.
 */
using System;
using System.Runtime.InteropServices;
using TALRORO.DriveMapping.Code;
using Microsoft.Win32;

namespace TALRORO.DriveMapping.MainUI.Search
{
    public class FileTypeDescription
    {
        /// <summary>
        /// Mirrors the native shell file-info structure field by field; the sequential layout and
        /// fixed-size inline string buffers must match it, or SHGetFileInfo writes into the wrong
        /// offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        private const uint SHGFI_ICON = 0x000000100;     // get icon
        private const uint SHGFI_DISPLAYNAME = 0x000000200;     // get display name
        private const uint SHGFI_TYPENAME = 0x000000400;     // get type name
        private const uint SHGFI_ATTRIBUTES = 0x000000800;     // get attributes
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;     // use file attributes

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO pfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Example: "C:\Docs\report.PDF" gives ".pdf" and then "pdf"; with the default flag the
        /// result is the "FileType" resource formatted with "PDF". A name without an extension
        /// returns the "UnknownFileType" resource before any lookup.
        /// </summary>
        public static string GetFileTypeDescription(string filePath, bool bOnlyUseExtension = true)
        {
            //获取文件扩展名
            string extension = System.IO.Path.GetExtension(filePath).ToLower();
            if (string.IsNullOrEmpty(extension))
            {
                return ResManager.GetResString("UnknownFileType");
            }

            //去掉扩展名前的点
            string extName = extension.Substring(1);

            if (bOnlyUseExtension == true)
            {
                return string.Format(ResManager.GetResString("FileType"), extName.ToUpper());
            }

            //通过注册表获取文件类型
            string fileType = GetFileTypeFromRegistry(extName);
            // Null means the extension key, its default value or the type key is absent, so the
            // formatted extension label is used instead.
            if (fileType == null)
            {
                return string.Format(ResManager.GetResString("FileType"), extName.ToUpper());
            }

            return fileType;
        }

        //从注册表获取文件类型
        static string GetFileTypeFromRegistry(string extension)
        {
            //打开注册表项
            string regPath = "." + extension;
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(regPath))
            {
                if (key != null)
                {
                    //获取文件类型描述
                    object value = key.GetValue("");
                    if (value != null)
                    {
                        // The default value of the extension key names a second key under
                        // HKEY_CLASSES_ROOT, which holds the description and is looked up next.
                        return GetDescriptionFromRegistry(value.ToString());
                    }
                }
            }
            return null;
        }

        //从注册表获取文件类型描述
        static string GetDescriptionFromRegistry(string fileType)
        {
            //打开注册表项
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(fileType + "\\"))
            {
                if (key != null)
                {
                    //获取类型描述
                    object value = key.GetValue("FriendlyTypeName");
                    // FriendlyTypeName wins over the default value; either is returned as stored.
                    if (value != null)
                    {
                        return value.ToString();
                    }
                    //如果没有获取到FriendlyTypeName，使用默认值
                    return key.GetValue("")?.ToString();
                }
            }
            return null;
        }

        public static string GetFileTypeDescriptionEx(string path, bool bFolder)
        {
            // Only the type name is requested; this method uses no icon handle.
            uint flags = SHGFI_TYPENAME;
            if (!bFolder)
            {
                // For files, the shell derives the type from the name and the zero attributes
                // passed below, so the file need not exist; folders omit this flag so the shell
                // inspects the real path.
                flags |= SHGFI_USEFILEATTRIBUTES;
            }
            SHFILEINFO shfi;
            SHGetFileInfo(path, 0, out shfi, (uint)Marshal.SizeOf(typeof(SHFILEINFO)), flags);
            return shfi.szTypeName;
        }
    }
}
