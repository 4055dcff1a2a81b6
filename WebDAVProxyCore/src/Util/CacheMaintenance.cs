/*
 * Runs a background cache cleaner and offers one-off folder clearing for a customer's cache tree.
 * A single thread-pool loop, started once through the singleton, wakes about every minute. Each
 * pass rereads the size and expiry settings and measures how far the drive's free space is below
 * its floor. It then walks the tree with ClearExpiredFiles, which deletes expired files and
 * collects the rest with their total size. If the cache is over its limit or the drive is short,
 * it deletes those remaining files oldest first until both budgets are met.
 */
using WebDAVProxyCore.Data;
using TALRORO.Common.Util;
using TALRORO.Common.Util.LongFile;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using WebDAVProxyCore.Http;

namespace WebDAVProxyCore.Util
{
    public class CacheMaintenance
    {
        /// <summary>
        /// Set once and never reset in this class, so only the first BeginMaintenance call starts a
        /// loop.
        /// </summary>
        private static bool runMaintainThread = false;
        private static readonly object objLocker = new object();
        private static readonly object locker = new object();

        /// <summary>
        /// Default retention, used when the CacheExpiredDays setting is empty and as
        /// ClearExpiredFiles' default.
        /// </summary>
        private const int maxRetensionDays = 30;
        private static CacheMaintenance singleton;
        /// <summary>
        /// Lazily created with a double-checked lock, so concurrent first callers still share one
        /// instance.
        /// </summary>
        public static CacheMaintenance Singleton
        {
            get
            {
                if (singleton == null)
                {
                    lock (locker)
                    {
                        if (singleton == null)
                        {
                            singleton = new CacheMaintenance();
                        }
                    }
                }
                return singleton;
            }
        }
        /// <summary>
        /// 5368709120 bytes is 5 × 1024³, i.e. 5 GiB; each maintenance pass overwrites it with
        /// GetMaxCacheSize.
        /// </summary>
        private long maxCacheStorage = 5368709120;
        private string appCacheRoot = "";
        /// <summary>
        /// Drive free-space floor, also 5 GiB; it is never changed after construction.
        /// </summary>
        private long minDriveAvailableFreeSpace = 5368709120;
        private int cacheExpiredDays = maxRetensionDays;
        private int cacheExpiredHours = 1;
        private CacheMaintenance()
        {

        }

