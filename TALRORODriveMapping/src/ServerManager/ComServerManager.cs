/*
 * Loads a SharpShell server from an assembly through MEF and keeps it as the single current entry.
 * The register, unregister, install and uninstall calls act on that entry through
 * ServerRegistrationManager. They pick the registration type from the bitness of the operating
 * system. AddServer must run first: each of these calls does nothing while _serverEntry is null.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;
using SharpShell.ServerRegistration;

namespace TALRORO.DriveMapping.ServerManager
{
    public class ComServerManager : Singleton<ComServerManager>
    {
        /// <summary>
        /// The entry every registration method acts on; it is replaced on each AddServer call and
        /// becomes null when loading fails.
        /// </summary>
        public ServerEntry _serverEntry;
        public void AddServer (string path)
        {
             _serverEntry = LoadServer(path);
        }

        /// <summary>
        /// Loads a SharpShell Server
        /// </summary>
        /// <param name="path"></param>
        public ServerEntry LoadServer(string path)
        {
            try
            {
                // The server name is the file name without its extension, for example
                // "MyExtension" from "C:\\x\\MyExtension.dll".
                var server = new ServerEntry() {ServerName = Path.GetFileNameWithoutExtension(path), ServerPath = path};

                var catalog = new AssemblyCatalog(Path.GetFullPath(path));
                var exportProvider = new CompositionContainer(catalog);
                // GetExport throws unless the assembly exports exactly one ISharpShellServer, so
                // zero or several exports both end in the catch below.
                var serverInMef = exportProvider.GetExport<SharpShell.ISharpShellServer>().Value;

                server.ServerType = serverInMef.ServerType;
                // The class id is the GUID of the server's runtime type.
                server.ClassId = serverInMef.GetType().GUID;
                server.Server = serverInMef;

                return server;
            }
            catch (Exception exception)
            {
                // On failure the user sees a message and the method returns null instead of
                // throwing.
                CustomMsgBox.Show("The file '" + Path.GetFileName(path) + "' is not a SharpShell Server.");
            }

            return null;
        }

        private RegistrationType GetOSType()
        {
            // The choice follows the operating system, not the current process, so a 32-bit
            // process on 64-bit Windows still gets OS64Bit.
            return Environment.Is64BitOperatingSystem ? RegistrationType.OS64Bit : RegistrationType.OS32Bit;
        }

        public void RegisterServer()
        {
            if (_serverEntry != null)
            {
                ServerRegistrationManager.RegisterServer(_serverEntry.Server, GetOSType());
            }
        }

        public void UnRegisterServer()
        {
            if (_serverEntry != null)
            {
                ServerRegistrationManager.UnregisterServer(_serverEntry.Server, GetOSType());
            }
        }

        public void InstallServer()
        {
            if (_serverEntry != null)
            {
                ServerRegistrationManager.InstallServer(_serverEntry.Server, GetOSType(),true);
            }
        }

        public void UninstallServer()
        {
            if (_serverEntry != null)
            {
                ServerRegistrationManager.UninstallServer(_serverEntry.Server, GetOSType());
            }
        }

        /// <summary>
        /// There is nothing to set up here; all state comes from AddServer.
        /// </summary>
        protected override void Initilize()
        {
        }
    }
}
