using System;
using System.IO;
using TALRORO.Common.Util;
using TALRORO.Common.Util.LongFile;
using WebDAVProxyCore.Http;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Cache of relayed GET replies (old engine) and the cache root of the proxy. The body is
    /// written to "&lt;file&gt;.part" while it arrives; Close makes it the cached file, Delete drops it.
    /// </summary>
    public class ReqCache
    {
        private string cacheFilePath;
        private string partFilePath;
        private FileStream partStream;

        public ReqCache(HttpRequest request)
        {
            string path = (request.RequestPath ?? "/").Replace("\\", "/");
            cacheFilePath = Path.Combine(GetCacheRootFolder(), "ReqCache", request.ReqUserID.ToString(), path.TrimStart('/'));
            partFilePath = cacheFilePath + ".part";
        }

        public static string GetCacheRootFolder()
        {
            return SystemUtil.isMacOS ? WebDAVCacheDir.MacWebDAVCachePath() : WebDAVCacheDir.GetCacheRootPath();
        }

        /// <summary>
        /// Callers pass no configuration (null): the default root.
        /// </summary>
        public static string GetCacheRootFolderWithConfig(object cfg)
        {
            return GetCacheRootFolder();
        }

        /// <summary>
        /// Creates the cache root and its LocalCache folder again after they were removed or
        /// blocked (e.g. by anti-virus software).
        /// </summary>
        public static void TrytoFixCacheFolder()
        {
            try
            {
                Utility.TrytoCreateCacheFolder(GetCacheRootFolder());
                Utility.TrytoCreateCacheFolder(Path.Combine(GetCacheRootFolder(), "LocalCache"));
            }
            catch (Exception ex)
            {
                LogUtil.LogError("TrytoFixCacheFolder: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the cache size cap (bytes) in the session settings; CacheMaintenance reads it.
        /// </summary>
        public static void SetMaxCacheSize(long size)
        {
            WebDAVConfigHelper.Singleleton.SetValue("MaximumCacheSize", size.ToString());
        }

        public CacheFile GetCachedFile()
        {
            FileInfo fi = new FileInfo(cacheFilePath);
            CacheFile file = new CacheFile(fi);
            file.Status = fi.Exists ? CacheStatus.Cached : CacheStatus.NotExist;
            if (fi.Exists)
                file.LastModifyTimeUtc = fi.LastWriteTimeUtc;
            return file;
        }

        public void CreateCacheFile()
        {
            Utility.TrytoCreateCacheFolder(Path.GetDirectoryName(partFilePath));
            partStream = LongFile.Open(partFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// Called by HttpResponse for each piece of a body being cached.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (partStream != null)
                partStream.Write(buffer, offset, count);
        }

        public void Close()
        {
            if (partStream == null)
                return;
            partStream.Close();
            partStream = null;
            if (LongFile.Exists(cacheFilePath))
                LongFile.Delete(cacheFilePath);
            LongFile.Move(partFilePath, cacheFilePath);
        }

        public void Delete()
        {
            if (partStream != null)
            {
                partStream.Close();
                partStream = null;
            }
            Utility.DeleteFile(partFilePath);
        }
    }
}
