/*
 * Holds one session's config helper, API helper and session ID together.
 */
using TALRORO.Common.Util;
namespace WebDAVProxyCore.Util
{
    internal class SessionData
    {
        public WebDAVConfigHelper configHelper;
        public ApiUtil apiUtil;
        public string sesID { get; set; }
        public SessionData()
        {
        }
    }
}
