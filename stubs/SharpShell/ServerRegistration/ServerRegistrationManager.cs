// Stand-in for SharpShell (not served here): registration of a server, writing the COM class keys
// (install) and the shell keys that make Explorer load it (register) into the registry.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SharpShell.Attributes;

namespace SharpShell.ServerRegistration
{
    /// <summary>
    /// Only the two kinds of server used here; SharpShell's own ServerType lists more kinds of
    /// server.
    /// </summary>
    public enum ServerType
    {
        ShellContextMenu,
        ShellIconOverlayHandler
    }

    /// <summary>
    /// Which registry view (64-bit or 32-bit) the keys are written to.
    /// </summary>
    public enum RegistrationType
    {
        OS32Bit,
        OS64Bit
    }

    public static class ServerRegistrationManager
    {
        private const string ApprovedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";
        private const string OverlayIdentifiersKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";

        /// <summary>
        /// Writes HKCR\CLSID\{clsid} with its InprocServer32 entry (the .NET host and the class);
        /// with codeBase the assembly's location too.
        /// </summary>
        public static void InstallServer(ISharpShellServer server, RegistrationType registrationType, bool codeBase)
        {
            var type = server.GetType();
            using (var root = OpenBase(RegistryHive.ClassesRoot, registrationType))
            using (var classKey = root.CreateSubKey(ClassKeyPath(server)))
            using (var inproc = classKey.CreateSubKey("InprocServer32"))
            {
                classKey.SetValue("", GetServerName(server));
                inproc.SetValue("", "mscoree.dll");
                inproc.SetValue("ThreadingModel", "Both");
                inproc.SetValue("Class", type.FullName);
                inproc.SetValue("Assembly", type.Assembly.FullName);
                inproc.SetValue("RuntimeVersion", type.Assembly.ImageRuntimeVersion);
                if (codeBase)
                    inproc.SetValue("CodeBase", type.Assembly.CodeBase);
            }
        }

        public static void UninstallServer(ISharpShellServer server, RegistrationType registrationType)
        {
            using (var root = OpenBase(RegistryHive.ClassesRoot, registrationType))
                root.DeleteSubKeyTree(ClassKeyPath(server), false);
        }

        /// <summary>
        /// A context menu goes under ContextMenuHandlers of each class its associations name; an
        /// overlay under ShellIconOverlayIdentifiers. Both are listed as approved.
        /// </summary>
        public static void RegisterServer(ISharpShellServer server, RegistrationType registrationType)
        {
            string clsid = server.ServerClsid.ToString("B");
            foreach (var keyPath in GetShellKeyPaths(server))
            {
                using (var root = OpenBase(keyPath.Item1, registrationType))
                using (var key = root.CreateSubKey(keyPath.Item2))
                    key.SetValue("", clsid);
            }
            using (var root = OpenBase(RegistryHive.LocalMachine, registrationType))
            using (var approved = root.CreateSubKey(ApprovedKey))
                approved.SetValue(clsid, GetServerName(server));
        }

        public static void UnregisterServer(ISharpShellServer server, RegistrationType registrationType)
        {
            foreach (var keyPath in GetShellKeyPaths(server))
            {
                using (var root = OpenBase(keyPath.Item1, registrationType))
                    root.DeleteSubKeyTree(keyPath.Item2, false);
            }
            using (var root = OpenBase(RegistryHive.LocalMachine, registrationType))
            using (var approved = root.OpenSubKey(ApprovedKey, true))
                approved?.DeleteValue(server.ServerClsid.ToString("B"), false);
        }

        /// <summary>
        /// The RegistrationName attribute, else the class name.
        /// </summary>
        private static string GetServerName(ISharpShellServer server)
        {
            var type = server.GetType();
            var attribute = (RegistrationNameAttribute)type.GetCustomAttributes(typeof(RegistrationNameAttribute), true).FirstOrDefault();
            return attribute != null ? attribute.RegistrationName : type.Name;
        }

        private static string ClassKeyPath(ISharpShellServer server)
        {
            return @"CLSID\" + server.ServerClsid.ToString("B");
        }

        private static IEnumerable<Tuple<RegistryHive, string>> GetShellKeyPaths(ISharpShellServer server)
        {
            string name = GetServerName(server);
            if (server.ServerType == ServerType.ShellIconOverlayHandler)
            {
                yield return Tuple.Create(RegistryHive.LocalMachine, OverlayIdentifiersKey + @"\" + name);
                yield break;
            }
            var associations = server.GetType().GetCustomAttributes(typeof(COMServerAssociationAttribute), true).Cast<COMServerAssociationAttribute>();
            foreach (var className in associations.SelectMany(a => a.AssociationType == AssociationType.Directory ? new[] { "Directory" } : new[] { "*", "Directory" }).Distinct())
                yield return Tuple.Create(RegistryHive.ClassesRoot, className + @"\shellex\ContextMenuHandlers\" + name);
        }

        private static RegistryKey OpenBase(RegistryHive hive, RegistrationType registrationType)
        {
            return RegistryKey.OpenBaseKey(hive, registrationType == RegistrationType.OS64Bit ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
