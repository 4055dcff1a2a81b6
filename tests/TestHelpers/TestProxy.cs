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

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return free;
        }

        private static int Start()
        {
            HttpServer.Port = FreePort();
            new HttpServer().StartServer();
            return HttpServer.Port;
        }
    }
}
