/*
 * Runs a background monitor loop over the mapped network drives listed under the current user's
 * Network registry key. For drives whose remote path starts with the service's WebDAV host prefix
 * and that are not ready, it opens them when their folder still exists on the server. After a
 * 30-second wait it recounts those drives, and if every one is still not ready and none was
 * recorded missing on the server, it sets isBusy and asks the main window to repair all drives.
 * Static flags coordinate the loop: isShoutingdown ends it and cuts waits short, isBusy pauses
 * checks, and isNetWorkUp selects a 60-second back-off pass. CheckAndUninstallDrives is separate:
 * it removes network drives whose host maps, through a cached .reg file, to another customer ID,
 * or that the WebDAV scan no longer lists.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Code.WebDAV.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace TALRORO.DriveMapping.Code{
    public class WebDavDealDriveIssue
    {
        /// <summary>
        /// Checked by the loop condition and by every one-second wait loop, so setting it ends any
        /// wait within about a second.
        /// </summary>
        public static bool isShoutingdown = false;
        private static bool isNetWorkUp = true;
        /// <summary>
        /// While this is true the monitor sleeps one second and checks again. This class only ever
        /// sets it to true, just before the repair call.
        /// </summary>
        public static bool isBusy = false;

        public static void DealDrive()
        {
            // The whole monitor runs as one thread-pool work item, and each call to DealDrive
            // queues another independent loop.
            ThreadPool.QueueUserWorkItem(delegate (object obj)
            {
                while (!isShoutingdown)
                {
                    // The host is read on every pass and is used only in log messages.
                    string host = WellaNoSystem.Instance.Host;
                    try
                    {
                        //系统有两处进行检测，ProxyServer的线程 和 Monitor的线程，所以busy以ProxyServer的为主
                        if (isBusy)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                        LogUtil.LogInfo("Monitor thread ===> Start to check drivers.\r");

                        // When the proxy is not running, nothing is checked and the loop retries
                        // after one second.
                        if (!ProxyServer.CheckProxyServiceByOtherClass())
                        {
                            LogUtil.LogError(string.Format("Proxy server did not run, port={0}", ProxyServer.port));
                            Thread.Sleep(1000);
                            continue;
                        }

                        // This URL is the base that the server-path existence check below is built
                        // on.
                        string webdavUrl = Singleton<APIUtil>.Instance.GetWebDAVURL(true);
                        // isNetWorkUp is set to false in both catch blocks. The pass after an
                        // exception just waits 60 seconds and then sets it back to true.
                        if (isNetWorkUp)
                        {
                            LogUtil.LogInfo("Monitor thread ===> Network check passed.\r");
                            
                            RegistryHelper regHelper = new RegistryHelper();
                            // Each subkey name under HKCU\Network is the letter of a persistent
                            // mapped drive, and it is used below as "X:".
                            string[] drives = regHelper.GetSubEntries(Microsoft.Win32.Registry.CurrentUser, @"Network");

                            List<string> diskNotActive = new List<string>();

                            if (drives != null && drives.Length > 0)
                            {
                                bool otherCustomerDrive = false;
                                foreach (string drive in drives)
                                {
                                    //如果这个盘已经存在
                                    DriveInfo di = new DriveInfo(drive + ":");
                                    // Drives that are already ready need nothing and are left out
                                    // of this pass.
                                    if (di.IsReady)
                                        continue;

                                    string url = regHelper.GetStringValue(Microsoft.Win32.Registry.CurrentUser, @"Network\" + drive, "RemotePath");
                                    // IndexOf == 0 means the remote path begins with the WebDAV
                                    // host prefix. Other mappings are ignored.
                                    if (!string.IsNullOrEmpty(url) && url.IndexOf("webdav.wellano", StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        string extensionStr = regHelper.GetStringValue(Microsoft.Win32.Registry.CurrentUser, @"Network\" + drive, "ExtensionStr");
                                        
                                        // Entries without ExtensionStr are skipped, because the
                                        // customer check below needs it.
                                        if (string.IsNullOrEmpty(extensionStr))
                                        {
                                            continue;
                                        }

                                        //如果自定义属性中的CustomID与当前镜像中的CustomID不一致 或 是别人共享的盘
                                        var custID = extensionStr.Split(';')[0];
                                        if (custID != Singleton<WebDAVSystem>.Instance.CurrentCustomer?.CustomerID.ToString())
                                        {
                                            otherCustomerDrive = true;
                                            // One foreign drive stops the scan and skips the
                                            // recount and repair prompt for this pass, but the
                                            // 600-second wait still follows.
                                            break;
                                        }

                                        if ( url.IndexOf("wellano", StringComparison.OrdinalIgnoreCase) > 0 ||
                                             url.IndexOf("127.", StringComparison.OrdinalIgnoreCase) > 0
                                            )
                                        {
                                            //判断映射盘对应的WebDAV服务器是否在运行，如果没运行则直接跳过；否则执行Drive
                                            if (!ProxyServer.TryToSendMsgToProxy())
                                            {
                                                continue;
                                            }
                                            //判断映射盘对应的目录在服务器上是否存在，如果不存在则占用该盘
                                            string serverPath = getPathFromUrl(url);
                                            // The path is escaped as a whole and then "%2F" is
                                            // turned back into "/", so segments are escaped but
                                            // separators survive: "/a b/c" becomes "/a%20b/c".
                                            string uri = Uri.EscapeDataString(StringUtil.FormatPath(serverPath)).Replace("%2F", "/");
                                            if (Singleton<APIUtil>.Instance.CheckPath(webdavUrl + uri))
                                            {
                                                // Starting "X:" as the process file name with a
                                                // hidden window asks the shell to open that drive
                                                // root.
                                                Process p = new Process();
                                                p.StartInfo.FileName = drive + ":";
                                                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                                p.Start();
                                                LogUtil.LogInfo("Monitor thread ===> Start to check drive: " + drive + "\r");
                                            }
                                            else
                                            {
                                                // Drives whose folder is gone on the server are
                                                // recorded here so that the recount below does not
                                                // treat them as not active.
                                                diskNotActive.Add(drive);
                                                LogUtil.LogInfo("Monitor thread ===> path url:" + url + " path:" + serverPath + " is not exist on server.\r");
                                            }
                                        }
                                    }
                                
                                }

                                if (!otherCustomerDrive)
                                {
                                    LogUtil.LogInfo("Monitor thread ===> Drives check finish, wait 30s before show result to user if have disconnected drives.\r");
                                    // Waits 30 one-second steps, ended early by shutdown, before
                                    // recounting the drives.
                                    for (int i = 0; i < 30; i++)
                                    {
                                        Thread.Sleep(1000);
                                        if (isShoutingdown) break;
                                    }

                                    // The second pass rereads the registry. mappedCount counts
                                    // every drive with the prefix, and notActiveCount counts those
                                    // that are still not ready and were not recorded missing.
                                    // Example: 3 matching drives, one recorded missing and two
                                    // still down gives 3 and 2, so there is no prompt.
                                    int mappedCount = 0, notActiveCount = 0;
                                    for (int i = 0; i < drives.Length; i++)    
                                    {
                                        string drive = drives[i];
                                        string url = regHelper.GetStringValue(Microsoft.Win32.Registry.CurrentUser, @"Network\" + drive, "RemotePath");

                                        if (!string.IsNullOrEmpty(url) && url.IndexOf("webdav.wellano", StringComparison.OrdinalIgnoreCase) == 0)
                                        {

                                            if (
                                                url.IndexOf("wellano", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                url.IndexOf("127.", StringComparison.OrdinalIgnoreCase) > 0
                                                )
                                            {
                                                mappedCount++;
                                                var listCount = diskNotActive.Count((string va) => va == drive);
                                                DriveInfo di = new DriveInfo(drive + ":");
                                                if (!di.IsReady && listCount == 0)
                                                {
                                                    notActiveCount++;
                                                }
                                            }
                                        }

                                    }

                                    // The repair prompt appears only when at least one matching
                                    // drive is down and every matching drive is counted as down.
                                    if (notActiveCount != 0 && notActiveCount == mappedCount)
                                    {
                                        if (isBusy)
                                        {
                                            // continue skips the 600-second wait and goes back to
                                            // the loop top, where isBusy makes the loop sleep in
                                            // one-second steps.
                                            continue;
                                        }

                                        LogUtil.LogInfo("Monitor thread ===> Show result to user: Repair All Drives\r");
                                        // Set before the call so that the next pass does not
                                        // prompt again.
                                        isBusy = true;
                                        MainWindow._mainW.RepairAllDrives();
                                    }
                                }
                                LogUtil.LogInfo("");
                            }
                            else
                            {
                                LogUtil.LogInfo("Monitor thread ===> Registry.CurrentUser is zero, it seems no mapped drive or have no privilege.\r");
                            }

                            LogUtil.LogInfo("Monitor thread ===> End: Sleep 600s, and then check again.\r");
                            // Waits 600 one-second steps between full checks, ended early by
                            // shutdown.
                            for (int i = 0; i < 600; i++)
                            {
                                Thread.Sleep(1000);
                                if (isShoutingdown) break;
                            }
                        }
                        else
                        {
                            LogUtil.LogInfo("Monitor thread ===> End: Network cannot access " + host + ", wait 60s and then check again.\r");
                            for (int i = 0; i < 60; i++)
                            {
                                Thread.Sleep(1000);
                                if (isShoutingdown) break;
                            }
                            // After the 60-second wait the flag is restored, so the next pass runs
                            // a full check again.
                            isNetWorkUp = true;
                        }
                    }
                    catch (NetworkInformationException ex)
                    {
                        // Together with the back-off pass that follows, a failure leads to about
                        // 120 seconds of waiting before the next full check.
                        isNetWorkUp = false;
                        LogUtil.LogError("Monitor thread ===> Cannot access " + host + ", " + ex.Message + " \rWait 60s, and then check aggain.");
                        for (int i = 0; i < 60; i++)
                        {
                            Thread.Sleep(1000);
                            if (isShoutingdown) break;
                        }
                    }
                    catch (Exception ex)
                    {
                        isNetWorkUp = false;
                        LogUtil.LogError("Monitor thread ===> Catch err: " + ex.Message + " \rWait 60s, and then check again.");
                        for (int i = 0; i < 60; i++)
                        {
                            Thread.Sleep(1000);
                            if (isShoutingdown) break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Turns a drive's remote path into a server folder path. It splits on slashes, returns ""
        /// when the third segment's text before its first '.' is not a nonzero number and is longer
        /// than one character, and otherwise joins segments from the fourth on, unescapes them and
        /// drops a trailing slash. Example: "a/b/5.x/docs%20x/sub/" gives "/docs x/sub".
        /// </summary>
        private static string getPathFromUrl(string driveURL)
        {
            string pathOnly = "";
            string[] pathlist = driveURL.Replace(@"\", "/").Split('/');
            if (pathlist.Count() > 2)
            {
                var userName1 = pathlist[2].Split('.')[0];
                int.TryParse(userName1, out var ret);
                // TryParse leaves ret at 0 on failure, so text such as "0" or any single character
                // still passes this check.
                if (ret == 0 && userName1.Length > 1)
                {
                    //第三个路径不是服务器文件夹，而且包含英文
                    return pathOnly;
                }
            }
            if (pathlist.Count() > 3)
            {
                for (int i = 3; i < pathlist.Count(); i++)
                {
                    pathOnly = pathOnly + "/" + pathlist[i];
                }
                pathOnly = Uri.UnescapeDataString(pathOnly);
                if (pathOnly.Length > 1 && pathOnly.LastIndexOf("/") == pathOnly.Length - 1)
                {
                    //去掉path最后附带的/
                    pathOnly = pathOnly.Substring(0, pathOnly.LastIndexOf("/"));
                }
            }

            return pathOnly;
        }

        /// <summary>
        /// Checks each network drive whose mapping contains a backslash, a run of digits and dots,
        /// and then '@'. A drive is uninstalled when its host's cached customer ID differs from
        /// custID, or when it matches but a non-empty WebDAV scan lacks its letter.
        /// </summary>
        public static void CheckAndUninstallDrives(long custID)
        {
            try
            {
                WindowsWebDAV winWD = new Code.WebDAV.Windows.WindowsWebDAV();
                List<DirInfo> dirs = winWD.ScanDrive();
                DriveInfo[] drives = DriveInfo.GetDrives();

                // Group 1 is the run of digits and dots between a backslash and '@', which is the
                // host part of the mapping.
                Regex regURL = new Regex(@"\\([\.\d]+)@");
                foreach (DriveInfo info in drives)
                {
                    if (info.DriveType == DriveType.Network)
                    {
                        char driveLetter = info.Name[0];
                        string url = TALRORO.DriveMapping.Code.WebDAV.Windows.Subst.GetDriveMapping(driveLetter);
                        LogUtil.LogInfo(info.Name + ", " + url);
                        var match = regURL.Match(url);
                        if (match.Success)
                        {
                            string host = match.Groups[1].Value;
                            // A missing, empty or malformed cache file gives "", which never
                            // equals custID, so that drive is uninstalled.
                            string strCustID = TryGetCustID(host);
                            bool toUninstall = false;
                            if (strCustID != custID.ToString())
                            {
                                toUninstall = true;
                            }
                            else if (dirs != null && dirs.Count > 0)
                            {
                                var d = dirs.FirstOrDefault(dir => dir.driveLetter == driveLetter.ToString());
                                if (d == null)
                                {
                                    toUninstall = true;
                                }
                            }

                            if (toUninstall)
                            {
                                winWD.UninstallByDriveLetter(driveLetter.ToString(), true);
                                string RegistryStr = "";
                                try {
                                    // Deletes the drive's DriveIcons key under HKLM with reg.exe
                                    // and /f, without a prompt. Writing there needs the elevated
                                    // command below.
                                    string loginit = (string.Format("REG delete \"HKLM\\SOFTWARE\\MICROSOFT\\WINDOWS\\CURRENTVERSION\\EXPLORER\\DRIVEICONS\\{0}\" /f", driveLetter.ToString()));
                                    if (string.IsNullOrEmpty(RegistryStr))
                                    {
                                        RegistryStr= loginit;
                                    }
                                    else
                                    {
                                        RegistryStr = RegistryStr + "|" + loginit;
                                    }
                                }
                                catch{}
                                if (!string.IsNullOrEmpty(RegistryStr))
                                {
                                    TALRORO.DriveMapping.Code.WebDAV.Windows.WindowsWebDAV.RunCMDAsAdmin(RegistryStr);
                                }

                            }
                            // Every matched drive is logged with its host, the ID that was read
                            // and the decision made.
                            LogUtil.LogInfo(string.Format("{0}, {1}, host={2}, strCustID={3}, toUninstall={4}", info.Name, url, host, strCustID, toUninstall));
                            
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining drives from being processed, and it is only
                // logged.
                LogUtil.LogError(e);
            }
        }

        /// <summary>
        /// Reads "&lt;host&gt;.reg" from the WebDAV cache root and returns its second '_'-separated
        /// piece, so "x_42_y" gives "42". The char splitter first drops one leading or trailing
        /// '_', so "_42" leaves one piece and gives "".
        /// </summary>
        private static string TryGetCustID(string host)
        {
            string filepath = WebDAVCacheDir.GetCacheRootPath() + @"\" + host + ".reg";
            if (!File.Exists(filepath))
            {
                return string.Empty;
            }

            string str = File.ReadAllText(filepath);

            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            string[] cdatas = StringUtil.StrToStrArray(str, '_');
            if (cdatas == null || cdatas.Length < 2)
            {
                return string.Empty;
            }
            return cdatas[1];
        }
    }

}
