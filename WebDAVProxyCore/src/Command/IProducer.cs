/*
 * Contract for something runnable that returns a result object.
 */
namespace WebDAVProxyCore.Command
{
    public interface IProducer
    {
        object Run();
    }
}
