// Test helper: one in-process proxy (013's HttpServer) on a free loopback port, shared by the test
// classes that talk to it.
using System.Net;
using System.Net.Sockets;
using WebDAVProxyCore.Server;

namespace Tests
{
    internal static class TestProxy
    {
        public static readonly int Port = Start();

        private static int Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpServer.Port = free;
            new HttpServer().StartServer();
            return free;
        }
    }
}
