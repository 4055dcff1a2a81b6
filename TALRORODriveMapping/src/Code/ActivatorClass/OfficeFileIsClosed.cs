/*
 * Watches a cloud file that an Office process has open and, once the file looks closed, asks the
 * proxy server to unlock it. The constructor maps the server path to a local cache path. Scan ends
 * at once if the process is already gone; otherwise it polls CheckFileIsClosed every _sleepSeconds
 * until the file reports closed or cancellation is requested. A file counts as still open while a
 * ~$ lock file sits next to the cached copy, or while any top-level window title contains its
 * name; RetrieveAllOpenedWindowsTitles gathers those titles through Win32 window enumeration.
 * Every exit from Scan sets bCancelScan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Util;
using LogUtil = TALRORO.Common.Util.LogUtil;

namespace TALRORO.DriveMapping.Code.ActivatorClass
{
    public class OfficeFileIsClosed : FileIsClosedBase
    {
        /// <summary>
        /// Process id checked by ProcessIsClosed and sent in the unlock argument.
        /// </summary>
        long _processID;
        /// <summary>
        /// Seconds between checks; Scan waits in 100 ms steps, so 3 means 30 sleeps.
        /// </summary>
        int _sleepSeconds = 0;
        /// <summary>
        /// Server-side path; if it is empty, CheckFileIsClosed still returns true but skips the
        /// unlock call.
        /// </summary>
        string cloudFilePath = "";
        /// <summary>
        /// Local cache copy of cloudFilePath, filled by GetCachePath; the lock-file and
        /// window-title checks use it.
        /// </summary>
        string cachePath;
        /// <summary>
        /// Used only to tag log lines.
        /// </summary>
        long _hashKey;

        #region Constructor
        public OfficeFileIsClosed(int sleepSeconds, long processID, string serverPath,long hashKey)
        {
            _sleepSeconds = sleepSeconds;
            _processID = processID;
            cachePath = "";
            cloudFilePath = serverPath;
            _hashKey = hashKey;
            // Must run after cloudFilePath is set, because the local path is derived from it.
            GetCachePath();
        }
        #endregion //Constructor

        private void GetCachePath()
        {
            // The local cache location depends on the current customer, so the mapping needs its
            // id.
            long customerID = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID;
            cachePath = WebDAVProxyCore.Util.Utility.GetLocalPath(cloudFilePath, customerID);
        }

        public bool CheckFileIsClosed()
        {
            try
            {
                //if file open by user with readonly & user had closed the file, will goto here
                if (!IsFileExists())
                {
                    // Unlock is skipped when there is no server path, yet the scan still stops.
                    if (!string.IsNullOrEmpty(cloudFilePath))
                    {
                            string Arg = "";
                            // Argument format is processID|serverPath, e.g. 4120 and /Docs/a.docx
                            // give 4120|/Docs/a.docx.
                            Arg = _processID.ToString() + "|" + cloudFilePath;
                            WebDAV.ProxyServer.ExecRemoteMethod("LOCKEDFILEISCLOSED", Arg);
                            LogUtil.LogInfo($"[Activator office] -  unlock {cloudFilePath}.");

                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as the Substring in RemoveFirstTwoCharactersToGetPath on a
                // one-character name, stops scanning; returning true also breaks the loop in Scan.
                bCancelScan = true;
                LogUtil.LogError("[Activator office] - " + cachePath + ", " + ex.StackTrace + ", " + ex.Message);
                return true;
            }

            // False means the file still looks open, so Scan waits and checks again.
            return false;
        }

        /// <summary>
        /// Builds the lock-file path by prefixing the name with ~$, e.g. C:\c\Report.docx gives
        /// C:\c\~$Report.docx.
        /// </summary>
        private string GetCommonPath(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return "";
            }
            string strTempFileName = "~$" + Path.GetFileName(sourcePath);
            return Path.Combine(Path.GetDirectoryName(sourcePath), strTempFileName);
        }

        /// <summary>
        /// Builds the lock-file variant that replaces the first two characters of the name with ~$,
        /// e.g. Report.docx gives ~$port.docx; a name shorter than two characters makes Substring
        /// throw.
        /// </summary>
        private string RemoveFirstTwoCharactersToGetPath(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return "";
            }
            string strTempFileName = Path.GetFileName(sourcePath).Substring(2); // 移除前两个字符
            strTempFileName = "~$" + strTempFileName; // 添加前缀
            return Path.Combine(Path.GetDirectoryName(sourcePath), strTempFileName); // 组合新的路径
        }

        /// <summary>
        /// Returns true while the file seems open: either lock-file form exists, or any top-level
        /// window title contains the file name as a substring, so a longer name ending in the same
        /// text also matches.
        /// </summary>
        private bool IsFileExists()
        {
            string tempFileNameNormal = GetCommonPath(cachePath);
            string tempFileNameRemove = RemoveFirstTwoCharactersToGetPath(cachePath);
            if (File.Exists(tempFileNameNormal) || File.Exists(tempFileNameRemove))
            {
                LogUtil.LogInfo($"[Activator office] - \"{cachePath}\" tempfile exists.");
                return true;
            }

            string fileName = Path.GetFileName(cachePath);
            if (!string.IsNullOrEmpty(fileName))
            {
                var allWindowsTitles = RetrieveAllOpenedWindowsTitles.GetWindowTitles();
                foreach (var title in allWindowsTitles)
                {
                    if (title.Contains(fileName))
                    {
                        LogUtil.LogInfo($"[Activator office] - \"Open {cachePath}\" windows exists.");
                        return true;
                    }
                }
            }

            LogUtil.LogInfo($"[Activator office] - \"{tempFileNameNormal}\"  or \"{tempFileNameRemove}\" tempfile does not exist.");
            return false;
        }

        public override void Scan()
        {
            try
            {
                // ProcessIsClosed comes from the base class; a closed process or a failing check
                // ends the scan before any polling.
                if (ProcessIsClosed(_processID))
                {
                    bCancelScan = true;
                    LogUtil.LogError($"[Activator office] - {_hashKey}, {_processID} process is closed");
                    return;
                }
            }
            catch (Exception ex)
            {
                bCancelScan = true;
                LogUtil.LogError($"[Activator office] - {_hashKey}, {_processID}, {ex.Message}, {ex.StackTrace}");
                return;
            }


            // Each pass checks cancellation, then the file state, then waits.
            while (true)
            {
                if (cancellationSource.IsCancellationRequested)
                    break;

                if (CheckFileIsClosed())
                    break;

                // Waits _sleepSeconds in 100 ms slices so cancellation is noticed within about 100
                // ms; the inner break only leaves this wait, and the check at the top of the loop
                // then ends the scan.
                for (int i = 0; i < _sleepSeconds * 10; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    if (cancellationSource.IsCancellationRequested)
                        break;
                }
            }
            // Marks the scan finished whether it stopped on cancellation or because the file
            // closed.
            bCancelScan = true;

            LogUtil.LogInfo($"[Activator office] - {_hashKey}, {_processID} stop scanning");

        }
    }

    /// <summary>
    /// Collects the titles of top-level windows through Win32 EnumWindows.
    /// </summary>
    public class RetrieveAllOpenedWindowsTitles
    {
        /// <summary>
        /// Callback shape that EnumWindows expects; returning false would stop the enumeration.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// WM_GETTEXT asks a window for its text; SMTO_ABORTIFHUNG makes SendMessageTimeout return
        /// without waiting when the window is hung.
        /// </summary>
        private const uint WM_GETTEXT = 0x000D;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SendMessageTimeout(
            IntPtr hWnd,
            uint Msg,
            IntPtr wParam,
            StringBuilder lParam,
            uint fuFlags,
            uint uTimeout,
            out IntPtr lpdwResult);

        /// <summary>
        /// EnumWindows runs the callback synchronously for each top-level window, so the list is
        /// complete when it returns.
        /// </summary>
        public static List<string> GetWindowTitles()
        {
            var windowTitles = new List<string>();

            // The GCHandle lets the static callback reach this list through lParam; the finally
            // block frees it even if EnumWindows throws.
            GCHandle handle = GCHandle.Alloc(windowTitles);
            try
            {
                EnumWindows(EnumWindowsCallback, GCHandle.ToIntPtr(handle));
            }
            finally
            {
                handle.Free();
            }

            return windowTitles;
        }

        private static bool EnumWindowsCallback(IntPtr hWnd, IntPtr lParam)
        {
            try
            {
                var windowTitles = (List<string>)GCHandle.FromIntPtr(lParam).Target;

                // Windows with empty titles are skipped.
                int length = GetWindowTextLength(hWnd);
                if (length > 0)
                {
                    // One extra slot holds the terminating null; the capacity is passed as the
                    // buffer size.
                    var builder = new StringBuilder(length + 1);

                    IntPtr result;
                    // A timed message capped at 2000 ms replaces an unbounded wait; the result is
                    // ignored, so a failed read adds an empty string.
                    SendMessageTimeout(hWnd, WM_GETTEXT, new IntPtr(builder.Capacity), builder, SMTO_ABORTIFHUNG, 2000, out result);
                    windowTitles.Add(builder.ToString());
                }
            }
            catch (Exception)
            {
            }
            // Always continues to the next window; exceptions above are swallowed so one bad
            // window does not end the enumeration.
            return true;
        }
    }
}
