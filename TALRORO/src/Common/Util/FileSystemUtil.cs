using System;
using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Path helpers that accept both '\' and '/' as separators on every platform, plus file
    /// type checks used by the Office reopen logic.
    /// </summary>
    public class FileSystemUtil
    {
        private static readonly char[] separators = new char[] { '\\', '/' };

        private static readonly string[] reopenTypes = { ".doc", ".docx", ".docm", ".xls", ".xlsx", ".xlsm", ".ppt", ".pptx", ".pptm" };

        private static readonly string[] officeTemplateTypes = { ".dot", ".dotx", ".dotm", ".xlt", ".xltx", ".xltm", ".pot", ".potx", ".potm" };

        /// <summary>
        /// Last segment of a path or URL; trailing separators are ignored.
        /// </summary>
        public static string GetFileNameFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";
            path = path.TrimEnd(separators);
            return path.Substring(path.LastIndexOfAny(separators) + 1);
        }

        /// <summary>
        /// Extension of the file name including the dot (".txt"), or "" when there is none.
        /// </summary>
        public static string GetFileExtension(string path)
        {
            string name = GetFileNameFromPath(path);
            int pos = name.LastIndexOf('.');
            return pos < 0 ? "" : name.Substring(pos);
        }

        /// <summary>
        /// Part of fileName before the last occurrence of extSeparator (the whole name when absent).
        /// </summary>
        public static string GetFileNameWithoutExtension(string fileName, string extSeparator)
        {
            if (string.IsNullOrEmpty(fileName))
                return "";
            int pos = fileName.LastIndexOf(extSeparator, StringComparison.Ordinal);
            return pos <= 0 ? fileName : fileName.Substring(0, pos);
        }

        /// <summary>
        /// Parent folder of a path, keeping its separator style: "\a\b.txt" gives "\a", "\a" gives
        /// "\", a path without a separator gives "".
        /// </summary>
        public static string GetParnetFolderPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";
            string trimmed = path.TrimEnd(separators);
            int pos = trimmed.LastIndexOfAny(separators);
            if (pos < 0)
                return "";
            if (pos == 0)
                return trimmed.Length == 0 ? path.Substring(0, 1) : trimmed.Substring(0, 1);
            return trimmed.Substring(0, pos);
        }

        /// <summary>
        /// Deletes the file, clearing a read-only flag first. False when it could not be deleted.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("DeleteFile " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Word, Excel and PowerPoint documents, which the Mac app reopens after a move.
        /// </summary>
        public static bool IsFormatToReopen(string path)
        {
            return Array.IndexOf(reopenTypes, GetFileExtension(path).ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// Office templates (.dotx, .xltx, ...), which Office keeps open without the user editing them.
        /// </summary>
        public static bool IsOfficeTemplateFile(string path)
        {
            return Array.IndexOf(officeTemplateTypes, GetFileExtension(path).ToLowerInvariant()) >= 0;
        }
    }
}
