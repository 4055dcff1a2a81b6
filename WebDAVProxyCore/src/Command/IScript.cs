/*
 * Contract for something runnable that returns no result.
 */
namespace WebDAVProxyCore.Command
{
    public interface IScript
    {
        void Run();
    }
}
