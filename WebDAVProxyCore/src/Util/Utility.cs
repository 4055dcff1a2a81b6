/*
 * Static helpers for path handling, local caching and request processing: converting between
 * forward-slash and backslash path forms, finding parent, root and last segments, mapping remote
 * paths into a per-customer local cache folder, and creating, deleting and moving files while
 * logging failures. They also cover URL and date formatting, config-driven flags, and parsing of
 * VirtualPage<page>_<n> path segments that split large folders into pages. Most methods are
 * independent; the shared state is the filterfolders list, which ImproveFilterListInNewEngine
 * rewrites and IsSystemFile reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using System.Diagnostics;
using TALRORO.Common.Util;
using TALRORO.Common.Util.LongFile;

namespace WebDAVProxyCore.Util
{
    public static class Utility
    {
        /// <summary>
        /// Parent of a slash path, keeping a leading // share prefix. Example: "//srv/a/b"
        /// collapses to "/srv/a/b", is cut to "/srv/a", then regains the prefix as "//srv/a";
        /// "//srv" ends as "//", and a path with no slash comes back unchanged.
        /// </summary>
        public static string GetParentPath(string path)
        {
            string prex = "";
            path = path.Replace("\\", "/");
            if (path.StartsWith("//"))
            {
                prex = "//";
                // Every doubled slash is collapsed here, not just the leading pair, so the prefix
                // is stored apart and put back below.
                path = path.Replace("//", "/");
            }
            string folder_char = "/";
            string parentPath = path;
            int type_index = parentPath.LastIndexOf(folder_char);
            if (type_index >= 0)
            {
                parentPath = parentPath.Substring(0, type_index);
            }

            // Cutting at index 0, as in "/a", leaves an empty string, which becomes the root "/".
            if (parentPath == "")
                parentPath = folder_char;

            if (!string.IsNullOrEmpty(prex))
            {
                if (parentPath.Length == 1)
                {
                    parentPath = prex;
                }
                else
                {
                    parentPath = prex + parentPath.Substring(1, parentPath.Length - 1);
                }
            }

            return parentPath;
        }

        /// <summary>
        /// Backslash counterpart of GetParentPath: "\\srv\a" gives "\\srv", and "\\srv" gives the
        /// share root "\\" instead of a single backslash.
        /// </summary>
        public static string GetParentPathNormalized(string path)
        {
            string prex = "";
            path = path.Replace("/", "\\");
            string folder_char = "\\";
            string parentPath = path;
            int type_index = parentPath.LastIndexOf(folder_char);
            // A last separator at index 1 in a path starting with two backslashes means only the
            // share root is left.
            if (type_index == 1 && parentPath.StartsWith(@"\\"))
            {
                parentPath = @"\\";
            }
            else if (type_index >= 0)
            {
                parentPath = parentPath.Substring(0, type_index);
            }

            if (parentPath == "")
                parentPath = folder_char;

            if (!string.IsNullOrEmpty(prex))
            {
                if (parentPath.Length == 1)
                {
                    parentPath = prex;
                }
                else
                {
                    parentPath = prex + parentPath.Substring(1, parentPath.Length - 1);
                }
            }

            return parentPath;
        }

        /// <summary>
        /// True only for paths beginning with two backslashes; null and empty give false.
        /// </summary>
        public static bool IsSharePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            string normalPath = @"\\";
            if (path.IndexOf(normalPath, 0) != 1 && path.StartsWith(@"\\"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a remote path into the local cache tree &lt;cache root from
        /// ReqCache&gt;\LocalCache\&lt;custID&gt;\..., creating those folders and the file's parent
        /// folder as needed, and returns the result with backslashes. Example: "//x/y.txt" for
        /// customer 7 becomes ...\LocalCache\7\My Storage\WellaNoShare\x\y.txt, while "/x/y.txt"
        /// becomes ...\LocalCache\7\My Storage\x\y.txt.
        /// </summary>
        public static string GetLocalPath(string path, long custID)
        {
            path = path.Replace("\\", "/");
            string localDirPath = Path.Combine(ReqCache.GetCacheRootFolderWithConfig(null), "LocalCache");
            if (!LongDirectory.Exists(localDirPath))
                LongDirectory.CreateDirectory(localDirPath);

            localDirPath = Path.Combine(localDirPath, custID.ToString());
            if (!LongDirectory.Exists(localDirPath))
                LongDirectory.CreateDirectory(localDirPath);

            // The leading slashes are dropped so that Path.Combine does not treat the path as
            // rooted and discard localDirPath.
            if (path.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                path = "My Storage/WellaNoShare/" + path.Substring(2, path.Length - 2);
            }
            else if (path.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                path = "My Storage/" + path.Substring(1, path.Length - 1);
            }
            string tempLocalPath = Path.Combine(localDirPath, path);
            var localParentPath = GetParentPath(tempLocalPath);
            localParentPath = localParentPath.Replace("/", "\\");
            // Failure to create the parent folder is ignored; the path is returned regardless.
            try
            {
                if (!LongDirectory.Exists(localParentPath))
                    LongDirectory.CreateDirectory(localParentPath);
            }
            catch
            {

            }
            tempLocalPath = tempLocalPath.Replace("/", "\\");
            return tempLocalPath;
        }

        /// <summary>
        /// Parent using the platform separator; a value equal to its own Path.GetPathRoot result
        /// comes back unchanged rather than being cut.
        /// </summary>
        public static string GetLocalParentPath(string path)
        {
            string folder_char = Path.DirectorySeparatorChar.ToString();
            if (Path.GetPathRoot(path) == path)
            {
                return path;
            }
            string parentPath = path;
            int type_index = parentPath.LastIndexOf(folder_char);
            if (type_index >= 0)
            {
                parentPath = parentPath.Substring(0, type_index);
            }

            if (parentPath == "")
                parentPath = folder_char;

            return parentPath;
        }

        /// <summary>
        /// Returns the folder part of a path: if the last /-segment contains a dot after its first
        /// character it is taken as a file and its parent is returned, otherwise the path itself.
        /// Example: "/docs/a.txt" gives "/docs", while "/docs/.cfg" stays unchanged.
        /// </summary>
        public static string GetCachePath(string path)
        {
            string folder = path;
            int index = path.LastIndexOf("/");
            // A slash at index 0 is not used to split, so "/a.txt" tests the whole string, whose
            // dot is still past index 0, and gives the parent "/".
            if (index > 0)
            {
                folder = path.Substring(index + 1);
            }

            if (folder.IndexOf(".") > 0)
            {
                path = GetParentPath(path);
            }
            return path;
        }

        public static void TrytoCreateCacheFolder(string folderPath)
        {
            if (LongDirectory.Exists(folderPath))
                return;
            LongDirectory.CreateDirectory(folderPath);
        }
        /// <summary>
        /// Substrings that mark a path segment as a system or temporary item for IsSystemFile;
        /// ImproveFilterListInNewEngine swaps in a new array with or without ".tmp".
        /// </summary>
        private static string[] filterfolders = new string[] { "desktop.ini", "favicon.ico", "AutoRun.inf", "thumbs.db", "~$", ".BK!" };
        /// <summary>
        /// Last segment of a path after normalizing to backslashes, ignoring one trailing
        /// separator: "/a/b/" gives "b", "abc" gives "abc", and null, empty or a lone separator
        /// give null.
        /// </summary>
        public static string GetThisName(string fileOrFolderPath)
        {
            if (fileOrFolderPath == null || fileOrFolderPath.Length == 0)
                return null;

            fileOrFolderPath = fileOrFolderPath.Replace("/", "\\");
            if (fileOrFolderPath == "\\")
                return null;

            if (fileOrFolderPath[fileOrFolderPath.Length - 1] == '\\')
                fileOrFolderPath = fileOrFolderPath.Substring(0, fileOrFolderPath.Length - 1);

            int index = fileOrFolderPath.LastIndexOf('\\');

            return fileOrFolderPath.Substring(index + 1);
        }

        /// <summary>
        /// Leading separators are trimmed from path2 because Path.Combine returns path2 alone when
        /// it is rooted; with the trim, "C:\base" and "/x/y" give "C:\base\x\y".
        /// </summary>
        public static string CombinePath(string path1, string path2)
        {
            path1 = path1.Replace("/", "\\");
            path2 = path2.Replace("/", "\\");
            path2 = path2.TrimStart(new char[] { '\\' });
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Opens a new, empty file for writing with FileShare.None and hands the stream to the
        /// caller, who must dispose it. An existing file is deleted first, otherwise the parent
        /// folder is created; a failed delete is only logged by DeleteFile.
        /// </summary>
        public static FileStream CreateFile(string path)
        {
            if (LongFile.Exists(path))
            {
                DeleteFile(path);
            }
            else
            {
                string parentPath = GetLocalParentPath(path);
                TrytoCreateCacheFolder(parentPath);
            }
            return LongFile.Open(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// Deletes without throwing: null or empty names are ignored and any exception is logged
        /// with the path and stack trace, so callers cannot tell whether the file is gone.
        /// </summary>
        public static void DeleteFile(string file)
        {
            if (string.IsNullOrEmpty(file))
                return;

            try
            {
                LongFile.Delete(file);
            }
            catch (Exception e)
            {
                string error = file + "   ----    " + e.Message + " --- " + e.StackTrace;
                LogUtil.LogError(error);
            }
        }

        /// <summary>
        /// As in DeleteFile, exceptions are logged and swallowed; the caller gets no signal that
        /// the move failed.
        /// </summary>
        public static void MoveFile(string srcFile, string destFile)
        {
            try
            {
                LongFile.Move(srcFile, destFile);
            }
            catch (Exception e)
            {
                string error = "src=" + srcFile + ", dest=" + destFile + " " + e.Message + " --- " + e.StackTrace;
                LogUtil.LogError(error);
            }
        }

        /// <summary>
        /// The "B" format wraps the 32 hex digits and hyphens in braces.
        /// </summary>
        public static string GetGUIDString()
        {
            Guid g = Guid.NewGuid();
            return g.ToString("B");
        }

        /// <summary>
        /// Treats dt as local time, shifts it by the current zone's offset for that moment, and
        /// writes the sortable seconds-precision form with a Z suffix. Example: 10:00:00 local at
        /// UTC+8 becomes 02:00:00 followed by Z.
        /// </summary>
        public static string GetUTCDateString(DateTime dt)
        {
            dt = dt - TimeZone.CurrentTimeZone.GetUtcOffset(dt);
            string strTime = dt.ToString("s") + "Z";
            return strTime;
        }

        /// <summary>
        /// Same shift to UTC; the "r" (RFC 1123) format only prints the value with a GMT suffix and
        /// does not convert it, which is why the offset is subtracted first.
        /// </summary>
        public static string GetGMTDateString(DateTime dt)
        {
            dt = dt - TimeZone.CurrentTimeZone.GetUtcOffset(dt);
            string strTime = dt.ToString("r");
            return strTime;
        }

        /// <summary>
        /// Truncates each value to whole seconds before comparing, so 12:00:00.900 and 12:00:00.100
        /// compare equal (0); the sign of the result follows DateTime.Compare.
        /// </summary>
        public static int CompareTimeIgnoreMilliseconds(DateTime t1, DateTime t2)
        {
            DateTime dt1 = t1.AddTicks(-(t1.Ticks % TimeSpan.TicksPerSecond));
            DateTime dt2 = t2.AddTicks(-(t2.Ticks % TimeSpan.TicksPerSecond));
            return DateTime.Compare(dt1, dt2);
        }

        /// <summary>
        /// if the config file specified lock the current file type, return true
        /// </summary>
        /// <param name="fileType"></param>
        /// <returns></returns>
        public static bool AllowToLockFile(string fileType, ConstructDataSet dataSet)
        {
            try
            {
                if (dataSet == null || string.IsNullOrEmpty(fileType))
                    return false;
                // The feature is off unless EnableAutoLockFileType equals "true" ignoring case;
                // then the |-separated list in AutoLockFileType is matched whole and
                // case-insensitively. Example: "docx|XLSX" with fileType "xlsx" returns true,
                // while "xls" returns false.
                string EnableAutoLockFileType = dataSet.configHelper.GetValue("EnableAutoLockFileType");
                if (string.IsNullOrEmpty(EnableAutoLockFileType))
                    return false;

                if (string.Compare(EnableAutoLockFileType, "true", true) == 0)
                {
                    string lockFileType = dataSet.configHelper.GetValue("AutoLockFileType");
                    if (!string.IsNullOrEmpty(lockFileType))
                    {
                        LogUtil.LogInfo("Utility lock file type:" + lockFileType);
                        string[] lockFileTypes = StringUtil.StrToStrArray(lockFileType, "|");
                        foreach (string t in lockFileTypes)
                        {
                            if (string.Compare(t, fileType, true) == 0)
                                return true;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure while reading config is logged and treated as not lockable.
                LogUtil.LogError("Failed to check lock file type. " + e.Message + " " + e.StackTrace);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Percent-escapes the text before wrapping it in CDATA, so the receiver must unescape the
        /// section's content to get the original text back.
        /// </summary>
        public static string EncodingXMLContent(string content)
        {
            return @"<![CDATA["
            + Uri.EscapeDataString(content)
            + @"]]>";
        }

        /// <summary>
        /// "%" is replaced first so the percent signs added by later replacements are not escaped
        /// again: "a%b c" becomes "a%25b%20c". All other characters pass through.
        /// </summary>
        public static string EncodingURL(string url)
        {
            return url.Replace("%", "%25")
                .Replace("&", "%26")
                .Replace("#", "%23")
                .Replace(" ", "%20");
        }
        public static string EncodingURLPath(string url)
        {
            try
            {
                // Uri.EscapeUriString leaves #, & and ; as they are because they are legal in a
                // URI, so they are escaped afterwards to keep them part of the path.
                url = Uri.EscapeUriString(url);
                url = url.Replace("#", "%23");
                url = url.Replace("&", "%26");
                url = url.Replace(";", "%3b");
                return url;
            }
            catch (Exception e)
            {
                // Any failure falls back to the narrower EncodingURL escaping.
                LogUtil.LogError(e);
                return EncodingURL(url);
            }
        }
        /// <summary>
        /// Reverses EncodingURLPath; the ; escape is matched in both letter cases before the
        /// remaining escapes are decoded by Uri.UnescapeDataString. Null or empty input gives an
        /// empty string.
        /// </summary>
        public static string DecodingURLPath(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                    return string.Empty;

                url = url.Replace("%23", "#");
                url = url.Replace("%26", "&");

                url = url.Replace("%3b", ";");
                url = url.Replace("%3B", ";");

                return Uri.UnescapeDataString(url);
            }
            catch (Exception e)
            {
                LogUtil.LogError(e);
                return DecodingURL(url);
            }
        }

        /// <summary>
        /// Reverses EncodingURL; "%25" is decoded last so an escaped percent is not combined into a
        /// new escape: "%2526" becomes the literal "%26", not "&amp;".
        /// </summary>
        public static string DecodingURL(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;
            url = url.Replace("%26", "&")
               .Replace("%23", "#")
               .Replace("%20", " ")
               .Replace("%25", "%");
            return url;
        }


        /// <summary>
        /// to check whether the current path is file or folder 
        /// </summary>
        /// <param name="requestPath"></param>
        /// <returns></returns>
        public static bool isFile(string requestPath)
        {
            // Judges by name only: a path counts as a file when FileSystemUtil finds an extension
            // of at most 10 characters; a longer or missing one means a folder.
            string fileExt = FileSystemUtil.GetFileExtension(requestPath);
            if (string.IsNullOrEmpty(fileExt))
                return false;
            if (fileExt.Count() > 10)
                return false;

            return true;
        }

        /// <summary>
        /// Splits on slashes after normalizing backslashes, and returns true when any segment
        /// contains any filterfolders entry, ignoring case. Example: "/docs/~$report.docx" matches
        /// "~$", and "/a/Thumbs.db" matches "thumbs.db".
        /// </summary>
        public static bool IsSystemFile(string requestPath)
        {
            requestPath = requestPath.Replace("\\", "/");
            var folderStrs = requestPath.Split('/');
            if (folderStrs == null || folderStrs.Length == 0)
                return false;

            foreach (var filter in filterfolders)
            {
                foreach (var folder in folderStrs)
                {
                    if (folder.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Last mode applied by ImproveFilterListInNewEngine; -1 until the first call.
        /// </summary>
        private static int tag = -1;
        /// <summary>
        /// Mode 0 adds ".tmp" to the filter list and mode 1 removes it; other values change
        /// nothing. A repeated call with the same mode skips the rebuild through tag, and the list
        /// is replaced by a new array rather than edited in place.
        /// </summary>
        public static void ImproveFilterListInNewEngine(int passedTag)
        {
            if (passedTag == 0)
            {
                if (tag != 0 && filterfolders.Contains(".tmp") == false)
                {
                    var tList = filterfolders.ToList();
                    tList.Add(".tmp");
                    filterfolders = tList.ToArray();
                }
                tag = 0;
                return;
            }
            if (passedTag == 1)
            {
                if (tag != 1 && filterfolders.Contains(".tmp") == true)
                {
                    var t = new List<string>();
                    foreach (var filter in filterfolders)
                    {
                        if (string.Compare(filter, ".tmp", true) != 0)
                            t.Add(filter);
                    }
                    filterfolders = t.ToArray();
                }
                tag = 1;
                return;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="filePath" >"\\drivehqshare\\folder\\Servers.txt"</param>
        /// <returns name="returnstring" >"\\folder\\Servers.txt"</returns>
        public static string ConvertWellaNoSharePathToShortPath(string filePath)
        {
            // After separators become backslashes, a path starting with either recognized prefix,
            // matched ignoring case, loses that prefix and one trailing backslash and is returned
            // in share form; other paths are only normalized.
            filePath = filePath.Replace("/", "\\");
            if (filePath.ToLower().StartsWith("\\drivehqshare", StringComparison.OrdinalIgnoreCase) ||
                filePath.ToLower().StartsWith("\\sharedtome", StringComparison.OrdinalIgnoreCase))
            {
                if (filePath.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
                    filePath = filePath.Substring(0, filePath.Length - 1);

                string startStr = @"\drivehqshare";
                if (filePath.ToLower().StartsWith("\\drivehqshare", StringComparison.OrdinalIgnoreCase))
                    startStr = @"\drivehqshare";
                else//sharedtome
                    startStr = @"\sharedtome";


                filePath = filePath.Substring(startStr.Length);
                // Whatever follows the prefix is padded to exactly two leading backslashes: "\x"
                // gets one more, a bare "x" gets both, and "\\x" is kept.
                if (filePath.StartsWith(@"\\"))
                    return filePath;
                else if (filePath.StartsWith(@"\"))
                    return @"\" + filePath;
                else
                    return @"\\" + filePath;
            }
            return filePath;
        }

        /// <summary>
        /// "\\folder\\a\\Servers.txt" to "\\folder\\a"
        /// a path not starting with "\\" to "\"
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetRootPath(string filePath)
        {
            // Keeps the first two segments of a share path: "\\srv\docs\x\y.txt" finds separators
            // at 5 and 10 and gives "\\srv\docs"; "\\srv\docs" keeps its single second segment,
            // and "\\srv", with no further separator, comes back unchanged.
            if (filePath.StartsWith(@"\\"))
            {
                int t = filePath.IndexOf(@"\", 2);
                if (t > 0)
                {
                    string row1 = filePath.Substring(2, t - 2);
                    int t2 = filePath.IndexOf(@"\", t + 1);
                    string row2;
                    if (t2 > 0)
                        row2 = filePath.Substring(t + 1, t2 - t - 1);
                    else
                        row2 = filePath.Substring(t + 1);

                    return @"\\" + row1 + "\\" + row2;
                }
                else
                    return filePath;
            }
            else
                return @"\";
        }

        /// <summary>
        /// Extension method that counts two times as equal when year, month, day, hour, minute and
        /// second all match; milliseconds and DateTimeKind are not compared.
        /// </summary>
        public static bool CompareWith(this DateTime dt1, DateTime dt2)
        {
            if (dt1.Second == dt2.Second && dt1.Minute == dt2.Minute && dt1.Day == dt2.Day && dt1.Hour == dt2.Hour && dt1.Month == dt2.Month && dt1.Year == dt2.Year)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Re-indents an XML string through XmlDocument and an indented UTF-8 XmlTextWriter,
        /// reading the bytes back as text. Malformed XML gives an empty string because XmlException
        /// is caught; other exceptions propagate.
        /// </summary>
        public static string FormatXML(string xml)
        {
            string outInfo = "";
            MemoryStream rtnStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(rtnStream, Encoding.UTF8);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
                writer.Formatting = System.Xml.Formatting.Indented;
                doc.WriteContentTo(writer);
                writer.Flush();
                rtnStream.Flush();
                // The stream is rewound so the reader starts at the written content rather than at
                // its end.
                rtnStream.Position = 0;
                outInfo = new StreamReader(rtnStream).ReadToEnd();
            }
            catch (XmlException)
            {
            }
            rtnStream.Close();
            writer.Close();

            return outInfo;
        }
        //if cannot find the splitpath, return empty string
        public static string SubPath(string fullPath, string splitPath)
        {
            if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(splitPath))
                return "";
            try
            {
                // Matches the first occurrence ignoring case and returns what follows it:
                // SubPath("/Root/Docs/a.txt", "/docs") gives "/a.txt". Null or empty arguments
                // also give an empty string.
                int pos = fullPath.IndexOf(splitPath, StringComparison.OrdinalIgnoreCase);
                if (pos != -1)
                {
                    return fullPath.Substring(pos + splitPath.Length);
                }

            }
            catch (Exception)
            {
            }
            return "";
        }
        /// <summary>
        /// Drops exactly one leading backslash but keeps a lone single or double backslash; null or
        /// empty give null. Example: "\a\b" becomes "a\b".
        /// </summary>
        public static string RemovePathBackslashAtBegin(string path) 
        {
            if (string.IsNullOrEmpty(path))
                return null;
            try
            {
                if (path != "\\" && path !="\\\\" && path.StartsWith("\\") && path.Length>=2)
                {
                    path = path.Substring(1);
                }
                return path;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Removes one trailing backslash, leaving a lone single or double backslash untouched;
        /// null or empty give null. Example: "C:\dir\" becomes "C:\dir".
        /// </summary>
        public static string RemovePathBackslashAtEnd(string path) 
        {
            if (string.IsNullOrEmpty(path))
                return null;

            if (path != "\\" && path != "\\\\" && path.EndsWith("\\"))
            {
                path = path.Remove(path.Length - 1);
            }
            return path;
        }

        /// <summary>
        /// Finds the first segment shaped VirtualPage&lt;page&gt;_&lt;n&gt; with page at least 1,
        /// reports the page through groupIndex, and returns true with realPath set to the path
        /// without that segment. Example: "/docs/VirtualPage3_2000/a.txt" gives groupIndex 3 and
        /// realPath "/docs/a.txt". On false, realPath is "/" for empty or root input, the untouched
        /// original when the text VirtualPage is absent (case-sensitive), or the normalized path
        /// when no segment fully matches.
        /// </summary>
        public static bool TryResolveVirtualGroupPagePath(
            string originalPath,
            out string realPath,
            out int groupIndex)
        {
            // Defaults are set first so every return path, the catch included, leaves both out
            // values assigned.
            realPath = "/";
            groupIndex = -1;

            try
            {
                if (string.IsNullOrEmpty(originalPath))
                    return false;

                // 统一路径分隔符与首尾斜杠
                string normalized = originalPath.Replace('\\', '/').Trim();
                if (normalized.StartsWith("/"))
                    normalized = normalized.Substring(1);
                if (normalized.EndsWith("/"))
                    normalized = normalized.Substring(0, normalized.Length - 1);

                if (string.IsNullOrEmpty(normalized))
                {
                    realPath = "/";
                    return false;
                }

                // 虚拟前缀
                string prefix = "VirtualPage";

                // The containment test uses the raw original path, and returning it here keeps its
                // own separators and slashes.
                if (!originalPath.Contains(prefix))
                {
                    realPath = originalPath;
                    groupIndex = -1;
                    return false;
                }

                // 按 '/' 分段，忽略空段（处理连续斜杠）
                string[] segments = normalized.Split(
                    new[] { '/' },
                    StringSplitOptions.RemoveEmptyEntries);

                int virtIndex = -1;

                // 查找符合规则的虚拟页段：VirtualPage<下划线分隔的多个数字>
                for (int i = 0; i < segments.Length; i++)
                {
                    string seg = segments[i];

                    if (seg.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        // 末尾必须是 "_<group_start_index>"，格式：前缀 + "<page>_<groupIndex>"
                        // 使用正则校验整段字符串：
                        // ^VirtualPage(\d+)_(\d+)$
                        string pattern = "^" + Regex.Escape(prefix) + @"(\d+)_(\d+)$";
                        Match m = Regex.Match(seg, pattern);
                        if (m.Success)
                        {
                            // 第一个分组是页码 pageNumber，第二个分组是起始行号 groupIndex
                            int pageNumber;
                            // A page of 0 does not qualify, so the search moves on to later
                            // segments; the second number is checked by the pattern but not
                            // returned.
                            if (int.TryParse(m.Groups[1].Value, out pageNumber) && pageNumber >= 1)
                            {
                                virtIndex = i;
                                groupIndex = pageNumber; // 将页码当作组号返回
                                break;
                            }
                        }
                    }
                }

                // 未找到虚拟段
                if (virtIndex == -1)
                {
                    // Segments were split with empty entries removed, so doubled slashes collapse
                    // here: "a//b" comes back as "/a/b".
                    realPath = "/" + string.Join("/", segments);
                    return false;
                }

                // 去掉虚拟段，拼出真实路径
                List<string> realSegments = new List<string>();
                for (int i = 0; i < virtIndex; i++)
                    realSegments.Add(segments[i]);
                for (int i = virtIndex + 1; i < segments.Length; i++)
                    realSegments.Add(segments[i]);

                // Removing the only segment, as in "/VirtualPage1_0", leaves the root "/".
                realPath = realSegments.Count == 0
                    ? "/"
                    : "/" + string.Join("/", realSegments);

                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as no virtual segment; realPath keeps whatever
                // was last assigned.
                LogUtil.LogError(ex.Message + " --- " + ex.StackTrace);
                groupIndex = -1;
                return false;
            }
        }

        /// <summary>
        /// Enabled for any non-empty value other than "false" (ignoring case), so "0" or "no" still
        /// enable it, while a missing value disables it. The value is logged on every call.
        /// </summary>
        public static bool IsSupportVirtualGroupPage(ConstructDataSet dataSet)
        {
            string EnableVirtualGroupPage = dataSet.configHelper.GetValue("EnableVirtualGroupPage");
            if (string.IsNullOrEmpty(EnableVirtualGroupPage))
            {
                LogUtil.LogInfo("EnableVirtualGroupPage is empty");
                return false;
            }

            LogUtil.LogInfo("EnableVirtualGroupPage:" + EnableVirtualGroupPage);
            if (string.Compare(EnableVirtualGroupPage, "false", true) == 0)//ignore case
                return false;

            return true;
        }

        /// <summary>
        /// Falls back to 2000 when there is no data set, no value, a non-integer value or one not
        /// above zero: "abc" and "-5" give 2000, "500" gives 500.
        /// </summary>
        public static int GetVirtualGroupPageSize(ConstructDataSet dataSet)
        {
            if (dataSet == null)
                return 2000;

            string v = dataSet.configHelper.GetValue("VirtualGroupPageSize");
            if (string.IsNullOrEmpty(v))
                return 2000;

            int parsed;
            if (!int.TryParse(v, out parsed) || parsed <= 0)
                parsed = 2000;

            return parsed;
        }

        /// <summary>
        /// Same fallback rules as GetVirtualGroupPageSize, with 3500 as the default.
        /// </summary>
        public static int GetVirtualGroupMinFileCount(ConstructDataSet dataSet) 
        {
            if (dataSet == null)
                return 3500;

            string v = dataSet.configHelper.GetValue("VirtualGroupMinFileCount");
            if (string.IsNullOrEmpty(v))
                return 3500;

            int parsed;
            if (!int.TryParse(v, out parsed) || parsed <= 0)
                parsed = 3500;

            return parsed;
        }

        /// <summary>
        /// Checks only the last segment after trailing separators are trimmed:
        /// "/a/VirtualPage2_4000/" is true, while "/a/VirtualPage2_4000/b.txt" is false. Any digits
        /// pass, including page 0, which TryResolveVirtualGroupPagePath does not accept.
        /// </summary>
        public static bool IsPathEndingWithVirtualGroup(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // GetFileName 只作用于最后一段路径，趁机去掉结尾的 \ 或 /
            string lastSegment = System.IO.Path.GetFileName(
                path.TrimEnd(System.IO.Path.DirectorySeparatorChar,
                             System.IO.Path.AltDirectorySeparatorChar));

            // 正则：VirtualPage 后跟数字，再加 “_” 和数字，整体到末尾
            string prefix = "VirtualPage";
            string pattern = "^" + Regex.Escape(prefix) + @"\d+_\d+$";

            return Regex.IsMatch(lastSegment, pattern);
        }

        /// <summary>
        /// Drops the first segment that fully matches VirtualPage&lt;digits&gt;_&lt;digits&gt; and
        /// rejoins the rest with the platform separator, so mixed separators come out uniform even
        /// when nothing is removed. Example on Windows: "/a/VirtualPage1_0/b" splits into "", "a",
        /// the page segment and "b", and returns "\a\b"; the empty first segment keeps the leading
        /// separator.
        /// </summary>
        public static string RemoveVirtualPageSegment(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            // 1. 统一拿到当前操作系统的路径分隔符
            string sep = Path.DirectorySeparatorChar.ToString();

            // 2. 拆分段；这里用正则支持 既有 '/' 又有 '\' 的情况
            var segments = Regex.Split(path, @"[\\/]");

            var result = new List<string>();
            bool removed = false;            // 只删第一段虚拟页段
            string prefix = "VirtualPage";

            //正则：以 VirtualPage 开始，后面若干数字，再加 “_” 和若干数字，直到结尾
            var pattern = "^" + Regex.Escape(prefix) + @"\d+_\d+$";

            foreach (var seg in segments)
            {
                if (!removed && Regex.IsMatch(seg, pattern))
                {
                    removed = true;          // 命中直接丢弃并置位
                    continue;
                }
                result.Add(seg);
            }

            // 3. 再把段落用对应平台的分隔符拼回去
            return string.Join(sep, result);
        }

        /// <summary>
        /// Extension of the last segment, with either separator recognized: "a/b.c.txt" gives
        /// ".txt". If that segment holds characters invalid in file names, the manual scan in
        /// GetFileExtension is used instead of Path.GetExtension.
        /// </summary>
        public static string GetExtension(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            int slashIndex = Math.Max(path.LastIndexOf('\\'),
                                      path.LastIndexOf('/'));
            string fileName = slashIndex >= 0
                              ? path.Substring(slashIndex + 1)
                              : path;

            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return GetFileExtension(path);
            }

            return Path.GetExtension(fileName);
        }

        /// <summary>
        /// Returns the text from the last dot only when that dot lies in the last segment and is
        /// not the final character: "dir.v1/file" gives empty because its dot is before the
        /// separator, and "file." gives empty as well.
        /// </summary>
        public static string GetFileExtension(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // 先定位最后一节，防止把目录名里的点误当后缀
            int lastSep = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            int dot = path.LastIndexOf('.');

            // 必须存在点且点位于最后一节、并且不在末尾
            if (dot < 0 || dot <= lastSep || dot == path.Length - 1)
                return string.Empty;

            return path.Substring(dot);            // 含点返回 .mp3
        }
    }

}
