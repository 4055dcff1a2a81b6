/*
 * Runs the WebDAV proxy as a child process rather than a Windows service, behind the same
 * IServiceInterface as WindowsService. Start kills any existing proxy, then launches
 * WebDAVProxyCoreSvc.exe from the application folder with "-c <port>" and no window. Status
 * reports Running only while that child is alive. Close kills the tracked child or, when none is
 * tracked, every WebDAVProxyCoreSvc process in the current session. Pause, Continue, Refresh and
 * ExecuteCommand do nothing, and the three Can* flags are false.
 */
using TALRORO.Common.Util;
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace TALRORO.DriveMapping.Code.WebDAV.Service
{
    class NonServiceProcess : IServiceInterface
    {
        private static NonServiceProcess nsp;

        private int port;
        private Process svcProcess;

        /// <summary>
        /// The port of the first call is kept; later calls with a different port return the
        /// existing object unchanged.
        /// </summary>
        public static NonServiceProcess GetInstance(int _port)
        {
            if (nsp == null)
            {
                nsp = new NonServiceProcess(_port);
            }
            return nsp;
        }

        public NonServiceProcess(int _port)
        {
            port = _port;
        }


        #region IServiceInterface Members

        public bool CanPauseAndContinue
        {
            get { return false; }
        }

        public bool CanShutdown
        {
            get { return false; }
        }

        public bool CanStop
        {
            get { return false; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    if (this.svcProcess == null || this.svcProcess.HasExited)
                    {
                        return ServiceControllerStatus.Stopped;
                    }
                    // GetProcessById throws when no process has that ID, which lands in the catch;
                    // that path calls Close and reports Stopped.
                    var process = System.Diagnostics.Process.GetProcessById(this.svcProcess.Id);
                    if (process == null || process.HasExited)
                    {
                        this.svcProcess = null;
                        return ServiceControllerStatus.Stopped;
                    }
                    return (ServiceControllerStatus.Running);
                }
                catch (System.Exception ex)
                {
                    LogUtil.LogError(ex.Message + " " + ex.StackTrace);
                    this.Close();
                    this.svcProcess = null;
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        /// <summary>
        /// Kill failures are only logged. svcProcess is cleared either way, so the next Start
        /// launches a fresh child.
        /// </summary>
        public void Close()
        {
            long deleteProcId = 0;

            if (this.svcProcess != null)
            {
                try
                {
                    deleteProcId = this.svcProcess.Id;
                    this.svcProcess.Kill();
                    LogUtil.LogInfo(String.Format(" Proxy service has been killed, processID={0}", deleteProcId));
                }
                catch (System.Exception ex)
                {
                    LogUtil.LogError(String.Format(" {0} {1}, processID={2}", ex.Message, ex.StackTrace, deleteProcId));
                }
                this.svcProcess = null;
            } else
            {
                // if does not have local svcProcess, try to find the process running on this system and try to shut it down
                Process[] ps = System.Diagnostics.Process.GetProcessesByName("WebDAVProxyCoreSvc");
                if (ps != null)
                {
                    // Only proxies in this logon session are killed; those started in other users'
                    // sessions keep running.
                    int currSessID = Process.GetCurrentProcess().SessionId;
                    foreach (var p in ps)
                    {
                        if (p.SessionId == currSessID )
                        {
                            try
                            {
                                p.Kill();
                                LogUtil.LogInfo(String.Format(" Proxy service has been killed, processID={0}", p.Id));
                            }
                            catch (System.Exception ex)
                            {
                                LogUtil.LogError(String.Format(" {0} {1} p.SessionId={2}, currSesID={3}, processID={4}", ex.Message, ex.StackTrace, p.SessionId, currSessID, p.Id));
                            }
                        }
                    }
                }

                this.svcProcess = null;
            }
        }

        public void Continue()
        {
        }

        public void Dispose(bool disposing)
        {
            Close();
        }

        public void ExecuteCommand(int command)
        {
        }

        public void Pause()
        {
        }

        public void Refresh()
        {
        }

        public void Start()
        {
            string svcPath = AppDomain.CurrentDomain.BaseDirectory + "\\WebDAVProxyCoreSvc.exe";

            // Close runs first, so a proxy already running for this session is killed before the
            // new one starts on port.
            this.Close();
            bool result = false;
            try
            {
                svcProcess = new Process();
                svcProcess.StartInfo.FileName = svcPath;
                svcProcess.StartInfo.Arguments = "-c " + this.port.ToString();
                svcProcess.StartInfo.CreateNoWindow = true;

                result = svcProcess.Start();
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex.Message + " " + ex.StackTrace);
            }
            // The Id is read only when Start returned true; otherwise -1 is logged. After a failed
            // start, svcProcess still holds the unstarted Process. Status then reads HasExited,
            // which throws, so it takes its catch path and reports Stopped.
            LogUtil.LogInfo(String.Format("Start non-sevice process {0}, port={1}, result={2}, pID={3}, Environment.CurrentDirectory={4}", svcPath, port, result, result ? svcProcess.Id : -1, Environment.CurrentDirectory));

        }

        /// <summary>
        /// args are ignored; the port given at construction is always used.
        /// </summary>
        public void Start(string[] args)
        {
            Start();
        }

        public void Stop()
        {
            Close();
        }

        /// <summary>
        /// Returns at once without waiting. Stopped kills the proxy; any other status starts one
        /// only when no child is tracked.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            if (desiredStatus == ServiceControllerStatus.Stopped)
            {
                Close();
                return;
            }

            if (this.svcProcess == null)
            {
                Start();
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            // The timeout is ignored.
            WaitForStatus(desiredStatus);
        }

        #endregion
    }
}
