/*
 * Installer class that stops running MapDrive processes before install or uninstall, and on commit
 * adds its own folder to the machine PATH. The constructor attaches the process-stopping handlers,
 * which pass process names to InstallHelper.KillProcess. Commit appends the assembly's directory
 * to the machine Path, sets the same value in the current process, broadcasts the setting change
 * and then calls WindowsWebDAV.CheckWebClientServiceInternal. RestartExplorer is a public static
 * helper that no member here calls.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code.WebDAV.Windows;
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;

namespace TALRORO.DriveMapping
{
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        [DllImport("Kernel32.DLL", SetLastError = true)]
        public static extern bool SetEnvironmentVariable(string lpName, string lpValue);
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        private const int WM_SETTINGCHANGE = 0x001A;
        private const int SMTO_ABORTIFHUNG = 0x2;
        private string processname = "MapDrive";
        private string processname32 = "MapDrive *32";
        string currUsername;
        private IContainer components;

        public Installer()
        {
            InitializeComponent();

            AfterUninstall += delegate (object sender, InstallEventArgs e)
            {
            };

            // Before install both names are stopped, the starred variant first; before uninstall
            // only the plain name is.
            BeforeInstall += delegate (object sender, InstallEventArgs e)
            {
                InstallHelper.KillProcess(processname32);
                InstallHelper.KillProcess(processname);
            };

            BeforeUninstall += delegate (object sender, InstallEventArgs e)
            {
                InstallHelper.KillProcess(processname);
            };
        }

        public static void RestartExplorer()
        {
            var osVersion = Environment.OSVersion;
            // Only major version 6 and above kill a running shell; older systems just wait and
            // start a new one.
            if (osVersion.Version.Major >= 6) // Windows Vista and higher
            {
                var explorerPath = string.Format("{0}\\{1}", Environment.GetEnvironmentVariable("WINDIR"), "explorer.exe");
                // Stops at the first process whose main module path equals %WINDIR%\explorer.exe,
                // ignoring case, so at most one instance is killed.
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        if (String.Compare(process.MainModule.FileName, explorerPath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            process.Kill();
                            break;
                        }
                    }
                    catch { /* some system processes you can't get MainModule, skip them */ }
                }
                // The first shell-started instance is waited on until it exits, and only then is
                // explorer.exe started a second time.
                Process explorer = new Process { StartInfo = { FileName = "explorer.exe", UseShellExecute = true } };
                explorer.Start();
                explorer.WaitForExit();
                Process.Start("explorer.exe");
            }
            else
            {
                Thread.Sleep(1000);
                Process.Start("explorer.exe");
            }
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
        }

        public override void Install(IDictionary stateSaver)
        { base.Install(stateSaver); }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        { base.Uninstall(savedState); }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            // Directory holding the installer assembly, which is the folder added to the machine
            // Path.
            string path_a = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            try
            {
                string paths = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);

                // The check is a case-insensitive substring match. For example, a Path of "C:\A"
                // becomes "C:\A;" plus the directory plus ";".
                if (string.IsNullOrEmpty(paths) || !paths.ToUpper().Contains(path_a.ToUpper()))
                {
                    if (!string.IsNullOrEmpty(paths) && !paths.EndsWith(";"))
                        paths += ";";
                    paths = paths + path_a + ";";

                    // Setting the variable in this process as well lets the running installer see
                    // the new Path, not just the machine store.
                    SetEnvironmentVariable("path", paths);
                    Environment.SetEnvironmentVariable("Path", paths, EnvironmentVariableTarget.Machine);

                    // Tells top-level windows that the environment changed, using "Environment" as
                    // the parameter. It waits at most 500 ms per window and skips hung ones.
                    SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment", SMTO_ABORTIFHUNG, 500, IntPtr.Zero);
                }

                // Runs even when the Path already held the directory. It is skipped if an earlier
                // step in the try throws, because the catch below swallows every failure so Commit
                // never fails.
                WindowsWebDAV.CheckWebClientServiceInternal();
            }
            catch
            {
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, IntPtr wParam, string lParam, uint fuFlags, uint uTimeout, IntPtr lpdwResult);

        /// <summary>
        /// Disposes the components container only on an explicit dispose and only if one was
        /// created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
        }
    }
}
