// Tests of the tray app's start (011) that run without WPF windows: the Explorer menu
// command dispatch and what a second instance forwards, logon through APIUtil against the stand-in
// cloud server, the share call and the contact groups of the share dialog, and log-off reaching
// the proxy's control port and the cloud.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test runs against the shared cloud server fixture; the constructor repoints the tray
    /// app's API URLs at it before every test.
    /// </summary>
    public class TrayStartTests : IClassFixture<CloudServerFixture>
    {
        readonly CloudServerFixture cloud;

        public TrayStartTests(CloudServerFixture cloud)
        {
            this.cloud = cloud;
            CommonTests.EnsureCacheRoot();
            PointTrayAppAt(cloud);
        }

        /// <summary>
        /// APIUtil keeps its URLs from its first use, which may have been in another test class.
        /// </summary>
        internal static void PointTrayAppAt(CloudServerFixture cloud)
        {
            Config.SecureUrlBase = "http://" + cloud.Host;
            APIUtil.api_host = Config.SecureUrlBase;
            foreach (FieldInfo f in typeof(APIUtil).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => f.Name.StartsWith("api_")))
                f.SetValue(null, Regex.Replace((string)f.GetValue(null), "^https?://[^/]+", Config.SecureUrlBase));
        }

        /// <summary>
        /// Plays a server for one connection: returns the first line of the request, answered with reply.
        /// </summary>
        private static Task<string> AnswerOnce(TcpListener listener, string reply)
        {
            // Runs on a worker thread so the caller can send its request meanwhile; the listener
            // has to be started already.
            return Task.Run(() =>
            {
                // Accepts exactly one client; disposing it after the reply closes the connection,
                // which the replies' Connection: close header announces.
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    // Only the request line is read; headers and body are left unread.
                    string line = new StreamReader(c.GetStream()).ReadLine();
                    byte[] bytes = Encoding.ASCII.GetBytes(reply);
                    c.GetStream().Write(bytes, 0, bytes.Length);
                    return line;
                }
            });
        }

        [Fact]
        public void ShellMenuIdAndDataPickTheAction()
        {
            // Id 17 reads the data as "folder flag|permission|object id|path": 1 gives IsFolder
            // true and 6.5 shows the permission is parsed with its fraction.
            ShellMenuCommand link = ShellMenuCommand.Parse("17", "1|6.5|42|Z:\\Team");
            Assert.Equal(ShellMenuAction.GetALink, link.Action);
            Assert.True(link.IsFolder);
            Assert.Equal(6.5, link.Permission);
            Assert.Equal(42, link.ObjID);
            Assert.Equal("Z:\\Team", link.Path);

            // Id 3 reads the same kind of string as "path|locked by", so the id decides what each
            // field means.
            ShellMenuCommand unlock = ShellMenuCommand.Parse("3", "Z:\\a.docx|alice");
            Assert.Equal(ShellMenuAction.ForceUnlock, unlock.Action);
            Assert.Equal("Z:\\a.docx", unlock.Path);
            Assert.Equal("alice", unlock.LockBy);

            // the command line form reaches the same parse; a '|' in the url stays in the url
            ShellMenuCommand drop = ShellMenuCommand.FromArgs(new[] { "MapDrive.exe", "ShellExtensionMenu", "20", "1|Z:\\Box|http://h/d?k=1|2" });
            Assert.Equal(ShellMenuAction.DropBoxLink, drop.Action);
            Assert.Equal("Z:\\Box", drop.Path);
            Assert.Equal("http://h/d?k=1|2", drop.Url);

            // An unknown id parses to ShellMenuAction.None rather than failing, while arguments
            // not in the ShellExtensionMenu form give null.
            Assert.Equal(ShellMenuAction.None, ShellMenuCommand.Parse("99", "x").Action);
            Assert.Null(ShellMenuCommand.FromArgs(new[] { "MapDrive.exe", "autorun" }));
        }

        [Fact]
        public void SecondInstanceSendsOnlyAnExplorerMenuCommand()
        {
            string[] menu = { "MapDrive.exe", "ShellExtensionMenu", "3", "Z:\\a.docx|alice" };
            // the running app splits the message back into the command line
            Assert.Equal("alice", ShellMenuCommand.FromArgs(ShellMenuCommand.SecondInstanceMessage(menu).Split('\n')).LockBy);
            // Any other command line yields an empty message, so nothing is forwarded to the
            // running app.
            Assert.Equal("", ShellMenuCommand.SecondInstanceMessage(new[] { "MapDrive.exe", "/startDHQservice", "a", "b" }));
        }

        [Fact]
        public void LogonAcceptedKeepsSessionAndUser()
        {
            AsyncResult<bool> ret = TraySession.Logon(CloudServerFixture.User, CloudServerFixture.Password);
            Assert.True(ret.Result, ret.Description);
            Assert.Equal(0, ret.StatusCode);
            // A session from the fixture server proves the API URLs set in the constructor were
            // used.
            Assert.False(string.IsNullOrEmpty(WebDAVSystem.Instance.SessionID));
            Assert.Equal(CloudServerFixture.User, WebDAVConfigHelper.Singleleton.GetValue("Username"));
            // what the Explorer extensions read to know the user
            Assert.Equal(CloudServerFixture.User, WebDAVConfigHelper.Singleleton.GetValue("LoginUserName"));
            Assert.Equal(WebDAVSystem.Instance.CurrentCustomer.CustomerID.ToString(), WebDAVConfigHelper.Singleleton.GetValue("CustomerID"));
        }

        [Fact]
        public void LogonRefusedKeepsNothing()
        {
            // Clears the stored password first, so the last assertion shows a refused logon stores
            // none rather than a value left by an earlier test.
            WebDAVConfigHelper.Singleleton.SetValue("Password", "");
            AsyncResult<bool> ret = TraySession.Logon(CloudServerFixture.User, "wrong");
            Assert.False(ret.Result);
            // The refusal carries status code 2, not only a false result.
            Assert.Equal(2, ret.StatusCode);
            // The ?? treats a missing key the same as an empty value.
            Assert.Equal("", WebDAVConfigHelper.Singleleton.GetValue("Password") ?? "");
        }

        [Fact]
        public void ShareDialogResultIsCreatedOnTheCloud()
        {
            Directory.CreateDirectory(Path.Combine(cloud.UserFolder, "Team"));
            Assert.True(TraySession.Logon(CloudServerFixture.User, CloudServerFixture.Password).Result);
            var detail = new TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail { ShareName = "Team", ShareDescr = "Team", toUsers = CloudServerFixture.OtherUser + ";", permissionID = 3, ObjPath = "\\Team" };

            // An empty string means success; the new share id is written back into detail.
            Assert.Equal("", TraySession.CreateShare(detail, "\\Team"));
            Assert.True(detail.ShareID > 0);
            // Sending the same detail again returns a non-empty error text.
            Assert.NotEqual("", TraySession.CreateShare(detail, "\\Team"));   // the name is taken now
        }

        [Fact]
        public void ShareSendsTheDialogsOptionsEncodedOnce()
        {
            // plays the cloud, to see the request as sent
            var web = new TcpListener(IPAddress.Loopback, 0);
            web.Start();
            // Content-Length 22 is the length of "<p>RETURN_STATUS=0</p>": 3 for "<p>", 14 for
            // "RETURN_STATUS=", 1 for "0", 4 for "</p>".
            Task<string> request = AnswerOnce(web, "HTTP/1.1 200 OK\r\nContent-Length: 22\r\nConnection: close\r\n\r\n<p>RETURN_STATUS=0</p>");
            // as ShareFolderWindow sets them
            string expires = WebDAVProxyCore.Util.Utility.EncodingURLPath(TALRORO.Common.Util.StringUtil.DateToUTCStringFull(new System.DateTime(2030, 1, 2, 3, 4, 5)));
            var detail = new ShareListDetail { ShareName = "Team", toUsers = CloudServerFixture.OtherUser, permissionID = 3, ObjPath = "\\Team", ExpirationDate = expires, SaveAccessLog = "true", DisableComment = "1", ReShare = 1 };
            // Only api_host is redirected to the local listener; finally restores it even if
            // CreateShare throws.
            APIUtil.api_host = "http://" + web.LocalEndpoint;
            try
            {
                Assert.Equal("", TraySession.CreateShare(detail, "\\Team"));
            }
            finally
            {
                APIUtil.api_host = Config.SecureUrlBase;
                web.Stop();
            }

            // Result waits for the listener task; the space before "HTTP/1.1" in the request line
            // shows expirationDate is the last query parameter.
            Assert.Contains("&saveAccessLog=true&disableComment=1&reShare=1&expirationDate=" + expires + " ", request.Result);
        }

        [Fact]
        public void ContactGroupsHoldTheOtherAccounts()
        {
            // The contact request uses the session that LogOn stores process-wide.
            cloud.LogOn();
            FuncResult<List<ContactGroupInfo>> ret = null;
            // ret is read right after this call, which relies on the callback having run by the
            // time SendRequestToServer returns.
            new APIGetContactGroups { ActionCallback = r => ret = r }.SendRequestToServer();

            Assert.True(ret.Result, ret.Description);
            // Assert.Single fails on zero or several items: exactly one group holding exactly one
            // contact, the second account.
            ContactInfo contact = Assert.Single(Assert.Single(ret.ObjValue).contactList);
            Assert.Equal(CloudServerFixture.OtherUser, contact.Firstname);
            Assert.Contains("@", contact.Email);
        }

        [Fact]
        public void LogOffClearsTheProxyAndCloudSession()
        {
            Assert.True(TraySession.Logon(CloudServerFixture.User, CloudServerFixture.Password).Result);
            // Kept before log-off clears it, to try it on the cloud afterwards.
            string sesID = WebDAVSystem.Instance.SessionID;

            // plays the proxy's control port 127.<ssid>.254.254 in non-service mode
            var proxy = new TcpListener(IPAddress.Parse("127." + APIUtil.WindowSSID + ".254.254"), 0);
            proxy.Start();
            WebDAVConfigHelper.Singleleton.SetValue("ProxyRunningNonSvcModel", "true");
            WebDAVConfigHelper.Singleleton.SetValue("ServiceProxyPort", ((IPEndPoint)proxy.LocalEndpoint).Port.ToString());
            // Answers the one control connection LogOff is expected to open.
            Task<string> request = AnswerOnce(proxy, "100\r\n");
            try
            {
                TraySession.LogOff();
            }
            finally
            {
                // Non-service mode and the port are reset even if LogOff throws, so later tests do
                // not dial a stopped listener.
                WebDAVConfigHelper.Singleleton.SetValue("ProxyRunningNonSvcModel", "false");
                WebDAVConfigHelper.Singleleton.SetValue("ServiceProxyPort", "");
                proxy.Stop();
            }

            // LogOff must have sent exactly this request line to the proxy's control port.
            Assert.Equal("UNREGISTER /DELETESESSIONID HTTP/1.1", request.Result);
            Assert.Equal("", WebDAVSystem.Instance.SessionID);
            // The old session is tried directly on the cloud; STATUS 1 is the answer this test
            // requires for a session that log-off has ended.
            string reply = APIUtil.SimpleRequest(APIUtil.api_host + "/api/secure/customerinfo.aspx?sesID=" + sesID);
            Assert.Equal("1", APIUtil.Instance.GetAPIValue(reply, "STATUS"));
        }
    }
}
