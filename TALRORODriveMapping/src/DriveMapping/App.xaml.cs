/*
 * Starts the drive-mapping desktop application and also serves as its command-line tool. OnStartup
 * switches the settings store and lets LogControl migrate older settings and prepare logging. It
 * then installs crash handlers and, when an instance is already running, forwards the command line
 * to it and exits, unless the arguments name a service or shell-extension task.
 * Application_Startup routes the command line to Startup_MainWork, which either runs a console
 * task (map, disconnect, service checks, shell-extension setup, publish or share) or picks the
 * first window through StartupUri. MapDrive maps a list of drive settings for the /a command and
 * keeps its last mapper in the shared webDAV field. MyReceive runs a message array as an Explorer
 * menu command, or re-enters Startup_MainWork with the sender saved in mainSender.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.IO;
using System.Windows.Resources;
using System.ComponentModel;
using System.Reflection;

using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Code.WebDAV.Windows;
using TALRORO.DriveMapping.ServerManager;
using TALRORO.DriveMapping.Control;

using TALRORO.APILibrary.API;
using System.Runtime.Remoting.Messaging;
using TALRORO.Common.Util;
using TALRORO.Common;
using System.Configuration.Install;
using System.Management;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace DriveMapping
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        #region Fields

        /// <summary>
        /// Process name used by the single-instance check in OnStartup and in the startup log
        /// lines.
        /// </summary>
        private string AssemName = "MapDrive";

        /// <summary>
        /// Drive settings fetched by the /a console command, holding the DefaultPathsToMap list it
        /// filters before calling MapDrive.
        /// </summary>
        private static TALRORO.DriveMapping.Code.WebDAVSettings settings = null;

        /// <summary>
        /// The most recently created drive mapper. MapDrive and the /m command assign it before
        /// Install, and then call OpenDrive on it, so after MapDrive maps several drives only the
        /// last one is opened.
        /// </summary>
        private static TALRORO.DriveMapping.Code.WebDAV.IWebDAV webDAV = null;

        /// <summary>
        /// Rebuilt in OnStartup from the resource title and the assembly version; the literal here
        /// is only the value before that runs.
        /// </summary>
        public static string AssemTitle = "WebDAV Drive Mapping Tool";
        /// <summary>
        /// Sender captured by Application_Startup so that the static MyReceive can later pass the
        /// same App object to Startup_MainWork, which casts it to App to set StartupUri.
        /// </summary>
        private static object mainSender = null;

        #endregion

        #region Methods

        /// <summary>
        /// Win32 call used by MyReceive to bring this process's main window to the front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The order matters here. The settings path is switched before LogControl reads or writes
        /// any setting, resources are initialised before the title is looked up, and the title is
        /// built before it is used to address the running instance. Any exception in this block is
        /// logged and shown, and startup then continues through base.OnStartup.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Points the shared config helper at the settings for the current
                // APIUtil.WindowSSID, so every later GetValue and SetValue in startup reads that
                // store.
                TALRORO.Common.Util.Singleton<WebDAVConfigHelper>.Instance.SwitchSettingPath(APIUtil.WindowSSID);

                TALRORO.Common.WellaNoSystem.Instance.StartApp("", "www.wellano.com", "YOUR_ITEM_ID", "YOUR_APP_KEY", true, true);

                // Passing true forces logging on for startup, whatever IsEnableEventLog says. This
                // call also runs the settings migration and sets the folder and file permissions.
                LogControl(true);

                // UI-thread exceptions go to OnDispatcherUnhandledException, which marks them
                // handled. Exceptions on other threads reach MyHandler, which can only report
                // them.
                Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);

                TALRORO.Common.WellaNoSystem.Instance.SrcID = Config.Version;
                // The reseller flag comes from the dictionary value "IsReseller", defaulting to
                // "false". It later selects the InitializeUI window and the configurable API host
                // used for publish and share links.
                Config.IsResellerVersion = TALRORO.DriveMapping.Code.StringUtil.StrToBool(DictUtil.GetValueWithDefault("IsReseller", "false"));
                // Resources must be ready before GetResString below; SetDefaultDict(null) is
                // called right after Init.
                ResManager.Init();
                ResManager.SetDefaultDict(null);

                var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var sysTitle = ResManager.GetResString("SysTitle");
                if (TALRORO.DriveMapping.Code.Singleton<WebDAVSystem>.Instance.IsStoreApp)
                    sysTitle = ResManager.GetResString("SysTitleStoreApp");
                AssemTitle = sysTitle + " " + ver.Major + "." + ver.Minor + "." + ver.Build;

                // Single-instance check by process name. When another copy is running, this one
                // hands its command line over and normally exits.
                if (Win32APIUtil.IsProgramRuning(AssemName))
                {
                    LogUtil.LogInfo("IsProgramRuning(" + AssemName + ")");
                    //Bring current instance's main window to foreground
                    Win32APIUtil.SendCustomMessage(sysTitle, 39170, TALRORO.DriveMapping.Code.ShellMenuCommand.SecondInstanceMessage(Environment.GetCommandLineArgs()), 0);

                    // Element 0 is the executable path. The service switches are recognised only
                    // when at least one more argument follows them (length over 2).
                    // CheckShellExtension and RemoveShellExtension need exactly 2 elements, and
                    // Publish_WellaNo and Share_WellaNo exactly 3. Any other command line ends
                    // this second instance with exit code 0.
                    String[] arrMsg = Environment.GetCommandLineArgs();
                    var args = arrMsg.Length > 2 ? arrMsg[1] : "";
                    if (args != "/startservice" && args != "/startDHQservice" && args != "/setDelayStartForDHQservice")
                    {
                        args = arrMsg.Length == 2 ? arrMsg[1] : "";
                        if (args != "CheckShellExtension" && args != "RemoveShellExtension")
                        {
                            args = arrMsg.Length == 3 ? arrMsg[1] : "";
                            if (args != "Publish_WellaNo" && args != "Share_WellaNo")
                                Environment.Exit(0);
                        }
                    }
                }

                //xos, xdotnet_ver
                TALRORO.APILibrary.APIConfig.XOS = "Windows";
                // Defaults stay in place if the WMI query below fails.
                TALRORO.APILibrary.APIConfig.XDotNetVersion = Environment.Version.ToString();

                try
                {
                    var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                    // Takes the Caption of the first Win32_OperatingSystem instance. Any failure,
                    // including no instance being returned so that ToString is called on null, is
                    // swallowed and leaves XOS as "Windows".
                    TALRORO.APILibrary.APIConfig.XOS = searcher.Get().OfType<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault().ToString();
                }
                catch (Exception)
                {
                }

                String version = String.Format("Version {0} startup!", Config.Version);
                // The leading line break starts each run's log entry on a fresh line.
                LogUtil.LogInfo("\r\n" + sysTitle + " " + version);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message);
                // Startup errors are shown to the user but do not stop startup.
                System.Windows.MessageBox.Show(ex.Message);
            }
            base.OnStartup(e);
        }
        /// <summary>
        /// Moves settings that Windows file virtualisation placed in the per-user VirtualStore copy
        /// of the cache folder into the real common application data cache folder. It runs on every
        /// LogControl call, but once the old folder has been renamed its Settings.bin is no longer
        /// found, so the copy happens only once. Errors go to both the event log and the UI log and
        /// are not rethrown.
        /// </summary>
        private void BugFixForUACDataRedirection()
        {
                string settingsBinFile = "Settings.bin";
                // The VirtualStore path mirrors the ProgramData path below, which is where
                // redirected writes to that folder end up.
                string oldCachingFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\VirtualStore\ProgramData\WellaNo\WebDAVcache";
                string cachingFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\WellaNo\WebDAVcache";

                try
                {
                    string oldfileName = Path.Combine(oldCachingFolder, settingsBinFile);
                    string fileName = Path.Combine(cachingFolder, settingsBinFile);

                    // Old values fill only settings that are still empty, so values already in the
                    // current store are never overwritten.
                    if (File.Exists(oldfileName))
                    {
                        //Rename the oldCachingFolder
                        for (int i = 0; i < Int32.MaxValue; i++)
                        {
                            // Picks the first free numeric suffix. For example, if WebDAVcache0
                            // exists but WebDAVcache1 does not, the old folder becomes
                            // WebDAVcache1.
                            if (!Directory.Exists(oldCachingFolder + i.ToString()))
                            {
                                Directory.Move(oldCachingFolder, oldCachingFolder + i.ToString());
                                // The copy below must read from the renamed folder, so the path is
                                // updated to match before the loop breaks.
                                oldCachingFolder = oldCachingFolder + i.ToString();
                                break;
                            }
                        }

                        // Overwrites any Settings.bin already in the common cache folder.
                        File.Copy(Path.Combine(oldCachingFolder, settingsBinFile), fileName, true);

                        String username = TALRORO.Common.Util.Singleton<LoadOldConfigHelper>.Instance.GetValue("Username");
                        String encPassword = TALRORO.Common.Util.Singleton<LoadOldConfigHelper>.Instance.GetValue("Password");
                        String webdavMapped = TALRORO.Common.Util.Singleton<LoadOldConfigHelper>.Instance.GetValue("WebDAVMapped");
                        if (string.IsNullOrEmpty(WebDAVConfigHelper.Singleleton.GetValue("Username")) && !string.IsNullOrEmpty(username))
                        {
                            WebDAVConfigHelper.Singleleton.SetValue("Username", username);
                        }
                        // A password is carried over only together with a non-empty old username.
                        if (string.IsNullOrEmpty(WebDAVConfigHelper.Singleleton.GetValue("Password")) && !string.IsNullOrEmpty(encPassword) && !string.IsNullOrEmpty(username))
                        {
                            WebDAVConfigHelper.Singleleton.SetValue("Password", encPassword);
                        }
                        if (string.IsNullOrEmpty(WebDAVConfigHelper.Singleleton.GetValue("WebDAVMapped")) && !string.IsNullOrEmpty(webdavMapped))
                        {
                            WebDAVConfigHelper.Singleleton.SetValue("WebDAVMapped", webdavMapped);
                        }
                    }
                    else if (File.Exists(oldCachingFolder))//Fixing some Delete files...
                    {
                        //Rename the oldCachingFolder
                        for (int i = 0; i < Int32.MaxValue; i++)
                        {
                            if (!Directory.Exists(oldCachingFolder + i.ToString()))
                            {
                                Directory.Move(oldCachingFolder, oldCachingFolder + i.ToString());
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.WriteErrMsgIntoEventViewer(ex.StackTrace + "----" + ex.Message);
                    LogUtil.LogError(ex.StackTrace + "----" + ex.Message);
                }
        }

        /// <summary>
        /// Builds the log and cache folders under the common application data folder, creating each
        /// level if it is missing, and points LogUtil at the UILog subfolder. It also writes
        /// default settings and grants access on the two settings files. OnStartup calls it, and so
        /// do both crash handlers with isLog true, so the whole sequence, migration included, runs
        /// again on each crash.
        /// </summary>
        private void LogControl(bool isLog = false)
        {
            BugFixForUACDataRedirection();

            string appLogLocalRoot = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            appLogLocalRoot = Path.Combine(appLogLocalRoot, "WellaNo");
            if (!Directory.Exists(appLogLocalRoot))
                Directory.CreateDirectory(appLogLocalRoot);

            appLogLocalRoot = Path.Combine(appLogLocalRoot, "WebDAVcache");
            if (!Directory.Exists(appLogLocalRoot))
                Directory.CreateDirectory(appLogLocalRoot);

            // Per-session settings file name, prefixed with APIUtil.WindowSSID. It is used only
            // for the permission grants below.
            String filePath = Path.Combine(appLogLocalRoot, APIUtil.WindowSSID + "Settings.bin");

            appLogLocalRoot = System.IO.Path.Combine(appLogLocalRoot, "UILog");
            if (!Directory.Exists(appLogLocalRoot))
                Directory.CreateDirectory(appLogLocalRoot);

            LogUtil.SetLogRoot(appLogLocalRoot);

            // Defaults written only when a key is missing: IsHideBalloon becomes "false" and
            // IsEnableEventLog becomes "true".
            if (string.IsNullOrEmpty(TALRORO.Common.Util.WebDAVConfigHelper.Singleleton.GetValue("IsHideBalloon")))
                TALRORO.Common.Util.WebDAVConfigHelper.Singleleton.SetValue("IsHideBalloon", "false");

            if (string.IsNullOrEmpty(TALRORO.Common.Util.WebDAVConfigHelper.Singleleton.GetValue("IsEnableEventLog")))
                TALRORO.Common.Util.WebDAVConfigHelper.Singleleton.SetValue("IsEnableEventLog", "true");

            // isLog can only switch logging on. For example, IsEnableEventLog "false" with isLog
            // false leaves logging off, but with isLog true logging is on.
            Boolean logEnabled = TALRORO.Common.Util.StringUtil.StrToBool(TALRORO.Common.Util.WebDAVConfigHelper.Singleleton.GetValue("IsEnableEventLog"), false);
            if (isLog)
                logEnabled = isLog;
            LogUtil.IsEnabled = logEnabled;
            LogUtil.Start();

            // Item1 of InitPath is the drive-mapping settings file; it gets the same permission
            // grants as the per-session file.
            String configFilePath = WebDAVSettingsConfigHelper.InitPath().Item1;
            String defaultPathsToMap = TALRORO.DriveMapping.Code.Singleton<WebDAVSettingsConfigHelper>.Instance.GetValue("DefaultPathsToMap");
            String mapDefaultDrivesAutomatically = TALRORO.DriveMapping.Code.Singleton<WebDAVSettingsConfigHelper>.Instance.GetValue("MapDefaultDrivesAutomatically");
            if (String.IsNullOrEmpty(defaultPathsToMap))
                TALRORO.DriveMapping.Code.Singleton<WebDAVSettingsConfigHelper>.Instance.SetValue("DefaultPathsToMap", "");
            if (String.IsNullOrEmpty(mapDefaultDrivesAutomatically))
                TALRORO.DriveMapping.Code.Singleton<WebDAVSettingsConfigHelper>.Instance.SetValue("MapDefaultDrivesAutomatically", "true");

            //make the full access for the directory and file
            try
            {
                // Grants FullControl on both files to each of the three accounts named by the
                // APIUtil constants. Any failure, for example a file that does not exist yet, is
                // ignored.
                TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.AddFileSecurity(filePath, APIUtil.LOCALSERVICEACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.AddFileSecurity(filePath, APIUtil.USERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.AddFileSecurity(filePath, APIUtil.BUILDINUSERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.AddFileSecurity(configFilePath, APIUtil.LOCALSERVICEACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.AddFileSecurity(configFilePath, APIUtil.USERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.AddFileSecurity(configFilePath, APIUtil.BUILDINUSERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Handles exceptions raised on the UI dispatcher. The dialog shows the inner exception's
        /// message when there is one, while the event log gets the outer message and stack trace.
        /// Setting Handled keeps the application running after the dialog is closed.
        /// </summary>
        void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            String errString = string.Format("An unhandled exception occurred: {0}", e.Exception.InnerException != null ? e.Exception.InnerException.Message : e.Exception.Message);
            // Forces logging on before the crash is written, even if the user turned event logging
            // off.
            LogControl(true);
            TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.WriteErrMsgIntoEventViewer(String.Format("An unhandled exception occurred: {0} --- {1}", e.Exception.Message, e.Exception.StackTrace));
            LogUtil.LogError("Unhandled crash:" + e.Exception.Message + "---" + e.Exception.StackTrace);
            MessageBox.Show(errString, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }

        /// <summary>
        /// Handles exceptions that reach the AppDomain, which cannot be marked handled. The logs
        /// and the dialog prefer the inner exception's message and stack trace when there is an
        /// inner exception. When IsTerminating is true, a second dialog warns that the tool will
        /// close.
        /// </summary>
        void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            String errString = string.Format("An unhandled exception occurred: {0} --- {1}", e.InnerException != null ? e.InnerException.Message : e.Message, e.InnerException != null ?
                e.InnerException.StackTrace : e.StackTrace);
            LogControl(true);
            TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.WriteErrMsgIntoEventViewer(errString);
            LogUtil.LogError("Unhandled crash:" + (e.InnerException != null ? e.InnerException.Message : e.Message) + "---" + (e.InnerException != null ? e.InnerException.StackTrace : e.StackTrace));
            MessageBox.Show(e.InnerException != null ? e.InnerException.Message : e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            if (args.IsTerminating == true)
            {
                MessageBox.Show("Drive Mapping Tool will shut down, please restart the program!");
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
        }

        /// <summary>
        /// IsShuttingDown is set before cleanup so that loops watching it, such as the path prompt
        /// in the /m command, stop. Shared singletons are then cleaned up before the base exit
        /// runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown = true;
            SingletonController.CleanUp();
            base.OnExit(e);
        }

        /// <summary>
        /// Maps each drive setting through a new WindowsWebDAV, and opens the drive only when the
        /// last mapping attempt succeeded. With isAutoMap true, settings whose
        /// MapDefaultDrivesAutomatically is false are skipped. Outcomes are written to the console.
        /// </summary>
        private static void MapDrive(List<WebDAVSettings> lstSettings, Boolean isAutoMap)
        {
            Dictionary<Char, WebDAVSettings> dicSettings = new Dictionary<Char, WebDAVSettings>();
            if (lstSettings != null && lstSettings.Count > 0)
            {
                foreach (WebDAVSettings setting in lstSettings)
                {
                    // Keyed by drive letter, so a later setting replaces an earlier one for the
                    // same letter. For example, two settings for 'Z' leave only the second.
                    dicSettings[setting.Drive_Letter] = setting;
                }
            }

            TALRORO.Common.Util.AsyncResult<Boolean> ret = new TALRORO.Common.Util.AsyncResult<bool>();

            String wellaNoWebDAV = TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.GetWebDAVURL(true);
            // "NORESPONSE" records a failure description, but the loop below still runs and a
            // later Install result replaces ret.Result.
            if (wellaNoWebDAV == "NORESPONSE")
            {
                ret.Result = false;
                ret.Description = WindowBase.GetResString("MapDriveSvcNoResponse");
            }

            try
            {
                Boolean canMapExtrasedd = true;
                // When non-Normal (extra or subgroup) settings are present, Normal drives are
                // mapped only if at least one of them has ContinueMapDefaultDrives. For example,
                // one ExtraDrive with ContinueMapDefaultDrives false plus two Normal settings maps
                // only the ExtraDrive.
                Boolean hasExtraDrive = dicSettings.Count(a => a.Value.UserType != DriveMappingSettingUser.Normal) > 0;
                if (hasExtraDrive)
                    canMapExtrasedd = dicSettings.Count(a => a.Value.UserType != DriveMappingSettingUser.Normal && a.Value.ContinueMapDefaultDrives == true) > 0;

                // Settings are processed in descending UserType enum order, so the user-type
                // groups are handled one after another.
                foreach (KeyValuePair<char, WebDAVSettings> pair in dicSettings.OrderByDescending(a => a.Value.UserType))
                {
                    WebDAVSettings setting = pair.Value;
                    if (isAutoMap && !setting.MapDefaultDrivesAutomatically)
                        continue;
                    // Non-Normal settings are always attempted; Normal ones only when
                    // canMapExtrasedd allows it.
                    if (setting.UserType != DriveMappingSettingUser.Normal || canMapExtrasedd)
                    {
                        String remotePath = setting.RemotePath;
                        String formatedPath = TALRORO.DriveMapping.Code.StringUtil.FormatPath(remotePath);

                        Char driverLetter = setting.Drive_Letter;

                        // The full WebDAV URL is the service base URL followed by the formatted
                        // remote path. CheckPath must accept it before anything is installed.
                        var mapName = wellaNoWebDAV + formatedPath;
                        String driveName = setting.DriveName;

                        if (TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.CheckPath(mapName))
                        {
                            //Save Map Name
                            webDAV = new WindowsWebDAV();
                            webDAV.SetupWebDAVURL(mapName);

                            // A missing drive name is derived from the last path segment, with
                            // trailing slashes ignored. For example, "/Docs/Reports/" gives
                            // "Reports". Names over 50 characters are cut to 47 characters plus
                            // "...", which is 50 in total. The root, "/" and "/wellanoshare" keep
                            // an empty name.
                            if (!String.IsNullOrEmpty(formatedPath) && formatedPath != "/" && formatedPath != "/wellanoshare" && String.IsNullOrEmpty(driveName))
                            {
                                var path = formatedPath;
                                while (path.EndsWith("/"))
                                    path = path.Substring(0, path.Length - 1);
                                var pos = path.LastIndexOf("/");
                                if (path.Length > 0 && pos >= 0)
                                {
                                    // Worked case: "/Team/Very/" is first trimmed to "/Team/Very",
                                    // the last slash is found, and the name becomes "Very".
                                    driveName = path.Substring(pos + 1) ?? "";
                                    if (driveName.Length > 50)
                                        driveName = driveName.Substring(0, 47) + "...";
                                }

                                // Covers paths whose last segment is empty after trimming, so a
                                // drive name is never blank inside this branch.
                                if (string.IsNullOrEmpty(driveName)) driveName = "My cloud storage";
                            }

                            // ret.Result holds only the latest Install outcome. An earlier failure
                            // is hidden if a later drive succeeds.
                            ret.Result = webDAV.Install(driveName, driverLetter);
                        }
                        else
                        {
                            // An invalid path sets status 100 and a message built from the drive
                            // letter and the raw remote path, then stops the whole loop, so drives
                            // after it are not tried.
                            ret.StatusCode = 100;
                            ret.Result = false;
                            ret.Description = String.Format(WindowBase.GetResString("MapDrivePathInvalid"), driverLetter, remotePath);
                            break; //Stop for the next one for normal user or Extras drive
                        }
                    }
                }

            }
            catch (Exception e)
            {
                ret.Description = e.Message;
            }


            // The drive is opened only when the final result is true, using the last mapper that
            // was created.
            if (ret.Result)
            {
                webDAV.OpenDrive();
                Console.WriteLine("Map cloud drive successfully...");
            }
            else
            {
                Console.WriteLine(ret.Description);
            }
        }

        /// <summary>
        /// Takes a message array. If it parses as an Explorer menu command, that command runs in
        /// the main window, or waits in Pending until the window exists. Otherwise the array is run
        /// through Startup_MainWork with the App sender saved at startup.
        /// </summary>
        internal static void MyReceive(string[] msg)
        {
            // An Explorer menu command given to a second instance goes to the running window.
            TALRORO.DriveMapping.Code.ShellMenuCommand shellCmd = TALRORO.DriveMapping.Code.ShellMenuCommand.FromArgs(msg);
            if (shellCmd != null)
            {
                // With no main window yet, the command is stored in Pending for the window to run
                // once it opens.
                if (TALRORO.DriveMapping.MainWindow._mainW != null) TALRORO.DriveMapping.MainWindow._mainW.RunShellCommand(shellCmd);
                else TALRORO.DriveMapping.Code.ShellMenuCommand.Pending = shellCmd;
                return;
            }
            List<string> lstMsg = msg.ToList();
            // A one-element message becomes two elements ending in "SecondInstance", which
            // Startup_MainWork accepts without doing any task. An empty message becomes a single
            // element and falls through to the window choice in Startup_MainWork.
            if (msg.Length < 2)
            {
                lstMsg.Add("SecondInstance");
                // Brings this process's main window forward when the message carries no command.
                SetForegroundWindow(Process.GetCurrentProcess().MainWindowHandle);
            }
            Startup_MainWork(lstMsg.ToArray(), mainSender);
        }
        /// <summary>
        /// Startup event handler that records the assembly version and routes the command line.
        /// Service switches need at least 3 elements; autorun, CheckShellExtension and
        /// RemoveShellExtension need exactly 2; Publish_WellaNo and Share_WellaNo need exactly 3.
        /// Each of these runs Startup_MainWork and then shuts down, except autorun, which keeps the
        /// application running for its window. Any other command line with arguments also shuts
        /// down after its console work, while a plain launch stays open.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            //Patch for Win 2003, no need to install shell extension dll
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // After these two steps MainAssemblyVersion always equals Config.Version on OS
                // major version 6 and above.
                if (string.IsNullOrEmpty(WebDAVConfigHelper.Singleleton.GetValue("MainAssemblyVersion")))
                    WebDAVConfigHelper.Singleleton.SetValue("MainAssemblyVersion", Config.Version);

                string previousMainAssemblyVersion = WebDAVConfigHelper.Singleleton.GetValue("MainAssemblyVersion");
                if (previousMainAssemblyVersion.CompareTo(TALRORO.DriveMapping.Code.Config.Version) != 0)
                {
                    WebDAVConfigHelper.Singleleton.SetValue("MainAssemblyVersion", Config.Version);
                }
            }

            else
            {
                // Below OS major version 6 the shell extension is marked as not installed.
                WebDAVConfigHelper.Singleleton.SetValue("IsInstallShellExtension", false.ToString());
            }


            // Clears the in-memory session id. The publish and share commands read a separate
            // SessionID kept in the config helper.
            TALRORO.DriveMapping.Code.Singleton<WebDAVSystem>.Instance.SessionID = string.Empty;

            // Saved for MyReceive, which has no sender of its own.
            mainSender = sender;

            String[] arrMsg = System.Environment.GetCommandLineArgs();

            LogUtil.LogInfo("The Program is not running(" + AssemName + ") and check args cmd");

            // Reset before parsing, so only an explicit autorun argument marks this run as started
            // at reboot.
            SetAutorunWhenReboot.IsAutoRunWhenReboot = false;

            var paraArgs = arrMsg.Length > 2 ? arrMsg[1] : "";
            if (paraArgs == "/startservice")
            {
                Startup_MainWork(arrMsg, sender);
                Shutdown();
                return;
            }

            if (paraArgs == "/startDHQservice")
            {
                LogUtil.LogInfo("/startDHQservice cmd");
                Startup_MainWork(arrMsg, sender);
                Shutdown();
                return;
            }

            // para change /setDelayStartForDHQservice also need to exit
            if (paraArgs == "/setDelayStartForDHQservice")
            {
                LogUtil.LogInfo("/setDelayStartForDHQservice cmd");
                Startup_MainWork(arrMsg, sender);
                Shutdown();
                return;
            }

            paraArgs = arrMsg.Length == 2 ? arrMsg[1] : "";
            if (paraArgs == "autorun")
            {
                // The flag is set before Startup_MainWork, which sees "autorun" in the arguments
                // and goes on to choose the startup window instead of a console task.
                SetAutorunWhenReboot.IsAutoRunWhenReboot = true;
                Startup_MainWork(arrMsg, sender);
                //await closing window from initialize window, otherwise no need to shutdown
                return;
            }


            paraArgs = arrMsg.Length == 2 ? arrMsg[1] : "";
            if (paraArgs == "CheckShellExtension")
            {
                Startup_MainWork(arrMsg, sender);
                Shutdown();
                return;
            }

            paraArgs = arrMsg.Length == 2 ? arrMsg[1] : "";
            if (paraArgs == "RemoveShellExtension")
            {
                Startup_MainWork(arrMsg, sender);
                Shutdown();
                return;
            }
            paraArgs = arrMsg.Length == 3 ? arrMsg[1] : "";
            if (paraArgs == "Publish_WellaNo" || paraArgs == "Share_WellaNo")
            {
                Startup_MainWork(arrMsg, sender);
                Shutdown();
                return;
            }

            LogUtil.LogInfo("The Program is not running(" + AssemName + ")");

            // Case-insensitive match. The menu command is kept in Pending, and the null arguments
            // send Startup_MainWork straight to choosing the startup window.
            if (String.Compare(arrMsg.Length >= 2 ? arrMsg[1] : "", "ShellExtensionMenu", true) == 0)
            {
                // The command runs once the main window is up after logon.
                TALRORO.DriveMapping.Code.ShellMenuCommand.Pending = TALRORO.DriveMapping.Code.ShellMenuCommand.FromArgs(arrMsg);
                Startup_MainWork(null, sender);
            }
            else
            {
                Startup_MainWork(arrMsg, sender);
                // For example, "MapDrive.exe /m Z: /Docs" runs the console mapping and exits,
                // while a launch with no arguments keeps running with the chosen window.
                if (arrMsg != null && arrMsg.Length > 1) Shutdown();
            }
        }

        /// <summary>
        /// On OS major version 6 and above, when already an administrator, starts this executable
        /// again through the runas verb with CheckShellExtension and waits for it. It then records
        /// IsInstallShellExtension as true whatever the child's exit code.
        /// </summary>
        private static void InstallShellExtension()
        {
            if ((Environment.OSVersion.Version.Major >= 6) && AdministratorCheck.IsAdministrator())
            {
                Process process = new Process();

                process.StartInfo.UseShellExecute = true;
                String location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                process.StartInfo.FileName = location + "\\MapDrive.exe";
                process.StartInfo.Arguments = "CheckShellExtension";
                process.StartInfo.Verb = "runas"; // use run as admin for vista or 7 coping file
                process.Start();
                process.WaitForExit();
                int processCode = process.ExitCode;

                WebDAVConfigHelper.Singleleton.SetValue("IsInstallShellExtension", true.ToString());
            }
        }

        /// <summary>
        /// Installs or removes the COM shell extension DLL next to the executable, according to
        /// IsInstallShellExtension. AddServer runs before either path. The install result is shown
        /// only when IsShowInstallResult is true, but the uninstall result and errors are always
        /// shown.
        /// </summary>
        private static void CheckAndSetShellExtension()
        {
            Boolean isInstallShellExtension = TALRORO.DriveMapping.Code.StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsInstallShellExtension"));

            if (isInstallShellExtension)
            {
                //install
                String temp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                TALRORO.DriveMapping.Code.Singleton<ComServerManager>.Instance.AddServer(temp + "\\MapDriveShellExtension.dll");

                try
                {
                    // Registration comes before installation, and removal below runs in the
                    // reverse order: unregister, then uninstall.
                    TALRORO.DriveMapping.Code.Singleton<ComServerManager>.Instance.RegisterServer();
                    TALRORO.DriveMapping.Code.Singleton<ComServerManager>.Instance.InstallServer();

                    if (TALRORO.DriveMapping.Code.StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsShowInstallResult")))
                    {
                        CustomMsgBox.Show(ResManager.GetResString("MsgInstallShellExtensionSuccess"));
                    }
                }
                catch (Exception e)
                {
                    if (TALRORO.DriveMapping.Code.StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsShowInstallResult")))
                    {
                        CustomMsgBox.Show(e.Message);
                    }
                }
            }
            else
            {
                //uninstall
                String temp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                TALRORO.DriveMapping.Code.Singleton<ComServerManager>.Instance.AddServer(temp + "\\MapDriveShellExtension.dll");

                try
                {
                    TALRORO.DriveMapping.Code.Singleton<ComServerManager>.Instance.UnRegisterServer();
                    TALRORO.DriveMapping.Code.Singleton<ComServerManager>.Instance.UninstallServer();

                    CustomMsgBox.Show(ResManager.GetResString("MsgUninstallShellExtensionSuccess"));
                }
                catch (Exception e)
                {
                    CustomMsgBox.Show(e.Message);
                }
            }
        }

        /// <summary>
        /// Two modes. When args has more than one element and no "autorun", it runs a console task
        /// between two ConsoleManager.Toggle calls and returns. Otherwise, including null args, it
        /// sets StartupUri on obj, which must be the App. Console tasks run on the calling thread,
        /// and several of them block on console input or sleep.
        /// </summary>
        private static void Startup_MainWork(string[] args, Object obj)
        {
            if (args != null && args.Length > 1 && !args.Contains("autorun"))
            {
                ConsoleManager.Toggle();

                // Help is shown when there are two elements whose second is not a known keyword,
                // or when the second is help or -help in any case. For example, "MapDrive.exe /d"
                // has no drive letter, so it gets help and then waits five seconds.
                if ((args.Length == 2 && args[1] != "CheckShellExtension"
                    && args[1] != "RemoveShellExtension"
                    && args[1] != "Share_WellaNo"
                    && args[1] != "Publish_WellaNo"
                    && args[1] != "SecondInstance") || string.Compare(args[1], "-help", true) == 0 || string.Compare(args[1], "help", true) == 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("MapDrive is a tool for mapping WellaNo Cloud Storage to your local drive.");
                    sb.AppendLine("e.g.:");
                    sb.AppendLine("Mapdrive /m [drive letter] [source path] /user:[USERNAME] [PASSWORD] (map)");
                    sb.AppendLine("Mapdrive /m [drive letter] [source path] /user:[USERNAME] * (map)");
                    sb.AppendLine("Mapdrive /d [drive letter] (Disconnect the drive)");
                    sb.AppendLine("Mapdrive /u [drive letter] (Disconnect the drive)");
                    sb.AppendLine("Mapdrive /a /user:[USERNAME] [PASSWORD] (automatically map)");
                    sb.AppendLine("Mapdrive /a /user:[USERNAME] * (automatically map)");
                    Console.WriteLine(sb.ToString());
                    System.Threading.Thread.Sleep(5000);
                }
                else if (args.Length == 2 && args[1] == "SecondInstance")
                {
                }
                else if (args.Length == 2 && args[1] == "CheckShellExtension")
                {
                    if (String.IsNullOrEmpty(WebDAVConfigHelper.Singleleton.GetValue("IsInstallShellExtension")))
                        WebDAVConfigHelper.Singleleton.SetValue("IsInstallShellExtension", true.ToString());

                    CheckAndSetShellExtension();
                }
                else if (args.Length == 2 && args[1] == "RemoveShellExtension")
                {
                    //uninstall
                    WebDAVConfigHelper.Singleleton.SetValue("IsInstallShellExtension", false.ToString());
                    CheckAndSetShellExtension();
                }
                else //need 4 pars
                {
                    // From here on args has at least 3 elements. The drive letter is the first
                    // character of args[2], for example 'Z' from "Z:". For Publish and Share,
                    // args[2] is a path and this character is not used.
                    var driveLetter = args[2].Substring(0, 1)[0];

                    var paraArgs = args.Length > 2 ? args[1] : "";

                    try
                    {
                        if (string.Compare(paraArgs, "/d", true) == 0 || string.Compare(paraArgs, "/u", true) == 0)
                        {
                            var regHelper = new RegistryHelper();
                            try
                            {
                                // Persistent mapped drives appear as subkeys of
                                // HKEY_CURRENT_USER\Network named by their letter. The first
                                // subkey starting with the letter, ignoring case, counts as a
                                // match.
                                var driver = regHelper.GetSubEntries(Registry.CurrentUser, "Network").FirstOrDefault(p =>
                                {
                                    return p.StartsWith(driveLetter.ToString(), StringComparison.OrdinalIgnoreCase);
                                });

                                if (driver != null)
                                {
                                    var webDav = new WindowsWebDAV();
                                    // If UninstallByLetter returns false, nothing is printed.
                                    var ret = webDav.UninstallByLetter(driveLetter.ToString() ?? "");
                                    if (ret)
                                    {
                                        Console.WriteLine("The driver has been disconnected successfully! ");
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("The driver don't exist or is invalid!");
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                        }
                        else if (string.Compare(paraArgs, "Publish_WellaNo", true) == 0)
                        {
                            // Needs a stored session id. The target path is escaped and placed in
                            // a set-permission page URL with publish=true, and that URL is escaped
                            // again as gotoURL of the auto-logon URL, which is opened through the
                            // shell. For example, "/Docs/A B" becomes "%2FDocs%2FA%20B".
                            String sesID = WebDAVConfigHelper.Singleleton.GetValue("SessionID");

                            if (!String.IsNullOrEmpty(sesID))
                            {
                                try
                                {
                                    if (args.Length == 3 && !string.IsNullOrEmpty(args[2]))
                                    {
                                        var apiHost = APIUtil.api_host;
                                        // Reseller builds use the configured APIHost and fall back
                                        // to APIUtil.api_host when it is empty.
                                        if (Config.IsResellerVersion)
                                        {
                                            apiHost = TALRORO.Common.Util.WebDAVConfigHelper.Singleleton.GetValue("APIHost");
                                            if (string.IsNullOrEmpty(apiHost))
                                            {
                                                apiHost = APIUtil.api_host;
                                            }
                                        }

                                        var gotoURL = String.Empty;

                                        gotoURL = string.Format(apiHost + "/sharing/setpermission.aspx?action=load&publish=true&path={0}", System.Uri.EscapeDataString(args[2]));

                                        Process.Start(string.Format(apiHost + "/api/secure/autologon.aspx?sesID={0}&gotoURL={1}", sesID, System.Uri.EscapeDataString(gotoURL)));
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                                CustomMsgBox.Show("Need log on to publish");
                        }
                        else if (string.Compare(paraArgs, "Share_WellaNo", true) == 0)
                        {
                            // Same as the publish branch, but the permission page URL has no
                            // publish flag, and exceptions here go to the outer handler instead of
                            // being ignored.
                            String sesID = WebDAVConfigHelper.Singleleton.GetValue("SessionID");

                            if (!String.IsNullOrEmpty(sesID))
                            {
                                if (args.Length == 3 && !string.IsNullOrEmpty(args[2]))
                                {
                                    var apiHost = APIUtil.api_host;
                                    if (Config.IsResellerVersion)
                                    {
                                        apiHost = TALRORO.Common.Util.WebDAVConfigHelper.Singleleton.GetValue("APIHost");
                                        if (string.IsNullOrEmpty(apiHost))
                                        {
                                            apiHost = APIUtil.api_host;
                                        }
                                    }
                                    var gotoURL = String.Empty;

                                    gotoURL = string.Format(apiHost + "/sharing/setpermission.aspx?action=load&path={0}", System.Uri.EscapeDataString(args[2]));

                                    Process.Start(string.Format(apiHost + "/api/secure/autologon.aspx?sesID={0}&gotoURL={1}", sesID, System.Uri.EscapeDataString(gotoURL)));
                                }
                            }
                            else
                                CustomMsgBox.Show("Need log on to share");
                        }
                        else if (string.Compare(paraArgs, "/a", true) == 0)
                        {
                            // Loops until logon succeeds. The username is taken from args[2] after
                            // the colon, so "/user:alice" gives "alice" and "alice" alone gives
                            // "alice". A password of "*", or no password, switches to masked
                            // console input. After a failed logon args becomes a single empty
                            // string, so the next pass prompts for both username and password.
                            var loginSuccess = false;

                            while (!loginSuccess)
                            {
                                var username = "";
                                var userpassword = "";
                                if (args.Length > 2)
                                {
                                    var usernameCombo = args[2].Split(':');
                                    username = usernameCombo.Length > 1 ? usernameCombo[1] : usernameCombo[0];
                                }
                                else
                                {
                                    Console.WriteLine("Please input your WellaNo username:");
                                    while (string.IsNullOrEmpty(username))
                                    {
                                        username = Console.ReadLine();
                                        if (string.IsNullOrEmpty(username))
                                        {
                                            Console.WriteLine("The username can't be empty.");
                                        }
                                    }
                                }

                                if (args.Length > 3 && args[3] != "*")
                                {
                                    userpassword = args[3];
                                }
                                else
                                {
                                    Console.WriteLine("Please input your password:");
                                    while (string.IsNullOrEmpty(userpassword))
                                    {
                                        ConsoleKeyInfo key;
                                        do
                                        {
                                            key = Console.ReadKey(true);

                                            // Backspace removes the last character and erases its
                                            // asterisk; Enter ends input without adding a
                                            // character. An empty result repeats the prompt.
                                            if (key.KeyChar == '\b')
                                            {
                                                if (userpassword.Length > 0)
                                                {
                                                    userpassword = userpassword.Substring(0, userpassword.Length - 1);
                                                    Console.Write("\b \b");
                                                }
                                            }
                                            else if (key.KeyChar != '\r')
                                            {
                                                userpassword += key.KeyChar;
                                                Console.Write("*");
                                            }
                                        }
                                        // Stops Receving Keys Once Enter is Pressed
                                        while (key.KeyChar != '\r');

                                        Console.Write("\n");
                                        if (string.IsNullOrEmpty(userpassword))
                                        {
                                            Console.WriteLine("The password can't be empty.");
                                        }
                                    }
                                }
                                //validate login information
                                Console.WriteLine("Logon...");
                                var result = TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.Logon(username, userpassword, false);
                                // A non-empty Description means the logon failed.
                                if (!string.IsNullOrEmpty(result.Description))
                                {
                                    Console.WriteLine(result.Description);
                                    args = new string[] { "" };
                                }
                                else
                                {
                                    // The username is saved before leaving the loop, and the
                                    // filter below reads it back.
                                    WebDAVConfigHelper.Singleleton.SetValue("Username", username);
                                    break;
                                }
                            }
                            //Map Drives
                            Console.WriteLine("Logon successfully, automatically mapping proceed...");
                            settings = TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.GetSettings();
                            if (settings != null && settings.DefaultPathsToMap != null && settings.DefaultPathsToMap.Count > 0)
                            {
                                List<WebDAVSettings> lstSettings = new List<WebDAVSettings>();
                                Boolean hasDefaultDrivesAutomatically = false;
                                Boolean canMapExtrasedd = true;
                                String loginName = (WebDAVConfigHelper.Singleleton.GetValue("Username"));
                                // Builds the list of drives for this user. Normal entries are kept
                                // until a matching Extra or SubGroup entry with
                                // ContinueMapDefaultDrives false is seen; after that, later Normal
                                // entries are dropped. For example, in [Normal A, Extra B (no
                                // continue), Normal C], A and B are kept and C is dropped.
                                foreach (WebDAVSettings setting in settings.DefaultPathsToMap)
                                {
                                    String currentUserName = loginName;
                                    switch (setting.UserType)
                                    {
                                        case DriveMappingSettingUser.Normal:
                                            if (!canMapExtrasedd)
                                                continue;
                                            break;
                                        case DriveMappingSettingUser.ExtraDrive:
                                        case DriveMappingSettingUser.SubGroup:
                                            if (setting.UserType == DriveMappingSettingUser.SubGroup)
                                                currentUserName = TALRORO.DriveMapping.Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.SubGroupNameBelongsTo;

                                            if (String.IsNullOrEmpty(currentUserName)) continue;
                                            var found = false;
                                            for (int i = 0; setting.User != null && i < setting.User.Length; i++)
                                            {
                                                // The name must appear in setting.User, ignoring
                                                // case. A null User array never matches.
                                                if (String.Compare(currentUserName, setting.User[i], true) == 0)
                                                {
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (!found) continue;

                                            if (!setting.ContinueMapDefaultDrives) canMapExtrasedd = false;
                                            break;
                                    }

                                    if (setting.MapDefaultDrivesAutomatically)
                                        hasDefaultDrivesAutomatically = true;

                                    lstSettings.Add(setting);
                                }

                                // MapDrive runs only when at least one kept setting auto-maps, and
                                // in auto mode it skips the rest.
                                if (hasDefaultDrivesAutomatically)
                                {
                                    MapDrive(lstSettings, true);
                                }
                                else
                                {
                                    Console.WriteLine("Settings automatically mapping is false");
                                }
                            }
                            else
                            {
                                Console.WriteLine("No automatically mapping settings,automatically mapping is disable");
                            }
                        }
                        else if (string.Compare(paraArgs, "/startservice", true) == 0)
                        {
                            try
                            {
                                Console.WriteLine("Checking Webclient service...");
                                // Exit code 0 after the WebClient service check succeeds, 10 when
                                // it throws. Environment.Exit ends the process, so the return
                                // after it is never reached.
                                WindowsWebDAV.CheckWebClientServiceInternal();//setup web client issue when use mapdrive from run
                                Environment.Exit(0);
                                return;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                            }
                            Environment.Exit(10);
                            return;
                        }
                        else if (string.Compare(paraArgs, "/startDHQservice", true) == 0)
                        {
                            try
                            {
                                Console.WriteLine("Checking WellaNo proxy service...");
                                // The proxy service check is called with false here and with true
                                // by /setDelayStartForDHQservice; both exit with code 0 on success
                                // and 10 on an exception.
                                TALRORO.DriveMapping.Code.WebDAV.ProxyServer.CheckService(false);
                                Environment.Exit(0);
                                return;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                            }
                            Environment.Exit(10);
                            return;
                        }
                        else if (string.Compare(paraArgs, "/setDelayStartForDHQservice", true) == 0)
                        {
                            try
                            {
                                Console.WriteLine("Checking WellaNo proxy service...");
                                TALRORO.DriveMapping.Code.WebDAV.ProxyServer.CheckService(true);
                                Environment.Exit(0);
                                return;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                            }
                            Environment.Exit(10);
                            return;
                        }
                        else if (string.Compare(paraArgs, "/m", true) == 0)
                        {
                            // Needs at least 4 elements. The resource path and the drive letter
                            // are read before the logon loop, so they survive args being reset
                            // after a failed logon. Username and password come from args[4] and
                            // args[5], following the same rules as /a.
                            var resourcePath = args[3];
                            var loginSuccess = false;
                            while (!loginSuccess)
                            {
                                var username = "";
                                var userpassword = "";
                                if (args.Length > 4)
                                {
                                    var usernameCombo = args[4].Split(':');
                                    username = usernameCombo.Length > 1 ? usernameCombo[1] : usernameCombo[0];
                                }
                                else
                                {
                                    Console.WriteLine("Please input your WellaNo username:");
                                    while (string.IsNullOrEmpty(username))
                                    {
                                        username = Console.ReadLine();
                                        if (string.IsNullOrEmpty(username))
                                        {
                                            Console.WriteLine("The username can't be empty.");
                                        }
                                    }
                                }

                                if (args.Length > 5 && args[5] != "*")
                                {
                                    userpassword = args[5];
                                }
                                else
                                {
                                    Console.WriteLine("Please input your password:");
                                    while (string.IsNullOrEmpty(userpassword))
                                    {
                                        ConsoleKeyInfo key;
                                        do
                                        {
                                            key = Console.ReadKey(true);

                                            if (key.KeyChar == '\b')
                                            {
                                                if (userpassword.Length > 0)
                                                {
                                                    userpassword = userpassword.Substring(0, userpassword.Length - 1);
                                                    Console.Write("\b \b");
                                                }
                                            }
                                            else if (key.KeyChar != '\r')
                                            {
                                                userpassword += key.KeyChar;
                                                Console.Write("*");
                                            }
                                        }
                                        // Stops Receving Keys Once Enter is Pressed
                                        while (key.KeyChar != '\r');

                                        Console.Write("\n");
                                        if (string.IsNullOrEmpty(userpassword))
                                        {
                                            Console.WriteLine("The password can't be empty.");
                                        }
                                    }
                                }

                                //validate login information
                                Console.WriteLine("Logon...");
                                var result = TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.Logon(username, userpassword, false);
                                if (!string.IsNullOrEmpty(result.Description))
                                {
                                    Console.WriteLine(result.Description);
                                    args = new string[] { "" };
                                }
                                else
                                {
                                    loginSuccess = true;
                                }
                            }

                            //Map Drive
                            Console.WriteLine("Logon successfully, Mapping Drive...");

                            var wellaNoWebDAV = TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.GetWebDAVURL(true);

                            // "/" or "\" maps the service root. Any other path is checked and
                            // re-prompted until CheckPath accepts it. An empty reply, or the
                            // application shutting down, leaves the root URL in place.
                            if (resourcePath != "/" && resourcePath != "\\")
                            {
                                while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                                {
                                    var formatedPath = TALRORO.DriveMapping.Code.StringUtil.FormatPath(resourcePath);
                                    var wellaNoWebDAVWithPath = wellaNoWebDAV + formatedPath;

                                    var ret = TALRORO.DriveMapping.Code.Singleton<APIUtil>.Instance.CheckPath(wellaNoWebDAVWithPath);
                                    if (!ret)
                                    {
                                        Console.WriteLine("The resource path you inputted(" + resourcePath + ") is incorrect, please re-input:");
                                        resourcePath = Console.ReadLine();
                                        if (string.IsNullOrEmpty(resourcePath))
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        wellaNoWebDAV = wellaNoWebDAVWithPath;
                                        break;
                                    }
                                }
                            }

                            try
                            {
                                webDAV = new WindowsWebDAV();
                                webDAV.SetupWebDAVURL(wellaNoWebDAV);
                                // Every drive mapped by /m gets the same fixed display name, and
                                // the drive is opened only after Install succeeds.
                                if (webDAV.Install("My Cloud Storage", driveLetter))
                                {
                                    webDAV.OpenDrive();

                                    Console.WriteLine("Map cloud drive successfully...");
                                }
                                else
                                {
                                    Console.WriteLine("Failed to map drive");
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Failed to map drive");
                                Console.WriteLine(ex.Message);
                            }
                        }
                        else
                        {
                            Console.WriteLine("the command is not exist, more information refer to the help");
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

                // Reached after every console task except the service switches, which end the
                // process earlier through Environment.Exit.
                Console.WriteLine("Process successfully...");
                System.Threading.Thread.Sleep(200);
                ConsoleManager.Toggle();

                return;
            }

            // Window choice: reseller builds open InitializeUI. Otherwise a first run opens
            // Introduction, and because IsFirstLogin is written at that point, later runs open
            // Logon.
            if (Config.IsResellerVersion)
            {
                (obj as App).StartupUri = new System.Uri("mainui/InitializeUI.xaml", UriKind.Relative);
            }
            else if (string.IsNullOrEmpty(WebDAVConfigHelper.Singleleton.GetValue("IsFirstLogin")))
            {
                WebDAVConfigHelper.Singleleton.SetValue("IsFirstLogin", "false");
                (obj as App).StartupUri = new System.Uri("mainui/Introduction.xaml", UriKind.Relative);
            }
            else
            {
                (obj as App).StartupUri = new System.Uri("mainui/Logon.xaml", UriKind.Relative);
            }
        }

        #endregion
    }
}
