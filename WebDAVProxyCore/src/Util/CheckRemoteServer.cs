using System;
using System.Collections.Concurrent;
using TALRORO.Common.Util;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Tells whether the cloud host can be reached. NetworkTest's TCP connect decides; the answer
    /// is kept for a short while so a burst of PROPFINDs costs one probe.
    /// </summary>
    public class CheckRemoteServer
    {
        private const int CacheSeconds = 30;
        private static ConcurrentDictionary<string, Tuple<bool, DateTime>> lastResults = new ConcurrentDictionary<string, Tuple<bool, DateTime>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// host is the cloud host (WellaNoSystem.Instance.Host), the one NetworkTest probes.
        /// </summary>
        public static bool IfWorkwithCache(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;
            Tuple<bool, DateTime> last;
            if (lastResults.TryGetValue(host, out last) && DateTime.Now.Subtract(last.Item2).TotalSeconds < CacheSeconds)
                return last.Item1;
            bool reachable = NetworkTest.TestNetworkConnected();
            lastResults[host] = Tuple.Create(reachable, DateTime.Now);
            return reachable;
        }
    }
}
