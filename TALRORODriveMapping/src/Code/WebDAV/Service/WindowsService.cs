/*
 * Adapts a ServiceController to IServiceInterface, so callers can drive an installed Windows
 * service through the same members NonServiceProcess offers. Every member forwards directly to the
 * wrapped controller. Exceptions, blocking and status behaviour therefore come from
 * ServiceController itself.
 */
using System;
using System.ServiceProcess;

namespace TALRORO.DriveMapping.Code.WebDAV.Service
{
    class WindowsService : IServiceInterface
    {
        private ServiceController controller;

        public WindowsService(ServiceController _controller)
        {
            this.controller = _controller;
        }

        #region IServiceInterface Members

        public bool CanPauseAndContinue
        {
            get { return this.controller.CanPauseAndContinue; }
        }

        public bool CanShutdown
        {
            get { return this.controller.CanShutdown; }
        }

        public bool CanStop
        {
            get { return this.controller.CanStop; }
        }

        public ServiceControllerStatus Status
        {
            get { return this.controller.Status; }
        }

        public void Close()
        {
            this.controller.Close();
        }

        public void Continue()
        {
            this.controller.Continue();
        }

        /// <summary>
        /// disposing is ignored and the controller is disposed in both cases; this wrapper cannot
        /// be used afterwards.
        /// </summary>
        public void Dispose(bool disposing)
        {
            this.controller.Dispose();
        }

        public void ExecuteCommand(int command)
        {
            this.controller.ExecuteCommand(command);
        }

        public void Pause()
        {
            this.controller.Pause();
        }

        public void Refresh()
        {
            this.controller.Refresh();
        }

        public void Start()
        {
            this.controller.Start();
        }

        public void Start(string[] args)
        {
            this.controller.Start(args);
        }

        public void Stop()
        {
            this.controller.Stop();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            // Blocks until the service reaches desiredStatus, unlike NonServiceProcess, which
            // returns immediately.
            this.controller.WaitForStatus(desiredStatus);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            // Throws System.ServiceProcess.TimeoutException if the status is not reached within
            // timeout.
            this.controller.WaitForStatus(desiredStatus, timeout);
        }

        #endregion
    }
}
