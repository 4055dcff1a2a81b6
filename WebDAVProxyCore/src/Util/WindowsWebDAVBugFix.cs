using System;
using System.Security.Permissions;
using Microsoft.Win32;
using TALRORO.Common.Util;
using System.IO;


using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;

namespace WebDAVProxyCore.Util
{
    /*This class contains functions to fix some Window WebDAV bugs.
     * 
     * 1. "No space for file" problem.
     * http://www.xtivia.com/blog/archives/652
     * Bug: WebDAV, by default, sets a maximum file limit of 50 MB which can 
     * cause users to receive this "disk space" error even when attempting to 
     * save a file that is smaller than 50 MB.
     * 
     * Fix: Stop the WebDAV Windows service (WebClient) and any WebDAV redirectors 
     * that might still be running, set the registry key 
     * HKLM\SYSTEM\CurrentControlSet\Services\WebClient\Parameters\FileSizeLimitInBytes 
     * to an appropriate higher value (10995116277760 decimal is the WebDAV maximum), 
     * and then restart the WebDAV Windows service.
     * 
     * 
     * 2. "Explorer freezes" and "CPU hangs on webclient service" problem
     * http://support.microsoft.com/kb/907306
     * 
     * Explorer freezes when you open a shortcut.
     * One of the easiest ways to encounter this bug is to attempt to read a WebDav
     * shortcut file(that is, an Internet location file). The simplest way to see it 
     * is through Explorer. The bug occurs here in one of two ways.
     * 
     * 1. First method
     * Select the .url shortcut and hit ENTER to open it. The file is downloaded. 
     * This download can take from approximately 5 seconds to few minutes, depending 
     * on general network conditions. During this interval, Explorer freezes and 
     * does not idle. Additionally, you receive hang alerts. After the download is 
     * complete, a hang alert message may appear in the Application Microsoft Event 
     * log every 5 seconds, however.
     * 
     * 2. Second method
     * Select the webdav .url file and hit ENTER to open it. The first message box 
     * should appear.
     * Right-click the non-accessible .url shortcut and choose Details. Explorer 
     * begins to download the file, and then experiences a hang, taking about 
     * 3-4 minutes for the following message box to appear.
     * 
     * At this point, Explorer has spent 3-4 minutes downloading (while hanging) 
     * the shortcut, only to start launching it after you click OK in the second 
     * message box.
     * 
     * Behind the scenes, here is why this happens :
     * when you download a .url shortcut, the underlying webclient service does not
     * save it to the temporary WebDav cache. Instead, it saves it somewhere else. 
     * This means that, whenever Explorer or another program needs to read the url, 
     * Webclient does a PUT of the url into the WebDav server and receives a 200(Ok) 
     * response. Then, the webclient attempts to do a GET request to retrieve the 
     * url that does not get cached.
     * 
     * However, when GET is called, enough time has elapsed from the PUT that a 
     * response has not been received in time from the WebDav server.Consequently,
     * a time - out occurs on the webclient side and the WebClient returns a failure
     * code to all of Explorer's attempts to read the .url file. So, after all of the
     * time involved in constructing these requests, Explorer gives up.
     * 
     * The extra attempts to open the url shortcut occur because webclient does 
     * managed to create plugable projected files at the target location, which 
     * may happen after the first GET request returns unsuccessfully.
     * 
     * You cannot download the actual file because the WebDav(LDAVPKG) WebClient 
     * does not have a cached thh copy of the file, as shown here :
     * 
     * C:\WINDOWS\ServiceProfiles\LocalService\AppData\Local\Temp\DavInetCache\
     * Microsoft\Windows\Temporary Internet Files\Tfs_DAV\Content.IE5
     * [Microsoft Windows is your Windows directory.]
     * 
     * The WebDav WebClient does not cache the file because the file size is 0 bytes. 
     * Non-zero size files are cached.
     * 
     * 
     * 3. reading .url file is too slow
     * 
     * With increasing time, there are differenet browsers that might parse some file
     * types slowly, since the browser does not download file content at once, 
     * instead, it seems to download the content in small content during the parsing
     * phase.
     * 
     * to solve this problem, we need to manually change the registry to increase the
     * default network read/write timeout in webclient service.
     * 
     */
    [PermissionSetAttribute(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSetAttribute(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    public class WindowsWebDAVBugFix
    {
        /// <summary>
        /// Int32.MaxValue (2147483647, about 2 GB) is the largest value a signed int can carry into
        /// the DWORD, so this is the highest FileSizeLimitInBytes this class can write.
        /// </summary>
        static int maxFileSize = Int32.MaxValue; // 2147483647

        /// <summary>
        /// {0} and {1} are filled in with string.Format. /v "" targets the key's default value, and
        /// /f overwrites it without a prompt.
        /// </summary>
        public const string AddIconForDrive = @"REG ADD ""HKLM\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\DRIVEICONS\{0}\defaulticon"" /v """" /d ""{1}"" /t REG_SZ /f";
        public const string DeleteIconOfDrive = @"REG delete ""HKLM\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\DRIVEICONS\{0}"" /f";
        public const string DRIVELABELROOTKEY = @"SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\MOUNTPOINTS2\";
        public const string ICONROOTKEY = @"SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\DRIVEICONS\";

        static bool OptimizeForLargeFile(int maxFileSize)
        {
            RegistryHelper regHelper = new RegistryHelper();

            try
            {
                regHelper.SetDWORDValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters", @"FileSizeLimitInBytes", maxFileSize);
            }
            catch (System.Exception)
            {
                return false;
            }

            if (regHelper.strRegError == null)
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }

        public static bool DisableNetworkAutoConfig()
        {
            RegistryHelper regHelper = new RegistryHelper();

            try
            {
                byte b;
                // The whole blob is read, one byte is changed and the blob is written back, so
                // every other byte of DefaultConnectionSettings is kept as it was.
                byte[] data = regHelper.GetBinaryValue(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Connections", "DefaultConnectionSettings");

                // Only the byte at index 8 is touched. A blob shorter than 9 bytes, or a null one,
                // throws here and the method returns false without writing anything.
                b = (byte)data.GetValue(8);
                // Both mappings clear bit 0x08 and keep the other bits: 0x09 becomes 0x01 and 0x0D
                // becomes 0x05. Any other value is written back unchanged.
                if (b == 0x09)
                {
                    b = 0x01;
                }
                else if (b == 0x0D)
                {
                    b = 0x05;
                }

                data.SetValue(b, 8);
                regHelper.SetBinaryValue(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", @"DefaultConnectionSettings", data);
            }
            catch (System.Exception)
            {
                return false;
            }

            if (regHelper.strRegError == null)
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }

        public static bool MoreOptimization()
        {
            // The results of these two calls are ignored, so a failure in either one does not stop
            // the WebClient parameters below from being written.
            WindowsWebDAVBugFix.OptimizeForLargeFile(maxFileSize);
            WindowsWebDAVBugFix.DisableNetworkAutoConfig();

            bool result = false;
            RegistryHelper regHelper = new RegistryHelper();
            try
            {
                regHelper.SetDWORDValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters", @"FileAttributesLimitInBytes", 70000000);
                // maximum webdav support for its internal SendReceiveTimeoutInSec
                regHelper.SetDWORDValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MRxDAV\Parameters", @"FsCtlRequestTimeoutInSec", 3600);
                regHelper.SetDWORDValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters", @"ServerNotFoundCacheLifeTimeInSec", 0);
                regHelper.SetDWORDValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters", @"InternetServerTimeoutInSec", 180);
                regHelper.SetDWORDValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters", @"LocalServerTimeoutInSec", 180);
                regHelper.SetDWORDValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters", @"FileInformationCacheLifeTimeInSec", 10);

                // If "webdavReadWrieTimeout" is not set, the default "300" is used, which gives
                // 300 seconds. The key name is looked up exactly as spelled.
                int sendreceivetimeout = StringUtil.StrToInt(DictUtil.GetValueWithDefault("webdavReadWrieTimeout", "300"));
                regHelper.SetDWORDValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters", @"SendReceiveTimeoutInSec", sendreceivetimeout);
                result = (regHelper.strRegError == null);
            }
            catch (System.Exception)
            {
                // One failing write ends the method, and any values after it in this block are
                // left as they were.
                return false;
            }

            return result;
        }

        /// <summary>
        /// addSeconds &lt; 0 clears only entries written within that many seconds (e.g. -60: the
        /// last minute).
        /// </summary>
        public static bool ClearWebClientServiceCacheByFullName(string fullName, int addSeconds = 0)
        {
            if (SystemUtil.isWindowsOS)
            {
                string fileName = FileSystemUtil.GetFileNameFromPath(fullName);
                // Names ending in .tmp, in any letter case, are never cleared and return false.
                // Non-Windows systems also return false.
                if (!fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the part before the first "." is used as the search term, so one call
                    // can remove several cached variants of the same name.
                    return WindowsWebDAVBugFix.ClearWebClientServiceCache(FileSystemUtil.GetFileNameWithoutExtension(fileName, "."), addSeconds);
                }
            }
            return false; ;
        }

        public static bool ClearWebClientServiceCache(string fileName = "", int addSeconds = 0)
        {
            string cachePath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.None), "TfsStore", "Tfs_DAV");
            // The per-user local application data folder is tried first. The LocalService profile
            // under the Windows directory is used only when that folder is missing.
            if (!Directory.Exists(cachePath))
            {
                cachePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ServiceProfiles\\LocalService\\AppData\\Local\\Temp\\"), "TfsStore", "Tfs_DAV");
            }

            if (!Directory.Exists(cachePath))
            {
                // If there is no cache folder there is nothing to clear, and that counts as
                // success.
                return true;
            }

            string searchPattern = "";
            if (string.IsNullOrEmpty(fileName))
            {
                // An empty or null name matches every file, so the whole cache folder is cleared.
                searchPattern = "*.*";
            }
            else
            {
                searchPattern = "*" + fileName + "*";
            }

            var files = Directory.GetFiles(cachePath, searchPattern);

            // try unescape filename
            if (files == null || files.Length == 0)
            {
                // When nothing matched, the name is unescaped and escaped again so that a name
                // given in decoded or partly encoded form can still match the percent-encoded
                // names in the cache. For example, "a b" becomes "a%20b".
                fileName = Uri.EscapeUriString(Uri.UnescapeDataString(fileName));
                searchPattern = "*" + fileName + "*";
                files = Directory.GetFiles(cachePath, searchPattern);
            }

            if (files != null)
            {
                foreach (string file in files)
                {
                    try
                    {
                        // A file that is locked or already gone is skipped, and the rest are still
                        // deleted. The method returns true even if some deletions failed.
                        if (File.Exists(file) && (addSeconds >= 0 || File.GetLastWriteTime(file) >= DateTime.Now.AddSeconds(addSeconds)))
                            File.Delete(file);
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This controller is shared by all calls, and RestartWebClient replaces it with a new one.
        /// Concurrent callers would act on the same instance.
        /// </summary>
        static ServiceController sc = null;
        static bool ActionWebClientService(SvcAction action)
        {
            if (sc == null)
            {
                sc = new ServiceController("WebClient");
            }

            sc.Refresh();

            // The service is polled every 100 ms for up to 30 seconds while it is in a pending
            // state, so that a start or stop is not sent in the middle of a transition. After 30
            // seconds the method goes on in whatever state the service is in.
            int time = 30000; // 30 seconds
            while ((sc.Status == ServiceControllerStatus.StartPending
                || sc.Status == ServiceControllerStatus.ContinuePending
                || sc.Status == ServiceControllerStatus.PausePending
                || sc.Status == ServiceControllerStatus.StopPending)
                && time > 0)
            {
                sc.Refresh();
                Thread.Sleep(100);
                time -= 100;
            }

            switch (sc.Status)
            {
                case ServiceControllerStatus.Stopped:
                // StopPending is handled like Stopped because it can still be the status here if
                // the wait above ran out.
                case ServiceControllerStatus.StopPending:
                    if (action == SvcAction.Start || action == SvcAction.Reboot)
                    {
                        sc.Start();
                        // WaitForStatus throws a timeout exception if the target status is not
                        // reached within 30 seconds, and that exception leaves this method.
                        sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    }
                    break;
                case ServiceControllerStatus.StartPending:
                    if (action == SvcAction.Stop)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    break;
                case ServiceControllerStatus.Running:
                    if (action == SvcAction.Stop)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    else
                    {
                        // Every action other than Stop ends up here for a running service, Reboot
                        // included.
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                    break;
                default:
                    break;
            }

            // wait starting to ending
            sc.Refresh();
            // A second wait of up to 30 seconds lets the service settle after the command. The
            // method returns true whatever state the service ends in.
            time = 30000; // 30 seconds
            while ((sc.Status == ServiceControllerStatus.StartPending
                || sc.Status == ServiceControllerStatus.ContinuePending
                || sc.Status == ServiceControllerStatus.PausePending
                || sc.Status == ServiceControllerStatus.StopPending)
                && time > 0)
            {
                sc.Refresh();
                Thread.Sleep(100);
                time -= 100;
            }

            return true;
        }

        public static bool CheckIfWebClientInstalled()
        {
            RegistryHelper regHelper = new RegistryHelper();
            try
            {
                /*
                2 - Automatic (the Automatic value is also known as SERVICE_AUTO_START) 
                3 - Manual (also known as SERVICE_DEMAND_START) 
                4 - Disabled (also known as SERVICE_DISABLED) 
                */
                uint start = regHelper.GetDWORDValue(Registry.LocalMachine, @"System\CurrentControlSet\services\WebClient", "Start");
                // A Start value of 0 leads to a second check: creating a controller for
                // "WebClient". A missing Start value, or a failure while reading it, throws and is
                // reported as not installed.
                if (start == 0)
                {
                    try
                    {
                        new System.ServiceProcess.ServiceController("WebClient");

                    }
                    catch (System.Exception ex)
                    {
                        LogUtil.LogError(ex);
                        return (false);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex);
                return (false);
            }

            return true;
        }
        public static string RestartWebClient()
        {
            if (!CheckIfWebClientInstalled())
            {
                return ("ServiceNotInstalled");
            }

            // The registry parameters are written before the stop and start, so the restarted
            // service reads the new values.
            WindowsWebDAVBugFix.MoreOptimization();

            sc = new ServiceController("WebClient");
            // The status is read here, before any stop is issued.
            var oldStatus = sc.Status;

            LogUtil.LogInfo("Trying to stop WebClient service...");
            #region stop service
            ActionWebClientService(SvcAction.Stop);

            LogUtil.LogInfo("WebClient service has been stopped.");
            #endregion

            OperatingSystem os = System.Environment.OSVersion;
            // A major version below 6 gets an extra step that also stops the MRXDAV service. Any
            // failure in that step is ignored, and WaitForStatus here has no time limit.
            if (os.Version.Major < 6)
            {
                try
                {
                    LogUtil.LogInfo("Trying to stop MRXDAV service...");
                    System.ServiceProcess.ServiceController mrxdavsc = new System.ServiceProcess.ServiceController("MRXDAV");
                    mrxdavsc.Stop();
                    mrxdavsc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                    mrxdavsc.Refresh();
                    LogUtil.LogInfo("MRXDAV service has been stopped.");
                }
                catch
                {
                }
            }
            // modify to auto start
            RegistryHelper regHelper = new RegistryHelper();
            try
            {
                // A Start value of 2 means automatic start, so the service also comes up after the
                // next reboot. A failed write is logged, and the restart still goes ahead.
                regHelper.SetDWORDValue(Registry.LocalMachine, "System\\CurrentControlSet\\services\\WebClient", "Start", 2);
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex);
            }

            LogUtil.LogInfo("Trying to start WebClient service...");
            // make sure service auto start in next restart
            // Start it.
            ActionWebClientService(SvcAction.Start);

            LogUtil.LogInfo("WebClient service has been started.");
            return "Fine";
        }
        /// <summary>
        /// run cmd as Admin
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static bool RunCMDAsAdmin(string command)
        {
            try
            {
                Process p = new Process();
                //设置要启动的应用程序
                p.StartInfo.FileName = "cmd.exe";
                // "/C" makes cmd run the command and then exit, so WaitForExit returns once the
                // command finishes. There is no time limit on that wait.
                p.StartInfo.Arguments = "/C " + command;
                //是否最小化且后台显示
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                p.Start();
                p.WaitForExit();

                // A non-zero exit code returns false. An exception while starting or running the
                // process is only logged, and the method then returns true.
                if (p.ExitCode != 0)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError(command + " /r " + "Exception: " + ex.Message);
            }
            return true;
        }
    }

    internal enum SvcAction
    {
        Start,
        Stop,
        Reboot
    }
}
