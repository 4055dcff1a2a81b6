using System;
using SharpShell;
using SharpShell.ServerRegistration;

namespace TALRORO.DriveMapping
{
    /// <summary>
    /// A shell extension server found in a DLL, with where it came from and whether Explorer is
    /// set to load it.
    /// </summary>
    public class ServerEntry
    {
        public string ServerName { get; set; }
        public string ServerPath { get; set; }
        public ServerType ServerType { get; set; }
        public Guid ClassId { get; set; }
        public ISharpShellServer Server { get; set; }
        public bool IsRegistered { get; set; }
    }
}
