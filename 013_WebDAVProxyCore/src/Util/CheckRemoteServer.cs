using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using TALRORO.Common;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Tells whether the cloud host can be reached. A TCP connect decides; the answer is kept for
    /// a short while so a burst of PROPFINDs costs one probe.
    /// </summary>
    public class CheckRemoteServer
    {
        private const int CacheSeconds = 30;
        private const int ConnectTimeoutMs = 3000;
        private static ConcurrentDictionary<string, Tuple<bool, DateTime>> lastResults = new ConcurrentDictionary<string, Tuple<bool, DateTime>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// host is "name" or "name:port"; without a port the scheme's port (UseSSL) is used.
        /// </summary>
        public static bool IfWorkwithCache(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;
            Tuple<bool, DateTime> last;
            if (lastResults.TryGetValue(host, out last) && DateTime.Now.Subtract(last.Item2).TotalSeconds < CacheSeconds)
                return last.Item1;

            bool reachable = false;
            string name = host;
            int port = WellaNoSystem.Instance.UseSSL ? 443 : 80;
            int pos = host.LastIndexOf(':');
            if (pos > 0)
            {
                name = host.Substring(0, pos);
                port = StringUtil.StrToInt(host.Substring(pos + 1), port);
            }
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    reachable = client.ConnectAsync(name, port).Wait(ConnectTimeoutMs) && client.Connected;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("CheckRemoteServer: " + host + " unreachable, " + ex.Message);
            }
            lastResults[host] = Tuple.Create(reachable, DateTime.Now);
            return reachable;
        }
    }
}
