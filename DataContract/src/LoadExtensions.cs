/*
 * Checks a TcpClient through the operating system's TCP table. It looks for an active connection
 * with the same local and remote endpoints, and reports true only if that connection is
 * Established; no match gives false.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DataContract
{
    public static class LoadExtensions
    {
        public static bool SocketConnected(this TcpClient tcpClient)
        {
            var conn =
                IPGlobalProperties.GetIPGlobalProperties()
                    .GetActiveTcpConnections()
                    .FirstOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint)
                                         && x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));
            return conn != null ? conn.State == TcpState.Established : false;
        }
    }
}
