using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    /// <summary>
    /// Drive letters bound to a path as the subst command does (DefineDosDevice /
    /// QueryDosDevice): subst mode binds the letter to the WebDAV redirector's path of the share.
    /// </summary>
    public static class Subst
    {
        private const int DDD_RAW_TARGET_PATH = 0x1;
        private const int DDD_REMOVE_DEFINITION = 0x2;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DefineDosDevice(int dwFlags, string lpDeviceName, string lpTargetPath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        /// <summary>
        /// Binds the letter to path ("\\host@port\path" or a local folder); throws on failure.
        /// </summary>
        public static void MapDrive(char letter, string path)
        {
            string target = path.StartsWith(@"\\") ? @"\??\UNC\" + path.Substring(2) : @"\??\" + path;
            if (!DefineDosDevice(DDD_RAW_TARGET_PATH, letter + ":", target))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Removes the letter's binding; throws on failure.
        /// </summary>
        public static void UnmapDrive(char letter)
        {
            if (!DefineDosDevice(DDD_REMOVE_DEFINITION, letter + ":", null))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// What the letter stands for, without a leading "\??\" (e.g. "UNC\host@port\path" or
        /// "\Device\WebDavRedirector\;Z:...\host@port\path"); "" when it stands for nothing or
        /// the call is not available.
        /// </summary>
        public static string GetDriveMapping(char letter)
        {
            try
            {
                var buffer = new StringBuilder(1024);
                if (QueryDosDevice(letter + ":", buffer, buffer.Capacity) == 0)
                    return "";
                string path = buffer.ToString();
                return path.StartsWith(@"\??\") ? path.Substring(4) : path;
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("Subst.GetDriveMapping: QueryDosDevice is not available here (" + ex.GetType().Name + ")");
                return "";
            }
        }
    }
}
