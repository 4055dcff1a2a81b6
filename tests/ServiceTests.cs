/*
 * Runs two end-to-end checks against the cloud server fixture shared through the CloudServer
 * collection. The first copies the test binaries to a temp folder and adds the cloud host keys to
 * that copy's settings file. It writes a credentials file under a private cache root, launches the
 * service under mono with "-c <port>", and polls a WebDAV PROPFIND until the listing comes back.
 * The second drives FileLockingManager in-process: DictUtil is pointed at a temporary settings
 * file naming blocked and allowed processes, file-create events for a UNC path are fed by hand,
 * and lock owners are read back from the server's file detail API. Each test puts back what it
 * changed in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using TALRORO.Common.Util;
using WebDAVProxyCoreSvc.AutoFileLocking;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 014: the service program started the way the desktop app starts it ("-c &lt;port&gt;"), and
    /// its automatic file locking fed with file events made here (no kernel events off Windows).
    /// </summary>
    [Collection("CloudServer")]
    public class ServiceTests : IClassFixture<CloudServerFixture>
    {
        /// <summary>
        /// Shared server fixture; its UserFolder is the tester account's storage root, so files
        /// written there show up on the cloud.
        /// </summary>
        private readonly CloudServerFixture cloud;

        public ServiceTests(CloudServerFixture cloud)
        {
            this.cloud = cloud;
            // xunit builds a new instance for each test, so this runs before every test;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.Combine(cloud.UserFolder, "Docs"));
        }

        /// <summary>
        /// Recursively copies a folder, skipping the settings file at every level so the copied
        /// program starts without the tests' settings. File.Copy throws when a target file exists,
        /// so the target tree has to be new.
        /// </summary>
        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                if (Path.GetFileName(file) != DictUtil.SETTINGS_FILE_NAME)
                    File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                if (!dir.Contains(":")) // "C:\..." folders other tests leave under Mono
                    CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        [Fact]
        public void ConsoleService_AnswersPropfindFromTheCloud()
        {
            // The file whose name the PROPFIND listing must contain.
            File.WriteAllText(Path.Combine(cloud.UserFolder, "Docs", "hello.txt"), "hello");
            // A unique folder per run keeps the copied binaries and the cache apart from other
            // runs; finally deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
            string cache = Path.Combine(dir, "cache");
            // A copy of the program, so its Settings.ini is not the one of the tests.
            CopyTree(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(dir, "bin"));
            // CopyTree skipped the settings file and WriteSettings appends, so this creates the
            // file with only the cloud host keys.
            cloud.WriteSettings(Path.Combine(dir, "bin", DictUtil.SETTINGS_FILE_NAME));
            Directory.CreateDirectory(cache);
            // Credentials for the service, as CRLF-separated key=value lines, placed in the cache
            // root that the environment variable below points at.
            File.WriteAllText(Path.Combine(cache, "0" + WebDAVConfigHelper.SETTINGS_FILE_SUFFIX), "Username=" + CloudServerFixture.User + "\r\nPassword=" + CloudServerFixture.Password + "\r\n");

            // A loopback port found free by probing, handed to the service after -c.
            int port = TestProxy.FreePort();
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "bin", "WebDAVProxyCoreSvc.exe") + "\" -c " + port)
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
            };
            psi.EnvironmentVariables[WebDAVCacheDir.ENV_CACHE_ROOT] = cache;
            Process service = Process.Start(psi);
            try
            {
                string body = null;
                // Polls up to 60 times with 500 ms pauses, about 30 seconds, while the service
                // starts; body stays null until a 207 Multi-Status answer has been read.
                for (int i = 0; i < 60 && body == null; i++)
                {
                    try
                    {
                        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/Docs/");
                        request.Method = "PROPFIND";
                        // Depth 1 asks for the folder and its direct children, so hello.txt
                        // appears in the reply.
                        request.Headers["Depth"] = "1";
                        using (var response = (HttpWebResponse)request.GetResponse())
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            Assert.Equal(207, (int)response.StatusCode);
                            body = reader.ReadToEnd();
                        }
                    }
                    catch (WebException)
                    {
                        // A failed request is retried only while the service process is alive; if
                        // it has exited the test fails at once instead of waiting out the loop.
                        Assert.False(service.HasExited);
                        Thread.Sleep(500);
                    }
                }
                // If every attempt failed, body is still null and this assertion fails.
                Assert.Contains("<![CDATA[hello.txt]]>", body);
            }
            finally
            {
                // Kill, then a bounded wait so the files are released before the folder is
                // deleted; delete errors are swallowed so cleanup does not replace the test's own
                // outcome.
                service.Kill();
                service.WaitForExit(5000);
                try { Directory.Delete(dir, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Logs on afresh (which also sets WellaNoSystem's session) and asks the file detail API
        /// for the path's lock owner. The greedy match takes the text after RETURN_LOCKOWNER= up to
        /// the last '&lt;' on that line, and yields "" both for an unlocked file and when the key
        /// is absent.
        /// </summary>
        private string LockOwner(string path)
        {
            using (var web = new WebClient())
            {
                string reply = web.DownloadString("http://" + cloud.Host + "/api/getfiledetail.aspx?sesID=" + cloud.LogOn() + "&path=" + Uri.EscapeDataString(path));
                return Regex.Match(reply, "RETURN_LOCKOWNER=(.*)<").Groups[1].Value;
            }
        }

        /// <summary>
        /// A .docx opened from drive 127.9.x.y: a blacklisted process is ignored, a whitelisted one
        /// gets the file locked on the cloud, and the lock goes once that process has exited.
        /// </summary>
        [Fact]
        public void FileLocking_LocksForWhitelistedProcess_UnlocksWhenItExits()
        {
            File.WriteAllText(Path.Combine(cloud.UserFolder, "Docs", "report.docx"), "doc");
            File.WriteAllText(Path.Combine(cloud.UserFolder, "Docs", "plan.docx"), "doc");
            // Session settings keyed "9" turn automatic locking on for .xlsx and .docx; finally
            // removes session "9" again.
            File.WriteAllText(Path.Combine(CommonTests.EnsureCacheRoot(), "9" + WebDAVConfigHelper.SETTINGS_FILE_SUFFIX),
                "Username=" + CloudServerFixture.User + "\r\nPassword=" + CloudServerFixture.Password + "\r\nEnableAutoLockFileType=true\r\nAutoLockFileType=.xlsx|.docx\r\n");
            string settings = Path.Combine(Path.GetTempPath(), "svc-settings-" + Guid.NewGuid().ToString("N") + ".ini");
            // blocked.exe is both blacklisted and listed as a .docx program, so the test shows the
            // blacklist wins, while sleep.exe is allowed.
            File.WriteAllText(settings, "ProcessBlacklist=blocked.exe\r\ndefaultpro_docx=sleep.exe|blocked.exe\r\n");
            DictUtil.SettingsFilePath = settings;
            // The assignment alone is not followed by a reload here; this call makes DictUtil use
            // the temp file, and finally repeats the pair with null.
            DictUtil.SetSettingsFilePath();
            // A live process whose id goes into the events; its exit is what releases the last
            // lock.
            Process editor = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            var manager = new FileLockingManager();
            try
            {
                manager.StartMonitoring();
                string file = @"\\127.9.0.1@40960\DavWWWRoot\Docs\report.docx";

                // Same process id, but the event names the process "blocked", so no lock is taken
                // and the owner stays empty.
                manager.HandleFileIOEvent(new CFileIOCreateTraceData(file, editor.Id, "blocked", "FileIO/Create", "", "", "", OBRAZOFileIOEvent.Create, 1));
                Assert.Equal("", LockOwner(@"\Docs\report.docx"));

                // The same event named "sleep" locks the file, and the owner is checked straight
                // away without polling.
                manager.HandleFileIOEvent(new CFileIOCreateTraceData(file, editor.Id, "sleep", "FileIO/Create", "", "", "", OBRAZOFileIOEvent.Create, 2));
                Assert.Equal(CloudServerFixture.User, LockOwner(@"\Docs\report.docx"));

                // An Adobe-style list of the documents still open unlocks the others of that process.
                manager.HandleFileIOEvent(new CFileIOCreateTraceData(file.Replace("report", "plan"), editor.Id, "sleep", "FileIO/Create", "", "", "", OBRAZOFileIOEvent.Create, 3));
                // The message is the process id followed by each path still open, every entry
                // ending in '|'; only report.docx is listed, so plan.docx, opened by the same
                // process, gets unlocked.
                manager.LockedFileIsClosed(editor.Id + @"|\Docs\report.docx|");
                // That unlock happens in the background: poll up to 40 times at 250 ms, about 10
                // seconds.
                for (int i = 0; i < 40 && LockOwner(@"\Docs\plan.docx") != ""; i++)
                    Thread.Sleep(250);
                Assert.Equal("", LockOwner(@"\Docs\plan.docx"));
                Assert.Equal(CloudServerFixture.User, LockOwner(@"\Docs\report.docx"));

                // No event is sent here; the manager must notice on its own that the process has
                // exited.
                editor.Kill();
                editor.WaitForExit();
                for (int i = 0; i < 40 && LockOwner(@"\Docs\report.docx") != ""; i++)
                    Thread.Sleep(250);
                Assert.Equal("", LockOwner(@"\Docs\report.docx"));
            }
            finally
            {
                // Puts back process-wide state for later tests: monitoring stopped, session "9"
                // dropped, the process ended, DictUtil's settings path reset.
                manager.StopMonitoring();
                WebDAVProxyCore.Util.ConstructDataSet.TryRemove("9");   // the session the manager logged on
                if (!editor.HasExited)
                    editor.Kill();
                DictUtil.SettingsFilePath = null;
                DictUtil.SetSettingsFilePath();
                File.Delete(settings);
            }
        }
    }
}
