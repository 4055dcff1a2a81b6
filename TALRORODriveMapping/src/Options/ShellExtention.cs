/*
 * Options page for turning the icon overlay shell extension on or off. A single ShellExtManager
 * finds the extension DLL, loads the server entries it contains, and registers or unregisters
 * those that are SharpIconOverlayHandler instances. The handlers act only when the checkbox's Tag
 * reads "IconOverlay". After each change LoadDLL loads the DLL again and sets the status text to
 * Enabled in green or Disabled in red.
 */
using CloudDriveShellExtension.Util;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.Control;
using SharpShell.SharpIconOverlayHandler;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for ShellExtention.xaml
    /// </summary>
    public partial class ShellExtention : OptionControlBase
    {
        private ShellExtManager shellManager = new ShellExtManager();
        public ShellExtention()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prefers the installed DLL and falls back to the copy in the installation directory when
        /// none is reported. If no overlay server is found, the status text keeps its previous
        /// value.
        /// </summary>
        private void LoadDLL()
        {
            var dllPath = shellManager.GetInstalledDLL();
            if (string.IsNullOrEmpty(dllPath))
            {
                dllPath = shellManager.GetDLLinInstallationDir();
            }

            IEnumerable<ServerEntry> servers = shellManager.LoadServers(dllPath);
            foreach (var server in servers)
            {
                if (server.Server is SharpIconOverlayHandler)
                {
                    IconOverlay_Status.Text = server.IsRegistered ? "Enabled" : "Disabled";
                    IconOverlay_Status.Foreground = server.IsRegistered ? Brushes.Green : Brushes.Red;
                }
            }

        }


        public override OptionControlBase NewInstance()
        {
            return new ShellExtention();
        }



        private void btnEnable_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selected = GetSelected();
            if (selected.Count == 0)
            {
                CustomMsgBox.Show("Please select at latest one shell extension to enable.", _windowBase);
                return;
            }

            var installPath = shellManager.GetDLLinInstallationDir();
            // Registration loads servers from the DLL that PrepareDLLtoRegister returns, not from
            // the installed DLL that the disable path uses.
            var dllSource = shellManager.PrepareDLLtoRegister();
            var servers = shellManager.LoadServers(dllSource);
            foreach (var item in selected)
            {
                if (item == "IconOverlay")
                {
                    foreach (var server in servers)
                    {
                        if (server.Server is SharpIconOverlayHandler)
                            shellManager.RegisterByType(server);
                    }

                }

            }

            // Reloading shows the new registration state; the success message follows even when no
            // matching server was found.
            LoadDLL();
            CustomMsgBox.Show("The shell extension has been enabled successful", _windowBase);
        }



        private void btnDisable_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selected = GetSelected();
            if (selected.Count == 0)
            {
                CustomMsgBox.Show("Please select at latest one shell extension to disable.", _windowBase);
                return;
            }

            // Disabling works only on the installed DLL, and a null server list is read as the
            // extension not being installed.
            var dllSource = shellManager.GetInstalledDLL();

            var servers = shellManager.LoadServers(dllSource);
            if (servers == null)
            {
                CustomMsgBox.Show("You have not installed the shell extension.", _windowBase);
                return;
            }

            foreach (var item in selected)
            {
                if (item == "IconOverlay")
                {
                    foreach (var server in servers)
                    {
                        if (server.Server is SharpIconOverlayHandler)
                            shellManager.UnRegisterByType(server);
                    }
                }
            }

            LoadDLL();
            CustomMsgBox.Show("The shell extension has been disabled successful", _windowBase);
        }

        /// <summary>
        /// Returns the Tag strings of the checked extension boxes; with the single icon overlay box
        /// the list holds zero or one entry.
        /// </summary>
        private List<string> GetSelected()
        {
            List<string> selected = new List<string>();
            if (this.ckbIconOverlay.IsChecked.Value)
            {
                // The handlers compare this Tag string, not the checkbox name, against
                // "IconOverlay"; a missing Tag becomes an empty string, which matches nothing.
                selected.Add(this.ckbIconOverlay.Tag?.ToString() ?? "");
            }

            return selected;
        }
    }
}
