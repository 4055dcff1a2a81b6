/*
 * Runs the background proxy app. The delegate's constructor sets up logging, exits if another copy
 * is already running, registers a login item, and starts the service and the status bar. On macOS
 * 10.13.x and 11.2 it also starts a loop that runs lsof against installed editor apps, and offers
 * to quit and reopen any file they hold under the mapped drive. After launch it subscribes to
 * transfer notifications and shows progress in a popover or in a modal list window. ExternalLog
 * forwards core logging, and Util holds the bundle-path and login-item helpers.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Foundation;
using AppKit;
using TALRORO.Common;
using TALRORO.Common.Util;
using WebDAVProxyCore;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.Util;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using MacWebDAVProxy.TransferList;
using LogUtil = TALRORO.Common.Util.LogUtil;
using Action = System.Action;
using StringUtil = TALRORO.Common.Util.StringUtil;

namespace MacWebDAVProxy
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        private MainWindowController mainWindowController;
        /// <summary>
        /// Set by a proxy "Terminate" message or by the status bar. When true,
        /// ApplicationShouldTerminate skips the quit prompt and WillTerminate launches the login
        /// helper.
        /// </summary>
        private bool isRestart;
        /// <summary>
        /// True only on the OS versions matched by isCrashOSVersion. It turns on the reopen
        /// workaround and chooses whether FixOffileSoftwareIssue registers or unregisters.
        /// </summary>
        private bool toFixSvcCrashbug;
        private TransferListData transferListData;
        private NSPopover progressInfoPopover;
        private StatusBarController statusBar;
        private string dialogTitle = "WellaNo Cloud Drive Mapping Tool";
        /// <summary>
        /// True while the progress popover is open. It stops a second popover from being created
        /// for each new transfer item.
        /// </summary>
        private bool bShowProgressInfoPopover;
        /// <summary>
        /// Count is 1 when idle and 2 while a reopen dialog is pending. trytoReopen raises it with
        /// TryAddCount, and each dialog outcome lowers it with Signal.
        /// </summary>
        CountdownEvent cde = new CountdownEvent(1);
        /// <summary>
        /// One-shot flag set by trytoReopen mode 1. The next monitorOfficeAppSleep call consumes it
        /// and returns without waiting.
        /// </summary>
        private bool executeImmediately = false;

        public AppDelegate ()
        {
            // The home directory is stored as the container path before anything else runs.
            var dir = GetHomeDirectory();
            WellaNoSystem.Instance.WebDAVGoupContainerPath = dir;
            // Logging must be set up before the first LogInfo call below. InitLogFunction creates
            // the SVCLog folder if it is missing.
            InitLogFunction();
            LogUtil.LogInfo("Start Running Proxy Service, container path=" + dir + ", next set auto Run");
            LogUtil.LogInfo("Start Running Proxy Service, go to check if has an instance already run.");
            // If more than one process with the proxy's identifier is running (this one included),
            // the process terminates here. Nothing after this line runs in that case.
            checkIfRunning();
            toFixSvcCrashbug = isCrashOSVersion();
            Util.SetAutoRun(true);
            LogUtil.LogInfo("Start Running Proxy Service, set service auto run, next start service.");
            WellaNoSystem.Instance.StartApp("", "www.wellano.com", "26661821", "10", true, true);
            ServiceMgr serviceMgr = new ServiceMgr();
            serviceMgr.StartService();
            LogUtil.LogInfo($"{DateTime.Now}, Start Running Proxy Service, service started, next create status bar.");
            CreateStatusBarUI();
            LogUtil.LogInfo($"{DateTime.Now}, Start Running Proxy Service, CreateStatusBarUI() executed.");
            // The proxy can send messages from any thread, so the handler moves the work to the
            // main thread. Only the text "Terminate" is acted on: it marks a restart, then quits
            // the app.
            COMMANDHUB.GetMsgFromProxyDelegate += (string msg) =>
            {
                NSThread thread = new NSThread();
                thread.BeginInvokeOnMainThread(() =>
                {
                    if (msg == "Terminate")
                    {
                        isRestart = true;
                        LogUtil.LogInfo($"{DateTime.Now}, Recevied terminate command");
                        NSApplication.SharedApplication.Terminate(this);
                    }
                });
            };
            // The reopen and Finder-refresh callbacks and the monitor loop are wired only when the
            // OS version needs the workaround.
            if (toFixSvcCrashbug)
            {
                MacOSFSUtility.ActReopenFileHandler = trytoReopen;
                MacOSFSUtility.RefreshFinderHandler = refreshFolder;
                monitorOfficeAppEditFile();
            }
        }

        /// <summary>
        /// Builds the path Library/Application Support under the home folder, then two nested app
        /// folders below it, and creates them if absent. If creating the folder fails, the error
        /// goes to the console and the path is still returned.
        /// </summary>
        private string GetApplicationSupportPath()
        {
            var dir = GetHomeDirectory();
            string appSupportPath = Path.Combine(dir, "Library", "Application Support");
            if (!string.IsNullOrEmpty(appSupportPath))
            {
                appSupportPath = Path.Combine(appSupportPath, "WellaNo", "WebDav");
                if (!Directory.Exists(appSupportPath))
                {
                    try
                    {
                        Directory.CreateDirectory(appSupportPath);
                        Console.WriteLine("Directory created successfully: " + appSupportPath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error creating directory: " + ex.Message);
                    }
                }
                else
                {
                    Console.WriteLine("Directory already exists: " + appSupportPath);
                }
            }
            return appSupportPath;
        }

        /// <summary>
        /// Treats access as granted only when Library/Group Containers exists and holds at least
        /// one file directly inside it. Subfolders are not counted.
        /// </summary>
        private bool CheckFullDiskAccess()
        {
            var dir = GetHomeDirectory();

            dir += "/Library/Group Containers";
            return Directory.Exists(dir) && Directory.GetFiles(dir).Length > 0;
        }

        private void PromptForFullDiskAccess()
        {
            var alert = new NSAlert
            {
                MessageText = "Full Disk Access Required",
                InformativeText = "To access all files, please enable Full Disk Access for this app:\n\n" +
                                  "1. Open System Settings.\n" +
                                  "2. Go to Privacy & Security > Full Disk Access.\n" +
                                  "3. In the right panel, enable the toggle for \"Cloud Drive Mapping\" (Don't see it? Click \"+\" to add it).\n" +
                                  "4. Enter your password if required.\n" +
                                  "5. If prompted, click \"Quit & Reopen\"."
                ,
                AlertStyle = NSAlertStyle.Warning
            };
            alert.AddButton("Open System Settings");
            alert.AddButton("Cancel");
            // AppKit numbers alert buttons from 1000 in the order they were added. So 1000 is
            // "Open System Settings", which opens the Full Disk Access privacy pane.
            nint response = alert.RunModal();
            if (response == 1000)
            {
                NSUrl url = new NSUrl("x-apple.systempreferences:com.apple.preference.security?Privacy_AllFiles");
                NSWorkspace.SharedWorkspace.OpenUrl(url);
            }
        }

        private string GetHomeDirectory()
        {
            string homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Console.WriteLine("User's home directory: " + homeDirectory);
            return homeDirectory;
        }

        /// <summary>
        /// Checks access first and shows the prompt on the main thread only when the check fails.
        /// </summary>
        private void CheckAndRequestFullDiskAccess()
        {
            if (!CheckFullDiskAccess())
            {
                var ui = new NSObject();
                ui.InvokeOnMainThread(new Action(() =>
                {
                    PromptForFullDiskAccess();
                }));
            }
            else
            {
                Console.WriteLine("Full Disk Access already granted.");
                LogUtil.LogInfo("Full Disk Access already granted.");
            }
        }

        /// <summary>
        /// Reads the running OS version and logs it. Returns true only for major.minor 10.13 or
        /// 11.2: for example 10.13.6 gives true, and 10.14 or 11.3 gives false.
        /// </summary>
        private Boolean isCrashOSVersion()
        {
            Boolean toFix = false;
            NSProcessInfo osInfo = new NSProcessInfo();
            NSOperatingSystemVersion system = osInfo.OperatingSystemVersion;
            LogUtil.LogInfo(String.Format("Start Running Proxy Service, Major={0}, minor={1}", system.Major, system.Minor));
            // 10.13.x and 11.2 turn the workaround on.
            if ((system.Major == 10) && (system.Minor == 13))
            {
                toFix = true;
            }
            else if ((system.Major == 11) && (system.Minor == 2))
            {
                toFix = true;
            }
            return toFix;
        }
        /// <summary>
        /// Asks the workspace on the main thread to note a change in the folder, so Finder views of
        /// it refresh.
        /// </summary>
        private void refreshFolder(string folderPath)
        {
            var ui = new NSObject();
            ui.InvokeOnMainThread(new Action(() =>
            {
                NSWorkspace.SharedWorkspace.NoteFileSystemChanged(folderPath);
            }));
        }
        /// <summary>
        /// Offers to quit the app that holds filepath and reopen the file through FileOpenBridge.
        /// mode 1 only sets executeImmediately so the monitor loop skips its next wait; other modes
        /// show the dialog. Returns without a dialog if no app is known for the path, if that app
        /// is not running, or if a dialog is already pending.
        /// </summary>
        private void trytoReopen(string filepath, int mode)
        {
            if (mode == 1)//execute immediately
            {
                this.executeImmediately = true;
                return;
            }
            AppInfo appInfo = FileOpenBridge.GetAppInfoByPath(filepath);
            if (appInfo == null)
            {
                TALRORO.Common.Util.LogUtil.LogError("App not installed, path=" + filepath);
                return;
            }
            NSRunningApplication app = this.GetRunningApp(appInfo);
            if (app == null)
            {
                return;
            }

            // CurrentCount above 1 means an earlier dialog has not yet signalled, which keeps this
            // to one dialog at a time.
            if (cde.CurrentCount > 1)
            {
                return;
            }
            LogUtil.LogInfo("try to open the file " + filepath);
            // Raises the count to 2 until the dialog is answered. Both the Cancel branch and the
            // reopen branch call Signal to return it to 1.
            if (!cde.TryAddCount())
            {
                LogUtil.LogError("failed to execute cde.TryAddCount(); try to open the file " + filepath);
            }
            var ui = new NSObject();
            ui.InvokeOnMainThread(new Action(() =>
            {
                var shortPath = filepath;
                // For display, the proxy host URL prefix is removed if present. For example, the
                // prefix followed by "/docs/a.docx" is shown as "/docs/a.docx".
                if(shortPath.StartsWith(MacOSFSUtility.ProxyHostURL, StringComparison.OrdinalIgnoreCase))
                {
                    shortPath = filepath.Substring(MacOSFSUtility.ProxyHostURL.Length);
                }
                NSAlert alert = new NSAlert();
                alert.MessageText = "Reopen to avoid cloud drive crash";
                alert.InformativeText = $"Due to a bug in Mac OS 10.13.x that affects the WebDAV drive reliability,"
                + $" please click OK to automatically close and reopen the file “{shortPath}”.";
                alert.AlertStyle = NSAlertStyle.Warning;
                alert.Window.Level = NSWindowLevel.Floating;
                alert.Window.Title = dialogTitle;
                alert.AddButton("Cancel");
                alert.AddButton("OK");
                // Cancel was added first, so it returns 1000; OK returns 1001.
                nint iReturn = alert.RunModal();
                //Cancel
                if (iReturn == 1000)
                {
                    cde.Signal();
                    return;
                }
                // Terminate is only a request, so it polls every 300 ms until no instance with the
                // bundle ID is running, for at most 30 s: the app may stay open, for example when
                // the user cancels its save prompt. This blocks the main thread while it waits.
                DateTime stopWaiting = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < stopWaiting)
                {
                    try
                    {
                        app = this.GetRunningApp(appInfo);
                        if (app == null)
                        {
                            break;
                        }
                        app.Terminate();
                        Thread.Sleep(300);
                    }
                    catch (Exception e)
                    {
                        LogUtil.LogError(e);
                        break;
                    }
                }
                // The reopen path needs the proxy host URL prefix, so it is added when filepath
                // lacks it. The file is reopened even if the wait loop ended by timeout or by an
                // exception.
                var path = filepath;
                if(!path.StartsWith(MacOSFSUtility.ProxyHostURL, StringComparison.OrdinalIgnoreCase))
                {
                    path = MacOSFSUtility.ProxyHostURL + filepath;
                }
                FileOpenBridge.OpenFile(path);
                cde.Signal();
            }));
        }

        /// <summary>
        /// Returns only the first running instance that matches the app's bundle identifier, or
        /// null if none is running.
        /// </summary>
        private NSRunningApplication GetRunningApp(AppInfo appInfo)
        {
            var apps = NSRunningApplication.GetRunningApplications(appInfo.appBundleID);
            if (apps == null || apps.Length == 0)
            {
                //don't output log, because could run all the time
                return null;
            }
            return apps[0];
        }
        /// <summary>
        /// Background loop that runs until shutdown. Each pass skips apps that are not installed,
        /// lists each app's open files with lsof, and passes the first file under the local mapped
        /// folder to trytoReopen. Template files and files the PUT command treats as system files
        /// are excluded.
        /// </summary>
        private void monitorOfficeAppEditFile()
        {
            Task.Factory.StartNew(() =>
            {
                CommandBase cmd = new PUT();
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    // With no local mapped folder there is nothing to match against, so the pass
                    // waits 5 s and retries.
                    String prefixFolder = MacOSFSUtility.getLocalParentPath();
                    if (String.IsNullOrEmpty(prefixFolder))
                    {
                        monitorOfficeAppSleep(5000);
                        continue;
                    }
                    Int32 iApp = 0;
                    foreach (AppInfo app in FileOpenBridge.listApps)
                    {
                        if (app.IfInstalled == false)
                        {
                            continue;
                        }
                        try
                        {
                            // openingFiles throws if lsof cannot be started. The catch below logs
                            // the error and moves on to the next app, and that app is not counted
                            // in iApp.
                            List<string> files = openingFiles(app);
                            if (files != null)
                            {
                                foreach (string file in files)
                                {
                                    // The prefix match ignores case, so a file under the mapped
                                    // folder in any letter case counts.
                                    if (file.StartsWith(prefixFolder, StringComparison.OrdinalIgnoreCase)
                                        && (TALRORO.Common.Util.FileSystemUtil.IsOfficeTemplateFile(file) == false)
                                        && (cmd.IsSystemFile(file) == false))
                                    {
                                        //break the current loop
                                        String fileAbsPath = MacOSFSUtility.GetAbsPath(file);
                                        // Mode 0 shows the dialog. The loop then waits 5 s and
                                        // leaves this app's file list, so at most one file per app
                                        // is handled in each pass.
                                        trytoReopen(fileAbsPath, 0);
                                        monitorOfficeAppSleep(5000);
                                        break;
                                    }
                                }
                                // Counts installed apps whose lsof scan finished without throwing.
                                iApp++;
                            }
                        }
                        catch (Exception e)
                        {
                            LogUtil.LogError(e);
                        }
                    }
                    // If at least one app was scanned the next pass comes after 10 s, otherwise
                    // after 50 s. For example, iApp = 2 gives 10 × 1000 = 10000 ms.
                    Int32 iInterval = (iApp > 0 ? 10 : 50) * 1000;
                    monitorOfficeAppSleep(iInterval);
                }
            });
        }
        /// <summary>
        /// Waits in 100 ms steps so shutdown is noticed within about one step. For example, 5000 ms
        /// is 50 sleeps. A pending executeImmediately flag is cleared and the wait is skipped.
        /// </summary>
        private void monitorOfficeAppSleep(int interval)
        {
            if (this.executeImmediately == true)
            {
                this.executeImmediately = false;
                return;
            }
            int iTick = 0;
            const int iMin = 100;
            while ((iTick < interval) && (!WellaNoSystem.Instance.IsShuttingDown))
            {
                Thread.Sleep(iMin);
                iTick += iMin;
            }
        }
        /// <summary>
        /// Runs lsof -c with the app name cut to its first 15 characters, skips the header row, and
        /// collects the last column of every line that parseLine splits into nine fields. Lines
        /// that do not match are dropped.
        /// </summary>
        private List<string> openingFiles(AppInfo app)
        {
            List<string> files = new List<string>();
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "lsof",
                Arguments = " -c '" + (app.appName.Length > 15 ? app.appName.Substring(0, 15) : app.appName) + "'",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var process = Process.Start(startInfo);
            var reader = process.StandardOutput;
            //<COMMAND>\s+<PID>\s+<USER>\s+<FD>\s+<TYPE>\s+<DEVICE>\s+<SIZE/OFF>\s+<NODE>\s+<NAME>

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (line.StartsWith("COMMAND", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                String[] columns = this.parseLine(line);
                if ((columns != null) && (columns.Length >= 9))
                {
                    string file = columns[8];
                    files.Add(file);
                }
            }
            return files;
        }
        /// <summary>
        /// Splits one lsof row into nine strings. The second field must be all digits (the PID),
        /// and the ninth field takes the rest of the line, so names with spaces stay whole. For
        /// example, "App 123 me 12r REG 1,4 2048 99 /x/a b.txt" gives "/x/a b.txt" as the last
        /// item. Rows with fewer fields return null.
        /// </summary>
        private String[] parseLine(String line)
        {
            Regex regex = new Regex(@"(\S+)\s+(\d+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(.+)");
            Match match = regex.Match(line);
            if (match.Success)
            {
                String[] columns = new String[match.Groups.Count - 1];
                for (int i = 1; i < match.Groups.Count; i++)
                {
                    columns[i - 1] = match.Groups[i].Value;
                }
                return columns;
            }
            return null;
        }
        /// <summary>
        /// Runs lsof on the local cached copy of the file. The first line is the header, and the
        /// second line is the first process holding the file. Returns that process's PID, or 0 when
        /// there is no cached copy, no output, an lsof status error, or a second line that cannot
        /// be parsed.
        /// </summary>
        private int checkIfFileOpened(string filepath)
        {
            String path = MacOSFSUtility.getLocalFile(filepath);
            if (string.IsNullOrEmpty(path))
            {
                LogUtil.LogInfo("Check If file is opened; " + filepath + ", local cache file is empty.");
                return 0;
            }
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "lsof",
                Arguments = "'" + path.Replace("'", "'\\''") + "'",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var process = Process.Start(startInfo);
            var reader = process.StandardOutput;
            string line1 = reader.ReadLine();
            string line2 = reader.ReadLine();
            reader.Close();
            process.WaitForExit();
            LogUtil.LogInfo("Check If file is opened; " + filepath + ", lsof first line=" + line1 + "; second line=" + line2);
            if ((string.IsNullOrEmpty(line1) == true) || (line1.IndexOf("lsof: status error", StringComparison.OrdinalIgnoreCase) > 0))
            {
                var err = process.StandardError.ReadToEnd();
                return 0;
            }
            else if (string.IsNullOrEmpty(line2) == false)
            {
                String[] parsedLine = this.parseLine(line2);
                if ((parsedLine == null) || (parsedLine.Length < 2))
                {
                    return 0;
                }
                // A PID field that is not a number becomes 0.
                var pid = StringUtil.StrToInt(parsedLine[1], 0);
                return pid;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Registers the editor-software handling when the OS workaround is on, and unregisters it
        /// otherwise. It runs both at launch and at termination.
        /// </summary>
        private void FixOffileSoftwareIssue()
        {
            MacWebDAVProxy.FileOpenBridge fb = new MacWebDAVProxy.FileOpenBridge();
            if (toFixSvcCrashbug)
            {
                fb.RegisterSoftware();
            }
            else
            {
                fb.UnRegisterSoftware();
            }
        }
        /// <summary>
        /// The transfer list data must exist before InitDataConnection, because its handler uses
        /// that data for every incoming item.
        /// </summary>
        public override void DidFinishLaunching(NSNotification notification)
        {
            FixOffileSoftwareIssue();
            transferListData = new TransferList.TransferListData();
            InitDataConnection();
            bShowProgressInfoPopover = false;
        }

        /// <summary>
        /// On restart the bundled login helper is launched as this process exits.
        /// </summary>
        public override void WillTerminate(NSNotification notification)
        {
            FixOffileSoftwareIssue();
            if (isRestart)
            {
                Util.startLoginHelper();
            }
        }

        /// <summary>
        /// On a restart the app quits without asking. Otherwise the user confirms; "NO" was added
        /// first and returns 1000. After "YES", the UI app with the DMTUIIDENTIFIER identifier is
        /// asked to quit. If it has not terminated 100 ms later, this app's quit is cancelled and
        /// the UI app is brought to the front.
        /// </summary>
        public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
        {
            if (!isRestart)
            {
                NSAlert alert = new NSAlert();
                alert.MessageText = "Are you sure you want to quit WellaNo Cloud Drive Mapping Tool?";
                alert.InformativeText = "It will disconnect your mapped cloud drive(s). Please close all cloud files; otherwise, data loss may occur.";
                alert.AlertStyle = NSAlertStyle.Warning;
                alert.Window.Level = NSWindowLevel.Floating;
                alert.Window.Title = dialogTitle;
                alert.AddButton("NO");
                alert.AddButton("YES");
                nint iReturn = alert.RunModal();
                //NO
                if (iReturn == 1000)
                {
                    return NSApplicationTerminateReply.Cancel;
                }
                else
                {
                    var apps = Util.GetRunningApps("com.WellaNo.WebDAV");
                    if (apps.Length > 0)
                    {
                        var app = apps[0];
                        app.Hide();
                        app.Terminate();
                        Thread.Sleep(1 * 100);
                        bool bTerminated = app.Terminated;
                        if (!bTerminated)
                        {
                            app.Hide();
                            app.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherWindows);
                            return NSApplicationTerminateReply.Cancel;
                        }
                    }
                }
            }
            return NSApplicationTerminateReply.Now;
        }

        /// <summary>
        /// Any file the system asks this app to open is passed to FileOpenBridge, and true is
        /// always returned.
        /// </summary>
        public override bool OpenFile(NSApplication sender, string filename)
        {
            LogUtil.LogInfo("Target OpenFile " + filename);
            var index = filename.IndexOf("WellaNo", StringComparison.OrdinalIgnoreCase);

            FileOpenBridge.OpenFile(filename);
            return true;
        }

        /// <summary>
        /// Uses a count above 1 because the list includes this process itself.
        /// </summary>
        private void checkIfRunning()
        {
            var apps = Util.GetRunningApps("com.WellaNo.WebDAV.MacWebDAVProxy");
            if (apps.Length > 1)
            {
                NSApplication.SharedApplication.Terminate(this);
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// Routes the core library's logging through ExternalLog and writes logs under an SVCLog
        /// folder in the cache path. The folder is created if missing.
        /// </summary>
        private void InitLogFunction()
        {
            WebDAVProxyCore.Util.LogUtil.log = new ExternalLog();
            String svcPath = WebDAVCacheDir.MacWebDAVCachePath();
            svcPath = Path.Combine(svcPath, "SVCLog");
            if (!Directory.Exists(svcPath))
            {
                Directory.CreateDirectory(svcPath);
            }
            LogUtil.SetLogRoot(svcPath);
            LogUtil.IsEnabled = true;
            LogUtil.Start();
        }
        /// <summary>
        /// Connects a notify client to the proxy on the local machine. If the connection fails, no
        /// transfer handler is attached and no progress is ever shown.
        /// </summary>
        private void InitDataConnection()
        {
            DataContract.NotifyClient client = new DataContract.NotifyClient();
            Boolean connect = client.ConnectToProxy("127.0.0.1", 40960);
            if (connect)
            {
                client.NewTransferItemHandler += (DataContract.Command.TransferItem item) =>
                {
                    // A default DateTime has year 1, so any item without a time is stamped with
                    // the current time.
                    if (item.TransferTime.Year < 2)
                    {
                        item.TransferTime = DateTime.Now;
                    }
                    // Filtered items are dropped before any UI work.
                    if (transferListData.FilterTransmissionInfo(item))//this item will be filter.
                    {
                        return;
                    }
                    // The handler runs off the main thread, so the popover check and AddItem are
                    // moved to the main thread. The popover opens only if display is enabled, it
                    // is not already shown, the list window is closed, and display is not
                    // postponed.
                    this.InvokeOnMainThread(() =>
                    {
                        if (transferListData.IsDisplayProgressView() &&
                            !bShowProgressInfoPopover &&
                            !statusBar.IsShowTransferListWindow() &&
                            !transferListData.IsPostponeProgressView())
                        {
                            CreateTransferProgressInfoView();
                        }
                        transferListData.AddItem(item);
                        Console.WriteLine(string.Format("Transfer Item, path={0}, action={1}, message={2}", item.ObjPath, item.Action, item.Message));
                    });
                };
            }
        }

        /// <summary>
        /// Hooks the status bar's restart, popover and list-window events to this delegate.
        /// </summary>
        private void CreateStatusBarUI()
        {
            statusBar = new StatusBarController();
            statusBar.restartSvcEventHandler += onStatusBarRestarSvcAction;
            statusBar.showEditedTransferBalloonControllerEvent += OnShowEditedTransferBalloonController;
            statusBar.showTransferListWindowEvent += ShowTransferListWindowEvent;
        }
        private void onStatusBarRestarSvcAction(Boolean bRestart)
        {
            isRestart = bRestart;
        }
        /// <summary>
        /// Compares the status item button's screen Y with the main screen height. Below the top
        /// (for example Y 878 on a 900-high screen) the popover may show; at or above it the call
        /// returns true and no popover appears.
        /// </summary>
        private Boolean DoNotShowProgressInfoViewInFullScreen()
        {
            CoreGraphics.CGRect mainRect = NSScreen.MainScreen.Frame;
            NSButton pinpoint = statusBar.GetStatusItemButton();
            CoreGraphics.CGRect pinpointRect = pinpoint.Window.ConvertRectToScreen(pinpoint.Bounds);
            LogUtil.LogInfo(String.Format("Full screen, mainRect={0}, progress view={1}", mainRect.Height, pinpointRect.Y));
            if (pinpointRect.Y < mainRect.Height)
            {
                LogUtil.LogInfo("Full screen show progress view");
                return false;
            }
            LogUtil.LogInfo("Full screen do not show progress view");
            return true;
        }
        /// <summary>
        /// Builds a fresh popover around a new balloon controller for every display, then anchors
        /// it to the status item button.
        /// </summary>
        private void CreateTransferProgressInfoView()
        {
            if (DoNotShowProgressInfoViewInFullScreen())
            {
                return;
            }
            EditedTransferBalloonController controller = new EditedTransferBalloonController();
            controller.editedTransferBalloonControllerActionHandler += OnEditedTransferBalloonControllerActionHandler;
            controller.SetTransferListData(transferListData);
            progressInfoPopover = new NSPopover();
            progressInfoPopover.ContentViewController = controller;
            // Semitransient lets the popover close on some outside interactions without waiting
            // for an explicit close action.
            progressInfoPopover.Behavior = NSPopoverBehavior.Semitransient;
            OnShowEditedTransferBalloonController(statusBar.GetStatusItemButton());
            bShowProgressInfoPopover = true;
        }
        /// <summary>
        /// Both close actions and the more-info action close the popover; more-info also opens the
        /// list window if it is not already open. The auto-close action may arrive off the main
        /// thread, so it closes through the main thread.
        /// </summary>
        private void OnEditedTransferBalloonControllerActionHandler(EditedTransferBalloonControllerAction action)
        {
            if (action == EditedTransferBalloonControllerAction.closeActionWithHide)
            {
                CloseProgressInfoPopover();
            }
            else if (action == EditedTransferBalloonControllerAction.closeActionWithPostpone)
            {
                CloseProgressInfoPopover();
            }
            else if (action == EditedTransferBalloonControllerAction.moreInfoAction)
            {
                CloseProgressInfoPopover();
                if (!statusBar.IsShowTransferListWindow())
                {
                    ShowTransferListWindowEvent();
                }
            }
            else if (action == EditedTransferBalloonControllerAction.autoCloseAction)
            {
                var thread = new NSThread();
                thread.InvokeOnMainThread(() =>
                                          {
                                              CloseProgressInfoPopover();
                                          });
            }
        }
        /// <summary>
        /// Detaches the progress callback and stops the balloon's thread before closing. It then
        /// clears the positioning view and resets the flag, so the next transfer can open a new
        /// popover. Assumes progressInfoPopover has been created.
        /// </summary>
        private void CloseProgressInfoPopover()
        {
            NSViewController content = this.progressInfoPopover.ContentViewController;
            if (content is EditedTransferBalloonController)
            {
                transferListData.SetUpdateProgressHandle(null);
                EditedTransferBalloonController edit = ((EditedTransferBalloonController)content);
                edit.SetStopThread(true);
            }
            statusBar.ClearPositioningViewOfPopoer();
            this.progressInfoPopover.Close();
            this.bShowProgressInfoPopover = false;
        }

        /// <summary>
        /// Needs progressInfoPopover to be set already. Adds a "positioningView" subview to the
        /// button, shows the popover from its MinX edge, shifts the button's bounds by its own
        /// height, then moves the popover window right by a third of its width and up 12 points.
        /// For example, a 300-point-wide popover moves 100 points right.
        /// </summary>
        private void OnShowEditedTransferBalloonController(NSButton button)
        {
            CoreGraphics.CGRect bounds = button.Frame;
            Console.WriteLine(string.Format("OnShowEditedTransferBalloonController:{0}, {1}", bounds.X, bounds.Y));

            NSView positioningView = new NSView(button.Frame);
            positioningView.Identifier = "positioningView";
            button.AddSubview(positioningView);
            this.progressInfoPopover.Show(positioningView.Bounds, positioningView, NSRectEdge.MinXEdge);

            CoreGraphics.CGRect buttonRect = button.Bounds;
            buttonRect.Offset(0, button.Bounds.Height);
            button.Bounds = buttonRect;

            CoreGraphics.CGRect popoverRect = this.progressInfoPopover.ContentViewController.View.Window.Frame;
            popoverRect.Offset(popoverRect.Width / 3, 12);
            progressInfoPopover.ContentViewController.View.Window.SetFrame(popoverRect, false);
        }
        /// <summary>
        /// The flag is set first so that new transfer items do not open a popover over the list.
        /// RunModalForWindow blocks until the modal session ends, and closeAction clears the flag.
        /// </summary>
        private void ShowTransferListWindowEvent()
        {
            statusBar.SetShowTransferListWindow(true);
            if (bShowProgressInfoPopover == true && progressInfoPopover != null)
            {
                CloseProgressInfoPopover();
            }
            TransferListWindowController controller = new TransferListWindowController();
            controller.transferListWindowControllerActionHanle += OnTransferListWindowControllerActionHanle;
            controller.SetTransferListData(transferListData);
            NSApplication.SharedApplication.RunModalForWindow(controller.Window);
            controller = null;
        }
        private void OnTransferListWindowControllerActionHanle(TransferListWindowControllerAction action)
        {
            if (action == TransferListWindowControllerAction.closeAction)
            {
                statusBar.SetShowTransferListWindow(false);
            }
        }

    }

    /// <summary>
    /// Adapts the core library's ILog interface to the common LogUtil.
    /// </summary>
    public class ExternalLog : WebDAVProxyCore.Util.ILog
    {
        public ExternalLog()
        {
            // 10485760 is 10 × 1024 × 1024 bytes.
            LogUtil.MaxLogTrimLength = 10485760;	//10M for MacOS
        }

        #region ILog implemetation
        public void LogError(String msg)
        {
            LogUtil.LogError(msg);
        }

        public void LogInfo(String msg)
        {
            LogUtil.LogInfo(msg);
        }

        public void LogPerf(String msg)
        {
            LogUtil.LogPerf(msg);
        }
        #endregion
    }

    public class Util
    {
      
	    /// <summary>
	    /// Runs osascript with a System Events script that adds the app bundle as a login item
	    /// unless a login item named "CloudDriveSvc" already exists. The process is started and not
	    /// waited for.
	    /// </summary>
	    public static void SetAutoRun(System.Boolean bAutoRun)
	    {
            // The app bundle's folder is the path registered as the login item.
            String dir = NSBundle.MainBundle.BundlePath;
            // Backslashes and double quotes are escaped so the path fits inside an AppleScript
            // string literal.
            String scriptPath = dir.Replace("\\", "\\\\").Replace("\"", "\\\"");
            String args = "";
            if (bAutoRun == true)
            {
                StringBuilder argScript = new StringBuilder();
                argScript.AppendLine("tell application \"System Events\"");
                argScript.AppendLine("get the name of every login item");
                argScript.AppendLine("if login item \"CloudDriveSvc\" exists then");
                argScript.AppendLine("else");
                argScript.AppendLine("make login item at end with properties {path:\"" + scriptPath + "\", hidden:false}");
                argScript.AppendLine("end if");
                argScript.AppendLine("end tell");
                argScript.AppendLine("");
                // Each single quote becomes '\'' so the script can sit inside the surrounding
                // single quotes.
                args = String.Format("-e '{0}'", argScript.ToString().Replace("'", "'\\''"));
            }
            System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/usr/bin/osascript",
                Arguments = args,
                CreateNoWindow = false,
                UseShellExecute = false,
                ErrorDialog = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            var process = System.Diagnostics.Process.Start(processStartInfo);
	    }

        /// <summary>
        /// Drops the last two path components of the bundle path, then appends
        /// Library/LoginItems/ProxyLaunchHelper.app. For example, X/Contents/Resources/Proxy.app
        /// becomes X/Contents/Library/LoginItems/ProxyLaunchHelper.app.
        /// </summary>
        public static void startLoginHelper()
        {
            String startAppPath = NSBundle.MainBundle.BundlePath;
            startAppPath = startAppPath.Substring(0, startAppPath.LastIndexOf("/"));
            startAppPath = startAppPath.Substring(0, startAppPath.LastIndexOf("/"));
            startAppPath = Path.Combine(startAppPath, "Library");
            startAppPath = Path.Combine(startAppPath, "LoginItems");
            startAppPath = Path.Combine(startAppPath, "ProxyLaunchHelper.app");
            NSWorkspace.SharedWorkspace.LaunchApplication(startAppPath);
        }

        /// <summary>
        /// Uses the same two-component trim as startLoginHelper, then launches the executable under
        /// MacOS in the parent bundle.
        /// </summary>
        public static void startOBRAZO()
        {
            String startAppPath = NSBundle.MainBundle.BundlePath;
            startAppPath = startAppPath.Substring(0, startAppPath.LastIndexOf("/"));
            startAppPath = startAppPath.Substring(0, startAppPath.LastIndexOf("/"));
            startAppPath = Path.Combine(startAppPath, "MacOS");
            startAppPath = Path.Combine(startAppPath, "Cloud Drive Mapping");
            NSWorkspace.SharedWorkspace.LaunchApplication(startAppPath);
        }
        public const String DMTUIIDENTIFIER = "com.WellaNo.WebDAV";
        public const String PROXYIDENTIFIER = "com.WellaNo.WebDAV.MacWebDAVProxy";
        /// <summary>
        /// Returns every running instance with that bundle identifier; callers read Length and the
        /// first element.
        /// </summary>
        public static NSRunningApplication[] GetRunningApps(String identifier)
        {
            NSRunningApplication[] apps = NSRunningApplication.GetRunningApplications(identifier);
            return apps;
        }

        /// <summary>
        /// Builds the same path that startOBRAZO launches, without launching it.
        /// </summary>
        public static String GetOBRAZOPath()
        {
            String startAppPath = NSBundle.MainBundle.BundlePath;
            startAppPath = startAppPath.Substring(0, startAppPath.LastIndexOf("/"));
            startAppPath = startAppPath.Substring(0, startAppPath.LastIndexOf("/"));
            startAppPath = Path.Combine(startAppPath, "MacOS");
            startAppPath = Path.Combine(startAppPath, "Cloud Drive Mapping");
            return startAppPath;
        }
    }
}
