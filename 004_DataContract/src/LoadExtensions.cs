/*
 * Reports whether a TcpClient's connection is still established, by looking it up in the operating
 * system's active TCP connection table.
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
            var connection = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .FirstOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint)
                    && x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));
            // A connection missing from the table counts as Unknown, so it reports false.
            var state = connection == null ? TcpState.Unknown : connection.State;
            return state == TcpState.Established;
        }
    }
}
