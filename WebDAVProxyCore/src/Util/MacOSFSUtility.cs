/*
 * Converts between cloud paths, the per-user container folder on macOS and proxy URLs. It also
 * tracks folders recently listed by clients in connDictRequest so the refresh loop can re-list and
 * prune them, and detects saves that call for reopening a file. The container folder comes from
 * parentPath filled with the OS user name and the signed-in customer ID. Folder names below it
 * encode share paths, with "-" standing for "/" and "#WellaNo#" for a literal "-".
 * MonitorGetCommand is a separate locked singleton map from path to GetCommandInfo.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

using TALRORO.WindowsPhoneDataEntities.MOD;

using System.Threading;
using System.Threading.Tasks;
using TALRORO.Common;
using System.ServiceProcess;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Server;
using TALRORO.Common.Util;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.CommandHandler;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Per-folder tracking entry. RefreshTime is the last server refresh, ReqTimes counts repeat
    /// requests, ReqTime is the last request or detected change and drives eviction and expiry, and
    /// ReqResult is the latest listing result. A new entry's RefreshTime is DateTime.MinValue, so
    /// the refresh loop re-lists it on its first pass.
    /// </summary>
    internal class FolderReqInfo
    {
        public DateTime RefreshTime;
        public int ReqTimes;
        public DateTime ReqTime;
        public FuncResult<ObjItemBase> ReqResult;
    }
    public class MacOSFSUtility
    {
        /// <summary>
        /// Invoked by TrytoDetectOfficeFile with the destination path and either 1 or 0.
        /// </summary>
        public static Action<string, int> ActReopenFileHandler;    //新的文件需要被访问
        public static Action<string> RefreshFinderHandler;//刷新文件夹
        public static string ProxyHostURL
        {
            get
            {
                if(string.Compare(DictUtil.GetValue("useSSL"), "true", StringComparison.OrdinalIgnoreCase) == 0)
                    return string.Format("https://{0}:{1}", domain, HttpServer.SslPort);

                return string.Format("http://{0}:{1}", domain, HttpServer.Port);
            }
        }

        private static ConcurrentDictionary<string, FolderReqInfo> connDictRequest = new ConcurrentDictionary<string, FolderReqInfo>();
        private static bool maintainThreadStarted = false;
        /// <summary>
        /// Format string: {0} is the OS user name and {1} the customer ID.
        /// </summary>
        private static string parentPath = "/Users/{0}/Library/Containers/com.WellaNo.WebDAV/Data/Documents/{1}";
        public static string domain = "clouddrive.wellano.example";
        public static void TryToMonitorFolderChanges(FuncResult<ObjItemBase> frt, string path)
        {
            FolderReqInfo ri = null;
            // A repeat request only updates the existing entry; ReqTimes starts at 0 for a new
            // one.
            if (connDictRequest.TryGetValue(path, out ri))
            {
                ri.ReqTimes++;
                ri.ReqTime = DateTime.Now;
                ri.ReqResult = frt;
            }
            else
            {
                // When ten or more entries exist, the one with the oldest ReqTime is evicted
                // before the new path is added.
                if (connDictRequest.Count >= 10)
                {
                    string minPath = null;
                    DateTime minTime = DateTime.MaxValue;
                    foreach (KeyValuePair<string, FolderReqInfo> pair in connDictRequest)
                    {
                        if (pair.Value.ReqTime < minTime)
                        {
                            minTime = pair.Value.ReqTime;
                            minPath = pair.Key;
                        }
                    }
                    if (!string.IsNullOrEmpty(minPath))
                    {
                        FolderReqInfo ri2 = null;
                        connDictRequest.TryRemove(minPath, out ri2);
                    }
                }
                connDictRequest.TryAdd(path, new FolderReqInfo() { ReqTime = DateTime.Now, ReqResult = frt });

            }
            // A double-checked flag under a lock on the dictionary, so the start-up block runs
            // once per process.
            if (!maintainThreadStarted)
            {
                lock (connDictRequest)
                {
                    if (!maintainThreadStarted)
                    {
                        maintainThreadStarted = true;
                        Task.Factory.StartNew(() =>
                        {
                        });
                        Task.Factory.StartNew(() =>
                        {
                        });
                    }
                }
            }
        }


        /// <summary>
        /// Loops until shutdown. Each tracked folder is re-listed from the server when more than 5
        /// s have passed since its last refresh, and is dropped once 60 s pass without a new
        /// request or a detected change.
        /// </summary>
        private static void RefreshFolderThread()
        {
            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                try
                {
                    bool changed = false;
                    List<string> removePaths = new List<string>();
                    List<string> changedPaths = new List<string>();
                    foreach (KeyValuePair<string, FolderReqInfo> pair in connDictRequest)//当前打开的文件夹
                    {
                        DateTime now = DateTime.Now;
                        TimeSpan ts = now.Subtract(pair.Value.RefreshTime);
                        if (ts.TotalSeconds > 5)//根据打开的文件夹去服务器查询文件列表
                        {
                            bool c = true;
                            // Uses the current customer's ID for the server call; c reports
                            // whether the listing changed.
                            SvcAPIUtil util = new SvcAPIUtil(WellaNoSystem.Instance.Customer.CustomerID);
                            util.RefreshListFromServer(pair.Key, out c);
                            if (c)
                            {
                                // A change refreshes ReqTime, which restarts the 60 s expiry
                                // below, so folders that keep changing stay tracked.
                                pair.Value.ReqTime = DateTime.Now;
                                changed = true;
                                changedPaths.Add(pair.Key);
                            }
                            // Set whether or not anything changed, so the next server call for
                            // this folder waits another 5 s.
                            pair.Value.RefreshTime = DateTime.Now;
                        }
                        now = DateTime.Now;
                        ts = now.Subtract(pair.Value.ReqTime);
                        if (ts.TotalSeconds > 60)
                        {
                            removePaths.Add(pair.Key);
                        }
                        if (WellaNoSystem.Instance.IsShuttingDown)
                        {
                            break;
                        }
                    }
                    // Expired folders are removed after the scan rather than during it.
                    foreach (string key in removePaths)
                    {
                        FolderReqInfo ri = null;
                        connDictRequest.TryRemove(key, out ri);
                    }
                    if (changed)
                    {
                        RefreshFinderList();
                        if (RefreshFinderHandler != null)
                        {
                            foreach (string path in changedPaths)
                            {
                                // Server paths use backslashes here; they are turned into forward
                                // slashes before being mapped to a local path.
                                string localPath = getLocalFile(path.Replace("\\", "/"));
                                RefreshFinderHandler(localPath);
                            }
                        }
                    }
                    // The sleep is inside the try, so a pass that throws skips it and the next
                    // pass starts at once.
                    Thread.Sleep(1500);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }
        }

        private static void RefreshVolumeMountPoints()
        {
            try
            {
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    try
                    {
                        string userName = Environment.UserName;
                        long customerID = WellaNoSystem.Instance.Customer.CustomerID;
                        string parentFolder = string.Format(parentPath, userName, customerID);
                        // Until the container folder exists, the loop waits 5 s and retries
                        // without scanning.
                        if (!Directory.Exists(parentFolder))
                        {
                            //等文件夹夹生成
                            Thread.Sleep(5000);
                            continue;
                        }
                        // Lists each subfolder's files and logs the folder on every pass.
                        foreach (string subFolder in Directory.GetDirectories(parentFolder))
                        {
                            string[] filePaths = Directory.GetFiles(subFolder);
                            LogUtil.LogInfo("Refresh folder=" + subFolder);
                        }                        
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                    }
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }
        public static void RefreshFinderList()
        {
            try
            {
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        private static string getCurrentFinderPath()
        {
            try
            {
                string path = "";

                string key = "com.WellaNo.WebDAV:Data:Documents:" + WellaNoSystem.Instance.Customer.CustomerID.ToString() + ":";
                if (string.IsNullOrEmpty(path))
                {
                    return string.Empty;
                }
                int relativeIndex = path.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (relativeIndex <= 0)
                {
                    return string.Empty;
                }

                path = path.Substring(relativeIndex + key.Length);
                path = path.Replace("-", "\\");
                path = path.Replace("#WellaNo#", "-");
                path = path.Replace(":", "\\");

                return path;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            return string.Empty;
        }
        public static string GetAbsPath(string localPath)
        {
            string userName = Environment.UserName;
            long customerID = WellaNoSystem.Instance.Customer.CustomerID;
            string parentFolder = string.Format(parentPath, userName, customerID);
            // Paths outside the container folder are returned unchanged.
            if (!localPath.StartsWith(parentFolder, StringComparison.OrdinalIgnoreCase))
            {
                return localPath;
            }

            // Skips the container folder and the separator after it. The next segment is the
            // encoded top folder, and the rest is the relative path.
            string tempPath = localPath.Substring(parentFolder.Length + 1);
            int secondIndex = tempPath.IndexOf("/");
            // A path with no "/" after the top folder, or with an empty top folder, is returned
            // unchanged.
            if (secondIndex <= 0)
            {
                return localPath;
            }
            string secondFolder = tempPath.Substring(0, secondIndex);
            string relativePath = tempPath.Substring(secondIndex);
            string firstFolder = "Root";

            string sharePath = "";
            // "Root" maps straight to the proxy root. Any other folder name is decoded into a
            // share path, with "-" becoming "/" and "#WellaNo#" becoming "-".
            if (string.Compare(firstFolder, secondFolder, true) != 0)//非Root
            {
                sharePath = secondFolder;
                // "-" is replaced before "#WellaNo#" so the dashes decoded from "#WellaNo#"
                // survive. For example, "team-x#WellaNo#y" becomes "team/x-y", giving ProxyHostURL
                // + "/team/x-y" + the relative path.
                sharePath = sharePath.Replace("-", "/");
                sharePath = sharePath.Replace("#WellaNo#", "-");
                sharePath = sharePath.Replace(":", "/");
            }
            string absUrl = ProxyHostURL ?? "";
            if (!string.IsNullOrEmpty(sharePath))
            {
                absUrl = absUrl + "/" + sharePath + relativePath;
            }
            else
            {
                // Root folder case: ".../Root/docs/a.txt" becomes ProxyHostURL + "/docs/a.txt".
                absUrl = absUrl + relativePath;
            }
            return absUrl;
        }
        public static string getLocalParentPath()
        {
            string userName = Environment.UserName;
            // Returns empty when no customer is signed in or when the container folder does not
            // exist yet.
            if(WellaNoSystem.Instance.Customer == null)
            {
                return string.Empty;
            }    
            long customerID = WellaNoSystem.Instance.Customer.CustomerID;
            string parentFolder = string.Format(parentPath, userName, customerID);
            if (!Directory.Exists(parentFolder))
            {
                return "";
            }
            return parentFolder;
        }
        public static string getLocalFile(string cloudFilePath)
        {
            string parentFolder = getLocalParentPath();
            // An empty parent from getLocalParentPath fails this check, so the result is empty.
            if (!Directory.Exists(parentFolder))
            {
                return "";
            }
            string strLocalPath = "";
            string[] driveNames = Directory.GetDirectories(parentFolder);
            if (driveNames == null || driveNames.Length == 0)
            {
                return "";
            }
            string drivePath = "";
            foreach (string driveName in driveNames)
            {
                // Only subfolders with "/-" in their path are treated as share folders. For
                // example, ".../-Shared-Team" decodes to "/Shared/Team".
                int index = driveName.IndexOf("/-", StringComparison.OrdinalIgnoreCase);
                if (index > 0)
                {
                    drivePath = driveName.Substring(index + 1);
                    drivePath = drivePath.Replace("-", "/");
                    drivePath = drivePath.Replace("#WellaNo#", "-");
                    // Matches on a whole path segment, ignoring case. "/Shared/Team/a.doc" maps to
                    // Path.Combine(".../-Shared-Team", "a.doc"), but "/Shared/Teams/a.doc" does
                    // not match. When several folders match, the last one scanned wins.
                    if (cloudFilePath.StartsWith(drivePath + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the leading prefix is removed; later occurrences are kept.
                        string _filePath = cloudFilePath.Substring(drivePath.Length);
                        if (_filePath.StartsWith("/"))
                        {
                            _filePath = _filePath.Substring(1);
                        }
                        strLocalPath = Path.Combine(driveName, _filePath);
                    }
                }

            }
            if (string.IsNullOrEmpty(strLocalPath))
            {
                // With no share match the path goes under the Root folder, so "/docs/a.txt" maps
                // to the parent folder + "/Root/docs/a.txt".
                strLocalPath = parentFolder + "/Root" + cloudFilePath;
            }

            return strLocalPath;
        }

        public static void TrytoDetectOfficeFile(HttpRequest _request, string destPath, string srcPath)
        {
            if (ActReopenFileHandler == null)
            {
                return;
            }
            PUT pUT = new PUT();
            string ua = _request.Headers["User-Agent"];
            // Acts only for requests whose User-Agent contains "WebDAVFS/3", and only for
            // non-system files in a format FileSystemUtil marks for reopening.
            if (!string.IsNullOrEmpty(ua) && ua.IndexOf("WebDAVFS/3", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!pUT.IsSystemFile(destPath) && FileSystemUtil.IsFormatToReopen(destPath))
                {
                    // An empty source path calls the handler at once with 1. A source named after
                    // the destination plus ".sb-", such as "Report.docx.sb-12ab" for
                    // "Report.docx", calls it with 0 after a one-second delay on a pool task. Any
                    // other source does nothing.
                    if (string.IsNullOrEmpty(srcPath))
                    {
                        ActReopenFileHandler(destPath, 1);
                    }
                    else
                    {
                        if (srcPath.StartsWith(destPath + ".sb-", System.StringComparison.OrdinalIgnoreCase))
                        {
                            //office temp file 
                            Task.Factory.StartNew(()=> { 
                            Thread.Sleep(1000);
                            ActReopenFileHandler(destPath, 0);
                            });
                        }

                    }
                }
            }
        }
        public static string GetAutoGenerateTokenFromHostInsteadOfOldToken(string url)
        {
            // The same URL always gives the same token: "auto" followed by characters 16 to 23 of
            // the MD5 hash string.
            return "auto" + StringUtil.GetMd5HashString(url).Substring(16, 8);
        }
    }




    /// <summary>
    /// Process-wide singleton. The static locker guards both creation in Singleton and every access
    /// to dict.
    /// </summary>
    public class MonitorGetCommand
    {
        private ConcurrentDictionary<string, GetCommandInfo> dict = new ConcurrentDictionary<string, GetCommandInfo>();
        private static object locker = new object();
        private static MonitorGetCommand singleton = null;
        public static MonitorGetCommand Singleton
        {
            get
            {
                lock (locker)
                {
                    if (singleton == null)
                    {
                        singleton = new MonitorGetCommand();
                    }
                    return singleton;
                }
            }
        }
        public void Add(string path, GetCommandInfo info)
        {
            lock (locker)
            {
                // Adding a path that already exists replaces its info.
                if (!dict.ContainsKey(path))
                    dict.TryAdd(path, info);
                else
                    dict[path] = info;
            }
        }
        public bool IsExist(string path)
        {
            lock (locker)
            {
                return dict.ContainsKey(path);
            }
        }
        public void Remove(string path)
        {
            lock (locker)
            {
                GetCommandInfo info = new GetCommandInfo();
                dict.TryRemove(path, out info);
            }
        }
        public GetCommandInfo GetInfo(string path)
        {
            lock (locker)
            {
                GetCommandInfo info = new GetCommandInfo();
                // Returns null when the path is not tracked.
                if (dict.TryGetValue(path, out info))
                {
                    return info;
                }
                return null;
            }
        }
    }
    public class GetCommandInfo
    {
        public long fileSize;
        public DateTime modifyTime = new DateTime(1970, 1, 1);
        public bool bDownloadFile = true;
    }
}
