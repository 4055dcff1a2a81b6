/*
 * Keeps a local cache directory within a size limit and a free-space floor, and removes files past
 * a fixed age. The public Singleton's BeginMaintance starts one background loop per process, which
 * waits about five minutes between passes. Each pass reads the configured maximum size and checks
 * free space on the cache drive. ClearExpiredFiles then walks the tree, deleting aged files and
 * collecting the rest with their total size, and the oldest collected files are deleted until both
 * limits are met. Every deletion is gated by SafeDeleteCacheFile.AllowToDelete, and errors are
 * logged and swallowed so the loop keeps running.
 */
using TALRORO.Common.Util.LongFile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TALRORO.Common.Util;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Http;
using System.IO;


namespace WebDAVProxyCore.Util
{
    public class CacheMaintance
    {
        /// <summary>
        /// Compared against file creation time in ClearExpiredFiles, so age counts from when a file
        /// was written, not from when it was last read.
        /// </summary>
        private const int maxRetensionDays = 30; //files older than 30 days will be deleted
        private static CacheMaintance singleton;
        /// <summary>
        /// Double-checked locking on locker: the null test outside the lock skips locking once the
        /// instance exists, and the test inside stops two racing threads from each creating one.
        /// </summary>
        public static CacheMaintance Singleton
        {
            get
            {
                if (singleton == null)
                {
                    lock (locker)
                    {
                        if (singleton == null)
                        {
                            singleton = new CacheMaintance();
                        }
                    }
                }
                return singleton;
            }
        }

        /// <summary>
        /// Set to true once and never reset, so only the first BeginMaintance call starts the loop;
        /// later calls only replace appCacheRoot.
        /// </summary>
        private static bool runMaintainThread = false;
        private static readonly object objLocker = new object();
        private static readonly object locker = new object();

        /// <summary>
        /// Replaced on every pass by GetMaxCacheSize; 5368709120 is 5 × 1024³ bytes.
        /// </summary>
        private long maxCacheStorage = 5368709120L;
        private string appCacheRoot = "";
        /// <summary>
        /// Fixed floor for free space on the cache's drive; any shortfall becomes bytes that must
        /// be freed, even when the cache is under its size limit.
        /// </summary>
        private long minDriveAvailableFreeSpace = 5368709120L;
                   
