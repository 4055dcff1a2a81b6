/*
 * Bundles source code, referenced assembly paths and a class name for compilation.
 */
namespace WebDAVProxyCore.Command
{
    public interface ICompilerInstructions
    {
        string[] AssemblyLocations { get; }
        string Code { get; }
        string ClassName { get; }
    }
}
