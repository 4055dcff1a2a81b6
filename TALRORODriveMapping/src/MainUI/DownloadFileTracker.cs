/*
 * Keeps a process-wide, thread-safe record of download paths, each with the local time it was
 * added, keyed without regard to letter case. Callers add a path when a download starts and remove
 * it when done. The parent-path queries let other code check whether any tracked path sits under
 * the same folder as a given path. The single shared instance lives in DownloadFileTrackerHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// Pairs a tracked path with the local time it was registered; the time is set in the
    /// constructor.
    /// </summary>
    public class DownloadFileInfo
    {
        private string filePath;
        private DateTime downloadTime;

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        public DateTime DownloadTime
        {
            get { return downloadTime; }
            set { downloadTime = value; }
        }

        public DownloadFileInfo(string path)
        {
            FilePath = path;
            DownloadTime = DateTime.Now;
        }
    }

    public class DownloadFileTracker
    {
        /// <summary>
        /// OrdinalIgnoreCase keys mean paths differing only in letter case share one entry; the
        /// concurrent dictionary lets threads add, remove and enumerate without extra locking.
        /// </summary>
        private ConcurrentDictionary<string, DownloadFileInfo> downloadDict;

        public DownloadFileTracker()
        {
            downloadDict = new ConcurrentDictionary<string, DownloadFileInfo>(StringComparer.OrdinalIgnoreCase);
        }

        public void Add(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            DownloadFileInfo info = new DownloadFileInfo(path);
            // Re-adding an existing path replaces its entry with the new one, which resets
            // DownloadTime to now.
            downloadDict.AddOrUpdate(path, info, (key, oldValue) => info);
            LogUtil.LogInfo(string.Format("DownloadFileTracker: Added download path '{0}', total {1} downloading files", path, downloadDict.Count));
        }

        public bool Contains(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return downloadDict.ContainsKey(path);
        }

        /// <summary>
        /// Returns the stored path, which keeps the letter case used when it was first added, so it
        /// can differ from the argument; gives an empty string when the path is absent.
        /// </summary>
        public string GetFilePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            DownloadFileInfo info;
            if (downloadDict.TryGetValue(path, out info))
            {
                return info.FilePath;
            }
            return "";
        }

        public void Remove(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            DownloadFileInfo info;
            if (downloadDict.TryRemove(path, out info))
            {
                LogUtil.LogInfo(string.Format("DownloadFileTracker: Removed download path '{0}', total {1} downloading files", path, downloadDict.Count));
            }
        }

        public List<string> GetAllPaths()
        {
            List<string> ret = new List<string>();
            // Enumerating is allowed while other threads add or remove entries, though those
            // changes may or may not show up; the returned list is a new one.
            foreach (var kvp in downloadDict)
            {
                ret.Add(kvp.Key);
            }
            return ret;
        }

        /// <summary>
        /// Turns forward slashes into backslashes and cuts at the last backslash. Examples:
        /// "C:\a\b.txt" gives "C:\a"; "\\server" gives "\\"; "\x" and a name with no separator both
        /// give "\".
        /// </summary>
        private string GetParentPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return "";
            string p = fullPath.Replace("/", "\\");
            string separator = "\\";
            int idx = p.LastIndexOf(separator);
            if (idx == 1 && p.StartsWith("\\\\")) return "\\\\";
            if (idx >= 0)
            {
                string v = p.Substring(0, idx);
                if (v == "") return "\\";
                return v;
            }
            return "\\";
        }

        public bool HasDownloadInParentPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            
            string parentPath = GetParentPath(fullPath);
            // The trailing separator makes the prefix test match whole folder names, so parent
            // "C:\a" matches "C:\a\x.txt" but not "C:\ab\x.txt". Keys in nested subfolders also
            // match, and keys are compared as stored, without slash conversion.
            string parentPathWithSeparator = parentPath.EndsWith("\\") ? parentPath : parentPath + "\\";

            foreach (var kvp in downloadDict)
            {
                if (kvp.Key.StartsWith(parentPathWithSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    LogUtil.LogInfo("DownloadFileTracker: Found downloading file '" + kvp.Key + "' in parent path '" + parentPathWithSeparator + "' of '" + fullPath + "'");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same matching as HasDownloadInParentPath, but collects every match instead of
        /// stopping at the first.
        /// </summary>
        public List<string> GetDownloadsInParentPath(string fullPath)
        {
            List<string> ret = new List<string>();
            if (string.IsNullOrEmpty(fullPath)) return ret;

            string parentPath = GetParentPath(fullPath);
            string parentPathWithSeparator = parentPath.EndsWith("\\") ? parentPath : parentPath + "\\";

            foreach (var kvp in downloadDict)
            {
                if (kvp.Key.StartsWith(parentPathWithSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    ret.Add(kvp.Key);
                }
            }
            return ret;
        }

        public void Clear()
        {
            // The count is read before clearing so the log can report how many entries were
            // dropped.
            int oldCount = downloadDict.Count;
            downloadDict.Clear();
            LogUtil.LogInfo(string.Format("DownloadFileTracker: Cleared all {0} download paths", oldCount));
        }
    }

    /// <summary>
    /// Holds the one shared tracker; the private constructor keeps the class from being
    /// instantiated.
    /// </summary>
    public sealed class DownloadFileTrackerHelper
    {
        private DownloadFileTrackerHelper()
        {

        }

        public readonly static DownloadFileTracker downloadTracker = new DownloadFileTracker();
    }
}
