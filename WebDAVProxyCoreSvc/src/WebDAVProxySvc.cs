/*
 * Hosts the WebDAV proxy as a Windows service on a port fixed at construction. Start first
 * prepares a shared log folder under the common application data path and widens its permissions.
 * It then points the settings reader at Settings.ini beside the executable, initializes the
 * application singleton, and plugs local log and settings adapters into the proxy core. Only after
 * that does it start the proxy manager and the file-locking monitor. Pause and shutdown both go
 * through OnStop, continue reruns OnStart with no arguments, and unhandled exceptions in the
 * domain are written to the event log.
 */
using WebDAVProxyCore;
using TALRORO.Common;
using TALRORO.Common.Util;
using System;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Threading;

namespace WebDAVProxyCoreSvc
{
    public partial class WebDAVProxySvc : ServiceBase
    {
        WebDAVProxyCore.ServiceMgr proxyService;
        int port;

        public WebDAVProxySvc(int _port)
        {
            InitializeComponent();
            AutoLog = true;
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);
            port = _port;
        }
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            Start(args);
        }
        public void Start(string[] args)
        {
            SetLogPath();
            // The path is assigned before SetSettingsFilePath runs and before ExternalDictUtil is
            // installed, so every later GetValue reads this file.
            DictUtil.SettingsFilePath = AppDomain.CurrentDomain.BaseDirectory + "\\Settings.ini";
            DictUtil.SetSettingsFilePath();

            WellaNoSystem.Instance.StartApp("", "www.wellano.example", "YOUR_APP_ID", "10", true, true);

            // These hooks are set before StartService, so the proxy core uses them from its first
            // call.
            WebDAVProxyCore.Util.LogUtil.log = new ExternalLog();
            WebDAVProxyCore.Util.SystemUtil.DictUtil = new ExternalDictUtil();

            // /stop counts only as the second of exactly two arguments, for example {"-run",
            // "/stop"}; a running service instance is then stopped, and on error the message is
            // logged and rethrown, so the proxy below never starts. Null args, as passed from
            // OnContinue, skip this check.
            if (args != null && args.Length == 2 && args[1]=="/stop")
            {
                try
                {
                    ServiceController service1 = ServiceController.GetServices()
                         .Where(s => s.ServiceName == "WellaNoWebDAVSvc").FirstOrDefault();
                    if (service1 != null && (service1.Status != ServiceControllerStatus.Stopped && service1.Status != ServiceControllerStatus.StopPending))
                    {
                        service1.Stop();
                    }
                }
                catch (Exception ex) 
                {
                    WebDAVProxyCore.Util.LogUtil.WriteErrMsgIntoEventViewer("WellaNoWebDAVSvc caught catch: " + ex.Message);
                    throw new InstallException(ex.Message.ToString()); 
                }
            }

            proxyService = new WebDAVProxyCore.ServiceMgr();
            proxyService.StartService(port);
            var fileLockingManager = new WebDAVProxyCoreSvc.AutoFileLocking.FileLockingManager();
            fileLockingManager.StartMonitoring();
        }
        protected override void OnPause()
        {
            base.OnPause();
            // Pausing fully stops the proxy, including the three-second wait, rather than
            // suspending it.
            this.OnStop();
        }
        protected override void OnContinue()
        {
            base.OnContinue();
            // Null arguments skip the /stop branch, and Start builds a new ServiceMgr on the same
            // port.
            this.OnStart(null);
        }
        protected override void OnStop() {
            proxyService.StopServie();
            // Waits three seconds after StopServie before the base class completes the stop.
            System.Threading.Thread.Sleep(3000); 
            base.OnStop();
        }
        protected override void OnShutdown()
        {
            this.OnStop();
            base.OnShutdown();
        }
        private void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            WebDAVProxyCore.Util.LogUtil.WriteErrMsgIntoEventViewer(string.Format("WellaNoWebDAVSvc caught catch: {0} --- {1} at {2}", e.Message, e.StackTrace, DateTime.Now));
        }
        private void SetLogPath()
        {
            try
            {
                // Builds three nested folders under CommonApplicationData, ending in
                // WebDAVcache\Log, creating each missing level. It then makes the result the log
                // root; any error is ignored so the permission steps below still run.
                string tempFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                tempFilePath = Path.Combine(tempFilePath, "WellaNo");
                if (!System.IO.Directory.Exists(tempFilePath))
                {
                    System.IO.Directory.CreateDirectory(tempFilePath);
                }
                tempFilePath = Path.Combine(tempFilePath, "WebDAVcache");
                if (!System.IO.Directory.Exists(tempFilePath))
                {
                    System.IO.Directory.CreateDirectory(tempFilePath);
                }
                tempFilePath = Path.Combine(tempFilePath, "Log");
                if (!System.IO.Directory.Exists(tempFilePath))
                {
                    System.IO.Directory.CreateDirectory(tempFilePath);
                }
                TALRORO.Common.Util.LogUtil.SetLogRoot(tempFilePath);
            }
            catch
            { }

            ChangeLogFilesAndDBFilePermission("Log");
            ChangeLogFilesAndDBFilePermission("DB");
         }
        /// <summary>
        /// Grants ApiUtil.USERACCOUNT full control on WebDAVcache\&lt;folderName&gt; and on each
        /// file directly inside it; files in subfolders are not visited. If the folder is missing
        /// or a call fails, the exception is caught and the remaining rules are skipped.
        /// </summary>
        private void ChangeLogFilesAndDBFilePermission(string folderName)
        {
            try
            {
                string tempFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                tempFilePath = Path.Combine(Path.Combine(tempFilePath, "WellaNo"), "WebDAVcache");
                var files = Directory.GetFiles(tempFilePath);

                //Folder
                String logFilePath = Path.Combine(tempFilePath, folderName);
                DirectoryInfo dictInfo = new DirectoryInfo(logFilePath);
                DirectorySecurity dirSecurity = dictInfo.GetAccessControl();
                dirSecurity.AddAccessRule(new FileSystemAccessRule(WebDAVProxyCore.Util.ApiUtil.USERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow));
                dictInfo.SetAccessControl(dirSecurity);

                //log files
                foreach (String file in Directory.GetFiles(logFilePath))
                {
                    Singleton<WebDAVProxyCore.Util.ApiUtil>.Instance.AddFileSecurity(file, WebDAVProxyCore.Util.ApiUtil.USERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                }

            }
            catch (Exception e)
            { String msg = e.Message + e.StackTrace; }
        }
    }

    /// <summary>
    /// Exposes the static settings reader configured in Start through the proxy core's IDictUtil
    /// interface.
    /// </summary>
    public class ExternalDictUtil : WebDAVProxyCore.Util.IDictUtil
    {
        public string GetValue(string key)
        {
            return DictUtil.GetValue(key);
        }
    }
}
