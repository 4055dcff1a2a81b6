/*
 * Converts between paths on locally mapped drives and the matching cloud paths. Each lookup
 * rereads the drive-to-cloud mappings through GetMappedDrives. Mapped cloud paths containing
 * "/wellanoshare" or "\drivehqshare" are rewritten to a root starting with two backslashes, and
 * converted paths are lowercased with backslash separators. CombineCloudPath and
 * RemovePathBackslash keep joined paths free of doubled or trailing separators. Several helpers
 * skip a three-character "X:\" drive prefix with Substring(3).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Policy;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using WebDAV.SQLiteClient;

namespace TALRORO.DriveMapping.MainUI.Search
{
    public class MapPathConversionHelper
    {

        /// <summary>
        /// 获取本地映射的盘/文件夹
        /// </summary>
        /// <returns></returns>
        public static List<DirInfo> GetMappedDrives()
        {
            // Called on every lookup; nothing is cached here.
            return XMLHelper.ReadXML("");
        }

        /// <summary>
        /// 从带有盘符名字的捷径格式获取盘符的系统路径
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public static string GetDrivePathFromDriveLetter(string driveLetter)
        {
            string path = driveLetter;
            // Expects a bare letter: "D" becomes "D:\", while a value that already contains ":\"
            // is returned unchanged.
            if (!driveLetter.Contains(":\\"))
            {
                path = path + ":\\";
            }
            return path;
        }

        //检查路径是否为cloud local 盘路径
        public static bool IsLocalSharePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // Matches anywhere in the path, ignoring case, not only as a prefix.
            if (path.IndexOf("/wellanoshare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (path.IndexOf("\\drivehqshare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        //检查路径是否为cloud share 盘路径
        public static bool IsCloudSharePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            //统一名字空间的根\\computer 上面的\为\\ec\god
            string str = "\\\\";
            // True for any path that begins with two backslashes, such as "\\bob\docs".
            if (path.IndexOf(str, 0) != 1 && path.StartsWith(str)) //根\\computer_name\,分享的文件夹\\computer_name\god
            {
                return true;
            }
            return false;
        }
        //转换一个映射到本地路径的云路径成为真实的云路径
        public static string ConvertMappedCloudPathToRealCloudPath(string serverPath)
        {
            if (string.IsNullOrEmpty(serverPath))
            {
                return null;
            }
            // Lowercasing comes first, so every result is lowercase. Example: "/WellaNoShare/Bob"
            // becomes "/wellanoshare/bob", then "//bob" after the prefix swap, then "\\bob" once
            // the slashes are turned.
            string strPath = serverPath.ToLower();
            if (strPath.IndexOf("/wellanoshare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The bare root has no trailing slash to consume, so it maps to "//" and then to
                // the two-backslash root.
                if (string.Compare(strPath, "/wellanoshare",true) == 0)
                {
                    strPath = strPath.Replace("/wellanoshare", "//");
                }
                else
                {
                    strPath = strPath.Replace("/wellanoshare/", "//");
                }
                strPath = strPath.Replace("/", "\\");
            }
            else if (strPath.IndexOf("\\drivehqshare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.Compare(strPath, "\\drivehqshare", true) == 0)
                {
                    strPath = strPath.Replace("\\drivehqshare", "\\\\");
                }
                else
                {
                    strPath = strPath.Replace("\\drivehqshare\\", "\\\\");
                }
                strPath = strPath.Replace("/", "\\");
            }
            else
            {
                strPath = strPath.Replace("/", "\\");
            }
            return strPath;
        }
        //是否为虚拟的文件夹，也就是根目录及共享容器
        public static bool IsVirtualFolder(string cloudPath)
        {
            // IsShareUserName decides for share containers; the two-backslash root is treated as
            // virtual too.
            if (UtilitySQLiteCommands.IsShareUserName(cloudPath) || cloudPath == "\\\\")
            {
                return true;
            }
            return false;
        }
        //把云路径与相对路径相结合
        public static string CombineCloudPath(string parentPath, string subPath)
        {
            // Examples: ("\", "docs") gives "\docs", ("\\", "bob") gives "\\bob", and ("\x", "y")
            // gives "\x\y". The result then loses one trailing backslash, so an empty subPath
            // yields the parent without a trailing separator.
            string path = "";
            //如果父目录为根目录的话
            if (parentPath == "\\" || parentPath =="\\\\")
            {
                path = parentPath + subPath;
            }
            //如果父目录直接以“\”结尾
            else if (parentPath.EndsWith("\\"))
            {
                path = parentPath + subPath;
            }
            else
            {
                path = parentPath + "\\" + subPath;
            }
            return RemovePathBackslash(path);
        }
        //从路径的尾部去除"\符号"
        public static string RemovePathBackslash(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                // Null or empty input returns null, not the input.
                return null;
            }
            // The one- and two-backslash roots keep their backslashes; only a single trailing
            // backslash is removed.
            if (path != "\\" && path != "\\\\" && path.EndsWith("\\"))
            {
                path = path.Remove(path.Length - 1);
            }
            return path;
        }

        //获取用于存储共享信息的路径，例如SharedWithMe的路径为驱动器本地路径：d:\  相对路径为：WellaNoShare\share_user_name，返回的路径为：\share_user_name
        public static string GetSharePathInStorage(string localPath, string relativePath)
        {
            // Example: localPath "D:\WellaNoShare\x" with relativePath "WellaNoShare\bob" yields
            // "\\bob". The first folder after the drive prefix must be WellaNoShare, and that
            // prefix is cut from relativePath. Relative paths of three characters or fewer give
            // "".
            if (string.IsNullOrEmpty(localPath) || string.IsNullOrEmpty(relativePath) || relativePath.Length <= 3)
            {
                return "";
            }
            try
            {
                if (string.IsNullOrEmpty(relativePath) || relativePath.Length <= 3)
                {
                    return "";
                }
                // A localPath shorter than three characters throws here; the catch logs it and the
                // method returns "".
                string localTryRootPath = localPath.Substring(3);
                int index = localTryRootPath.IndexOf('\\');
                if (index >= 0)
                {
                    localTryRootPath = localTryRootPath.Substring(0, index);
                }
                if (!string.IsNullOrEmpty(localTryRootPath) && string.Compare(localTryRootPath, "WellaNoShare", true) == 0 && relativePath.StartsWith("WellaNoShare", StringComparison.OrdinalIgnoreCase))
                {
                    return "\\" + relativePath.Substring("WellaNoShare".Length);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message ?? "");
            }
            return "";
        }

        /// <summary>
        /// 根据本地路径，获取云路径
        /// </summary>
        /// <param name="localPath">本地路径</param>
        /// <returns>云路径</returns>
        public static string ConvertLocalPathToCloudPath(string localPath)
        {

            try
            {
                List<DirInfo> dirList = GetMappedDrives();
                if (dirList == null || string.IsNullOrEmpty(localPath))
                {
                    return "";
                }

                // The first mapping whose drive root occurs anywhere in localPath wins, so list
                // order decides between matches.
                foreach (var dir in dirList)
                {
                    string drivePath = MapPathConversionHelper.GetDrivePathFromDriveLetter(dir.driveLetter);
                    // Trace for drive "D" mapped to "/WellaNoShare/bob" and localPath
                    // "D:\Docs\a.txt": the cloud root becomes "\\bob" and Substring(3) gives
                    // "Docs\a.txt". Combining gives "\\bob\Docs\a.txt", and the second conversion
                    // lowercases it to "\\bob\docs\a.txt".
                    if (localPath.IndexOf(drivePath, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        string str = MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(dir.cloudPath);
                        string subPath = localPath.Substring(3);
                        return RemovePathBackslash(MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(MapPathConversionHelper.CombineCloudPath(str, subPath)));
                    }
                    else
                    {
                        // A bare "D:" never contains "D:\", so it is matched the other way round
                        // and maps to the drive's cloud root.
                        if (localPath.Length == 2 && drivePath.IndexOf(localPath, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            return MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(dir.cloudPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and ends in "".
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
            }

            return "";
        }

        public static string ConvertCloudPathToMappedLocalPath(string cloudFullPath, string cloudParentPath, string localParentPath)
        {
            // Requires cloudFullPath to start with cloudParentPath, since the prefix is cut by
            // length without comparing. Example: "\\bob\docs\a.txt" under "\\bob" with local
            // parent "D:\" becomes "D:\docs\a.txt".
            string cloudRelativePath = cloudFullPath.Substring(cloudParentPath.Length);
            // The leading backslash must go because Path.Combine returns a rooted second argument
            // as is, discarding localParentPath.
            if (cloudRelativePath.IndexOf("\\") == 0)
            {
                cloudRelativePath = cloudRelativePath.Substring(1);
            }
            string str = System.IO.Path.Combine(localParentPath, cloudRelativePath);
            return str;
        }

        public static bool InCurrentPath(string checkPath, string currentPath)
        {
            if (string.IsNullOrEmpty(checkPath) || string.IsNullOrEmpty(currentPath))
            {
                return false;
            }

            // Only direct children match: "C:\a\b.txt" is in "c:\a" (case ignored), but
            // "C:\a\x\b.txt" is not.
            if (string.Compare(Directory.GetParent(checkPath).FullName, currentPath, true) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 解析路径
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string[] ParsePath(string path)
        {
            // Empty segments are dropped, so "\\bob\docs\" yields "bob" and "docs".
            return path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// 获取文件或文件夹的盘符
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static String GetDriveFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // "D:\a\b" has root "D:\", returned as "D:"; a relative path has an empty root and
            // returns "".
            string str = Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(str))
            {
                str = str.Trim();
                return str.TrimEnd('\\');
            }

            return string.Empty;
        }

        /// <summary>
        /// 和映射的网盘关联，判断一个本地文件夹是否为共享盘
        /// </summary>
        public static bool IsMappedDriveUsingSharePath(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
            {
                return false;
            }
            List<DirInfo> tVectorMappedDrives = GetMappedDrives();
            if (tVectorMappedDrives == null)
            {
                return false;
            }
            try
            {
                //localPath是原始的文件路径，如D:\MyFolder\file.txt  比对盘名是否与映射的盘名一致
                string tSharePath = GetDriveFromPath(localPath);
                foreach (var oneMappedDrive in tVectorMappedDrives)
                {
                    // Compared in the "D:" form that GetDriveFromPath produces. The first matching
                    // mapping decides, and its cloud path is checked for a share marker.
                    if (string.Equals(oneMappedDrive.driveLetter + ":", tSharePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return IsLocalSharePath(oneMappedDrive.cloudPath); //判断是否为共享盘
                    }
                }

                return false;
            }
            catch (Exception) { }

            return false;
        }

        public static string GetShareLocalPath(string cloudPath, string localPath)
        {
            if (string.IsNullOrEmpty(cloudPath) || string.IsNullOrEmpty(localPath))
            {
                return "";
            }
            try
            {
                // Example: cloudPath "\\bob" with localPath "D:\" gives "D:\WellaNoShare"; a
                // localPath already under WellaNoShare is returned unchanged.
                if (IsCloudSharePath(cloudPath) && !IsVirtualWellaNoShareInLocalPath(localPath))
                {
                    return System.IO.Path.Combine(localPath, "WellaNoShare");
                }
                return localPath;
            }
            catch (Exception) { }
            return "";
        }

        public static bool IsVirtualWellaNoShareInLocalPath(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
            {
                return false;
            }
            // Skips the "X:\" drive prefix; a localPath shorter than three characters throws here.
            string str = localPath.Substring(3);
            if (str.StartsWith("WellaNoShare", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

    }
}
