/*
 * Installs the proxy as a Windows service that starts automatically and runs under the
 * LocalService account. It also handles any copy of the service that is already running. Before
 * install and before uninstall, a handler looks for a registered service with the same name and
 * asks it to stop unless it is already stopped or stopping; any error there is rethrown as an
 * InstallException, which fails that install step. After install the service is started, and any
 * failure to start is ignored.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using System.Timers;

namespace WebDAVProxyCoreSvc
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        private void WebDAVProxyCoresServiceInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            try
            {
                // FirstOrDefault yields null when no service with this name is registered yet, as
                // on a first install, so the stop is skipped.
                ServiceController service1 = ServiceController.GetServices()
                     .Where(s => s.ServiceName == WebDAVProxyCoresServiceInstaller.ServiceName).FirstOrDefault();
                if (service1 != null && (service1.Status != ServiceControllerStatus.Stopped && service1.Status != ServiceControllerStatus.StopPending))
                {
                    service1.Stop();
                }
            }
            catch (Exception ex) { throw new InstallException(ex.Message.ToString()); }
        }
        /// <summary>
        /// Uses the same stop logic as before install, so a running instance is stopped before the
        /// service is removed.
        /// </summary>
        private void WebDAVProxyCoresServiceInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                ServiceController service1 = ServiceController.GetServices()
                     .Where(s => s.ServiceName == WebDAVProxyCoresServiceInstaller.ServiceName).FirstOrDefault();
                if (service1 != null && (service1.Status != ServiceControllerStatus.Stopped && service1.Status != ServiceControllerStatus.StopPending))
                {
                    service1.Stop();
                }
            }
            catch (Exception ex) { throw new InstallException(ex.Message.ToString()); }
        }
        //Start the service after the installation process
        private void WebDAVProxyCoresServiceInstaller_AfterInstall(object sender,
        InstallEventArgs e)
        {
            try
            {
                // Start only sends the start request and does not wait for Running; an exception
                // here is swallowed, so installation still completes.
                ServiceController sc = new ServiceController(WebDAVProxyCoresServiceInstaller.ServiceName);
                sc.Start();
            }
            catch (Exception)
            {

            }
        }
    }
}
