/*
 * Rewrites a Windows path so reserved characters in each directory and file-name segment are
 * replaced by fixed marker strings, while the drive or share root is kept as it is. The menu
 * classes call it before packing a path into a '|'-separated command payload.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelnoVo
{
    public static class PathSanitizer
    {
        /// <summary>
        /// Replacement values use only '_', '-' and letters, none of which is a key, so the order
        /// in which replacements run cannot change the result.
        /// </summary>
        private static readonly Dictionary<string, string> UploadMappingDict = new Dictionary<string, string>
            {
                {":","_-ColN"},
                {"*","_-StaR"},
                {"\\","_-BslA"},
                {"/","_-FslA"},
                {"?","_-QstN"},
                {"\"","_-DbqT"},
                {"|","_-PipE"},
                {">","_-GteR"},
                {"<","_-LesS"},
            };

        // Full Windows path (drive + directories)
        public static string SanitizeWindowsPath(string path)
        {
            // Null, empty and whitespace-only input is returned unchanged.
            if (string.IsNullOrWhiteSpace(path))
                return path;

            char[] invalidChars = Path.GetInvalidPathChars();
            // The probe swaps characters from GetInvalidPathChars for '_' before GetPathRoot sees
            // the path. Only the root's length comes from the probe, and the root text itself is
            // cut from the original path.
            string probe = new string(Array.ConvertAll(path.ToCharArray(), c => Array.IndexOf(invalidChars, c) >= 0 ? '_' : c));
            string root = path.Substring(0, (Path.GetPathRoot(probe) ?? string.Empty).Length); // e.g. "C:\" or "\\server\share\"
            string rest = path.Substring(root.Length);             // directories + filename

            // Empty entries are dropped, so doubled and trailing separators vanish and '/' becomes
            // '\'. For example, C:\a:b//c?.txt\ gives root C:\ and segments a:b and c?.txt, so the
            // result is C:\a_-ColNb\c_-QstN.txt.
            var segments = rest.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < segments.Length; i++)
            {
                foreach (var kv in UploadMappingDict)
                {
                    segments[i] = segments[i].Replace(kv.Key, kv.Value);
                }
            }
            //join with DirectorySeparatorChar
            string sanitizedPath= string.Join(Path.DirectorySeparatorChar.ToString(), segments);
            // A relative path has an empty root, so Combine returns just the joined segments.
            return Path.Combine(root, sanitizedPath);
        }
    }
}
