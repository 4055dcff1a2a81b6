using System.IO;

namespace TALRORO.Common.Util
{
    public class ImageUtil
    {
        /// <summary>
        /// Folder of cached thumbnails and previews: "ImageCache" under the cache root.
        /// </summary>
        public static string CacheDirectory
        {
            get { return Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "ImageCache"); }
        }
    }
}
