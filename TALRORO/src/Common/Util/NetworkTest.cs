using System;
using System.Net.Sockets;

namespace TALRORO.Common.Util
{
    public class NetworkTest
    {
        /// <summary>
        /// True when a TCP connection to the cloud host (WellaNoSystem Host, port from it or
        /// 443/80 by UseSSL) opens within 5 seconds.
        /// </summary>
        public static bool TestNetworkConnected()
        {
            try
            {
                Uri uri = new Uri(WellaNoSystem.Instance.UrlBase);
                using (var client = new TcpClient())
                {
                    var connect = client.BeginConnect(uri.Host, uri.Port, null, null);
                    bool ok = connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) && client.Connected;
                    if (ok)
                        client.EndConnect(connect);
                    return ok;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("TestNetworkConnected: " + ex.Message);
                return false;
            }
        }
    }
}
