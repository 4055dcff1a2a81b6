/*
 * Pairs a cached file's FileInfo with a status and a caller-set UTC modification time.
 */
using System.IO;

namespace WebDAVProxyCore.Util
{
    public class CacheFile
    {
        public CacheFile(FileInfo fi)
        {
            File = fi;

        }

        public CacheStatus Status;

        public FileInfo File { get; set; }

        public System.DateTime LastModifyTimeUtc { get; set; }
    }
}
