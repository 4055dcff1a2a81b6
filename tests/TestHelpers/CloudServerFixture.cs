// Test helper for the stand-in cloud web API server (stubs/CloudServer; Tests.csproj references it,
// so CloudServer.exe is copied beside the tests). Starts it under Mono on a free loopback port with a
// temp root and two accounts, points WellaNoSystem at it, and kills it on Dispose.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using TALRORO.Common;

// WellaNoSystem, the session settings and the cache root are process-wide: test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class CloudServerFixture : IDisposable
    {
        public const string User = "tester", Password = "secret";

        /// <summary>A second account, e.g. to hold a lock or share a folder.</summary>
        public const string OtherUser = "other", OtherPassword = "secret2";

        readonly Process process;
        readonly StringBuilder errors = new StringBuilder();

        public int Port { get; }

        /// <summary>Folder the server works on: &lt;Root&gt;/&lt;user&gt;/ is that user's storage ("\").</summary>
        public string Root { get; }

        /// <summary>"127.0.0.1:port", the value of WellaNoSystem.Host and of CloudHost in Settings.ini.</summary>
        public string Host => "127.0.0.1:" + Port;

        public string UserFolder => Path.Combine(Root, User);

        public CloudServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Port = TestProxy.FreePort();

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudServer.exe");
            string args = "--port " + Port + " --root \"" + Root + "\" --user " + User + ":" + Password + " --user " + OtherUser + ":" + OtherPassword;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            process = Process.Start(psi);
            process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("CloudServer listening"))
            {
                process.WaitForExit(2000);
                lock (errors) throw new InvalidOperationException("CloudServer did not start: " + line + " " + errors);
            }

            WellaNoSystem.Instance.Host = Host;
            WellaNoSystem.Instance.UseSSL = false;
        }

        /// <summary>Adds the keys that point a process started by the test (e.g. the proxy) at the server.</summary>
        public void WriteSettings(string settingsFile)
        {
            File.AppendAllText(settingsFile, WellaNoSystem.SETTING_KEY_CLOUDHOST + "=" + Host + "\r\n" + WellaNoSystem.SETTING_KEY_CLOUDUSESSL + "=false\r\n");
        }

        /// <summary>Logs an account on over plain HTTP and makes the session WellaNoSystem's; returns it.</summary>
        public string LogOn(string user = User, string password = Password)
        {
            using (var web = new WebClient())
            {
                string reply = web.DownloadString("http://" + Host + "/api/secure/apilogon.aspx?username=" + user + "&password=" + password + "&DeviceID=test");
                string ses = Regex.Match(reply, "RETURN_SESSIONID=(.*)<").Groups[1].Value;
                WellaNoSystem.Instance.SessionID = ses;
                return ses;
            }
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
