/*
 * Contract for compiling source text, with referenced assembly paths, into an Assembly.
 */
using System.Reflection;

namespace WebDAVProxyCore.Command
{
    public interface ICompiler
    {
        Assembly Compile(string code, params string[] assemblyLocations);
    }
}
