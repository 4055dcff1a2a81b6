// The tray app's (011) exchange with the proxy (013) through 011's own ProxyServer: a drive
// mapping registered (REGISTER), the liveness check (CONNECTTEST), and the search window's local
// search (CLIENTSEARCH) answered from the proxy's metadata cache.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.MainUI.Search;
using WebDAVProxyCore.Command.ClientCommandHelper;
using WebDAVProxyCore.Util;
using Xunit;

namespace Tests
{
    public class TrayProxyTests : IClassFixture<CloudServerFixture>, System.IDisposable
    {
        private static readonly int port = TestProxy.Port;
        private readonly CloudServerFixture cloud;
        private readonly Process proxyProcess;

        public TrayProxyTests(CloudServerFixture cloud)
        {
            this.cloud = cloud;
            CommonTests.EnsureCacheRoot();
            TrayStartTests.PointTrayAppAt(cloud);
            Assert.True(TraySession.Logon(CloudServerFixture.User, CloudServerFixture.Password).Result);
            Directory.CreateDirectory(Path.Combine(cloud.UserFolder, "Docs"));
            File.WriteAllText(Path.Combine(cloud.UserFolder, "Docs", "digits.txt"), "0123456789");
            File.WriteAllText(Path.Combine(cloud.UserFolder, "Docs", "b.txt"), "b");

            // Non-service mode: the app dials 127.<ssid>.254.254:ServiceProxyPort and counts the
            // proxy as up while its controller's child process lives. The proxy runs in this
            // process here, so that child is a stand-in that only has to stay alive.
            WebDAVConfigHelper.Singleleton.SetValue("ProxyRunningNonSvcModel", "true");
            WebDAVConfigHelper.Singleleton.SetValue("ServiceProxyPort", port.ToString());
            proxyProcess = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false });
            object controller = typeof(ProxyServer).Assembly.GetType("TALRORO.DriveMapping.Code.WebDAV.Service.NonServiceProcess")
                .GetMethod("GetInstance").Invoke(null, new object[] { port });
            controller.GetType().GetField("svcProcess", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, proxyProcess);
        }

        public void Dispose()
        {
            WebDAVConfigHelper.Singleleton.SetValue("ProxyRunningNonSvcModel", "false");
            WebDAVConfigHelper.Singleleton.SetValue("ServiceProxyPort", "");
            if (!proxyProcess.HasExited)
                proxyProcess.Kill();
            proxyProcess.WaitForExit(5000);
            // the proxy's session of the tray app, logged on to this test's cloud
            ConstructDataSet.TryRemove(TALRORO.Common.WebDAV.SSIDManager.WindowSSID);
        }

        [Fact]
        public void RegisteredMappingIsTheProxys_ConnectTestAnswers()
        {
            string cloudURL = "http://" + cloud.Host + "/webdav/";
            string code = "";
            Assert.True(ProxyServer.RegistryMappingToken(cloudURL, ref code));
            Assert.Equal((int.Parse(code) + 1).ToString(), WebDAVConfigHelper.Singleleton.GetValue("MappedTimes"));

            // the drive's address is the host the proxy now knows, on the proxy's port
            var local = new System.Uri(ProxyServer.GetLocalMappingURL("/", code));
            Assert.Equal(port, local.Port);
            SecurityToken token = null;
            Assert.True(SecurityToken.CheckSecureCode(local.Host, ref token));
            Assert.Equal(WebDAVSystem.Instance.CurrentCustomer.CustomerID, token.CustomerID);
            Assert.Equal(cloudURL, token.Url);

            Assert.True(ProxyServer.TryToSendMsgToProxy());
        }

        [Fact]
        public void LocalSearch_FindsTheCachedItemThatMatches()
        {
            string code = "";
            Assert.True(ProxyServer.RegistryMappingToken("http://" + cloud.Host + "/webdav/", ref code));
            // Z: on the storage root, recorded as MainWindow.MapOne does
            XMLHelper.WriteXML(new List<DirInfo> { new DirInfo { driveLetter = "Z", driveName = "My Cloud Storage", cloudPath = "/",
                driveURL = ProxyServer.GetLocalMappingURL("/", code), driveType = DirInfo.DirType.WebDAV,
                customerID = WebDAVSystem.Instance.CurrentCustomer.CustomerID.ToString() } });
            System.Tuple<string, int> proxy = ProxyServer.GetHostWithLocalPath("Z:\\Docs");
            string proxyPath = ProxyServer.ConvertExplorerPathToProxyPath("Z:\\Docs");

            // Explorer's listing of Z:\Docs fills the proxy's metadata cache
            Assert.True(ProxyServer.TryToSendMsgToProxyProfind(proxyPath, proxy.Item1, proxy.Item2));

            // the request SearchWindow.GetLocalSearchList sends
            var query = new SearchConditionInfo { SearchName = "dig", SearchFolderPath = MapPathConversionHelper.ConvertLocalPathToCloudPath("Z:\\Docs") };
            var body = new StringBuilder();
            body.AppendLine("<HTML>");
            body.AppendLine("<body>");
            body.AppendLine(query.ToHtmlBody());
            body.AppendLine("</body>");
            body.AppendLine("</HTML>");
            string reply = ProxyServer.TryToSendMsgToProxyClientSearch(proxyPath, proxy.Item1, proxy.Item2, body.ToString());

            // read back as SearchWindow.ParseLocalSearch reads it: b.txt is cached too but does not match
            var parsed = new ParseCommandHtmlString("RETURN_");
            parsed.ParseHtmlString(reply);
            Assert.Equal("0", parsed.GetValue("RETURN_STATUS"));
            Assert.Equal("1", parsed.GetValue("RETURN_TOTAL"));
            Assert.Equal("digits.txt", parsed.GetValue("RETURN_OBJNAME"));
            Assert.Equal("\\Docs\\digits.txt", parsed.GetValue("RETURN_OBJPATH"));
            Assert.Equal("1", parsed.GetValue("RETURN_OBJTYPE"));
            Assert.Equal("10", parsed.GetValue("RETURN_OBJSIZE"));
        }
    }
}
