using System;
using System.IO;
using System.Linq;

namespace TALRORO.Common.Util.LongFile
{
    /// <summary>
    /// Directory calls for paths that may pass the 260-character limit (see LongFile). Listings
    /// return full paths without the long-path prefix.
    /// </summary>
    public static class LongDirectory
    {
        public static bool Exists(string path)
        {
            return Directory.Exists(LongFile.ToLocalPath(path));
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(LongFile.ToLocalPath(path));
        }

        /// <summary>
        /// Without recursive the folder must be empty, as with Directory.Delete.
        /// </summary>
        public static void Delete(string path, bool recursive = false)
        {
            Directory.Delete(LongFile.ToLocalPath(path), recursive);
        }

        public static string[] GetFiles(string path)
        {
            return Directory.GetFiles(LongFile.ToLocalPath(path)).Select(LongFile.FromLocalPath).ToArray();
        }

        public static string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(LongFile.ToLocalPath(path)).Select(LongFile.FromLocalPath).ToArray();
        }
    }
}
