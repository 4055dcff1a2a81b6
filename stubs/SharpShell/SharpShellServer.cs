// Stand-in for SharpShell (the shell extension library, which is not served here): the server
// base that MEF exports, as 012 and 011 find a server in a DLL.
using System;
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using System.Text;
using SharpShell.ServerRegistration;

namespace SharpShell
{
    /// <summary>
    /// A shell extension server as the registration code sees it.
    /// </summary>
    public interface ISharpShellServer
    {
        ServerType ServerType { get; }

        Guid ServerClsid { get; }
    }

    /// <summary>
    /// Every derived server class is exported for ISharpShellServer, so an AssemblyCatalog over a
    /// server DLL finds it.
    /// </summary>
    [InheritedExport(typeof(ISharpShellServer))]
    public abstract class SharpShellServer : ISharpShellServer
    {
        public abstract ServerType ServerType { get; }

        /// <summary>
        /// The COM class id: the type's GUID, or, where the runtime gives none (Mono), one made
        /// from the assembly-qualified type name so each server keeps a stable id of its own.
        /// </summary>
        public Guid ServerClsid
        {
            get
            {
                var type = GetType();
                if (type.GUID != Guid.Empty)
                    return type.GUID;
                using (var md5 = MD5.Create())
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(type.AssemblyQualifiedName)));
            }
        }
    }
}
