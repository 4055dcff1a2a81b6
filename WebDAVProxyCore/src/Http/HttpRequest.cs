using System;
using System.IO;
using System.Text;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Http
{
    /// <summary>
    /// One request from a local client (drive, desktop app, notify channel). The session and the
    /// mapping come from the loopback address the client dialled: 127.&lt;ssid&gt;.a.b.
    /// </summary>
    public class HttpRequest : HttpMessage
    {
        private string localAddress;
        private string wholeBody = null;

        public HttpRequest(BinaryReader reader, string localAddress, bool isSSL)
        {
            this.reader = reader;
            this.localAddress = localAddress ?? "";
            isSSLRequest = isSSL;
        }

        /// <summary>
        /// The verb in upper case.
        /// </summary>
        public string HttpCmd { get; set; }

        /// <summary>
        /// The request path, percent-decoded once.
        /// </summary>
        public string RequestPath { get; set; }

        public bool isSSLRequest { get; private set; }

        /// <summary>
        /// Host header ("127.1.0.3:40960"), or the dialled address when the client sent none.
        /// </summary>
        public string SrcHost
        {
            get { return Headers["Host"] ?? localAddress; }
        }

        /// <summary>
        /// The dialled address, the key of the mapping REGISTER recorded.
        /// </summary>
        public string SecureCode
        {
            get { return localAddress; }
        }

        public string WindowsSSID
        {
            get
            {
                string[] parts = localAddress.Split('.');
                return parts.Length == 4 ? parts[1] : "0";
            }
        }

        /// <summary>
        /// Customer of the mapping dialled, else of the session's logon; 0 when neither is known.
        /// </summary>
        public long ReqUserID
        {
            get
            {
                SecurityToken token = null;
                if (SecurityToken.CheckSecureCode(SecureCode, ref token))
                    return token.CustomerID;
                ConstructDataSet dataSet = ConstructDataSet.GetDataSetByWinSSID(WindowsSSID);
                return dataSet != null ? dataSet.customerID : 0;
            }
        }

        protected override bool ParseFirstLine(string line)
        {
            int first = line.IndexOf(' ');
            int last = line.LastIndexOf(' ');
            if (first <= 0)
                return false;
            HttpCmd = line.Substring(0, first).ToUpperInvariant();
            if (last > first && line.Substring(last + 1).StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
            {
                httpVersion = line.Substring(last + 1).ToUpperInvariant();
                RequestPath = line.Substring(first + 1, last - first - 1);
            }
            else
            {
                RequestPath = line.Substring(first + 1);
            }
            RequestPath = Uri.UnescapeDataString(RequestPath);
            return true;
        }

        /// <summary>
        /// Reads the rest of the body as UTF-8 text; later calls return the same text.
        /// </summary>
        public string ReadWholeBodyContent()
        {
            if (wholeBody == null)
            {
                MemoryStream ms = new MemoryStream();
                byte[] buffer = new byte[64 * 1024];
                int num;
                while ((num = ReadBodyContent(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, num);
                }
                wholeBody = Encoding.UTF8.GetString(ms.ToArray());
            }
            return wholeBody;
        }

        public string GetCookieValue(string name)
        {
            foreach (string cookie in (Headers["Cookie"] ?? "").Split(';'))
            {
                int pos = cookie.IndexOf('=');
                if (pos > 0 && cookie.Substring(0, pos).Trim() == name)
                    return cookie.Substring(pos + 1).Trim();
            }
            return null;
        }

        /// <summary>
        /// The session's settings and logon, made on first use.
        /// </summary>
        public ConstructDataSet GetConstructDataSet(string ssid)
        {
            ConstructDataSet dataSet = ConstructDataSet.GetDataSetByWinSSID(ssid);
            if (dataSet == null)
            {
                dataSet = new ConstructDataSet(ssid);
                dataSet = ConstructDataSet.GetDataSetByWinSSID(ssid) ?? dataSet;
            }
            return dataSet;
        }

        /// <summary>
        /// The request as the old engine sends it upstream: same verb and headers, path encoded
        /// again, Host set to the upstream server.
        /// </summary>
        public string ConstructCommadBaseReqHeader(HttpRequest request)
        {
            StringBuilder sb = new StringBuilder();
            sb.StandardAppendLine(request.HttpCmd + " " + Utility.EncodingURLPath(request.RequestPath) + " HTTP/1.1");
            foreach (var header in request.Headers)
            {
                if (string.Compare(header.Key, "Host", true) != 0)
                    sb.StandardAppendLine(header.Key + ": " + header.Value);
            }
            sb.StandardAppendLine("Host: " + SystemUtil.Host);
            sb.StandardAppendLine("");
            return sb.ToString();
        }
    }
}
