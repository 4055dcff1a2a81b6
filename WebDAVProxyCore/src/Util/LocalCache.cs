/*
 * Maps cloud paths into a per-customer local cache folder, creating the root folder and its two
 * top-level subfolders when constructed.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using System;
using System.IO;

namespace WebDAVProxyCore.Util
{
    public class LocalCache
    {
        string BaseCachePath;
        public LocalCache()
        {
            string cachePath = Path.Combine(ReqCache.GetCacheRootFolder(), "LocalCache");
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }
            // The customer ID names the subfolder. With no current customer, Path.Combine gets an
            // empty segment and the LocalCache folder itself is used.
            BaseCachePath = Path.Combine(cachePath, WellaNoSystem.Instance?.Customer?.CustomerID.ToString() ?? string.Empty);
            if (!Directory.Exists(BaseCachePath))
            {
                Directory.CreateDirectory(BaseCachePath);
            }
            CreateRootAndShareFolder();
        }

        public string GetRelativeLocalPath(string cloudPath)
        {
            // A single leading slash maps into My Storage and a double one into the share folder.
            // For example, /docs/a.txt becomes My Storage/docs/a.txt, and //team/a.txt becomes the
            // share prefix followed by /team/a.txt. Other paths are combined unchanged.
            if (cloudPath.StartsWith("/", StringComparison.OrdinalIgnoreCase) && !cloudPath.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                cloudPath = "My Storage/" + cloudPath.Substring(1, cloudPath.Length - 1);
            }
            if (cloudPath.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                cloudPath = "WellaNoShare/" + cloudPath.Substring(1, cloudPath.Length - 1);
            }

            return Path.Combine(BaseCachePath, cloudPath);
        }
        /// <summary>
        /// Creates the two top-level folders that GetRelativeLocalPath maps into.
        /// </summary>
        private void CreateRootAndShareFolder()
        {
            // Create the folder and its child folder. 
            string rootPath = Path.Combine(BaseCachePath, "My Storage");
            string shareRootPath = Path.Combine(BaseCachePath, "WellaNoShare");
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }

            if (!Directory.Exists(shareRootPath))
            {
                Directory.CreateDirectory(shareRootPath);
            }
        }
    }
}
