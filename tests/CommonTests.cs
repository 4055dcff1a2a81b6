/*
 * Runs xUnit checks on TALRORO.Common: number and date conversion fallbacks, the custom string
 * encoding round trip, INI reading through DictUtil's static settings path, one session settings
 * file shared by WebDAVConfigHelper and AppConfig, and the encryption streams' exceptions. The
 * session file lives under a cache root that EnsureCacheRoot keeps in an environment variable, so
 * every test in the process uses the same root. The test that changes DictUtil's static path puts
 * the old path back in finally, so it cannot leak into other tests.
 */
using System;
using System.Globalization;
using System.IO;
using TALRORO.Common.Encryption;
using TALRORO.Common.Util;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TALRORO.Common: the conversions every part relies on, Settings.ini and the per-session
    /// settings file shared between processes, and the encryption streams' errors.
    /// </summary>
    public class CommonTests
    {
        /// <summary>
        /// Points WebDAVCacheDir at one temp folder for the whole test run (set once, never changed,
        /// so tests running in parallel agree on it).
        /// </summary>
        internal static string EnsureCacheRoot()
        {
            // The lock makes the read, create and set one step, so two tests running in parallel
            // cannot each create and publish a different root.
            lock (typeof(CommonTests))
            {
                string root = Environment.GetEnvironmentVariable(WebDAVCacheDir.ENV_CACHE_ROOT);
                if (string.IsNullOrEmpty(root))
                {
                    // The "N" format gives 32 hex digits with no dashes, so each run gets a fresh
                    // folder.
                    root = Path.Combine(Path.GetTempPath(), "wellano-cache-" + Guid.NewGuid().ToString("N"));
                    Environment.SetEnvironmentVariable(WebDAVCacheDir.ENV_CACHE_ROOT, root);
                }
                // This runs even when the variable was already set, so a root named beforehand is
                // created if it is missing; an existing folder is left as it is.
                Directory.CreateDirectory(root);
                return root;
            }
        }

        [Fact]
        public void Numbers_FallBackToDefaultOnBadInput()
        {
            // "12x" does not parse as a whole, so the default 7 comes back; DBNull with no default
            // given must give 0.
            Assert.Equal(7, StringUtil.StrToLong("12x", 7));
            Assert.Equal(0, StringUtil.StrToLong(DBNull.Value));
            Assert.Equal(3, StringUtil.StrToLong(3.9));                  // doubles truncate
            // 1000 * 2^1 is the double 2000.0, which must come back as the int 2000.
            Assert.Equal(2000, StringUtil.StrToInt(1000 * Math.Pow(2, 1)));
            Assert.Equal(5, StringUtil.StrToInt("", 5));
            Assert.Equal(0.5, StringUtil.StrToDouble("0.5", 0));         // culture-independent
            Assert.Equal(-1, "abc".StrToDouble(-1));
            Assert.True(StringUtil.StrToBool("TRUE", false));
            // "maybe" is neither true nor false, so the default true is returned.
            Assert.True(StringUtil.StrToBool("maybe", true));
        }

        [Fact]
        public void Dates_RoundTripInTheirWireFormats()
        {
            // The kind is Local, so ToUniversalTime below really converts, and 678 ms checks that
            // fractions of a second survive.
            var local = new DateTime(2024, 1, 2, 13, 4, 5, 678, DateTimeKind.Local);

            string us = StringUtil.DateToStringUSFormat(local);
            // Month first, 24-hour clock, three fraction digits.
            Assert.Equal("01/02/2024 13:04:05.678", us);
            Assert.Equal(local, StringUtil.USDateStringToDate(us));

            string utc = local.DateToUTCStringFull();
            // The expected text is built the same way, so the test passes in any machine time
            // zone.
            Assert.Equal(local.ToUniversalTime().ToString("MM/dd/yyyy HH:mm:ss.fffffff", CultureInfo.InvariantCulture), utc);
            // DateTime equality compares ticks only, not Kind, so the parsed value need only match
            // the local ticks.
            Assert.Equal(local, utc.UTCStringFullToDate());

            // Unreadable text gives the 1971 "no date" sentinel, never an exception.
            Assert.Equal(new DateTime(1971, 1, 1), "not a date".UTCStringFullToDate());
            Assert.Equal(new DateTime(1971, 1, 1), StringUtil.USDateStringToDate(null));
            // The RFC 1123 text is read as UTC and must come back converted to local time.
            Assert.Equal(new DateTime(2015, 10, 21, 7, 28, 0, DateTimeKind.Utc).ToLocalTime(), "Wed, 21 Oct 2015 07:28:00 GMT".StrToDate());
        }

        [Fact]
        public void CustomString_RoundTrips()
        {
            // Backslashes, quotes, pipes and a non-ASCII letter all have to survive the round
            // trip.
            string body = "C:\\x|reg add \"HKLM\\a\" /v b|ü";
            string enc = StringUtil.EncryptCustomString(body);
            Assert.NotEqual(body, enc);
            Assert.Equal(body, StringUtil.DecryptCustomString(enc));
        }

        /// <summary>
        /// The service sets the path with a Windows separator (014: BaseDirectory + "\\Settings.ini").
        /// </summary>
        [Fact]
        public void DictUtil_ReadsSettingsIni()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dict-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The section header and the semicolon comment line must be skipped, and the spaces
            // around "=" trimmed.
            File.WriteAllText(Path.Combine(dir, "Settings.ini"), "[main]\r\n; comment\r\nuseSSL = true\r\nProcessBlacklist=a.exe|b.exe\r\n");
            string previous = DictUtil.SettingsFilePath;
            try
            {
                // On Linux this gives e.g. "/tmp/dict-…/\Settings.ini"; the reads below pass only
                // if SetSettingsFilePath turns that mixed form into the file written above.
                DictUtil.SettingsFilePath = dir + Path.DirectorySeparatorChar + "\\Settings.ini";
                DictUtil.SetSettingsFilePath();

                // The key was written as "useSSL", so lookups must ignore case.
                Assert.Equal("true", DictUtil.GetValue("USESSL"));
                Assert.Equal("a.exe|b.exe", DictUtil.GetValue("ProcessBlacklist"));
                Assert.Equal("300", DictUtil.GetValueWithDefault("webdavReadWrieTimeout", "300"));
                // A missing key gives an empty string, not null.
                Assert.Equal("", DictUtil.GetValue("missing"));
            }
            finally
            {
                // DictUtil's path is static and shared, so it is restored before the folder is
                // deleted.
                DictUtil.SettingsFilePath = previous;
                DictUtil.SetSettingsFilePath();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The desktop app, the proxy and the shell extensions share "&lt;ssid&gt;Settings.bin.ini":
        /// each sees the others' writes.
        /// </summary>
        [Fact]
        public void WebDAVConfigHelper_SharesTheSessionFile()
        {
            string root = EnsureCacheRoot();
            // "t" plus 8 hex digits gives each run its own session file name.
            string ssid = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string file = Path.Combine(root, ssid + "Settings.bin.ini");
            File.WriteAllText(file, "LoginUserName=bob\r\nCustomerID=42\r\nUsername = alice\r\n");

            var helper = new WebDAVConfigHelper();
            helper.SwitchSettingPath(ssid);
            // Keys are looked up without regard to case.
            Assert.Equal("bob", helper.GetValue("loginusername"));
            Assert.Equal("42", helper.GetValue("customerid"));
            Assert.Equal("", helper.GetValue("Password"));

            // Another process rewrites the file: the next read sees it.
            File.WriteAllText(file, "Username=carol\r\n");
            // Moving the write time 5 s ahead makes the rewrite's timestamp clearly later than the
            // first write's.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(5));
            // "alice" from the first file is gone; only the rewritten content counts.
            Assert.Equal("carol", helper.GetValue(WebDAVConfigHelper.CONFIG_KEY_USERNAME));

            // This process writes: a reader such as 015's AppConfig sees it.
            helper.SetValue(WebDAVConfigHelper.CONFIG_KEY_PASSWORD, "enc");
            var reader = new AppConfig();
            reader.SetAppConfigFile(file, false);
            reader.ReadConfigNoLockNoThrow();
            // AppConfig also matches keys regardless of case and sees the value the helper wrote.
            Assert.Equal("enc", reader.GetValue("password"));
            // The helper's write kept the existing entry, so it did not replace the file with the
            // new key alone.
            Assert.Equal("carol", reader.GetValue("Username"));
        }

        [Fact]
        public void DecStream_WrongKey_Throws()
        {
            byte[] plain = new byte[40];
            var encrypted = new MemoryStream();
            // 40 zero bytes are encrypted with a key from the callback, which ignores the crc it
            // is given.
            new EncStream(new MemoryStream(plain), plain.Length, crc => "correct horse 42").CopyTo(encrypted, 1000);
            var dec = new DecStream(new MemoryStream(), crc => "another key 123");
            // The wrong key must be found while the encrypted bytes are written, not later.
            Assert.Throws<EncKeyIncorrectException>(() => dec.Write(encrypted.ToArray(), 0, (int)encrypted.Length));
        }

        [Fact]
        public void EncStream_CancelledPrompt_Throws()
        {
            // A key callback that returns null counts as a cancelled prompt, and the constructor
            // already throws.
            Assert.Throws<EnterEncKeyCancelException>(() => new EncStream(new MemoryStream(new byte[10]), 10, crc => null));
        }
    }
}
