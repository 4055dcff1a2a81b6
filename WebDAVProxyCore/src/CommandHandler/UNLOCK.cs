/*
 * Handles WebDAV UNLOCK by releasing the lock named in the Lock-Token header and always answering
 * 204.
 */
using System;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class UNLOCK : CommandHandlerBase
    {
        protected override void Process()
        {
            this.RestoreRequestPath();
            string path = this._request.RequestPath;

            string targetPagePath;
            int targetGroupIndex;
            if (Utility.TryResolveVirtualGroupPagePath(path, out targetPagePath, out targetGroupIndex))
            {
                path = targetPagePath;
                LogUtil.LogInfo("UNLOCK - Source virtual group page folder:" + path);
            }

            string strLockToken = this._request.Headers["Lock-Token"] ?? "";
            // Example: "<opaquelocktoken:abc>" trims to "opaquelocktoken:abc" and then becomes
            // "abc". An empty token skips UnLock but still gets 204.
            strLockToken = strLockToken.Trim(new char[] { '<', '>' });
            int pos = strLockToken.IndexOf(":");
            if (pos > 0)
                strLockToken = strLockToken.Substring(pos + 1);
            if (strLockToken != null && strLockToken != "")
            {
                this.storageProvider.UnLock(path, strLockToken);
            }
            this._response.Output204("No Content");
        }
    }
}
