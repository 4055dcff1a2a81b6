using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using DataContract.Command;
using MacWebDAVProxy.TransferList;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Mac menu-bar app (010 + 003's own classes) on the Xamarin.Mac stand-in: its transfer
    /// store, its persisted "don't show progress" choice, and its launch with the in-process proxy.
    /// </summary>
    public class MacAppTests
    {
        private static TransferItem Item(string id, string path, DateTime time, string message = null)
        {
            return new TransferItem { TransferItemID = id, ObjPath = path, Action = TransferAction.Download, ObjSize = 10, ObjDoneSize = 10, Precentage = 100, TransferTime = time, Message = message };
        }

        [Fact]
        public void TransferListData_FiltersHiddenRepeatsAndTempCopies()
        {
            CommonTests.EnsureCacheRoot();
            var data = new TransferListData();
            DateTime now = DateTime.Now;
            data.AddItem(Item("1", "/docs/a.docx", now));
            data.AddItem(Item("2", "/docs/b.docx", now, "Access denied"));

            Assert.True(data.FilterTransmissionInfo(Item("3", "/docs/.DS_Store", now)));                 // hidden name
            Assert.True(data.FilterTransmissionInfo(Item("4", "/docs/b.docx", now, "Access denied")));   // same error again
            Assert.True(data.FilterTransmissionInfo(Item("5", "/docs/a.docx.sb-12ab", now)));            // temp copy of a listed file
            Assert.True(data.FilterTransmissionInfo(Item("6", "/docs/a.docx", now.AddSeconds(2))));      // same transfer within 3 s
            Assert.False(data.FilterTransmissionInfo(Item("7", "/docs/a.docx", now.AddSeconds(4))));
            Assert.False(data.FilterTransmissionInfo(Item("8", "/docs/c.docx", now)));
        }

        [Fact]
        public void TransferListData_KeepsNewestWhenTrimmed_And404DropsTheRow()
        {
            CommonTests.EnsureCacheRoot();
            var data = new TransferListData();
            DateTime now = DateTime.Now;
            data.SetMaxNumberCount(3);
            for (int i = 1; i <= 6; i++)
            {
                data.AddItem(Item(i.ToString(), "/f" + i + ".txt", now.AddMinutes(-10 * i)));
            }
            Assert.Equal(new[] { "6", "5", "4", "3" }, data.GetStoreItems().ConvertAll(t => t.TransferItemID));   // cap + 1, oldest dropped first
            data.AdjustItems(2);
            Assert.Equal(new[] { "6", "5" }, data.GetStoreItems().ConvertAll(t => t.TransferItemID));

            TransferItem gone = Item("5", "/f5.txt", now);
            gone.Precentage = 404;
            data.AddItem(gone);
            Assert.Equal(new[] { "6" }, data.GetStoreItems().ConvertAll(t => t.TransferItemID));
        }

        /// <summary>
        /// "Don't show progress info again" is written to TransferList.plist and read back by the
        /// next launch's store.
        /// </summary>
        [Fact]
        public void DontShowProgress_IsKeptInThePlistForTheNextLaunch()
        {
            CommonTests.EnsureCacheRoot();
            new TransferListData().SetDisplayProgressView(false);
            Assert.False(new TransferListData().IsDisplayProgressView());
            new TransferListData().SetDisplayProgressView(true);
            Assert.True(new TransferListData().IsDisplayProgressView());
        }

        /// <summary>
        /// Started as a program, the app serves the proxy in-process on 40960; Quit asks, and YES ends it.
        /// Needs /usr/bin/osascript (stubs/osascript) for the login item it adds at start.
        /// </summary>
        [Fact]
        public void Launch_ServesTheProxy_QuitAsksAndTerminates()
        {
            string dir = Path.Combine(Path.GetTempPath(), "macapp-" + Guid.NewGuid().ToString("N"));
            string cwd = Path.Combine(dir, "App.app", "Contents");
            Directory.CreateDirectory(cwd);
            using (Process app = StartApp(cwd, Path.Combine(dir, "cache")))
            {
                try
                {
                    Assert.True(FinishesLaunching(app));

                    using (var client = new TcpClient("127.0.0.1", 40960))
                    {
                        var writer = new StreamWriter(client.GetStream());
                        writer.Write("UNREGISTER /CONNECTTEST HTTP/1.1\r\n\r\n");
                        writer.Flush();
                        Assert.Equal("100", new StreamReader(client.GetStream()).ReadLine());
                    }

                    app.StandardInput.WriteLine("answer YES");
                    app.StandardInput.WriteLine("menu Quit");
                    app.StandardInput.Flush();
                    string rest = app.StandardOutput.ReadToEnd();
                    Assert.True(app.WaitForExit(10000));
                    Assert.Contains("alert \"Are you sure you want to quit WellaNo Cloud Drive Mapping Tool?\" [NO/YES] -> YES", rest);
                }
                finally
                {
                    if (!app.HasExited)
                        app.Kill();
                    try { Directory.Delete(dir, true); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Started from the root folder, as Finder may start it, the app still finishes launching:
        /// the login item's path comes from the bundle, not from the working folder.
        /// </summary>
        [Fact]
        public void Launch_FromTheRootFolder_FinishesLaunching()
        {
            using (Process app = StartApp("/", Path.Combine(Path.GetTempPath(), "macapp-" + Guid.NewGuid().ToString("N"))))
            {
                try
                {
                    Assert.True(FinishesLaunching(app));
                }
                finally
                {
                    if (!app.HasExited)
                        app.Kill();
                    app.WaitForExit();
                }
            }
        }

        private static Process StartApp(string workingDirectory, string cacheRoot)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MacWebDAVProxy.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory,
            };
            psi.EnvironmentVariables["WELLANO_WEBDAVCACHE"] = cacheRoot;
            return Process.Start(psi);
        }

        /// <summary>Reads the app's output up to the end of its launch; false when it ends first.</summary>
        private static bool FinishesLaunching(Process app)
        {
            string line;
            while ((line = app.StandardOutput.ReadLine()) != null && line != "[AppKit] finished launching")
            {
            }
            return line != null;
        }
    }
}
