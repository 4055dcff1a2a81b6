using System.Collections.Generic;
using ShortName83;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Gives entries whose path would pass the Windows path limit an 8.3 short name in listings,
    /// and turns such short names in request paths back into the long cloud names. Mappings are
    /// kept per cloud parent folder in one ShortName83ByPathConverter.
    /// </summary>
    public class ShortNamePathUtil
    {
        /// <summary>
        /// Same limit as PROPFIND's folder check: path length plus 2 leading characters.
        /// </summary>
        private const int PathLengthLimit = 260;
        private const int LeadingChars = 2;
        private static ShortName83ByPathConverter converter = new ShortName83ByPathConverter();

        /// <summary>
        /// The entries whose path would pass the limit; path is the request path of the folder (or
        /// of the file itself when the list holds that file alone).
        /// </summary>
        private static List<ObjItem> TooLong(string path, List<ObjItem> list)
        {
            string parent = list.Count == 1 && list[0].ObjType == ObjItemType.File ? Utility.GetParentPath(path) : path;
            string prefix = parent.EndsWith("/") ? parent : parent + "/";
            return list.FindAll(item => !string.IsNullOrEmpty(item.ObjName) && prefix.Length + item.ObjName.Length + LeadingChars > PathLengthLimit);
        }

        public static bool NeedShortenFiles(string path, List<ObjItem> list)
        {
            return !string.IsNullOrEmpty(path) && list != null && TooLong(path, list).Count > 0;
        }

        public static void ShortenObjItemList(List<ObjItem> list, string path, string cloudParentDir)
        {
            foreach (ObjItem item in TooLong(path, list))
                item.ObjName = converter.ConvertToShortName(cloudParentDir, item.ObjName);
        }

        /// <summary>
        /// cloudPath is the cloud form of requestPath ("\a\b" for "/a/b"); each segment is looked
        /// up under its cloud parent and replaced by its long name when it is a known short name.
        /// </summary>
        public static string RestoreShortPathWebDav(string requestPath, string cloudPath)
        {
            if (string.IsNullOrEmpty(requestPath) || string.IsNullOrEmpty(cloudPath) || requestPath == "/")
                return requestPath;
            bool endSlash = requestPath.EndsWith("/");
            string[] segments = requestPath.Trim('/').Split('/');
            string[] cloudSegments = cloudPath.Trim('\\').Split('\\');
            // The two paths end alike; either may carry a root prefix the other lacks (share
            // roots), so segments are paired from the end.
            int offset = segments.Length - cloudSegments.Length;
            string cloudParent = cloudPath.StartsWith("\\\\") ? "\\\\" : "\\";
            bool changed = false;
            for (int j = 0; j < cloudSegments.Length; j++)
            {
                int i = j + offset;
                string longName;
                if (i >= 0 && segments[i].Length > 0 && converter.TryRestoreLongName(cloudParent, segments[i], out longName) && longName != segments[i])
                {
                    segments[i] = longName;
                    cloudSegments[j] = longName;
                    changed = true;
                }
                cloudParent = cloudParent.EndsWith("\\") ? cloudParent + cloudSegments[j] : cloudParent + "\\" + cloudSegments[j];
            }
            if (!changed)
                return requestPath;
            return "/" + string.Join("/", segments) + (endSlash ? "/" : "");
        }
    }
}
