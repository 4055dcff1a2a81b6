using System;
using System.Collections.Generic;
using System.IO;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Data
{
    /// <summary>
    /// Decides whether the cache cleaner may delete a cache file: never a file outside the file
    /// caches (LocalCache "My Storage" folders, ReqCache; e.g. the databases and logs under the
    /// same root), a ".upload" file (an upload body), a file with a pending ".upload" beside it,
    /// a file still open, or (unless forced) a file whose cloud item still waits for upload.
    /// </summary>
    public class SafeDeleteCacheFile
    {
        private const string MyStorage = @"\My Storage";
        private const string ShareFolder = @"\My Storage\WellaNoShare";
        private string file;
        private long custID;
        private DBUtil dbUtil;
        private bool force;

        public SafeDeleteCacheFile(string file)
            : this(file, CacheMaintenance.GetCustomerIDFromCachePath(file), null, null, false)
        {
        }

        public SafeDeleteCacheFile(string file, long custID, CustFileInfo info, DBUtil dbUtil, bool force)
        {
            this.file = file;
            this.custID = custID;
            this.dbUtil = dbUtil;
            this.force = force;
        }

        public bool AllowToDelete()
        {
            return AllowToDelete(null);
        }

        public bool AllowToDelete(List<string> uploadFiles)
        {
            string cloudPath = GetCloudPath(file);
            if (cloudPath == null && file.Replace("/", "\\").IndexOf("\\ReqCache\\", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            if (file.EndsWith(".upload", StringComparison.OrdinalIgnoreCase))
                return false;
            if (uploadFiles != null && uploadFiles.Exists(u => u.StartsWith(file + ".", StringComparison.OrdinalIgnoreCase)))
                return false;
            if (IsOpened())
                return false;
            if (!force && custID > 0 && cloudPath != null)
            {
                ObjItemBase item = (dbUtil ?? DBUtil.GetInstance(custID)).GetObjItemByPathSync(cloudPath)?.ObjValue;
                if (item != null && item.SyncStatus != SyncStatus.Synced)
                    return false;
            }
            return true;
        }

        private bool IsOpened()
        {
            try
            {
                using (LongFile.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// "...\&lt;custID&gt;\My Storage\a\b" gives "\a\b"; "...\My Storage\WellaNoShare\o\s" gives
        /// "\\o\s"; null for a path outside these folders.
        /// </summary>
        public static string GetCloudPath(string cacheFile)
        {
            string path = cacheFile.Replace("/", "\\");
            int idx = path.IndexOf(ShareFolder + "\\", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
                return "\\\\" + path.Substring(idx + ShareFolder.Length + 1);
            idx = path.IndexOf(MyStorage + "\\", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
                return path.Substring(idx + MyStorage.Length);
            return null;
        }
    }
}
