/*
 * Works out the lock target from the request path, switching to the target page when the path is a
 * virtual group page folder. It then fills a LockInfo from the Timeout header and the optional XML
 * body and hands it to the storage provider. The same path is encoded into the lockdiscovery
 * answer, and headers are output before any body bytes.
 */
using System;
using System.Text;
using System.Xml;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    /// <summary>
    /// Handles WebDAV LOCK: takes (or refreshes) the cloud lock through the storage provider and
    /// answers 200 with the Lock-Token header and the lockdiscovery, or 423 when the cloud refuses
    /// (locked by another).
    /// </summary>
    public class LOCK : CommandHandlerBase
    {
        /// <summary>
        /// Used when the Timeout header is missing, "Infinite", or not parseable.
        /// </summary>
        private const int DefaultTimeoutSec = 3600;

        protected override void Process()
        {
            this.RestoreRequestPath();
            string path = this._request.RequestPath;

            string targetPagePath;
            int targetGroupIndex;
            if (Utility.TryResolveVirtualGroupPagePath(path, out targetPagePath, out targetGroupIndex))
            {
                path = targetPagePath;
                LogUtil.LogInfo("LOCK - Source virtual group page folder:" + path);
            }

            LockInfo lockInfo = new LockInfo() { ExpirationInSecond = DefaultTimeoutSec };
            // "Timeout: Second-600"; "Infinite" keeps the default.
            string timeout = this._request.Headers["Timeout"] ?? "";
            int seconds;
            // Substring(7) drops the "Second-" prefix and only the first comma-separated value
            // counts, so "Second-600, Infinite" gives 600; a failed parse leaves 3600.
            if (timeout.StartsWith("Second-", StringComparison.OrdinalIgnoreCase) && int.TryParse(timeout.Substring(7).Split(',')[0], out seconds))
                lockInfo.ExpirationInSecond = seconds;
            // A refresh has no body; a new lock names its scope.
            string strReq = this._request.ReadWholeBodyContent();
            if (!string.IsNullOrEmpty(strReq))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the parser fetches no external DTDs or entities named in the
                // client's XML.
                doc.XmlResolver = null;
                doc.LoadXml(strReq);
                // Any DAV:shared element makes the lock shared; every other body, including one
                // naming no scope, is treated as exclusive.
                lockInfo.LockScope = doc.GetElementsByTagName("shared", "DAV:").Count > 0 ? "S" : "E";
            }

            LogUtil.LogInfo("LOCK " + path);
            // On refusal the response ends here with an empty 423, so no Lock-Token is sent.
            if (!this.storageProvider.TrytoLockfileByPath(path, lockInfo))
            {
                _response.HttpStatusCode = 423;
                _response.HttpStatusDescription = "Locked";
                _response.AddHeader("Content-Length", "0");
                _response.OutputHeader();
                return;
            }

            string strXMLResp = "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:prop xmlns:D=\"DAV:\">"
                + PROPFIND.GetLockDiscovery(lockInfo, Utility.EncodingURLPath(GetFullPath(path))) + "</D:prop>";
            // Content-Length must be the UTF-8 byte count, not the string length.
            byte[] bytes = Encoding.UTF8.GetBytes(strXMLResp);
            _response.HttpStatusCode = 200;
            _response.HttpStatusDescription = "OK";
            _response.AddHeader("Lock-Token", "<opaquelocktoken:" + lockInfo.LockToken + ">");
            _response.AddHeader("Content-Type", "text/xml");
            _response.AddHeader("Content-Length", bytes.Length.ToString());
            _response.OutputHeader();
            _response.Send(bytes, 0, bytes.Length);
        }
    }
}
