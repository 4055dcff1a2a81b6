using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// The open Explorer windows (through the shell's "Shell.Application" object) and the shell
    /// change notices that make Explorer show new drive names and folder contents.
    /// </summary>
    public class FileExplorerMgr
    {
        private const int SHCNE_UPDATEDIR = 0x00001000;
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;
        private const uint SHCNF_PATHW = 0x0005;
        private const uint SHCNF_FLUSH = 0x1000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Tells the shell that drives and associations changed.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST | SHCNF_FLUSH, null, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("FileExplorerMgr.Refresh: no shell here (" + ex.GetType().Name + ")");
            }
        }

        /// <summary>
        /// Tells the shell the folder's contents changed; false when that could not be sent.
        /// </summary>
        public static bool RefreshItem(string path)
        {
            try
            {
                SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSH, path, IntPtr.Zero);
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("FileExplorerMgr.RefreshItem: no shell here (" + ex.GetType().Name + ")");
                return false;
            }
        }

        public static bool HasExplorerWindow()
        {
            return GetPathFromOpenedExplorer(null).Count > 0;
        }

        /// <summary>
        /// The local folders shown by open Explorer windows (file: locations only). Callers pass
        /// null for hWnd: every window is read.
        /// </summary>
        public static List<string> GetPathFromOpenedExplorer(IntPtr? hWnd)
        {
            var paths = new List<string>();
            try
            {
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                    return paths;
                object shell = Activator.CreateInstance(shellType);
                object windows = shellType.InvokeMember("Windows", BindingFlags.InvokeMethod, null, shell, null);
                foreach (object window in (System.Collections.IEnumerable)windows)
                {
                    string url = window.GetType().InvokeMember("LocationURL", BindingFlags.GetProperty, null, window, null) as string;
                    if (!string.IsNullOrEmpty(url) && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                        paths.Add(new Uri(url).LocalPath);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("FileExplorerMgr: no Explorer windows to read (" + ex.GetType().Name + ")");
            }
            return paths;
        }
    }
}
