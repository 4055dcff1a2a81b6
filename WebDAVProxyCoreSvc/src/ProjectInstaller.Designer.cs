namespace WebDAVProxyCoreSvc
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.WebDAVProxyCoresServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            //
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // WebDAVProxyCoresServiceInstaller
            // 
            this.WebDAVProxyCoresServiceInstaller.Description = "WellaNo WebDAV Proxy Service";
            this.WebDAVProxyCoresServiceInstaller.DisplayName = "WellaNoWebDAVSvc";
            this.WebDAVProxyCoresServiceInstaller.ServiceName = "WellaNoWebDAVSvc";
            this.WebDAVProxyCoresServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.WebDAVProxyCoresServiceInstaller.AfterInstall += WebDAVProxyCoresServiceInstaller_AfterInstall;
            this.WebDAVProxyCoresServiceInstaller.BeforeInstall += WebDAVProxyCoresServiceInstaller_BeforeInstall;
            this.WebDAVProxyCoresServiceInstaller.BeforeUninstall += WebDAVProxyCoresServiceInstaller_BeforeUninstall;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.WebDAVProxyCoresServiceInstaller});

        }

        #endregion
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller WebDAVProxyCoresServiceInstaller;
    }
}
