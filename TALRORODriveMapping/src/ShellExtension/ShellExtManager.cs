using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SharpShell;
using SharpShell.ServerRegistration;
using TALRORO.Common.Util;
using TALRORO.DriveMapping;

namespace CloudDriveShellExtension.Util
{
    /// <summary>
    /// Enables and disables the tray app's shell extension (MapDriveShellExtension.dll) for the
    /// Options page: the DLL shipped beside the exe is copied to a folder of its own before it is
    /// registered, so the shipped copy can be replaced while Explorer holds the registered one.
    /// </summary>
    public class ShellExtManager
    {
        public const string DLLName = "MapDriveShellExtension.dll";
        private const string ApprovedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

        private static string InstalledDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WellaNo", "ShellExtension"); }
        }

        /// <summary>
        /// The registered copy, or null when none was installed.
        /// </summary>
        public string GetInstalledDLL()
        {
            string path = Path.Combine(InstalledDir, DLLName);
            return File.Exists(path) ? path : null;
        }

        public string GetDLLinInstallationDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DLLName);
        }

        /// <summary>
        /// Copies the shipped DLL to the install folder and returns that copy's path.
        /// </summary>
        public string PrepareDLLtoRegister()
        {
            Directory.CreateDirectory(InstalledDir);
            string target = Path.Combine(InstalledDir, DLLName);
            File.Copy(GetDLLinInstallationDir(), target, true);
            return target;
        }

        /// <summary>
        /// The servers the DLL exports, or null when there is no such file.
        /// </summary>
        public IEnumerable<ServerEntry> LoadServers(string dllPath)
        {
            if (string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath))
                return null;
            var catalog = new AssemblyCatalog(Path.GetFullPath(dllPath));
            var container = new CompositionContainer(catalog);
            return container.GetExports<ISharpShellServer>().Select(export =>
            {
                ISharpShellServer server = export.Value;
                return new ServerEntry
                {
                    ServerName = server.GetType().Name,
                    ServerPath = dllPath,
                    ServerType = server.ServerType,
                    ClassId = server.ServerClsid,
                    Server = server,
                    IsRegistered = IsApproved(server.ServerClsid)
                };
            }).ToList();
        }

        public void RegisterByType(ServerEntry entry)
        {
            ServerRegistrationManager.InstallServer(entry.Server, GetOSType(), true);
            ServerRegistrationManager.RegisterServer(entry.Server, GetOSType());
            entry.IsRegistered = true;
        }

        public void UnRegisterByType(ServerEntry entry)
        {
            ServerRegistrationManager.UnregisterServer(entry.Server, GetOSType());
            ServerRegistrationManager.UninstallServer(entry.Server, GetOSType());
            entry.IsRegistered = false;
        }

        private static RegistrationType GetOSType()
        {
            return Environment.Is64BitOperatingSystem ? RegistrationType.OS64Bit : RegistrationType.OS32Bit;
        }

        /// <summary>
        /// Registration lists every server under Shell Extensions\Approved.
        /// </summary>
        private static bool IsApproved(Guid clsid)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var approved = root.OpenSubKey(ApprovedKey))
                    return approved != null && approved.GetValue(clsid.ToString("B")) != null;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
                return false;
            }
        }
    }
}