        private CacheMaintance() { }
        /// <summary>
        /// The loop captures req and customerID from the first call for its whole life, but reads
        /// the appCacheRoot field on each pass, so a later call changes which directory is scanned.
        /// </summary>
        public void BeginMaintance(string _appCacheRoot, HttpRequest req, long customerID)
        {
            appCacheRoot = _appCacheRoot;
            if (!runMaintainThread)
            {
                lock (objLocker)
                {
                    if (!runMaintainThread)
                    {
                        runMaintainThread = true;
                        System.Threading.ThreadPool.QueueUserWorkItem((obj) =>
                        {
                            while (!SystemUtil.IsShuttingDown)
                            {
                                try
                                {
                                    // Read on every pass, so a changed configuration value takes
                                    // effect at the next pass without a restart.
                                    long maxCacheSize = GetMaxCacheSize(req);
                                    maxCacheStorage = maxCacheSize;
                                    long totalSize = 0;
                                    List<CustFileInfo> fileList = new List<CustFileInfo>();
                                    // A missing root skips straight to the wait. ClearExpiredFiles
                                    // can delete the root itself once it is empty, after which
                                    // passes do nothing until the directory exists again.
                                    if (LongDirectory.Exists(appCacheRoot))
                                    {
                                        //check drive space.
                                        long needCleanSize = 0;
                                        try
                                        {
                                            // Example: with 3 GiB free against the 5 GiB floor,
                                            // needCleanSize becomes 2 GiB. If the drive cannot be
                                            // queried, needCleanSize stays 0 and only the size
                                            // limit drives cleanup.
                                            DriveInfo os_drive = new DriveInfo(Path.GetPathRoot(appCacheRoot));
                                            long driveAvailableFreeSpace = os_drive.AvailableFreeSpace;
                                            if (driveAvailableFreeSpace < minDriveAvailableFreeSpace)
                                            {
                                                needCleanSize = minDriveAvailableFreeSpace - driveAvailableFreeSpace;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                        }
                                        
                                        // Fills fileList and totalSize only with files younger
                                        // than the retention age. For a customerID of 0 it returns
                                        // at once, leaving the list empty, so nothing is deleted
                                        // by size either.
                                        ClearExpiredFiles(appCacheRoot, fileList, customerID, ref totalSize);
                                        if (totalSize > maxCacheStorage || needCleanSize > 0)
                                        {
                                            //sort by create time. 
                                            fileList.Sort((a, b) =>
                                            {
                                                // Ascending creation time, so the oldest files are
                                                // tried first.
                                                return a.CreationTime > b.CreationTime ? 1 : (a.CreationTime == b.CreationTime ? 0 : -1);
                                            });

                                            foreach (CustFileInfo file in fileList)
                                            {
                                                //for the temp file, check if the file was not written more than 6 hours, then delete it because it is the orphan file.
                                                if (file.Name.EndsWith(".part"))
                                                {
                                                    // A .part file is kept while it is under 6 hours
                                                    // old; older ones fall through to the normal checks
                                                    // below.
                                                    if (file.CreationTime > getBaseTime().AddHours(-6))
                                                    {
                                                        continue;
                                                    }
                                                }
                                                try
                                                {
                                                    //don't delete the recently accessed within 3 hours, or other application may still use it.
                                                    if ((getBaseTime() - file.CreationTime).TotalHours < 3)
                                                    {
                                                        continue;
                                                    }
                                                    // Uses the one-argument constructor, unlike the
                                                    // expired-file path, which also passes the customer
                                                    // ID, file info and database helper.
                                                    SafeDeleteCacheFile safeDeleteCacheFile = new SafeDeleteCacheFile(file.Name);
                                                    if (safeDeleteCacheFile.AllowToDelete())
                                                    {
                                                        LogUtil.LogInfo("[Cache] - Delete " + file.Name + " from cache because maximum size reached.");
                                                        LongFile.Delete(file.Name);
                                                    }
                                                    else
                                                    {
                                                        continue;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                                }
                                                // Reached after a delete and also after a logged
                                                // exception, since the catch falls through; only
                                                // files skipped with continue leave both counters
                                                // unchanged.
                                                if (totalSize > 0) totalSize -= file.Size;
                                                if (needCleanSize > 0) needCleanSize -= file.Size;

                                                // Example: limit 5 GiB, total 6 GiB, no drive
                                                // shortfall; deleting a 1.5 GiB file leaves 4.5 GiB,
                                                // which is under the limit, so the loop stops.
                                                if (totalSize < maxCacheStorage && needCleanSize <= 0)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        fileList.Clear();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                }
                                //sleep
                                for (int i = 0, n = 5 * 60 * 1000; i < n; i += 100)
                                {
                                    //not wait the whole time to check, so when the program exits it won't wait long.
                                    if (SystemUtil.IsShuttingDown)
                                    {
                                        break;
                                    }
                                    // Waits in 100 ms slices, 3000 of them for five minutes, so
                                    // shutdown is noticed within about 100 ms instead of after the
                                    // full wait.
                                    Thread.Sleep(100);
                                }
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Get the maximum cache size from web config handler.
        /// </summary>
        /// <returns></returns>
        public long GetMaxCacheSize(HttpRequest req)
        {
            //default 5G

            long maxSize = 0;
            // The value comes from the configuration of the data set tied to the request's
            // WindowsSSID, so the loop always uses the first caller's request.
            string strMaximum = req.GetConstructDataSet(req.WindowsSSID).configHelper.GetValue("MaximumCacheSize");
            if (!string.IsNullOrEmpty(strMaximum))
            {
                maxSize = StringUtil.StrToLong(strMaximum);
            }
            else
            {
                maxSize = 5368709120L;//5G in default
            }

            // Only negatives fall back to the default. A value of 0 is kept, which makes any
            // non-empty cache count as over the limit.
            if (maxSize < 0)
            {
                maxSize = 5368709120L;//5G in default
            }

            return maxSize;
        }


        /// <summary>
        /// Recurses depth-first and shares fileList and totalSize across all levels, so the caller
        /// gets one flat list and one total for the whole tree.
        /// </summary>
        private static void ClearExpiredFiles(string rootPath, List<CustFileInfo> fileList, long customerID, ref long totalSize)
        {
            //According Windows design, File doesn't store "Last Read" time, so we can't delete files which haven't been accessed for more than 30 days.
            //Alternatively, a maximum age is applied - files older than this period will be considered to be invalid.

            if (customerID == 0)
            {
                // An ID of 0 is the value GetCustomerIDFromCachePath returns on failure. Returning
                // here also skips every subdirectory.
                LogUtil.LogError(string.Format("[ClearExpiredFiles] - {0} use invalid customerID {1}", rootPath, customerID));
                return;
            }

            string[] files = LongDirectory.GetFiles(rootPath);
            // Only .upload files in the current directory are passed to AllowToDelete, not those
            // in other directories.
            var uploadFiles = files.Where(f => f.EndsWith(".upload", StringComparison.OrdinalIgnoreCase)).ToList();

            // A new DBUtil is created for each directory visited, including each recursive call.
            DBUtil dbUtil = new DBUtil(customerID);

            foreach (string filePath in files)
            {
                CustFileInfo fi = LongFile.GetInfo(filePath);
                // Example: with a 30-day limit, a file created 31 days ago is a deletion
                // candidate, and one created 29 days ago is counted toward the size total.
                if (fi.CreationTime < getBaseTime().AddDays(-maxRetensionDays))
                {
                    try
                    {
                        SafeDeleteCacheFile safeDeleteCacheFile = new SafeDeleteCacheFile(filePath, customerID, fi, dbUtil, false);
                        if (safeDeleteCacheFile.AllowToDelete(uploadFiles))
                        {
                            LogUtil.LogInfo("[Cache] - Delete " + filePath + " from cache because it has been expired.");
                            LongFile.Delete(filePath);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                    }
                }
                else
                {
                    // Expired files that are refused, or whose delete throws, are neither counted
                    // nor listed, so the size pass never sees them.
                    totalSize += fi.Size;
                    fileList.Add(fi);
                }
            }

            //Delete recursively.
            string[] directoryList = LongDirectory.GetDirectories(rootPath);
            foreach (string chilldDirFullPath in directoryList)
            {
                ClearExpiredFiles(chilldDirFullPath, fileList, customerID, ref totalSize);
            }

            // Runs after the children are processed, so folders emptied by the recursion are
            // removed bottom-up. The non-recursive delete only removes a folder with nothing in
            // it.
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
        /// Stops at the first file or subdirectory found instead of listing the whole folder. Any
        /// error returns false, so the folder is kept.
        /// </summary>
        private static bool IsDirectoryEmpty(string path)
        {
            try
            {
                using (IEnumerator<string> en = Directory.EnumerateFiles(path).GetEnumerator())
                {
                    if (en.MoveNext())
                        return false;
                }

                using (IEnumerator<string> en = Directory.EnumerateDirectories(path).GetEnumerator())
                {
                    if (en.MoveNext())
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
        /// Local clock; every age comparison in this class goes through this method.
        /// </summary>
        private static DateTime getBaseTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Searches for the longer mount marker first, then the shorter one, because the shorter
        /// one also matches inside the longer. The text before the match, minus its parent path and
        /// trimmed of backslashes, is parsed as the ID.
        /// </summary>
        public static long GetCustomerIDFromCachePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            try
            {
                string mountPoint = @"\My Storage\WellaNoShare";
                int index = path.IndexOf(mountPoint, StringComparison.OrdinalIgnoreCase);
                if (index == -1)
                {
                    mountPoint = @"\My Storage";
                    index = path.IndexOf(mountPoint, StringComparison.OrdinalIgnoreCase);
                }
                if (index != -1)
                {
                    string part1 = path.Substring(0, index);
                    string parentPath = Utility.GetParentPathNormalized(part1);

                    string str_customerID = Utility.RemovePathBackslashAtEnd(Utility.RemovePathBackslashAtBegin(Utility.SubPath(part1, parentPath)));

                    return StringUtil.StrToLong(str_customerID);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("GetCustomerIDFromCachePath:" + ex.Message + ", " + ex.StackTrace);
            }
            // A null or empty path, no marker, or an exception all give 0, which both cleanup
            // methods reject as an invalid customer.
            return 0;
        }

        /// <summary>
        /// Unlike ClearExpiredFiles, this deletes every file AllowToDelete accepts, whatever its
        /// age, then tries to remove each folder.
        /// </summary>
        public static void ClearCacheFolder(string rootPath, long customerID, ref long totalSize)
        {
            if (!LongDirectory.Exists(rootPath))
            {
                // A missing folder returns without touching totalSize.
                return;
            }

            if (customerID == 0)
            {
                LogUtil.LogError(string.Format("[ClearCacheFolder] - {0} use invalid customerID {1}", rootPath, customerID));
                return;
            }
            string[] files = LongDirectory.GetFiles(rootPath);

            DBUtil dbUtil = new DBUtil(customerID);

            foreach (string filePath in files)
            {
                CustFileInfo fi = LongFile.GetInfo(filePath);
                if (fi.Exists)
                {
                    try
                    {
                        //Delete this file.
                        SafeDeleteCacheFile safeDeleteCacheFile = new SafeDeleteCacheFile(filePath, customerID, fi, dbUtil, false);
                        if (safeDeleteCacheFile.AllowToDelete())
                        {
                            LongFile.Delete(filePath);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                    }

                    // Adds the size of each existing file whose delete was attempted, including
                    // one that threw; refused files are not added.
                    totalSize += fi.Size;
                }
            }

            //Delete recursively.
            string[] directoryList = LongDirectory.GetDirectories(rootPath);
            foreach (string chilldDirFullPath in directoryList)
            {
                ClearCacheFolder(chilldDirFullPath, customerID, ref totalSize);
            }

            //Delete current folder.
            try
            {
                // Runs after the recursion has emptied the subfolders. Any failure is logged, and
                // the call still returns normally.
                LongDirectory.Delete(rootPath);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
            }
        }
    }
}
