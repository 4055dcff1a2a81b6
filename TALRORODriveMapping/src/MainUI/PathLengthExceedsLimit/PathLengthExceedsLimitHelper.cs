/*
 * Keeps one shared list of local paths that were flagged as too long, and works out how to reach
 * such paths through another mapped drive. GetCloudPathAndLocalPath turns a LongPathMessage into a
 * cloud/local path pair by matching its host against the drive entries from XMLHelper.ReadXML.
 * OpenMappedPath then looks for a drive whose cloud root equals or is a prefix of that cloud path,
 * brings File Explorer to it and records the local path with AddPath. IsAllowToRefresh,
 * FoundLocalPath and IsExistLocalPath later check the same list, and CleanAll empties it. One lock
 * guards both the list and the shown-window flag.
 */
using DataContract.Command;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Code.WebDAV.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace TALRORO.DriveMapping.MainUI.PathLengthExceedsLimit
{
    /// <summary>
    /// Single instance reached only through Instance, because the constructor is private.
    /// </summary>
    public class PathLengthExceedsLimitHelper
    {
        /// <summary>
        /// volatile so that the unlocked first check in Instance reads the current reference and
        /// not a stale one.
        /// </summary>
        private static volatile PathLengthExceedsLimitHelper pathLengthExceedsLimitHelper;
        private static readonly object syncLockPathLengthExceedsLimitHelper = new object();
        /// <summary>
        /// Set and read only through SetHasShowWindow and HasShownWindow; no other member here uses
        /// it.
        /// </summary>
        private bool _hasShownWindow = false;
        /// <summary>
        /// Recorded local paths. AddPath keeps at most one entry per path, ignoring case, and every
        /// read or write takes pathLimitListLock.
        /// </summary>
        private List<string> _pathList = new List<string>();
        private readonly object pathLimitListLock = new object();

        private PathLengthExceedsLimitHelper() { }

        public void AddPath(string path)
        {
            // Null or empty paths are never stored, so the lookups below never have to match them.
            if (string.IsNullOrEmpty(path))
                return;

            lock (pathLimitListLock)
            {
                // Linear scan with a case-insensitive culture comparison; for example, adding
                // "Z:\Docs" after "z:\docs" returns without adding.
                foreach (var item in _pathList)
                {
                    if (string.Compare(path, item, true) == 0)
                        return;
                }
                _pathList.Add(path);
            }
        }

        public void RemovePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            lock (pathLimitListLock)
            {
                // The index is tracked by hand because the list cannot change while foreach
                // enumerates it; the removal happens after the loop, and only the first match
                // goes.
                int deleteIndex = -1;
                int index = 0;
                foreach (var item in _pathList)
                {
                    if (string.Compare(path, item, true) == 0)
                    {
                        deleteIndex = index;
                        break;
                    }
                    index++;
                }
                if (deleteIndex >= 0)
                {
                    _pathList.RemoveAt(deleteIndex);
                }
            }
        }

        public bool IsExistLocalPath(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
                return false;

            lock (pathLimitListLock)
            {
                foreach (var item in _pathList)
                {
                    if (!string.IsNullOrEmpty(localPath) && string.Compare(localPath, item, true) == 0)
                        return true;
                }
            }
            return false;
        }

        public void CleanAll()
        {
            lock (pathLimitListLock)
            {
                _pathList.Clear();
            }
        }

        /// <summary>
        /// Reads under the same lock as the writer, so callers see the latest value set by
        /// SetHasShowWindow.
        /// </summary>
        public bool HasShownWindow()
        {
            lock (pathLimitListLock)
            {
                return _hasShownWindow;
            }
        }

        public void SetHasShowWindow(bool bShown)
        {
            lock (pathLimitListLock)
            {
                _hasShownWindow = bShown;
            }
        }

        /// <summary>
        /// Returns false when the path, after unescaping, matches a recorded path, so refreshing a
        /// path that was flagged as too long is skipped; any other non-empty path is allowed.
        /// </summary>
        public bool IsAllowToRefresh(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            // Percent-encoded input is decoded first, so "Z:\My%20Docs" matches a stored "Z:\My
            // Docs".
            string localPath = Uri.UnescapeDataString(path);
            lock (pathLimitListLock)
            {
                foreach (var item in _pathList)
                {
                    if (!string.IsNullOrEmpty(localPath) && string.Compare(localPath, item, true) == 0)
                    {
                        LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - Skip to refresh \"{localPath}\"");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gives an empty string when the item is null, when no drive entry matches its host, or
        /// when the lookup throws.
        /// </summary>
        public string GetLocalPath(LongPathMessage item)
        {
            return GetCloudPathAndLocalPath(item).Item2;
        }

        /// <summary>
        /// Check if the specified path is opened in File Explorer
        /// </summary>
        /// <param name="path">Path to check</param>
        /// <returns>Returns true if opened in an Explorer window, otherwise returns false</returns>
        public bool IsOpenedPathWithFileExplorer(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                // Check if the foreground window belongs to the File Explorer process
                IntPtr hWnd = Win32APIUtil.GetForegroundWindow();
                uint processId;
                Win32APIUtil.GetWindowThreadProcessId(hWnd, out processId);
                // The unchecked cast turns the uint id into the int that GetProcessById takes.
                // GetProcessById throws when no process has that id; the catch below logs it and
                // the method returns false.
                var currentProcess = Process.GetProcessById(unchecked((int)processId));
                if (currentProcess == null || (currentProcess != null && !currentProcess.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase)))
                {
                    // If the foreground process is not File Explorer, skip to check whether the path is opened in File Explorer.
                    string windowText = "";
                    if (currentProcess != null)
                    {
                        windowText = currentProcess.MainWindowTitle;
                    }
                    LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - Foreground window is not File Explorer, it is \"{windowText}\", skip to check \"{path}\"");
                    return false;
                }
                
                // Exact check: each location open in File Explorer is unescaped and compared with
                // path, ignoring case.
                var pathList = FileExplorerMgr.GetPathFromOpenedExplorer(null);
                foreach (var item in pathList)
                {
                    string localPath = Uri.UnescapeDataString(item);
                    if (!string.IsNullOrEmpty(localPath) && string.Compare(localPath, path, true) == 0)
                    {
                        LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - File Explorer has opened \"{path}\"");
                        return true;
                    }
                }

                // Fallback when no location matched exactly: any case-insensitive substring of the
                // foreground window title that equals the last path segment counts as a match.
                if (currentProcess != null)
                {
                    // Fuzzy search: look for the last directory name in the foreground window title
                    StringBuilder title = new StringBuilder(300);
                    int titleLength = Win32APIUtil.GetWindowText(hWnd, title, title.Capacity);
                    string windowTitle = "";
                    if (titleLength > 0)
                    {
                        windowTitle = title.ToString();
                    }
                    // For "Z:\Projects\Reports" this is "Reports", so a title of "Monthly Reports"
                    // also matches. An empty name matches any title, because IndexOf returns 0 for
                    // an empty string.
                    string lastDirName = GetLastDirectoryName(path);
                    LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - Fuzzy search \"{lastDirName}\" from \"{windowTitle}\"");
                    if (windowTitle.IndexOf(lastDirName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - File Explorer has opened \"{path}\" by fuzzy search");
                        return true;
                    }
                }

                LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - No File Explorer opens \"{path}\"");
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Get the innermost directory name of the path
        /// </summary>
        /// <param name="path">File or directory path</param>
        /// <returns>The name of the directory that the path ultimately points to</returns>
        public string GetLastDirectoryName(string path)
        {
            // Example: "C:\a\b\" becomes "C:\a\b" after trimming, and the result is "b". For a
            // file path the last segment is the file name. Relative paths are resolved against the
            // current directory, and GetFullPath throws on an invalid path.
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Convert to absolute path and normalize
            path = Path.GetFullPath(path);

            // Remove trailing slash
            path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Guards the trimmed result before taking the last segment.
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Return directory name
            return Path.GetFileName(path);
        }

        /// <summary>
        /// Get the cloud and local path from DirInfo
        /// </summary>
        /// <param name="dirInfo">DirInfo</param>
        /// <returns>First is cloud path, second is local path</returns>
        public Tuple<string, string> GetCloudPathAndLocalPathFromDirInfo(DirInfo dirInfo)
        {
            // The cloud path is converted, has slashes turned into backslashes and goes through
            // RemovePathBackslash. The local path is the drive root, so driveLetter "Z" gives
            // "Z:\".
            if (dirInfo == null)
                return Tuple.Create("", "");

            try
            {
                string cloudPath = WebDAV.SQLiteClient.UtilitySQLiteCommands.RemovePathBackslash(WebDAV.SQLiteClient.UtilitySQLiteCommands.ConvertWellanoShareToRealSharePath(dirInfo.cloudPath).Replace("/", "\\"));
                string LocalPath = dirInfo.driveLetter + ":\\";
                return Tuple.Create(cloudPath, LocalPath);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }

            // Any exception gives an empty pair. OpenMappedPath skips entries whose local part is
            // empty, so such a drive is never used.
            return Tuple.Create("", "");
        }

        /// <summary>
        /// Merge cloud path and local path from LongPathMessage
        /// </summary>
        /// <param name="item">LongPathMessage</param>
        /// <returns>First is cloud path, second is local path</returns>
        public Tuple<string, string> GetCloudPathAndLocalPath(LongPathMessage item)
        {
            // The first drive entry whose driveURL contains the item's HostWithPort wins because
            // of the break; when none matches, both strings stay empty.
            if (item != null)
            {
                try
                {
                    string cloudPath = "";
                    string LocalPath = "";
                    var dirs = XMLHelper.ReadXML("");
                    foreach (var dir in dirs)
                    {
                        if (dir.driveURL.Contains(item.HostWithPort))
                        {
                            string driveCloudPath = WebDAV.SQLiteClient.UtilitySQLiteCommands.ConvertWellanoShareToRealSharePath(dir.cloudPath).Replace("/", "\\");
                            // The first character of MapPath is dropped before joining with the
                            // drive's cloud root, but it is kept for the local path. For example,
                            // MapPath "/Docs/A" on drive "Z" gives the local path "Z:\Docs\A" and
                            // joins "Docs\A" to the cloud root.
                            string drivePath = item.MapPath.Replace("/", "\\");
                            if (drivePath.Length > 0)
                            {
                                drivePath = drivePath.Substring(1);
                            }
                            cloudPath = WebDAV.SQLiteClient.UtilitySQLiteCommands.RemovePathBackslash(WebDAV.SQLiteClient.UtilitySQLiteCommands.ServerPathCombine(driveCloudPath, drivePath));
                            string driveLetter = dir.driveLetter;
                            string relativePath = item.MapPath.Replace("/", "\\");
                            LocalPath = driveLetter + ":" + relativePath;
                            break;
                        }
                    }
                    return Tuple.Create(cloudPath, LocalPath);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }
            return Tuple.Create("", "");
        }

        /// <summary>
        /// Open mapped drive if the mapped drive exists corresponding cloud path
        /// </summary>
        /// <param name="item">LongPathMessage</param>
        /// <returns>Returns true if open mapped drive path, false otherwise</returns>
        public bool OpenMappedPath(LongPathMessage item)
        {
            // Tries each drive entry in turn: first an exact match on its cloud root, which opens
            // the drive root, then a prefix match, which opens the matching subfolder on that
            // drive. A successful open also records the original local path.
            if (item != null)
            {
                string cloudPath = "", LocalPath = "";
                var cloudAndLocalPath = GetCloudPathAndLocalPath(item);
                try
                {
                    cloudPath = cloudAndLocalPath.Item1;
                    LocalPath = cloudAndLocalPath.Item2;

                    var dirs = XMLHelper.ReadXML("");

                    // Rewrites the cloud path into the form stored in dir.cloudPath: each double
                    // backslash becomes a fixed share segment, then every backslash becomes a
                    // forward slash.
                    string itemMountPath = cloudPath.Replace("\\\\", "\\drivehqshare\\");
                    itemMountPath = itemMountPath.Replace("\\", "/");

                    LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - Search path length exceeded, cloud path:{cloudPath}, local path:{LocalPath}, map cloud path:{itemMountPath}");

                    foreach (var dir in dirs)
                    {
                        // Exact match: the long path's cloud location is this drive's root, so the
                        // whole drive is opened.
                        if (string.Compare(itemMountPath, dir.cloudPath, true) == 0)
                        {
                            LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - Get the long path of the mapped drive, open drive \"{dir.driveLetter}\" to support long path");
                            OpenExplorerOrActiveExplorer(dir.driveLetter + ":\\");
                            AddPath(LocalPath);
                            return true;
                        }
                        else
                        {
                            // Only drives whose root, for example "Y:\", does not occur in the
                            // long local path are tried, so the drive that produced the long path
                            // is never reused.
                            var cloudAndLocalPathFromDirInfo = GetCloudPathAndLocalPathFromDirInfo(dir);
                            if (!string.IsNullOrEmpty(cloudAndLocalPathFromDirInfo.Item2) &&
                                LocalPath.IndexOf(cloudAndLocalPathFromDirInfo.Item2, StringComparison.OrdinalIgnoreCase) == -1)
                            {
                                bool IsMySharePath = WebDAV.SQLiteClient.UtilitySQLiteCommands.IsSharePath(cloudPath);
                                bool IsDirSharePath = WebDAV.SQLiteClient.UtilitySQLiteCommands.IsSharePath(cloudAndLocalPathFromDirInfo.Item1);

                                // The long path and the drive root must be the same kind, either
                                // both share paths or both not share paths, before a prefix match
                                // is tried.
                                if ((IsMySharePath && IsDirSharePath) || ((!IsMySharePath) && (!IsDirSharePath)))
                                {
                                    if (cloudPath.StartsWith(cloudAndLocalPathFromDirInfo.Item1, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Rules out roots of one character, or two for share
                                        // paths, so a drive mapped at the very top is not used as
                                        // a prefix.
                                        if ((IsMySharePath && cloudAndLocalPathFromDirInfo.Item1.Length > 2) || (!IsMySharePath && cloudAndLocalPathFromDirInfo.Item1.Length > 1))
                                        {
                                            // Because the cloud share path is very long, it may have been reduced. This does not mean that the local path must not be too long
                                            if (cloudPath.Length > cloudAndLocalPathFromDirInfo.Item1.Length && cloudPath[cloudAndLocalPathFromDirInfo.Item1.Length] == '\\')
                                            {
                                                // Example: root "\Team", cloud path "\Team\Big\Deep"
                                                // and drive "Y" give dirPath "\Big\Deep" and open
                                                // "Y:\Big\Deep".
                                                string dirPath = cloudPath.Substring(cloudAndLocalPathFromDirInfo.Item1.Length);
                                                string openLocalPath = dir.driveLetter + ":" + dirPath;
                                                // 260 is the classic Windows MAX_PATH; a drive is
                                                // used only when the shorter local path fits within
                                                // it.
                                                if (openLocalPath.Length <= 260)
                                                {
                                                    LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - Get the long path of the mapped drive, open path \"{openLocalPath}\" to support long path");
                                                    OpenExplorerOrActiveExplorer(openLocalPath);
                                                    // Records the original long local path, not
                                                    // openLocalPath, so later refresh checks for that
                                                    // path are skipped.
                                                    AddPath(LocalPath);
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the method falls through to false, as if no drive
                    // matched.
                    LogUtil.LogError(ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Found the local path of mapdrive
        /// </summary>
        /// <param name="item">LongPathMessage</param>
        /// <returns>Returns true if found local path, false otherwise</returns>
        public bool FoundLocalPath(LongPathMessage item)
        {
            if (item != null)
            {
                try
                {
                    string LocalPath = "";
                    // Converts the item to its local path. When no drive matches, that path is
                    // empty and IsExistLocalPath returns false.
                    LocalPath = GetCloudPathAndLocalPath(item).Item2;
                    return IsExistLocalPath(LocalPath);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Open a new File Explorer instance for drive or active current File Explorer instance for drive
        /// </summary>
        /// <param name="drivePath">mapdrive, e.g C:\</param>
        private void OpenExplorerOrActiveExplorer(string drivePath)
        {
            try
            {
                IntPtr hWnd = Win32APIUtil.GetForegroundWindow();
                uint processId;
                Win32APIUtil.GetWindowThreadProcessId(hWnd, out processId);
                var currentProcess = Process.GetProcessById(unchecked((int)processId));

                // Acts only when File Explorer is the foreground window; otherwise nothing is
                // opened, so the foreground application is not covered.
                if (currentProcess != null && currentProcess.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase))
                {
                    string openDrivePath = drivePath;

                    // If the current explorer has sub directory of the drive, open the sub directory, it is helpful to support long path
                    var pathList = FileExplorerMgr.GetPathFromOpenedExplorer(null);
                    // Picks the longest open Explorer location that contains drivePath anywhere.
                    // For example, with drivePath "Y:\" and windows at "Y:\A" and "Y:\A\B", it
                    // opens "Y:\A\B".
                    foreach (var item in pathList)
                    {
                        string curWindowPath = Uri.UnescapeDataString(item);
                        if (!string.IsNullOrEmpty(curWindowPath) &&
                            curWindowPath.IndexOf(drivePath, StringComparison.OrdinalIgnoreCase) >= 0 &&
                            curWindowPath.Length > openDrivePath.Length)
                        {
                            openDrivePath = curWindowPath;
                        }
                    }
                    LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - Open Explorer or active Explorer: {openDrivePath}");
                    OpenFolderWithExplorer(openDrivePath);
                }
                else
                {
                    LogUtil.LogInfo($"[PathLengthExceedsLimitHelper] - Skip to open Explorer or active Explorer: {drivePath}");
                    // Not in Explorer, no need to open Explorer, so the foreground application is not hidden.
                }
            }
            catch (Exception ex)
            {
                // Failures, including GetProcessById throwing for a vanished process or a failed
                // fallback launch, are logged and not rethrown.
                LogUtil.LogError(ex);
            }
        }

        private void OpenFolderWithExplorer(string folderPath)
        {
            try
            {
                // If starting the folder path throws, a plain explorer.exe is started instead. An
                // exception from that fallback reaches the caller, which logs it.
                System.Diagnostics.Process.Start(folderPath);
            }
            catch (Exception) 
            {
                System.Diagnostics.Process.Start("explorer.exe");
            }
        }

        public static PathLengthExceedsLimitHelper Instance
        {
            get
            {
                // Double-checked locking: the unlocked check avoids taking the lock once the
                // instance exists, and the second check under the lock stops two threads from each
                // creating one.
                if (pathLengthExceedsLimitHelper == null)
                {
                    lock (syncLockPathLengthExceedsLimitHelper)
                    {
                        if (pathLengthExceedsLimitHelper == null)
                        {
                            pathLengthExceedsLimitHelper = new PathLengthExceedsLimitHelper();
                        }
                    }
                }
                return pathLengthExceedsLimitHelper;
            }
        }
    }
}
