// The WebDAV verbs of the proxy (013) through its running HttpServer, as drives and the desktop
// app send them, with the stand-in cloud behind it. Session 41 is the drive's (127.41.x.y), logged
// on from its settings file; session 42 is logged off in its own test.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DataContract;
using DataContract.Command;
using ProtoBuf;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sends raw HTTP/1.1 requests to the proxy on TestProxy.Port and checks both the replies and
    /// the files the cloud fixture keeps on disk. xUnit builds a new instance for every test, so
    /// the constructor runs before each one and Dispose runs after it, while the cloud fixture is
    /// shared by the whole class.
    /// </summary>
    public class ProxyVerbTests : IClassFixture<CloudServerFixture>, IDisposable
    {
        /// <summary>
        /// Both addresses fall in 127.41.x.y, which the header ties to session 41: Drive carries
        /// the WebDAV requests, and App carries the notify connections made by Listen and
        /// KeyAnswerer.
        /// </summary>
        private const string Drive = "127.41.0.1", App = "127.41.254.254";
        private static readonly int port = TestProxy.Port;
        private readonly CloudServerFixture cloud;
        private readonly string root;

        public ProxyVerbTests(CloudServerFixture cloud)
        {
            this.cloud = cloud;
            root = CommonTests.EnsureCacheRoot();
            // Folders of more than 3 children are split into pages of 2; .docx files are guarded.
            foreach (string ssid in new[] { "41", "42" })
                File.WriteAllText(Path.Combine(root, ssid + WebDAVConfigHelper.SETTINGS_FILE_SUFFIX), "Username=" + CloudServerFixture.User + "\r\nPassword=" + CloudServerFixture.Password +
                    "\r\nEnableVirtualGroupPage=true\r\nVirtualGroupMinFileCount=3\r\nVirtualGroupPageSize=2\r\nEnableAutoLockFileType=true\r\nAutoLockFileType=.docx\r\n");
            // CreateDirectory does nothing for a folder that already exists, so repeated
            // constructor runs are harmless. The two files below are rewritten each time, so
            // digits.txt holds its ten bytes again before every test.
            foreach (string folder in new[] { "Verb", "List/Sub", "Up", "Dl" })
                Directory.CreateDirectory(Path.Combine(cloud.UserFolder, folder));
            File.WriteAllText(Path.Combine(cloud.UserFolder, "List", "a.txt"), "a");
            File.WriteAllText(Path.Combine(cloud.UserFolder, "Verb", "digits.txt"), "0123456789");
        }

        /// <summary>
        /// The proxy keeps a session per Windows session id; left behind, one logged on to this
        /// test's cloud would serve calls of the same customer id made in other test classes.
        /// </summary>
        public void Dispose()
        {
            // Only the refused-logon test writes settings for session 43; it is listed here so
            // that test leaves no session behind.
            foreach (string ssid in new[] { "41", "42", "43" })
                ConstructDataSet.TryRemove(ssid);
        }

        private sealed class Reply
        {
            public int Status;
            public string Head;
            public byte[] Body;
            public string Text => Encoding.UTF8.GetString(Body);
            /// <summary>
            /// Matches one header line case-insensitively in Head, where every line still ends in
            /// \r. The lazy group stops before that \r, so "Content-Range: bytes 2-5/10\r" yields
            /// "bytes 2-5/10". A missing header yields an empty string, not null.
            /// </summary>
            public string Header(string name) => Regex.Match(Head, "^" + name + ":\\s*(.*?)\r$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
        }

        /// <summary>One request on its own connection ("Connection: close"), read to the end.</summary>
        private static Reply Send(string method, string path, string headers = "", byte[] body = null, string host = Drive)
        {
            using (var client = new TcpClient(host, port))
            {
                NetworkStream stream = client.GetStream();
                // Every read is bounded, so a proxy that never answers or never closes fails the
                // test with an IOException instead of hanging it.
                stream.ReadTimeout = 30000;
                body = body ?? new byte[0];
                // Each entry in headers must end with \r\n, as every caller's does, because it is
                // spliced in just before Content-Length. EscapeUriString turns spaces, as in /My
                // Documents/..., into %20 and leaves the slashes alone.
                byte[] head = Encoding.UTF8.GetBytes(method + " " + Uri.EscapeUriString(path) + " HTTP/1.1\r\nHost: " + host + ":" + port +
                    "\r\nConnection: close\r\n" + headers + "Content-Length: " + body.Length + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                var all = new MemoryStream();
                // Reads until the proxy closes the connection, which the Connection: close header
                // asks it to do after this one reply.
                stream.CopyTo(all);
                byte[] bytes = all.ToArray();
                string text = Encoding.UTF8.GetString(bytes);
                int end = text.IndexOf("\r\n\r\n");
                Assert.True(end > 0, "no reply to " + method + " " + path);
                // The body offset is counted in bytes of the header text, and the body is cut from
                // the raw bytes. Binary bodies, such as the decrypted file, therefore never pass
                // through a UTF-8 round trip.
                int headLength = Encoding.UTF8.GetByteCount(text.Substring(0, end + 4));
                // The status is the second space-separated token of the status line, so "HTTP/1.1
                // 207 Multi-Status" gives 207. Head keeps the final header's \r\n, which the
                // Header regex relies on.
                return new Reply { Status = int.Parse(text.Split(' ')[1]), Head = text.Substring(0, end + 2), Body = bytes.Skip(headLength).ToArray() };
            }
        }

        /// <summary>
        /// Collects the percent-decoded CDATA display names of a Depth 1 PROPFIND reply and drops
        /// the first match, the folder that was asked for, which leaves only its children.
        /// </summary>
        private static string[] Names(Reply propfind) =>
            Regex.Matches(propfind.Text, @"<D:displayname><!\[CDATA\[(.*?)\]\]>").Cast<Match>().Skip(1).Select(m => Uri.UnescapeDataString(m.Groups[1].Value)).ToArray();

        /// <summary>
        /// Takes items in arrival order and discards each one that does not match, so later calls
        /// never see them. The 20-second wait restarts on every item, so it times out only after 20
        /// seconds with nothing arriving.
        /// </summary>
        private static T Next<T>(BlockingCollection<T> items, Func<T, bool> match)
        {
            T item;
            while (items.TryTake(out item, 20000))
                if (match(item))
                    return item;
            throw new TimeoutException("no notification came");
        }

        /// <summary>The desktop app's notify client of session 41, once the proxy sends to it.</summary>
        private static NotifyClient Listen(BlockingCollection<TransferItem> items)
        {
            var client = new NotifyClient();
            client.NewTransferItemHandler += items.Add;
            // Connecting does not show when the proxy has registered this client for session 41. A
            // marker notification with a fresh id is therefore sent every 100 ms, up to 100 times,
            // until one arrives.
            client.ConnectToProxy(App, port);
            string ready = Guid.NewGuid().ToString();
            for (int i = 0; i < 100 && !items.Any(t => t.TransferItemID == ready); i++)
            {
                NotifyManager.Instance.SendNotification(TransferAction.Warning, 0, ready, "", "ready", "41");
                Thread.Sleep(100);
            }
            // Consumes everything up to the first marker; later markers still in flight are
            // skipped by the predicates of later Next calls.
            Next(items, t => t.TransferItemID == ready);
            return client;
        }

        private long CustomerID(string ssid = "41") => ConstructDataSet.GetDataSetByWinSSID(ssid).customerID;

        /// <summary>
        /// Polls every 100 ms for about 20 seconds, then asserts once more so that a condition that
        /// never came true fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void Propfind_ListsChildren_AndSplitsABigFolderIntoVirtualPages()
        {
            Reply small = Send("PROPFIND", "/List/", "Depth: 1\r\n");
            Assert.Equal(207, small.Status);
            Assert.Equal(new[] { "Sub", "a.txt" }, Names(small).OrderBy(n => n, StringComparer.Ordinal));

            Directory.CreateDirectory(Path.Combine(cloud.UserFolder, "Big"));
            for (int i = 1; i <= 5; i++)
                File.WriteAllText(Path.Combine(cloud.UserFolder, "Big", "f" + i + ".txt"), "x");
            // 5 children: the folder shows the first page of 2 and page folders for the other 3
            string[] first = Names(Send("PROPFIND", "/Big/", "Depth: 1\r\n"));
            // With VirtualGroupMinFileCount=3 and a page size of 2, five files give a first
            // listing of two files plus two page folders, so four names. Page 2 then holds two
            // files and page 3 holds the last one.
            Assert.Equal(4, first.Length);
            Assert.Equal(new[] { "VirtualPage2_2", "VirtualPage3_2" }, first.Where(n => n.StartsWith("VirtualPage")));
            string[] page2 = Names(Send("PROPFIND", "/Big/VirtualPage2_2/", "Depth: 1\r\n"));
            string[] page3 = Names(Send("PROPFIND", "/Big/VirtualPage3_2/", "Depth: 1\r\n"));
            Assert.Equal(2, page2.Length);
            Assert.Single(page3);
            // Sorting the first listing's two files together with both pages must give exactly f1
            // to f5, so no file is missing or shown twice. Take(2) assumes the first listing puts
            // its files before the page folders.
            Assert.Equal(Enumerable.Range(1, 5).Select(i => "f" + i + ".txt"), first.Take(2).Concat(page2).Concat(page3).OrderBy(n => n));
        }

        [Fact]
        public void Get_WholeRangeAndNotModified_HeadGivesTheSameFile()
        {
            Reply whole = Send("GET", "/Verb/digits.txt");
            Assert.Equal(200, whole.Status);
            Assert.Equal("0123456789", whole.Text);

            // The range is inclusive: bytes 2 to 5 of "0123456789" are the four bytes "2345", out
            // of a total length of 10.
            Reply range = Send("GET", "/Verb/digits.txt", "Range: bytes=2-5\r\n");
            Assert.Equal(206, range.Status);
            Assert.Equal("2345", range.Text);
            Assert.Equal("bytes 2-5/10", range.Header("Content-Range"));

            // the whole download filled the cache, so the client's copy is current
            Reply notModified = Send("GET", "/Verb/digits.txt", "If-Modified-Since: " + whole.Header("Last-Modified") + "\r\n");
            Assert.Equal(304, notModified.Status);
            Assert.Empty(notModified.Body);

            Reply head = Send("HEAD", "/Verb/digits.txt");
            Assert.Equal(200, head.Status);
            Assert.Equal("10", head.Header("Content-Length"));
            Assert.Equal(whole.Header("ETag"), head.Header("ETag"));
            Assert.Empty(head.Body);
            Assert.Equal(404, Send("GET", "/Verb/none.txt").Status);
        }

        [Fact]
        public void Put_NewFileIsUploaded_OverwriteOfANewerCloudCopyIsRefused()
        {
            var items = new BlockingCollection<TransferItem>();
            // The listener connects before the PUTs so the notification sent on the refusal is not
            // missed.
            Listen(items);
            string cloudFile = Path.Combine(cloud.UserFolder, "Up", "report.docx");
            Reply put = Send("PUT", "/Up/report.docx", "", Encoding.UTF8.GetBytes("draft 1"));
            Assert.Equal(204, put.Status);
            // Keeps only the LastModified pair of the Set-Cookie value, the form in which it is
            // sent back as a Cookie header below.
            string cookie = Regex.Match(put.Header("Set-Cookie"), "LastModified=[^;]*").Value;
            Assert.NotEqual("", cookie);
            var provider = new CloudStorageProvider(CustomerID());
            // A 204 does not mean the cloud copy is written yet, so the test waits for the
            // provider to report the file as Synced before reading it.
            WaitFor(() => provider.GetInfo("/Up/report.docx", false).SyncStatus == SyncStatus.Synced);
            Assert.Equal("draft 1", File.ReadAllText(cloudFile));

            // someone else saves a newer copy in the cloud; this client's copy is older
            File.WriteAllText(cloudFile, "theirs");
            // Dating the cloud copy an hour ahead makes it newer than the time this client's
            // cookie carries.
            File.SetLastWriteTimeUtc(cloudFile, DateTime.UtcNow.AddHours(1));
            Reply refused = Send("PUT", "/Up/report.docx", "Cookie: " + cookie + "\r\n", Encoding.UTF8.GetBytes("draft 2"));
            Assert.Equal(404, refused.Status);
            // The notification's ObjPath joins the WebDAV path and the drive's host:port with a
            // '|'.
            Assert.Equal("/Up/report.docx|" + Drive + ":" + port, Next(items, t => t.Action == TransferAction.DETECT_CLOUD_FILE_MODIFIED).ObjPath);
            // Gives a late upload of draft 2 one second to land, so the next check can show that
            // none happened.
            Thread.Sleep(1000);
            Assert.Equal("theirs", File.ReadAllText(cloudFile));
        }

        [Fact]
        public void Proppatch_SetsCloudTimes()
        {
            string cloudFile = Path.Combine(cloud.UserFolder, "Verb", "digits.txt");
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:propertyupdate xmlns:D=\"DAV:\" xmlns:Z=\"urn:schemas-microsoft-com:\"><D:set><D:prop>" +
                "<Z:Win32CreationTime>Wed, 01 Jan 2020 08:00:00 GMT</Z:Win32CreationTime><Z:Win32LastModifiedTime>Thu, 02 Jan 2020 09:30:00 GMT</Z:Win32LastModifiedTime>" +
                "<Z:Win32FileAttributes>00000020</Z:Win32FileAttributes></D:prop></D:set></D:propertyupdate>";
            Reply patch = Send("PROPPATCH", "/Verb/digits.txt", "Content-Type: text/xml\r\n", Encoding.UTF8.GetBytes(body));
            Assert.Equal(207, patch.Status);
            Assert.Contains("<b:Win32LastModifiedTime/>", patch.Text);
            // The GMT time in the patch lands on the cloud file as its UTC write time.
            Assert.Equal(new DateTime(2020, 1, 2, 9, 30, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(cloudFile));
        }

        [Fact]
        public void Lock_TokenServesPropfindPutAndUnlock_ALockOfAnotherUserIsRefused()
        {
            string cloudFile = Path.Combine(cloud.UserFolder, "Verb", "locked.txt");
            File.WriteAllText(cloudFile, "before");
            Reply locked = Send("LOCK", "/Verb/locked.txt", "Timeout: Second-300\r\n", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:lockinfo xmlns:D=\"DAV:\">" +
                "<D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype><D:owner><D:href>" + CloudServerFixture.User + "</D:href></D:owner></D:lockinfo>"));
            Assert.Equal(200, locked.Status);
            string token = locked.Header("Lock-Token");
            // The token is an opaquelocktoken URI holding a 36-character GUID, wrapped in angle
            // brackets as the Lock-Token header carries it.
            Assert.Matches("^<opaquelocktoken:[0-9a-f-]{36}>$", token);
            Assert.Contains("<D:locktoken><D:href>" + token.Trim('<', '>') + "</D:href></D:locktoken>", locked.Text);
            // A lockdiscovery PROPFIND of the parent folder must show the same token that LOCK
            // returned.
            Reply propfind = Send("PROPFIND", "/Verb/", "Depth: 1\r\n", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" ?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:lockdiscovery/></D:prop></D:propfind>"));
            Assert.Contains("<D:href>" + token.Trim('<', '>') + "</D:href>", propfind.Text);

            Assert.Equal(204, Send("PUT", "/Verb/locked.txt", "If: (" + token + ")\r\n", Encoding.UTF8.GetBytes("edited under lock")).Status);
            WaitFor(() => File.ReadAllText(cloudFile) == "edited under lock");
            Assert.Equal(204, Send("UNLOCK", "/Verb/locked.txt", "Lock-Token: " + token + "\r\n").Status);
            // After UNLOCK the provider keeps no lock for the path. The cloud's file detail below
            // shows an empty lock owner: once line breaks are removed, the field is followed
            // straight by the next '<'.
            Assert.Null(new CloudStorageProvider(CustomerID()).GetLock("/Verb/locked.txt", false));
            using (var web = new WebClient())
            {
                Assert.Contains("RETURN_LOCKOWNER=<", web.DownloadString("http://" + cloud.Host + "/api/getfiledetail.aspx?sesID=" + cloud.LogOn() + "&path=" + Uri.EscapeDataString(@"\Verb\locked.txt")).Replace("\r\n", ""));
                // the other user, sharing the folder, holds the lock
                web.DownloadString("http://" + cloud.Host + "/api/share.aspx?sesID=" + cloud.LogOn() + "&folderPath=%5CVerb&shareName=verb&users=" + CloudServerFixture.OtherUser + "&permissionID=7");
                var otherLock = new TALRORO.APILibrary.API.APIEditLockPathList("lock", @"\\" + CloudServerFixture.User + @"\verb\locked.txt", "W", "E", 300, "", "", "true");
                cloud.LogOn(CloudServerFixture.OtherUser, CloudServerFixture.OtherPassword);
                otherLock.SendRequestToServer();
            }
            // While another user's lock is held in the cloud, the proxy refuses this LOCK with 423
            // Locked.
            Assert.Equal(423, Send("LOCK", "/Verb/locked.txt").Status);
        }

        [Fact]
        public void SessionWithARefusedLogon_GetsNoFile_WhileAnotherSessionIsLoggedOn()
        {
            File.WriteAllText(Path.Combine(root, "43" + WebDAVConfigHelper.SETTINGS_FILE_SUFFIX), "Username=" + CloudServerFixture.User + "\r\nPassword=wrong\r\n");
            Assert.Equal(200, Send("GET", "/Verb/digits.txt").Status);
            // Session 41 succeeds first, and session 43's failed logon must not let it borrow 41's
            // logged-on session.
            Assert.NotEqual(200, Send("GET", "/Verb/digits.txt", host: "127.43.0.1").Status);
        }

        [Fact]
        public void DeleteSessionId_LogsTheSessionOff_ClearCacheEmptiesTheFileCache()
        {
            Assert.Equal(200, Send("GET", "/Verb/digits.txt", host: "127.42.0.1").Status);
            ConstructDataSet session = ConstructDataSet.GetDataSetByWinSSID("42");
            Assert.False(string.IsNullOrEmpty(session.sessionID));
            var provider = new CloudStorageProvider(session.customerID);
            ObjItem obj = provider.GetInfo("/Verb/digits.txt", false);
            Assert.True(provider.GetCacheFileInfo(obj).Exists);

            // the options page's "clear cache": "<cache folder>|<customer>", encrypted
            string clear = TALRORO.Common.Util.StringUtil.EncryptCustomString(root + "|" + session.customerID);
            // The reply parses as a number of at least 10, the size of digits.txt in bytes, and
            // afterwards the cached copy is gone.
            string size = ProxyServerTests.Exchange("127.42.254.254", "EXECUTE /CLEARCACHE HTTP/1.1\r\nContent-Length:" + clear.Length + "\r\n\r\n" + clear);
            Assert.True(long.Parse(size) >= 10);
            Assert.False(provider.GetCacheFileInfo(obj).Exists);

            // UNREGISTER answers 100 at once; the logoff finishes later, which is why the test
            // waits for an empty session id.
            Assert.Equal("100", ProxyServerTests.Exchange("127.42.254.254", "UNREGISTER /DELETESESSIONID HTTP/1.1\r\n\r\n"));
            WaitFor(() => session.sessionID == "");
            Assert.True(LogoffGate.IsCleaning);
            // the next logon's REGISTER reopens the gate; the drive logs on again by itself
            Assert.Equal("100", ProxyServerTests.Exchange("127.42.254.254", "REGISTER /PASSTOKEN_127.42.0.1_tok42_" + session.customerID + "_http://" + cloud.Host + "/webdav/ HTTP/1.1\r\n\r\n"));
            Assert.False(LogoffGate.IsCleaning);
            // The PROPFIND succeeds and the session id is set again, without the test logging on.
            Assert.Equal(207, Send("PROPFIND", "/Verb/", "Depth: 1\r\n", host: "127.42.0.1").Status);
            Assert.False(string.IsNullOrEmpty(session.sessionID));
        }

        [Fact]
        public void StopTransfer_FromTheNotifyClient_StopsTheDownload()
        {
            var items = new BlockingCollection<TransferItem>();
            NotifyClient app = Listen(items);
            // A 48 MiB file made with SetLength, so the test writes no content of its own.
            const int size = 48 * 1024 * 1024;
            using (var big = File.Create(Path.Combine(cloud.UserFolder, "Dl", "big.bin")))
                big.SetLength(size);

            using (var client = new TcpClient(Drive, port))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 30000;
                byte[] request = Encoding.UTF8.GetBytes("GET /Dl/big.bin HTTP/1.1\r\nHost: " + Drive + ":" + port + "\r\n\r\n");
                // There is no Connection: close and no reading yet, so the reply fills the socket
                // buffers and stalls the proxy while the stop request is sent.
                stream.Write(request, 0, request.Length);
                // the client reads nothing yet: the proxy is held after its first blocks
                TransferItem download = Next(items, t => t.Action == TransferAction.Download && t.ObjPath == "/Dl/big.bin");
                Assert.Equal(size, download.ObjSize);
                app.SendMessage(new StopTransfer { TransferItemID = download.TransferItemID, TransStopAct = StopAction.Stop });

                long received = 0;
                var buffer = new byte[64 * 1024];
                int read;
                // Reads until the proxy ends the connection; less than half of the file may have
                // arrived.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    received += read;
                Assert.True(received < size / 2, "received " + received);
            }
        }

        /// <summary>
        /// The desktop app's side of the notify channel, in raw frames: a DataContract.NotifyClient
        /// cannot answer a key request in the proxy's own process, as its reader would hand the
        /// request to the proxy's waiter (SyncAwaiter is per process).
        /// </summary>
        private sealed class KeyAnswerer
        {
            public readonly BlockingCollection<EncryptionKeyMessage> Seen = new BlockingCollection<EncryptionKeyMessage>();

            /// <summary>
            /// Opens a raw connection from App and sends the NOTIFY line. A background thread then
            /// reads protobuf BinaryMessage frames, each with a fixed 32-bit big-endian length
            /// prefix, until the stream ends.
            /// </summary>
            public KeyAnswerer(string key)
            {
                var client = new TcpClient(App, port);
                NetworkStream stream = client.GetStream();
                byte[] notify = Encoding.UTF8.GetBytes("NOTIFY / HTTP/1.1\r\n\r\n");
                stream.Write(notify, 0, notify.Length);
                var ready = new ManualResetEvent(false);
                new Thread(() =>
                {
                    BinaryMessage message;
                    while ((message = Serializer.DeserializeWithLengthPrefix<BinaryMessage>(stream, PrefixStyle.Fixed32BigEndian)) != null)
                    {
                        var keyMessage = message.Command as EncryptionKeyMessage;
                        // && binds tighter than ||, so frames that are not key messages are
                        // skipped. A "ready" frame is skipped after Set, which returns true, and
                        // every other key message is recorded.
                        if (keyMessage == null || keyMessage.Result == "ready" && ready.Set())
                            continue;
                        Seen.Add(keyMessage);
                        // A null Result marks a key request; the answer goes back under the
                        // request's SesID with NewKey set.
                        if (keyMessage.Result == null)
                        {
                            // as EnterEncryptionKey does once the user typed the key (the pause is the user's)
                            Thread.Sleep(300);
                            Serializer.SerializeWithLengthPrefix(stream, new BinaryMessage { Command = new EncryptionKeyMessage { NewKey = key }, SesID = message.SesID }, PrefixStyle.Fixed32BigEndian);
                        }
                    }
                }) { IsBackground = true }.Start();
                // registered once the proxy's notifications reach it
                for (int i = 0; i < 100 && !ready.WaitOne(0); i++)
                {
                    // Repeats "ready" every 100 ms, up to 100 times, until the reader thread has
                    // seen one, which shows that session 41's messages reach this connection.
                    NotifyManager.Instance.SendAsyncWithSSID("41", new EncryptionKeyMessage { Result = "ready" });
                    Thread.Sleep(100);
                }
                Assert.True(ready.WaitOne(0));
            }
        }

        [Fact]
        public void EncryptedFolder_PutEncryptsAndGetDecrypts_WithTheKeyAnsweredOverNotify()
        {
            var app = new KeyAnswerer("correct horse 1");
            string folder = Path.Combine(cloud.UserFolder, "My Documents", "My Encrypted Data");
            Directory.CreateDirectory(folder);
            byte[] plain = Encoding.UTF8.GetBytes("the secret plan, in plain text");
            const string path = "/My Documents/My Encrypted Data/plan.txt";

            // While this PUT runs, the proxy asks for the key over the notify channel, and
            // KeyAnswerer answers from its own thread.
            Assert.Equal(204, Send("PUT", path, "", plain).Status);
            EncryptionKeyMessage ask = Next(app.Seen, m => m.Result == null);
            // Action is 0 for the upload's request and 1 for the download's request below, and
            // each is followed by a message whose Result is OK.
            Assert.Equal(0, ask.Action);
            Assert.Equal(@"\My Documents\My Encrypted Data\plan.txt", ask.FileName);
            Assert.Equal("OK", Next(app.Seen, m => m.Result != null).Result);
            string cloudFile = Path.Combine(folder, "plan.txt");
            // The stored file is 128 bytes longer than the plain text, and its bytes after the
            // first 128 differ from the plain text.
            WaitFor(() => File.Exists(cloudFile) && new FileInfo(cloudFile).Length == plain.Length + 128);
            Assert.False(File.ReadAllBytes(cloudFile).Skip(128).SequenceEqual(plain));

            Reply get = Send("GET", path);
            Assert.Equal(200, get.Status);
            Assert.Equal(plain, get.Body);
            Assert.Equal(1, Next(app.Seen, m => m.Result == null).Action);
            Assert.Equal("OK", Next(app.Seen, m => m.Result != null).Result);
        }
    }
}
