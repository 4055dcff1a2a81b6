using System;
using System.IO;
using System.Linq;

namespace TALRORO.Common.Util
{
    public class APIFileHelper
    {
        private static readonly string[] CompressedExtensions =
        {
            ".zip", ".rar", ".7z", ".gz", ".tgz", ".bz2", ".xz", ".cab",
            ".jpg", ".jpeg", ".png", ".gif", ".mp3", ".mp4", ".avi", ".mkv", ".mov", ".wmv",
            ".docx", ".xlsx", ".pptx"
        };

        /// <summary>
        /// False for file types that are compressed already (archives, images, media, Office
        /// Open XML), where compressing again gains nothing.
        /// </summary>
        public static bool IsCompressable(string fileName)
        {
            string ext = Path.GetExtension(fileName ?? "");
            return !CompressedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }
    }
}
