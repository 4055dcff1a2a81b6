using System;
using System.Collections.Concurrent;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Reusable TLS connections to the upstream WebDAV server (SystemUtil.Host, port 443) for the
    /// old-engine relay. Dequeue hands out an idle connection or opens a new one.
    /// </summary>
    public class TcpClientPool
    {
        private static readonly TcpClientPool instant = new TcpClientPool();
        public static TcpClientPool Instant
        {
            get { return instant; }
        }

        private const int Port = 443;
        private const int MaxIdle = 8;
        private ConcurrentQueue<CustTcpClient> idle = new ConcurrentQueue<CustTcpClient>();

        /// <summary>
        /// Returns null when the server cannot be reached or the TLS handshake fails.
        /// </summary>
        public CustTcpClient Dequeue()
        {
            CustTcpClient client;
            while (idle.TryDequeue(out client))
            {
                if (client.Connected)
                    return client;
                client.Close();
            }
            try
            {
                client = new CustTcpClient();
                client.Connect(SystemUtil.Host, Port);
                if (client.GetSslStream() == null)
                {
                    client.Close();
                    return null;
                }
                return client;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("TcpClientPool: cannot connect to " + SystemUtil.Host + ", " + ex.Message);
                return null;
            }
        }

        public void Enqueue(CustTcpClient client)
        {
            if (client.Connected && idle.Count < MaxIdle)
                idle.Enqueue(client);
            else
                client.Close();
        }
    }
}
