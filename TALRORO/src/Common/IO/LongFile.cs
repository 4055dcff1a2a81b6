using System;
using System.IO;

namespace TALRORO.Common.Util.LongFile
{
    /// <summary>
    /// File calls for paths that may pass the 260-character limit. On Windows a long path gets the
    /// "\\?\" prefix; elsewhere the prefix is dropped and backslashes become the native separator,
    /// so the same cache paths work on every platform.
    /// </summary>
    public static class LongFile
    {
        private const string LONG_PREFIX = @"\\?\";
        private const string LONG_UNC_PREFIX = @"\\?\UNC\";
        // Directories must leave room for an 8.3 file name, hence 248 rather than 260.
        private const int MAX_SHORT_PATH = 248;

        private static readonly bool isWindows = Path.DirectorySeparatorChar == '\\';

        /// <summary>
        /// Path as System.IO should see it on this platform.
        /// </summary>
        internal static string ToLocalPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            if (!isWindows)
            {
                if (path.StartsWith(LONG_UNC_PREFIX))
                    path = @"\\" + path.Substring(LONG_UNC_PREFIX.Length);
                else if (path.StartsWith(LONG_PREFIX))
                    path = path.Substring(LONG_PREFIX.Length);
                return path.Replace('\\', Path.DirectorySeparatorChar);
            }
            if (path.StartsWith(LONG_PREFIX))
                return path;
            // The prefix turns off path normalisation, so separators are fixed first.
            path = path.Replace('/', '\\');
            if (path.Length < MAX_SHORT_PATH || !Path.IsPathRooted(path))
                return path;
            if (path.StartsWith(@"\\"))
                return LONG_UNC_PREFIX + path.Substring(2);
            return LONG_PREFIX + path;
        }

        /// <summary>
        /// Path as callers know it: the long-path prefix removed again.
        /// </summary>
        internal static string FromLocalPath(string path)
        {
            if (path.StartsWith(LONG_UNC_PREFIX))
                return @"\\" + path.Substring(LONG_UNC_PREFIX.Length);
            if (path.StartsWith(LONG_PREFIX))
                return path.Substring(LONG_PREFIX.Length);
            return path;
        }

        public static bool Exists(string path)
        {
            return File.Exists(ToLocalPath(path));
        }

        public static void Delete(string path)
        {
            File.Delete(ToLocalPath(path));
        }

        public static void Move(string srcFile, string destFile)
        {
            File.Move(ToLocalPath(srcFile), ToLocalPath(destFile));
        }

        public static CustFileInfo GetInfo(string path)
        {
            return new CustFileInfo(path);
        }

        /// <summary>
        /// Opens the file as a CustFileStream, the mark of a stream read from the local disk.
        /// </summary>
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new CustFileStream(path, mode, access, share);
        }

        public static void SetLastWriteTime(string path, DateTime lastWriteTime)
        {
            File.SetLastWriteTime(ToLocalPath(path), lastWriteTime);
        }
    }
}
