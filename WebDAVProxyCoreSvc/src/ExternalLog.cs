using WebDAVProxyCore.Util;
using TALRORO.Common.Util;

namespace WebDAVProxyCoreSvc
{
    /// <summary>
    /// Adapts the TALRORO LogUtil to the ILog interface by passing each message straight through.
    /// </summary>
    public class ExternalLog : ILog
    {
        public ExternalLog()
        {
            // 10485760 is 10 × 1024 × 1024.
            TALRORO.Common.Util.LogUtil.MaxLogTrimLength = 10485760L;
        }

        #region ILog Members

        public void LogError(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogError(msg);
        }

        public void LogInfo(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogInfo(msg);
        }

        public void LogPerf(string msg)
        {
            TALRORO.Common.Util.LogUtil.LogPerf(msg);
        }

        #endregion
    }
}
