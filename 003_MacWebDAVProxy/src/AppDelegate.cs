/*
 * Runs a menu-bar macOS process that starts the local proxy service, keeps a single instance and
 * shows transfer progress. The delegate's constructor sets up logging, exits if another copy is
 * running, registers a login item, starts the service and builds the status bar.
 * DidFinishLaunching then connects to the service on a loopback port. The transfer items it
 * receives feed a shared TransferListData, which is shown in a popover or a modal list window. On
 * 10.13.x and 11.2.x, a background loop polls lsof for files that known editors hold open under
 * the mapped folder and offers to close and reopen them, with a CountdownEvent allowing one prompt
 * at a time. Quitting asks for confirmation and closes the companion UI app, unless a restart was
 * requested; in that case a login helper is launched instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Foundation;
using AppKit;

using TALRORO.Common;
using TALRORO.Common.Util;

using DataContract;
using DataContract.Command;

using WebDAVProxyCore.Command;
using WebDAVProxyCore.Util;
using WebDAVProxyCore;
using CoreGraphics;
using System.Threading;
using MacWebDAVProxy.TransferList;

using LogUtil = TALRORO.Common.Util.LogUtil;

namespace MacWebDAVProxy
{
    /// <summary>
    /// Adapter that sends the core library's ILog calls to the TALRORO log; InitLogFunction
    /// installs an instance as WebDAVProxyCore.Util.LogUtil.log.
    /// </summary>
    public class ExternalLog : ILog
    {
        public ExternalLog()
        {
            // Caps the trim length at 10 MiB (10 × 1024 × 1024 = 10,485,760 bytes). This is a
            // shared static, so each new instance writes it again.
            TALRORO.Common.Util.LogUtil.MaxLogTrimLength = 10 * 1024 * 1024;
        }

        public void LogError(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogError(msg);
        }

        public void LogInfo(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogInfo(msg);
        }

        public void LogPerf(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogPerf(msg);
        }
    }

    /// <summary>
    /// Static helpers for bundle identifiers, login-item registration and launching sibling apps by
    /// paths derived from this app's bundle location.
    /// </summary>
    public class Util
    {
        /// <summary>
        /// Bundle identifier of the companion UI app that ApplicationShouldTerminate looks for and
        /// closes.
        /// </summary>
        public const string DMTUIIDENTIFIER = "com.WellaNo.WebDAV";
        /// <summary>
        /// Bundle identifier of this proxy app; checkIfRunning counts the instances carrying it.
        /// </summary>
        public const string PROXYIDENTIFIER = "com.WellaNo.WebDAV.MacWebDAVProxy";


        public Util()
        {
        }

        /// <summary>
        /// Builds the login-item path from the executable's directory by dropping its last two
        /// path segments.
        /// </summary>
        public static void SetAutoRun(bool bAutoRun)
        {
            // Example: an executable at /A/X.app/Contents/MacOS/X gives /A/X.app/Contents/MacOS
            // here, and the two Remove calls below leave /A/X.app.
            string program = System.IO.Path.GetDirectoryName(NSBundle.MainBundle.ExecutablePath);

            program = program.Remove(program.LastIndexOf('/'));
            program = program.Remove(program.LastIndexOf('/'));

            // Escapes backslashes and double quotes so the path can sit inside the AppleScript
            // string literal below.
            string scriptPath = program.Replace("\\", "\\\\").Replace("\"", "\\\"");

            string cmd = "";

            if (bAutoRun)
            {
                System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();

                strBuilder.AppendLine("tell application \"System Events\"");
                strBuilder.AppendLine("get the name of every login item");
                // The make step runs only when no login item with this fixed name exists.
                strBuilder.AppendLine("if login item \"CloudDriveSvc\" exists then");
                strBuilder.AppendLine("else");
                strBuilder.AppendLine("make login item at end with properties {path:\"" + scriptPath + "\", hidden:false}");
                strBuilder.AppendLine("end if");
                strBuilder.AppendLine("end tell");
                strBuilder.AppendLine("");

                // Wraps the script in single quotes for osascript's -e option, turning each
                // embedded single quote into '\'' so the quoting is closed, escaped and reopened.
                cmd = string.Format("-e '{0}'", strBuilder.ToString().Replace("'", "'\\''"));
            }


            // The call returns as soon as osascript starts; no exit code or output is checked.
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = "/usr/bin/osascript",
                Arguments = cmd,
                CreateNoWindow = false,
                UseShellExecute = false,
                ErrorDialog = true,
                WindowStyle = ProcessWindowStyle.Normal,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            Process p = Process.Start(psi);
        }

        /// <summary>
        /// Launches the helper app. WillTerminate calls this when a restart is pending, so the
        /// helper is started while this process exits.
        /// </summary>
        public static void startLoginHelper()
        {
            string path = NSBundle.MainBundle.BundlePath;

            // Example: a bundle at /A/Outer.app/Contents/MacOS/Svc.app is cut to
            // /A/Outer.app/Contents, which gives
            // /A/Outer.app/Contents/Library/LoginItems/ProxyLaunchHelper.app.
            path = path.Substring(0, path.LastIndexOf("/"));
            path = path.Substring(0, path.LastIndexOf("/"));

            path = System.IO.Path.Combine(path, "Library");
            path = System.IO.Path.Combine(path, "LoginItems");
            path = System.IO.Path.Combine(path, "ProxyLaunchHelper.app");


            NSWorkspace.SharedWorkspace.LaunchApplication(path);
        }

        /// <summary>
        /// Launches the sibling app found under the MacOS folder two levels above this bundle, the
        /// same path GetOBRAZOPath returns.
        /// </summary>
        public static void startOBRAZO()
        {
            string path = NSBundle.MainBundle.BundlePath;

            path = path.Substring(0, path.LastIndexOf("/"));
            path = path.Substring(0, path.LastIndexOf("/"));

            path = System.IO.Path.Combine(path, "MacOS");
            path = System.IO.Path.Combine(path, "Cloud Drive Mapping");

            NSWorkspace.SharedWorkspace.LaunchApplication(path);
        }

        /// <summary>
        /// Returns the running instances for a bundle identifier; callers test Length on the result
        /// directly.
        /// </summary>
        public static NSRunningApplication[] GetRunningApps(string identifier)
        {
            NSRunningApplication[] apps = NSRunningApplication.GetRunningApplications(identifier);
            return apps;
        }

        /// <summary>
        /// Builds the same path that startOBRAZO launches.
        /// </summary>
        public static string GetOBRAZOPath()
        {
            string path = NSBundle.MainBundle.BundlePath;

            path = path.Substring(0, path.LastIndexOf("/"));
            path = path.Substring(0, path.LastIndexOf("/"));

            path = System.IO.Path.Combine(path, "MacOS");
            path = System.IO.Path.Combine(path, "Cloud Drive Mapping");
            return path;
        }
    }

	static class MainClass
	{
		/// <summary>
		/// Init must come before Main, which runs the application's event loop.
		/// </summary>
		static void Main(string[] args)
		{
			NSApplication.Init();
			NSApplication.Main(args);
		}
	}

	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
        MainWindowController mainWindowController;
        TransferListData transferListData;

        NSPopover progressInfoPopover;
        StatusBarController statusBar;

        /// <summary>
        /// True while the progress popover is on screen. CreateTransferProgressInfoView sets it and
        /// CloseProgressInfoPopover clears it, and while it is set no second popover is created.
        /// </summary>
        bool bShowProgressInfoPopover;
        /// <summary>
        /// When true, quitting skips the confirmation dialog and WillTerminate launches the login
        /// helper. It is set by the proxy's Terminate message and by the status bar's restart
        /// event.
        /// </summary>
        bool isRestart = false;
        /// <summary>
        /// Set once in the constructor from isCrashOSVersion. It decides whether the reopen
        /// handlers and file monitor run, and whether file-type registration is applied or removed.
        /// </summary>
        bool toFixSvcCrashbug = false;


        /// <summary>
        /// Title shown on every alert window this delegate raises.
        /// </summary>
        string dialogTitle = "WellaNo Cloud Drive Mapping Tool";

        public AppDelegate()
        {
            string bundleVersion = "";
            // The app-group container path is handed to the shared system singleton before the log
            // is set up.
            NSUrl root = NSFileManager.DefaultManager.GetContainerUrl("group.com.WellaNo.WebDAV");
            bundleVersion = root.RelativePath;
            WellaNoSystem.Instance.WebDAVGoupContainerPath = bundleVersion;

            this.InitLogFunction();

            LogUtil.LogInfo("Start Running Proxy Service, container path=" + bundleVersion + ", next set auto Run");


            LogUtil.LogInfo("Start Running Proxy Service, go to check if has an instance already run.");
            // A second instance exits here, so the steps below run only in the first instance.
            this.checkIfRunning();
            toFixSvcCrashbug = this.isCrashOSVersion();


            // Runs on each launch; SetAutoRun(true) adds the login item only if it is absent.
            MacWebDAVProxy.Util.SetAutoRun(true);


            LogUtil.LogInfo("Start Running Proxy Service, set service auto run, next start service.");
            WellaNoSystem.Instance.StartApp("", "www.wellano.com", "26661821", "10", true, true);


            ServiceMgr svcMgr = new ServiceMgr();
            svcMgr.StartService(0);


            LogUtil.LogInfo("Start Running Proxy Service, service started, next create status bar.");
            CreateStatusBarUI();

            LogUtil.LogInfo("Start Running Proxy Service, CreateStatusBarUI() executed.");

            // Lets the proxy ask this process to quit. The handler hops to the main thread, and
            // only the exact text "Terminate" sets isRestart and terminates. The confirmation
            // dialog is then skipped and WillTerminate launches the login helper.
            COMMANDHUB.GetMsgFromProxyDelegate += delegate (string msg)
            {
                // to close the main UI
                NSThread thread = new NSThread();

				thread.BeginInvokeOnMainThread(() =>
				{
                    if (msg == "Terminate")
                    {
                        isRestart = true;

                        NSApplication.SharedApplication.Terminate(this);
					}
				});
            };
            // The lock and refresh callbacks are hooked, and the background open-file monitor
            // started, only on the affected OS versions.
            if (toFixSvcCrashbug)
            {
                MacOSFSUtility.ActReopenFileHandler = this.trytoReopen;
                MacOSFSUtility.RefreshFinderHandler = this.refreshFolder;

                this.monitorOfficeAppEditFile();
            }
        }

        /// <summary>
        /// Returns true only for 10.13.x and 11.2.x; for instance, 10.14.6 and 11.3 both give
        /// false.
        /// </summary>
        bool isCrashOSVersion()
        {
            bool bFix = false;

            NSProcessInfo pi = new NSProcessInfo();
            NSOperatingSystemVersion nsVersion = pi.OperatingSystemVersion;

            TALRORO.Common.Util.LogUtil.LogInfo(string.Format("Start Running Proxy Service, Major={0}, minor={1}", nsVersion.Major, nsVersion.Minor));
            
            if (nsVersion.Major == 10 && nsVersion.Minor == 13)
            {
                // [Postponed to 10.14: in bug for asking the driver to do. ][Fix finder issue for (10.13-10.?)] For Ditial OS (10.12,10.11 not)
                bFix = true;
            }
            else if (nsVersion.Major == 11 && nsVersion.Minor == 2)
            {
                // [Postponed to 11.2: Should be 11.3? need a retest.]
                // [Fix finder issue] odd minor version for the big OS version is unpredictable.
                bFix = true;
            }
            return bFix;
        }

        /// <summary>
        /// Gate that allows one reopen prompt at a time. It starts at 1, trytoReopen raises it to 2
        /// before queuing a prompt, and each prompt's outcome signals it back to 1, so a count
        /// above 1 means a prompt is pending.
        /// </summary>
        System.Threading.CountdownEvent cde = new CountdownEvent(1);
        void refreshFolder(string folderPath)
        {
            // Posts the change notice on the main thread, since callers may run on any thread.
            NSObject thread = new NSObject();
            thread.InvokeOnMainThread(() => {

                NSWorkspace.SharedWorkspace.NoteFileSystemChanged(folderPath);
            });
        }

        /// <summary>
        /// Set by a mode 1 call to trytoReopen. The next monitorOfficeAppSleep call clears it and
        /// returns at once, skipping one wait.
        /// </summary>
        bool executeImmediately = false;
        void trytoReopen(String filepath, int mode)  // only called when the file is lock
        {
            // Mode 1 shows no prompt; it only cuts the monitor's next wait short.
            if (mode == 1)
            {
                // No need to pop up this window
                this.executeImmediately = true;
                return;
            }

            // Gives up without a prompt when no known editor handles the path, or when that editor
            // is not running.
            AppInfo appInfo = FileOpenBridge.GetAppInfoByPath(filepath);
            if (appInfo == null)
            {
                LogUtil.LogError("App not installed, path=" + filepath);
                return;
            }

            NSRunningApplication app = GetRunningApp(appInfo);
            if (app == null)
            {
                return;
            }


            // While a prompt is pending (count 2), further requests are dropped rather than
            // queued.
            if (cde.CurrentCount > 1)
            { 
                return;
            }

            LogUtil.LogInfo("try to open the file " + filepath);
            // TryAddCount fails only once the count has reached zero. The prompt is still shown
            // after logging.
            if (!cde.TryAddCount())
            {
                LogUtil.LogError("failed to execute cde.TryAddCount(); try to open the file " + filepath);
            }


            NSObject thread = new NSObject();
			thread.InvokeOnMainThread(() =>
			{
                string simplePath = filepath;
                // Strips the proxy host prefix so the dialog shows a short path: with prefix P,
                // the path P + "d/a.docx" appears as "d/a.docx".
                if (simplePath.StartsWith(MacOSFSUtility.ProxyHostURL, StringComparison.OrdinalIgnoreCase))
                {
                    simplePath = filepath.Substring(MacOSFSUtility.ProxyHostURL.Length);
                }

                NSAlert nsAlert = new NSAlert();
                nsAlert.MessageText = "Reopen to avoid cloud drive crash";
                nsAlert.InformativeText = "Due to a bug in Mac OS 10.13.x that affects the WebDAV drive reliability, please click OK to automatically close and reopen the file “" + simplePath + "”.";
                nsAlert.AlertStyle = NSAlertStyle.Warning;
                nsAlert.Window.Level = NSWindowLevel.Floating;
                nsAlert.Window.Title = dialogTitle;

                nsAlert.AddButton("Cancel");
                nsAlert.AddButton("OK");
                // The first button added, Cancel, returns 1000 and only releases the gate. OK
                // returns 1001 and takes the close-and-reopen branch.
                nint response = nsAlert.RunModal();
                if (response == 1000)
                {
                    cde.Signal();
                }
                else
                {
                    // action should be given a delay to allow driver to release the disk name; otherwise the file will still be hold.
                    // It waits at most 30 s, as the app may stay open when the user cancels its save prompt.
                    DateTime stopWaiting = DateTime.Now.AddSeconds(30);
                    // Polls every 300 ms until the editor no longer shows as running, an exception
                    // occurs, or 30 s pass.
                    while (DateTime.Now < stopWaiting)
                    {
                        try
                        {
                            app = GetRunningApp(appInfo);
                            if (app == null)  // office application is not running
                                break;

                            app.Terminate();   // just call once; sometimes call twice, causing EXC_BAD_ACCESS

                            Thread.Sleep(300);
                        }
                        catch (Exception e)
                        {
                            LogUtil.LogError(e);
                            break;
                        }
                    }

                    // The reopen path must carry the proxy host prefix, so the prefix is added
                    // only when absent, the reverse of the trimming above.
                    string simpleFilePath = filepath;
                    if (!simpleFilePath.StartsWith(MacOSFSUtility.ProxyHostURL, StringComparison.OrdinalIgnoreCase))
                        simpleFilePath = MacOSFSUtility.ProxyHostURL + filepath;
                    FileOpenBridge.OpenFile(simpleFilePath);

                    // Signals on both branches, so the gate returns to 1 whichever button was
                    // pressed.
                    cde.Signal();
                }
            });
        }

        /// <summary>
        /// Picks the first running instance with the editor's bundle identifier, or null when none
        /// is running.
        /// </summary>
        NSRunningApplication GetRunningApp(AppInfo appInfo)
        {
            NSRunningApplication[] allApps = NSRunningApplication.GetRunningApplications(appInfo.appBundleID);
            if (allApps == null || allApps.Length == 0)
                return null;
            else
                return allApps[0];
        }

        /// <summary>
        /// Background loop that runs until shutdown. Each pass lists the files held open by each
        /// installed editor via lsof. For the first file per editor that lies under the mapped
        /// local folder and is neither a template nor a system file, it calls trytoReopen and waits
        /// 5 s before moving on.
        /// </summary>
        void monitorOfficeAppEditFile()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                CommandBase cmd = new WebDAVProxyCore.Command.PUT();

                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    string localParentPath = MacOSFSUtility.getLocalParentPath();
                    // With no mapped local folder yet, it retries every 5 s without querying any
                    // editor.
                    if (string.IsNullOrEmpty(localParentPath))
                    {
                        this.monitorOfficeAppSleep(5 * 1000);
                        continue;
                    }

                    int nFilesExists = 0;
                    foreach (AppInfo a in FileOpenBridge.listApps)
                    {
                        if (a.IfInstalled)
                        {
                            try
                            {
                                List<String> filesWith = this.openingFiles(a);

                                // openingFiles always returns a list, so this count grows for each
                                // installed editor queried without an exception, not only for
                                // those with matching files.
                                if (filesWith != null)
                                {
                                    foreach (string f in filesWith)
                                    {
                                        if (!f.StartsWith(localParentPath, StringComparison.OrdinalIgnoreCase))
                                            continue;

                                        if (TALRORO.Common.Util.FileSystemUtil.IsOfficeTemplateFile(f))
                                            continue;

                                        if (cmd.IsSystemFile(f))
                                            continue;

                                        string absPath = MacOSFSUtility.GetAbsPath(f);

                                        this.trytoReopen(absPath, 0);

                                        this.monitorOfficeAppSleep(5 * 1000);  // to pause for allowing the closing action complete; otherwise, there will be popup windows and doubling the actions.

                                        // Only the first matching file per editor is handled in a
                                        // pass; others wait for later passes.
                                        break;
                                    }

                                    nFilesExists++;
                                }
                            }
                            catch (Exception e)
                            {
                                LogUtil.LogError(e);
                                // sometimes an exception may raise when allowing multi desktop manner.
                                // some application keep opening, so need to re-retrieve the running applications.
                            }
                        }
                    }

                    // Example: with two editors queried, the next pass comes in 10 s; with none
                    // installed, it comes in 50 s.
                    int monitorInterval = ( nFilesExists > 0 )? (10 * 1000):(50 * 1000);
                    this.monitorOfficeAppSleep(monitorInterval);
                }
            });
        }

        /// <summary>
        /// Sleeps in 100 ms slices so shutdown is noticed within about 100 ms; 5000 ms means up to
        /// 50 slices. A pending executeImmediately skips the whole wait once.
        /// </summary>
        void monitorOfficeAppSleep(int interval)
        {
            if (this.executeImmediately)
            {
                this.executeImmediately = false;
                return;
            }

            int sleeped = 0;
            int sliceInterval = 100;

            while (sleeped < interval)
            {
                if (WellaNoSystem.Instance.IsShuttingDown)
                    break;

                Thread.Sleep(sliceInterval);
                sleeped += sliceInterval;
            }
        }

        /// <summary>
        /// Runs lsof -c with the editor name cut to at most 15 characters and collects the NAME
        /// column of each row. Rows that fail to parse are skipped, and the list is empty when lsof
        /// prints nothing.
        /// </summary>
        List<string> openingFiles(AppInfo app)
        {
            List<string> files = new List<string>();

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "lsof";
            psi.Arguments = " -c '" + (app.appName.Length > 15 ? app.appName.Substring(0, 15) : app.appName) + "'";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;  // to avoid the file opening status indicator

            Process processReadOpenFile = Process.Start(psi);

            System.IO.StreamReader segStream = processReadOpenFile.StandardOutput;
            while (!segStream.EndOfStream)
            {
                string line = segStream.ReadLine();

                // Skips the lsof header row, which begins with COMMAND.
                if (line.StartsWith("COMMAND", StringComparison.OrdinalIgnoreCase))
                    continue;

                string[] segs = this.parseLine(line);

                if (segs == null || segs.Length < 9)
                    continue;

                // Index 8 is the ninth column, the file name. It may contain spaces, because the
                // last group takes the rest of the line.
                string fileName = segs[8];
                files.Add(fileName);
            }
            return files;
        }

        string[] parseLine(string line)
        {
            // Matches eight space-separated fields (the second must be digits) followed by the
            // rest of the line, fitting lsof's COMMAND PID USER FD TYPE DEVICE SIZE/OFF NODE NAME
            // layout. For example, "App 512 u 3r REG 1,4 99 7 /v/a b.txt" yields nine parts ending
            // in "/v/a b.txt".
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"(\S+)\s+(\d+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(.+)");
            System.Text.RegularExpressions.Match m = regex.Match(line);

            if (m.Success)
            {
                // Group 0 is the whole match, so the array holds Groups.Count - 1 = 9 entries.
                string[] segs = new string[m.Groups.Count - 1];

                for (int n = 1; n < m.Groups.Count; n++)
                {
                    segs[n - 1] = m.Groups[n].Value;
                }

                return segs;
            }
            else return null;
        }

        /// <summary>
        /// Returns the PID of the first process lsof lists for the file's local cached copy. It
        /// returns 0 when there is no local copy, no output, an lsof status error, or a row that
        /// does not parse.
        /// </summary>
        int checkIfFileOpened(string filepath)
        {
            string localPath = MacOSFSUtility.getLocalFile(filepath);
            if (string.IsNullOrEmpty(localPath))
            {
                LogUtil.LogInfo("Check If file is opened; " + filepath + ", local cache file is empty.");
                return 0;
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "lsof";
            psi.Arguments = "\"" + localPath.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;  // to avoid the file opening status indicator

            Process processOpenFile = Process.Start(psi);

            System.IO.StreamReader stream = processOpenFile.StandardOutput;
            // The first line is lsof's header, so the second line is the first process holding the
            // file.
            string firstLine = stream.ReadLine();
            string secondLine = stream.ReadLine();
            stream.Close();
            processOpenFile.WaitForExit();
            LogUtil.LogInfo("Check If file is opened; " + filepath + ", lsof first line=" + firstLine + "; second line=" + secondLine);

            if (string.IsNullOrEmpty( firstLine) || firstLine.IndexOf("lsof: status error", StringComparison.OrdinalIgnoreCase) > 0)
            {
                string errorMessage = processOpenFile.StandardError.ReadToEnd();

                return 0;
            }
            else if (!string.IsNullOrEmpty(secondLine))
            {
                string[] segs = this.parseLine(secondLine);

                if (segs == null || segs.Length < 2)
                    return 0;

                int pid = StringUtil.StrToInt(segs[1], 0);

                return pid;
            }
            else
                return 0;   // no process use the file
        }

        /// <summary>
        /// Applies the file-type registration on the affected OS versions and removes it otherwise;
        /// this runs at launch and again at quit.
        /// </summary>
        void FixOffileSoftwareIssue()
        {
            FileOpenBridge bridge = new FileOpenBridge();

            if (this.toFixSvcCrashbug)
            {
                bridge.RegisterSoftware();
            }
            else
            {
                bridge.UnRegisterSoftware();
            }
        }

		public override void DidFinishLaunching(NSNotification notification)
        {
            this.FixOffileSoftwareIssue();

            // The transfer list must exist before InitDataConnection, whose handler adds items to
            // it.
            transferListData = new TransferListData();

            InitDataConnection();

            bShowProgressInfoPopover = false;

        }

        public override void WillTerminate(NSNotification notification)
        {
            this.FixOffileSoftwareIssue();

            if (isRestart)
            {
                // start the login helper to restart the service. 
                // This way the helper will not be killed along with the drive svc. 
                MacWebDAVProxy.Util.startLoginHelper();
            }
        }

        public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
        {
            // A pending restart skips the prompt and quits at once.
            if (!isRestart)
            {
                NSAlert nsAlert = new NSAlert();
                nsAlert.MessageText = "Are you sure you want to quit WellaNo Cloud Drive Mapping Tool?";
                nsAlert.InformativeText = "It will disconnect your mapped cloud drive(s). Please close all cloud files; otherwise, data loss may occur.";
                nsAlert.AlertStyle = NSAlertStyle.Warning;
                nsAlert.Window.Level = NSWindowLevel.Floating;
                nsAlert.Window.Title = dialogTitle;
                nsAlert.AddButton("NO");
                nsAlert.AddButton("YES");
                nint response = nsAlert.RunModal();

                // The first button added returns 1000, so this is NO and quitting is cancelled.
                if (response == 1000) // NO
                    return NSApplicationTerminateReply.Cancel;


                NSRunningApplication[] apps = MacWebDAVProxy.Util.GetRunningApps(MacWebDAVProxy.Util.DMTUIIDENTIFIER);

                // Closes the companion UI app first. If it is still running after 100 ms, it is
                // brought forward and this quit is cancelled.
                if (apps.Length != 0)
                {
                    NSRunningApplication app = apps[0];
                    app.Hide();
                    app.Terminate();

                    Thread.Sleep(100);
                    bool bTerminated = app.Terminated;
                    if (!bTerminated)
                    {
                        app.Hide();
                        app.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps);

                        return NSApplicationTerminateReply.Cancel;
                    }
                }

                return NSApplicationTerminateReply.Now;
            }

            return NSApplicationTerminateReply.Now;
        }


        /// <summary>
        /// Files the system hands to this app are passed to FileOpenBridge, and true is returned
        /// whatever the outcome.
        /// </summary>
        public override bool OpenFile(NSApplication sender, string filename)
        {
            LogUtil.LogInfo("Target OpenFile " + filename);
            FileOpenBridge.OpenFile(filename);

     
            return true;
        }

        void checkIfRunning()
        {
            NSRunningApplication[] apps = MacWebDAVProxy.Util.GetRunningApps(MacWebDAVProxy.Util.PROXYIDENTIFIER);
            // The list includes this process, so more than one entry means another copy is already
            // running; this one then exits with code 0.
            if (apps.Length > 1)
            {
                NSApplication.SharedApplication.Terminate(this);
                System.Environment.Exit(0);
            }
        }

        void InitLogFunction()
        {
            // Routes the core library's logging into this app's log, then writes under the cache
            // folder's SVCLog subfolder, which is created if missing.
            WebDAVProxyCore.Util.LogUtil.log = new MacWebDAVProxy.ExternalLog();

            string cachePath = WebDAVCacheDir.MacWebDAVCachePath();
            cachePath = System.IO.Path.Combine(cachePath, "SVCLog");
            if (!System.IO.Directory.Exists(cachePath))
                System.IO.Directory.CreateDirectory(cachePath);

            TALRORO.Common.Util.LogUtil.SetLogRoot(cachePath);
            TALRORO.Common.Util.LogUtil.IsEnabled = true;
            TALRORO.Common.Util.LogUtil.Start();
        }

			void InitDataConnection()
			{
            NotifyClient client = new NotifyClient();
            // Connects to the local service on loopback port 40960. If the connection fails, no
            // handler is attached and no transfer items arrive in this session.
            bool result = client.ConnectToProxy("127.0.0.1", 40960);

            if (result == true)
            {
                client.NewTransferItemHandler += new Action<TransferItem>((item) =>
                {
                    // A default DateTime has year 1, so an item with no time set is stamped with
                    // the current time.
                    if (item.TransferTime.Year < 2)
                    {
                        item.TransferTime = DateTime.Now;
                    }

                    // Items that the list's filter claims are dropped before any UI work.
                    if (transferListData.FilterTransmissionInfo(item))
                    {
                        return;
                    }

                    // UI and list updates happen on the main thread. A popover opens only when the
                    // list wants it, none is already shown, the list window is closed and the view
                    // is not postponed.
                    InvokeOnMainThread(() =>
                    {
                        // show transfer progress info view, if necessary
                        if (transferListData.IsDisplayProgressView()
                            && !bShowProgressInfoPopover
                            && !statusBar.IsShowTransferListWindow()
                            && !transferListData.IsPostponeProgressView())
                        {
                            this.CreateTransferProgressInfoView();
                        }

                        transferListData.AddItem(item);


                        TransferAction action = item.Action;
                        Console.WriteLine(string.Format("Transfer Item, path={0}, action={1}, message={2}", item.ObjPath, item.Action, item.Message));
                    });
                });
            }
        }

        /// <summary>
        /// Wires the status bar events: restart requests set isRestart, and the two show events
        /// open the popover at a given button or open the modal list window.
        /// </summary>
        void CreateStatusBarUI()
        {
            // Create UI
            statusBar = new StatusBarController();
            statusBar.restartSvcEventHandler += new StatusBarController.RestarSvcEventHandler(onStatusBarRestarSvcAction);
            statusBar.showEditedTransferBalloonControllerEvent += OnShowEditedTransferBalloonController;
            statusBar.showTransferListWindowEvent += ShowTransferListWindowEvent;
        }

        void onStatusBarRestarSvcAction(bool bRestart)
        {
            isRestart = bRestart;
        }

        /// <summary>
        /// Returns true, hiding the popover, when the status item button lies at or above the main
        /// screen's height in screen coordinates. Example: with screen height 900, a button at Y
        /// 878 shows it, while Y 900 or more does not.
        /// </summary>
        bool DoNotShowProgressInfoViewInFullScreen()
		{
			CGRect mainRect = NSScreen.MainScreen.Frame;

			
			NSButton statusItemButton = statusBar.GetStatusItemButton();
			CGRect fullScreenRect = statusItemButton.Window.ConvertRectToScreen(statusItemButton.Bounds);

			LogUtil.LogInfo(string.Format("Full screen, mainRect={0}, progress view={1}", mainRect.Height, fullScreenRect.Y));

			if (fullScreenRect.Y < mainRect.Height)
			{
				LogUtil.LogInfo("Full screen show progress view");
				return false;
            }
			else
			{
				LogUtil.LogInfo("Full screen do not show progress view");
				return true;
			}
		}

		void CreateTransferProgressInfoView()
		{
            // Returns early with bShowProgressInfoPopover still false when the status item lies at
            // or above the main screen's top.
            if (DoNotShowProgressInfoViewInFullScreen())
			{
				return;
			}

            EditedTransferBalloonController editedTransferBalloonController = new EditedTransferBalloonController();
			editedTransferBalloonController.editedTransferBalloonControllerActionHandler += OnEditedTransferBalloonControllerActionHandler;
			editedTransferBalloonController.SetTransferListData(transferListData);

			progressInfoPopover = new NSPopover();
            progressInfoPopover.ContentViewController = editedTransferBalloonController;
            
			progressInfoPopover.Behavior = NSPopoverBehavior.Semitransient;


			OnShowEditedTransferBalloonController(statusBar.GetStatusItemButton());
			// Marked as shown only after the popover is placed, so the next transfer item will not
			// create another.
			bShowProgressInfoPopover = true;
        }

		void OnEditedTransferBalloonControllerActionHandler(EditedTransferBalloonControllerAction action)
		{
			// Hide and postpone are handled the same way here; both only close the popover.
			if (action == EditedTransferBalloonControllerAction.closeActionWithHide)
			{
                this.CloseProgressInfoPopover();
			}
			else if (action == EditedTransferBalloonControllerAction.closeActionWithPostpone)
            {
				this.CloseProgressInfoPopover();
			}
			else if (action == EditedTransferBalloonControllerAction.moreInfoAction)
			{
			    this.CloseProgressInfoPopover();

				// Opens the modal list window unless it is already showing.
				if (!statusBar.IsShowTransferListWindow())
					ShowTransferListWindowEvent();
            }
            else if (action == EditedTransferBalloonControllerAction.autoCloseAction)
            {
                // Auto-close is marshalled to the main thread before the popover is closed.
                NSThread nsthead = new NSThread();

                nsthead.InvokeOnMainThread(() =>
                {
                    this.CloseProgressInfoPopover();
                });
            }
        }

        /// <summary>
        /// Requires progressInfoPopover to be set. It detaches the list's progress callback and
        /// stops the controller's update thread before closing, then clears the status bar's anchor
        /// view and the shown flag.
        /// </summary>
        void CloseProgressInfoPopover()
        {
            NSViewController controller = progressInfoPopover.ContentViewController;

            if (controller is EditedTransferBalloonController)
            {
                transferListData.SetUpdateProgressHandle(null);

                EditedTransferBalloonController p = (EditedTransferBalloonController)controller;
                p.SetStopThread(true);
            }
			
			statusBar.ClearPositioningViewOfPopoer();
			progressInfoPopover.Close();
			bShowProgressInfoPopover = false;
        }

		void OnShowEditedTransferBalloonController(NSButton button)
		{
			CGRect buttonFrame = button.Frame;
            Console.WriteLine(string.Format("OnShowEditedTransferBalloonController:{0}, {1}", buttonFrame.X, buttonFrame.Y));

            // create a new view to avoid the impact that makes the application menu item disabled(must fully quick the app and restart to make it normal)
            NSView fLocationFeedbackView = new NSView(button.Frame);

            fLocationFeedbackView.Identifier = "positioningView";

            button.AddSubview(fLocationFeedbackView);
            // The popover is anchored to the added child view and placed on its MinX edge.
            progressInfoPopover.Show(fLocationFeedbackView.Bounds, fLocationFeedbackView, NSRectEdge.MinXEdge);

            CGRect bounds2 = button.Bounds;
            // Shifts the button's bounds origin by the button's own height, e.g. 22 points for a
            // 22-point-high button.
            bounds2.Offset(0, button.Bounds.Height);
            button.Bounds = bounds2;

            var windowFrameRect = progressInfoPopover.ContentViewController.View.Window.Frame;
            // Moves the popover window right by a third of its width and up 12 points; a
            // 300-point-wide window moves 100 points right.
            windowFrameRect.Offset(windowFrameRect.Width/3, 12);
            progressInfoPopover.ContentViewController.View.Window.SetFrame(windowFrameRect, false);
        }

        void ShowTransferListWindowEvent()
        {
            statusBar.SetShowTransferListWindow(true);

            // close the Progress Info view if it is showing on the screen
            if (bShowProgressInfoPopover && progressInfoPopover != null)
            {
                CloseProgressInfoPopover();
            }

            TransferListWindowController controller = new TransferListWindowController();
            controller.transferListWindowControllerActionHanle += OnTransferListWindowControllerActionHanle;
            controller.SetTransferListData(transferListData);

            // RunModalForWindow blocks until the modal session ends, so the next line runs only
            // after the list window is dismissed.
            NSApplication.SharedApplication.RunModalForWindow(controller.Window);
            controller = null;
        }

        void OnTransferListWindowControllerActionHanle(TransferListWindowControllerAction action)
        {
            // Only the close action resets the status bar's flag, letting a later popover or list
            // window appear.
            if (action == TransferListWindowControllerAction.closeAction)
            {
                statusBar.SetShowTransferListWindow(false);
            }
        }


    }
}
