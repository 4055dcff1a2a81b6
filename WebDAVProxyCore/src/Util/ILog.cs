/*
 * Logging sink with separate channels for errors, information and performance.
 */
namespace WebDAVProxyCore.Util
{
    public interface ILog
    {
        void LogError(string msg);

        void LogInfo(string msg);

        void LogPerf(string msg);
    }
}
