using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataContract;
using DataContract.Command;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using Xunit;

namespace Tests
{
    public class ProxyServerTests
    {
        /// <summary>
        /// Shared by Exchange and the notify test, so every socket test reaches the same proxy
        /// instance.
        /// </summary>
        private static readonly int port = TestProxy.Port;

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// </summary>
        public ProxyServerTests()
        {
            // the proxy's metadata database stays where the cache root was at its first use
            CommonTests.EnsureCacheRoot();
        }

        /// <summary>
        /// The request line must be parsed before ReadHeader, because the headers follow it in the
        /// stream. The body is left unread so tests can call ReadWholeBodyContent afterwards.
        /// </summary>
        private static HttpRequest Parse(string text)
        {
            var reader = new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            var request = new HttpRequest(reader, "127.1.0.3", false);
            Assert.True(request.ParseHttpCommand());
            request.ReadHeader();
            return request;
        }

        /// <summary>
        /// Sends raw text the way the desktop app does and returns the first reply line.
        /// </summary>
        internal static string Exchange(string host, string text, StreamReader[] keep = null)
        {
            // The whole text is written in one call, so several pipelined requests reach the proxy
            // together, in order.
            var client = new TcpClient(host, port);
            var stream = client.GetStream();
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            // Ten seconds, so a proxy that never answers fails the test instead of hanging it.
            stream.ReadTimeout = 10000;
            var reader = new StreamReader(stream);
            // A caller that reads more replies needs this same reader. A StreamReader buffers
            // ahead, so a second reader on the stream could miss lines already pulled in.
            if (keep != null)
                keep[0] = reader;
            return reader.ReadLine();
        }

        [Fact]
        public void Request_HeadersIgnoreCase_MissingHeaderIsNull_BodyReadsTwice()
        {
            // The header is sent as "host" and read as "HOST", which shows lookup ignores case.
            // "%20" in the path comes back as a space, and "Content-Length:5" has no space after
            // the colon.
            var request = Parse("PROPFIND /My%20Documents/a.txt HTTP/1.1\r\nhost: 127.1.0.3:40960\r\nContent-Length:5\r\n\r\nhello");
            Assert.Equal("PROPFIND", request.HttpCmd);
            Assert.Equal("/My Documents/a.txt", request.RequestPath);
            Assert.Equal("127.1.0.3:40960", request.Headers["HOST"]);
            Assert.Null(request.Headers["Depth"]);
            Assert.Equal("1", request.WindowsSSID);
            Assert.Equal("hello", request.ReadWholeBodyContent());
            Assert.Equal("hello", request.ReadWholeBodyContent());
        }