        /// <summary>
        /// appCacheRoot is updated on every call and the loop reads the field on each pass, so
        /// later calls redirect the scan. The req and customerID used for settings and deletion
        /// checks are the ones from the first call only.
        /// </summary>
        public void BeginMaintenance(string _appCacheRoot, HttpRequest req, long customerID)
        {
            appCacheRoot = _appCacheRoot;
            if (!runMaintainThread)
            {
                lock (objLocker)
                {
                    if (!runMaintainThread)
                    {
                        runMaintainThread = true;
                        ThreadPool.QueueUserWorkItem(obj =>
                        {
                            while (!SystemUtil.IsShuttingDown)
                            {
                                try
                                {
                                    // Settings are reread each pass, so a config change takes
                                    // effect within about a minute.
                                    long maxCacheSize = GetMaxCacheSize(req);
                                    maxCacheStorage = maxCacheSize;
                                    cacheExpiredDays = GetCacheExpiredDays(req);
                                    cacheExpiredHours = GetCacheExpiredHours(req);
                                    LogUtil.LogInfo(string.Format("[Cache] - cacheExpiredDays:{0}, cacheExpiredHours:{1}", cacheExpiredDays, cacheExpiredHours));
                                    long totalSize = 0;
                                    List<CustFileInfo> fileList = new List<CustFileInfo>();
                                    if (LongDirectory.Exists(appCacheRoot))
                                    {
                                        // Bytes that must be freed to get back to the free-space
                                        // floor; it stays 0 if the drive query throws.
                                        long totalNeedClearSize = 0;
                                        try
                                        {
                                            DriveInfo fi = new DriveInfo(Path.GetPathRoot(appCacheRoot));
                                            long freeSpace = fi.AvailableFreeSpace;
                                            if (freeSpace < minDriveAvailableFreeSpace)
                                            {
                                                // Example: floor 5 GiB, 3 GiB free, so 2 GiB must be
                                                // cleared.
                                                totalNeedClearSize = minDriveAvailableFreeSpace - freeSpace;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                        }
                                        // Deletes expired files first, so only unexpired files end
                                        // up in fileList and in totalSize.
                                        ClearExpiredFiles(appCacheRoot, fileList, customerID, ref totalSize, cacheExpiredDays, cacheExpiredHours);
                                        // Either budget alone triggers size-based eviction: the
                                        // cache is over maxCacheStorage or the drive is below its
                                        // floor.
                                        if (totalSize > maxCacheStorage || totalNeedClearSize > 0)
                                        {
                                            // Ascending CreationTime puts the oldest files first,
                                            // so they are evicted first.
                                            fileList.Sort((a, b) =>
                                            {
                                                if (a.CreationTime > b.CreationTime)
                                                    return 1;
                                                else if (a.CreationTime == b.CreationTime)
                                                    return 0;
                                                else
                                                    return -1;
                                            });
                                            foreach (CustFileInfo file in fileList)
                                            {
                                                // Partial ".part" files get a 6-hour grace period
                                                // before they can be evicted.
                                                if (file.Name.EndsWith(".part"))
                                                {
                                                    if (file.CreationTime > getBaseTime().AddHours(-6))// 6 hours
                                                        continue;
                                                }
                                                try
                                                {
                                                    // Any file younger than 30 minutes is skipped.
                                                    // Skipped files do not reduce the counters below.
                                                    if ((getBaseTime() - file.CreationTime).TotalMinutes < 30)
                                                    {
                                                        continue;
                                                    }
                                                    SafeDeleteCacheFile safe = new SafeDeleteCacheFile(file.Name);
                                                    if (!safe.AllowToDelete())
                                                        continue;
                                                    LogUtil.LogInfo("[Cache] - Delete " + file.Name + " from cache because maximum size reached.");
                                                    LongFile.Delete(file.Name);
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                                }
                                                // These subtractions run after the try, whether or
                                                // not the delete threw, and each one only runs while
                                                // its counter is still positive.
                                                if (totalSize > 0)
                                                {
                                                    totalSize -= file.Size;
                                                }
                                                if (totalNeedClearSize > 0)
                                                {
                                                    totalNeedClearSize -= file.Size;
                                                }
                                                // Example: with total 6 GiB and limit 5 GiB,
                                                // removing a 1.5 GiB file leaves 4.5 GiB; with no
                                                // drive shortfall, the loop stops.
                                                if (totalSize < maxCacheStorage && totalNeedClearSize <= 0)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        // The list is rebuilt from scratch on every pass.
                                        fileList.Clear();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                }
                                // Waits 60000 ms in 100 ms steps, which is 600 sleeps, so a
                                // shutdown is noticed within about 100 ms.
                                for (int i = 0, maxCount = 60000; i < maxCount && !SystemUtil.IsShuttingDown; i += 100)
                                {
                                    Thread.Sleep(100);
                                }
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// An empty setting or a negative parsed value falls back to 5 GiB. Zero is kept, and then
        /// any non-empty cache counts as oversize.
        /// </summary>
        public long GetMaxCacheSize(HttpRequest req)
        {
            long newsize = 0;
            string maxCacheSize = req.GetConstructDataSet(req.WindowsSSID).configHelper.GetValue("MaximumCacheSize");
            if (!String.IsNullOrEmpty(maxCacheSize))
            {
                newsize = StringUtil.StrToLong(maxCacheSize);
            }
            else
            {
                newsize = 5368709120L;
            }

            if (newsize < 0)
            {
                newsize = 5368709120L;
            }
            return newsize;
        }

        /// <summary>
        /// An empty setting gives 30 days; otherwise the parsed value is used unchecked, and
        /// ClearExpiredFiles clamps the combined result.
        /// </summary>
        public int GetCacheExpiredDays(HttpRequest req)
        {
            string cacheExpiredDays = req.GetConstructDataSet(req.WindowsSSID).configHelper.GetValue("CacheExpiredDays");
            if (String.IsNullOrEmpty(cacheExpiredDays))
            {
                return maxRetensionDays;
            }
            else
            {
                return StringUtil.StrToInt(cacheExpiredDays);
            }
        }

        /// <summary>
        /// An empty setting gives 1 hour; it is added to the days figure in ClearExpiredFiles.
        /// </summary>
        public int GetCacheExpiredHours(HttpRequest req)
        {
            string cacheExpiredHours = req.GetConstructDataSet(req.WindowsSSID).configHelper.GetValue("CacheExpiredHours");
            if (String.IsNullOrEmpty(cacheExpiredHours))
            {
                return 1;
            }
            else
            {
                return StringUtil.StrToInt(cacheExpiredHours);
            }
        }

        /// <summary>
        /// Recursive walk that shares fileList and totalSize across every subfolder. Expired files
        /// are deleted if SafeDeleteCacheFile allows it. Unexpired files are added to the list and
        /// to the size for the caller's eviction step.
        /// </summary>
        private static void ClearExpiredFiles(string rootPath, List<CustFileInfo> fileList, long customerID, ref long totalSize, int expiredDays = 30, int expiredHours = 1)
        {
            // A zero customer ID is the invalid value from GetCustomerIDFromCachePath; the walk
            // stops and adds nothing.
            if (customerID == 0)
            {
                LogUtil.LogError(string.Format("[ClearExpiredFiles] - {0} use invalid customerID {1}", rootPath, customerID));
                return;
            }
            string[] files = LongDirectory.GetFiles(rootPath);
            // The ".upload" files of this same folder are handed to each deletion check.
            var uploadFiles = files.Where(f => f.EndsWith(".upload", StringComparison.OrdinalIgnoreCase)).ToList();
            DBUtil dbUtil = new DBUtil(customerID);
            foreach (string f in files)
            {
                CustFileInfo info = LongFile.GetInfo(f);
                // Example: 30 days and 1 hour give 30*24+1 = 721 hours. 0 days and 0 hours, or any
                // negative total, are clamped to 1 hour.
                int expiredHour = expiredDays * 24 + expiredHours;
                if (expiredHour <= 0)
                {
                    expiredHour = 1;
                }
                if (info.CreationTime < getBaseTime().AddHours(-expiredHour))
                {
                    try
                    {
                        SafeDeleteCacheFile safe = new SafeDeleteCacheFile(f, customerID, info, dbUtil, false);
                        if (!safe.AllowToDelete(uploadFiles))
                            continue;
                        LogUtil.LogInfo("[Cache] - Delete " + f + " from cache because it has been expired.");
                        LongFile.Delete(f);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                    }
                    // An expired file never joins fileList, whether it was deleted, refused or
                    // failed to delete.
                    continue;
                }
                totalSize += info.Size;
                fileList.Add(info);

            }
            // Subfolders are handled after this folder's files, so their files are appended after
            // this folder's.
            string[] dirs = LongDirectory.GetDirectories(rootPath);
            foreach (string dir in dirs)
            {
                ClearExpiredFiles(dir, fileList, customerID, ref totalSize, expiredDays, expiredHours);
            }
            // Runs after the recursion, so folders emptied below can be removed on the way back
            // up, including rootPath itself.
            if (IsDirectoryEmpty(rootPath))
            {
                try
                {
                    LogUtil.LogInfo("[Cache] - Delete " + rootPath + " from cache because it has been expired.");
                    LongDirectory.Delete(rootPath, false);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                }

            }
        }

        /// <summary>
        /// Clears a whole tree regardless of age, passing true to SafeDeleteCacheFile. totalSize
        /// grows by each file that was deleted or whose delete threw. Refused files are skipped
        /// before the addition.
        /// </summary>
        public static void ClearAllCache(string rootPath, long customerID, ref long totalSize)
        {
            if (!LongDirectory.Exists(rootPath))
            {
                return;
            }
            if (customerID == 0)
            {
                LogUtil.LogError(string.Format("[ClearCacheFolder] - {0} use invalid customerID {1}", rootPath, customerID));
                return;
            }
            try
            {
                string[] files = LongDirectory.GetFiles(rootPath);
                var uploadFiles = files.Where(f => f.EndsWith(".upload", StringComparison.OrdinalIgnoreCase)).ToList();
                DBUtil dbUtil = new DBUtil(customerID);
                foreach (string f in files)
                {
                    CustFileInfo info = LongFile.GetInfo(f);
                    if (info.Exists)
                    {
                        try
                        {
                            SafeDeleteCacheFile safe = new SafeDeleteCacheFile(f, customerID, info, dbUtil, true);
                            if (!safe.AllowToDelete(uploadFiles))
                                continue;
                            LongFile.Delete(f);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                        }
                        // Reached after a successful delete or a caught exception, but not after a
                        // refusal.
                        totalSize += info.Size;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " --- " + ex.StackTrace);
            }
            try
            {
                string[] dirs = LongDirectory.GetDirectories(rootPath);
                foreach (string dir in dirs)
                {
                    ClearAllCache(dir, customerID, ref totalSize);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " --- " + ex.StackTrace);
            }
            try
            {
                // The folder is only removed when nothing is left in it. Files that were refused
                // keep their folder.
                if (!IsDirectoryEmpty(rootPath))
                {
                    return;
                }
                LongDirectory.Delete(rootPath);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
            }

        }

        /// <summary>
        /// Any listing error gives false, so callers keep a folder they cannot inspect.
        /// </summary>
        private static bool IsDirectoryEmpty(string path)
        {
            try
            {

                string[] subDirs = LongDirectory.GetDirectories(path);
                if (subDirs != null && subDirs.Length > 0)
                {
                    return false;
                }
                string[] files = LongDirectory.GetFiles(path);
                if (files != null && files.Length > 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.LogError("IsDirectoryEmpty:" + e.Message + ", " + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// All age checks use local time from this single point.
        /// </summary>
        private static DateTime getBaseTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Takes the path segment just before "\My Storage\WellaNoShare", or before "\My Storage"
        /// if that is absent, and parses it as the customer ID. It returns 0 when the marker is
        /// missing or parsing fails, and callers treat 0 as invalid.
        /// </summary>
        public static long GetCustomerIDFromCachePath(string path)
        {
            if (String.IsNullOrEmpty(path))
                return 0;
            try
            {
                string shareFolder = @"\My Storage\WellaNoShare",
                    cachePath = path;
                // The longer marker is tried first, so a path that has it is cut there rather than
                // at an earlier plain "\My Storage".
                int idx = cachePath.IndexOf(shareFolder, StringComparison.OrdinalIgnoreCase);
                if (idx == -1)
                {
                    shareFolder = @"\My Storage";
                    idx = cachePath.IndexOf(shareFolder, StringComparison.OrdinalIgnoreCase);
                }
                if (idx != -1)
                {
                    string str = cachePath.Substring(0, idx);
                    string path0 = Utility.GetParentPathNormalized(str);
                    return StringUtil.StrToLong(Utility.RemovePathBackslashAtEnd(Utility.RemovePathBackslashAtBegin(Utility.SubPath(str, path0))));
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("GetCustomerIDFromCachePath:" + ex.Message + ", " + ex.StackTrace);
            }
            return 0;
        }

        /// <summary>
        /// Works like ClearAllCache but passes false to SafeDeleteCacheFile and gives it no upload
        /// list. Listing errors are not caught here. The folder delete is attempted whether or not
        /// files remain, and a failure is logged.
        /// </summary>
        public static void ClearCacheFolder(string rootPath, long customerID, ref long totalSize)
        {
            if (!LongDirectory.Exists(rootPath))
            {
                return;
            }
            if (customerID == 0)
            {
                LogUtil.LogError(string.Format("[ClearCacheFolder] - {0} use invalid customerID {1}", rootPath, customerID));
                return;
            }
            string[] files = LongDirectory.GetFiles(rootPath);
            DBUtil dbUtil = new DBUtil(customerID);
            foreach (string f in files)
            {
                CustFileInfo info = LongFile.GetInfo(f);
                if (info.Exists)
                {
                    try
                    {
                        SafeDeleteCacheFile safe = new SafeDeleteCacheFile(f, customerID, info, dbUtil, false);
                        if (!safe.AllowToDelete())
                            continue;
                        LongFile.Delete(f);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                    }
                    // Only files whose check passed, or whose delete threw, add to totalSize.
                    totalSize += info.Size;
                }
            }
            string[] dirs = LongDirectory.GetDirectories(rootPath);
            foreach (string dir in dirs)
            {
                ClearCacheFolder(dir, customerID, ref totalSize);
            }
            try
            {
                // No emptiness check here; if the folder cannot be deleted, the error is logged
                // and the call returns normally.
                LongDirectory.Delete(rootPath);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
            }
        }
    }
}