        [Fact]
        public void Request_ChunkedBody_IsDecoded_AndNextRequestFollows()
        {
            // The chunks "hel" (3) and "lo" (2) join into "hello", and the 0-size chunk ends the
            // body. FinishBody must consume the rest so that the next HttpRequest on the same
            // reader starts at HEAD.
            var reader = new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes(
                "PUT /a.txt HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nhel\r\n2\r\nlo\r\n0\r\n\r\nHEAD /b.txt HTTP/1.1\r\n\r\n")));
            var put = new HttpRequest(reader, "127.0.0.1", false);
            Assert.True(put.ParseHttpCommand());
            put.ReadHeader();
            Assert.Equal("hello", put.ReadWholeBodyContent());
            Assert.True(put.FinishBody());
            var head = new HttpRequest(reader, "127.0.0.1", false);
            Assert.True(head.ParseHttpCommand());
            Assert.Equal("/b.txt", head.RequestPath);
        }

        [Fact]
        public void EncryManager_EncryptedFileDecryptsToItsBytes()
        {
            byte[] plain = Encoding.ASCII.GetBytes("forty bytes of a file, two blocks + tail");
            var encrypted = new MemoryStream();
            // Both calls return 0 on success. Decryption is also given the encrypted length.
            Assert.Equal(0, WebDAVProxyCore.Util.Encryption.EncryManager.EncryBuffer(new MemoryStream(plain), encrypted, "pass"));
            var decrypted = new MemoryStream();
            Assert.Equal(0, WebDAVProxyCore.Util.Encryption.EncryManager.DencryBuffer(new MemoryStream(encrypted.ToArray()), decrypted, "pass", (int)encrypted.Length));
            Assert.Equal(plain, decrypted.ToArray());
        }

        [Fact]
        public void Execute_LockedFileIsClosed_HandsDecryptedBodyToHook()
        {
            string received = null;
            // The hook is static, so it receives the body that the proxy decrypted from the
            // EXECUTE request below.
            WebDAVProxyCore.Command.EXECUTE.LockedFileIsClosedHandler = body => received = body;
            string encrypted = TALRORO.Common.Util.StringUtil.EncryptCustomString("1234|/My Documents/a.docx");
            string reply = Exchange("127.0.254.254", "EXECUTE /LOCKEDFILEISCLOSED HTTP/1.1\r\nContent-Length:" + encrypted.Length + "\r\n\r\n" + encrypted);
            Assert.Equal("Success", reply);
            Assert.Equal("1234|/My Documents/a.docx", received);
        }

        [Fact]
        public void UnknownVerb_Gets501_OptionsNamesTheServedVerbs_AndConnectionServesTheNextRequest()
        {
            var keep = new StreamReader[1];
            // The MKCOL body "abc" has to be consumed by its Content-Length of 3, or "OPTIONS"
            // would not parse as the next request. The 501 reply's headers are skipped up to its
            // blank line.
            string first = Exchange("127.0.0.1", "MKCOL /new HTTP/1.1\r\nContent-Length: 3\r\n\r\nabcOPTIONS / HTTP/1.1\r\n\r\nUNREGISTER /CONNECTTEST HTTP/1.1\r\n\r\n", keep);
            Assert.Equal("HTTP/1.1 501 Not Implemented", first);
            string line;
            while ((line = keep[0].ReadLine()) != "")
            {
                // ReadLine returns null once the stream ends, and null never equals "". Without
                // this check the loop would spin forever instead of failing.
                Assert.NotNull(line);
            }
            var headers = new System.Collections.Generic.List<string>();
            while ((line = keep[0].ReadLine()) != "")
            {
                Assert.NotNull(line);
                headers.Add(line);
            }
            Assert.Equal("HTTP/1.1 200 OK", headers[0]);
            Assert.Contains("DAV: 1,2", headers);
            Assert.Contains("Allow: GET, HEAD, PUT, PROPFIND, PROPPATCH, LOCK, UNLOCK, CLIENTSEARCH, OPTIONS, NOTIFY, REGISTER, UNREGISTER, EXECUTE, COMMANDHUB", headers);
            // After OPTIONS, UNREGISTER /CONNECTTEST answers with a bare "100" line and no status
            // line.
            Assert.Equal("100", keep[0].ReadLine());
        }

        /// <summary>
        /// A NOTIFY client that dials 127.3.x.y belongs to session 3 and gets what is sent to it.
        /// </summary>
        [Fact]
        public void Notify_ClientOfSession3_GetsNotificationsForSession3()
        {
            var got = new ManualResetEvent(false);
            TransferItem item = null;
            var client = new NotifyClient();
            client.NewTransferItemHandler += t => { item = t; got.Set(); };
            client.ConnectToProxy("127.3.0.1", port);
            // The notification is resent every 100 ms, up to 50 times, because the client may not
            // be registered when the first one goes out. The loop stops as soon as the handler
            // fires.
            for (int i = 0; i < 50 && !got.WaitOne(0); i++)
            {
                // The last argument, "3", is the session the notification is addressed to.
                NotifyManager.Instance.SendNotification(TransferAction.Warning, 0, "id-3", "/a.txt", "for session 3", "3");
                Thread.Sleep(100);
            }
            Assert.True(got.WaitOne(5000));
            Assert.Equal("for session 3", item.Message);
            client.Close();
        }

        [Fact]
        public void CacheCleanerSparesUploadsAndNonCacheFiles()
        {
            const long custID = 4242;
            // Builds the folder LocalCache/4242/My Storage/A. Three ".." steps up from it lands
            // data.sqlite in LocalCache, which GetFullPath resolves for the one-argument check.
            string folder = Path.Combine(Path.GetTempPath(), "sd-" + Guid.NewGuid().ToString("N"), "LocalCache", custID.ToString(), "My Storage", "A");
            Directory.CreateDirectory(folder);
            string cached = Path.Combine(folder, "x.txt"), other = Path.Combine(folder, "y.txt"), db = Path.Combine(folder, "..", "..", "..", "data.sqlite");
            // The upload copy of x.txt is its name plus ".0a1b.upload". Listing it in uploads
            // protects both it and x.txt, while y.txt has no upload and may be deleted.
            string upload = cached + ".0a1b.upload";
            foreach (string f in new[] { cached, other, upload, db })
                File.WriteAllText(f, "1");
            var uploads = new System.Collections.Generic.List<string> { upload };

            Assert.False(new SafeDeleteCacheFile(cached, custID, null, null, false).AllowToDelete(uploads));
            Assert.False(new SafeDeleteCacheFile(upload, custID, null, null, true).AllowToDelete(uploads));
            Assert.False(new SafeDeleteCacheFile(Path.GetFullPath(db)).AllowToDelete());
            Assert.True(new SafeDeleteCacheFile(other, custID, null, null, false).AllowToDelete(uploads));
        }

        [Fact]
        public void LongNamesAreShortenedAndRestored()
        {
            // A 151-character folder plus a 125-character name makes NeedShortenFiles true.
            // "short.txt" in the same list keeps its name.
            string folder = "/" + new string('f', 150);
            string longName = new string('n', 120) + ".docx";
            var list = new System.Collections.Generic.List<ObjItem> { new ObjItem { ObjName = longName, ObjType = ObjItemType.File }, new ObjItem { ObjName = "short.txt", ObjType = ObjItemType.File } };
            var provider = new CloudStorageProvider(4242);
            string cloudFolder = provider.GetCloudFullPath(folder);

            Assert.True(ShortNamePathUtil.NeedShortenFiles(folder, list));
            ShortNamePathUtil.ShortenObjItemList(list, folder, cloudFolder);

            string shortName = list[0].ObjName;
            // The 120 "n"s become six uppercase letters, "~1" and the uppercased extension.
            // RestoreShortPathWebDav maps that request path back to the long name through the
            // cloud path.
            Assert.Equal("NNNNNN~1.DOCX", shortName);
            Assert.Equal("short.txt", list[1].ObjName);
            string requestPath = folder + "/" + shortName;
            Assert.Equal(folder + "/" + longName, ShortNamePathUtil.RestoreShortPathWebDav(requestPath, provider.GetCloudFullPath(requestPath)));
        }
    }
}
