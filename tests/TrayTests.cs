/*
 * Tests the tray app's non-UI logic without its windows. The cases cover parsing the cloud's drive
 * settings text into drives to map, writing and reading the per-customer XML drive record, and
 * saving and loading options through the config singleton and the current user's Run registry key.
 * Each test first calls SignIn or EnsureCacheRoot, because parsing, the record's file name and the
 * stored customer ID all read the customer held on the shared WebDAVSystem instance. Tests that
 * write the Run value delete it again so that it does not outlast the test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.ViewModel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tray app's (011) non-UI jobs: the cloud's drive settings text, the per-customer
    /// drive record and the saved options.
    /// </summary>
    public class TrayTests
    {
        /// <summary>
        /// Replaces the shared current customer, so every later call in the same test sees this ID,
        /// the username "bob" and this subgroup.
        /// </summary>
        private static void SignIn(long customerID, string subGroup)
        {
            CommonTests.EnsureCacheRoot();
            WebDAVSystem.Instance.CurrentCustomer = new Customer
            {
                CustomerID = customerID,
                Username = "bob",
                EmailAddr = "bob@example.com",
                SubGroupNameBelongsTo = subGroup
            };
        }

        [Fact]
        public void SettingsText_MapsDefaultAndOwnSubGroupDrives()
        {
            SignIn(501, "Sales");
            // Default entries are split by "|" and each is path:letter:name. Only the block whose
            // subgroupname equals the signed-in subgroup "Sales" should apply, so T from the
            // Support block must not appear. The result is therefore H and U from the defaults
            // plus S.
            string text =
                "# drives for everybody\r\n" +
                "DefaultPathsToMap=\\Docs:H:Docs|\\Home\\$USERNAME$:U:Home\r\n" +
                "MapDefaultDrivesAutomatically=true\r\n" +
                "\r\n" +
                "subgroupname=Sales\r\n" +
                "UserPathsToMap=\\Sales:S:Sales\r\n" +
                "ContinueMapDefaultDrives=true\r\n" +
                "\r\n" +
                "subgroupname=Support\r\n" +
                "UserPathsToMap=\\Support:T:Support\r\n";

            var settings = new WebDAVSettings();
            Assert.True(settings.Parse(text));

            // Keyed by letter because the asserts do not depend on the order of the parsed list.
            var byLetter = settings.DefaultPathsToMap.ToDictionary(s => s.Drive_Letter);
            Assert.Equal(new[] { 'H', 'S', 'U' }, byLetter.Keys.OrderBy(c => c));
            // $USERNAME$ in the path is expected to be replaced by the signed-in username, so
            // \Home\$USERNAME$ becomes \Home\bob.
            Assert.Equal("\\Home\\bob", byLetter['U'].RemotePath);
            Assert.Equal("Sales", byLetter['S'].DriveName);
            // The top-level MapDefaultDrivesAutomatically=true is expected to be carried onto each
            // default entry.
            Assert.True(byLetter['H'].MapDefaultDrivesAutomatically);
        }

        [Fact]
        public void SettingsText_SubGroupThatStopsDefaults_DropsThem()
        {
            SignIn(502, "Sales");
            // With ContinueMapDefaultDrives=false in the matching subgroup, the default H drive
            // should be dropped and only the subgroup's S kept.
            string text =
                "DefaultPathsToMap=\\Docs:H:Docs\r\n" +
                "\r\n" +
                "subgroupname=Sales\r\n" +
                "UserPathsToMap=\\Sales:S:Sales\r\n" +
                "ContinueMapDefaultDrives=false\r\n";

            var settings = new WebDAVSettings();
            settings.Parse(text);

            Assert.Equal(new[] { 'S' }, settings.DefaultPathsToMap.Select(s => s.Drive_Letter));
        }

        [Fact]
        public void SettingsText_PathsWithoutALetter_EachGetAFreeLetter()
        {
            SignIn(504, "");
            var settings = new WebDAVSettings();
            // \A has an empty letter field and \B has no fields at all. The assert expects them to
            // get Z and then Y in entry order, while \C keeps its explicit H.
            settings.Parse("DefaultPathsToMap=\\A::A|\\B|\\C:H:C\r\n");

            Assert.Equal(new[] { "\\A:Z", "\\B:Y", "\\C:H" }, settings.DefaultPathsToMap.Select(s => s.RemotePath + ":" + s.Drive_Letter));
        }

        [Fact]
        public void DriveRecord_RoundTripsWebDAVAndSubstDrives()
        {
            SignIn(503, "");
            // The third entry has an empty driveName and is expected to be absent after the round
            // trip, so only W and S come back.
            var drives = new List<DirInfo>
            {
                new DirInfo { driveLetter = "W", driveName = "Work", cloudPath = "\\Work", driveURL = "http://127.0.0.3:40961/Work", driveType = DirInfo.DirType.WebDAV },
                new DirInfo { driveLetter = "S", driveName = "Subst", cloudPath = "\\S", driveURL = "http://127.0.0.3:40961/S", driveType = DirInfo.DirType.Subst },
                new DirInfo { driveLetter = "N", driveName = "", cloudPath = "\\N", driveURL = "http://127.0.0.3:40961/N", driveType = DirInfo.DirType.WebDAV }
            };

            Assert.True(XMLHelper.WriteXML(drives));
            // The record file is named after the signed-in customer ID, so 503 gives
            // Data/503DriveRecord.xml.
            Assert.EndsWith(Path.Combine("Data", "503DriveRecord.xml"), XMLHelper.XMLDataPath());

            var read = XMLHelper.ReadXML();
            Assert.Equal(new[] { "W", "S" }, read.Select(d => d.driveLetter));
            // Checks that the Subst type survives the write and read, not only WebDAV.
            Assert.Equal(DirInfo.DirType.Subst, read[1].driveType);
            Assert.Equal("http://127.0.0.3:40961/Work", read[0].driveURL);
            // customerID is not set on the written entries, yet reads back as "503", so it is
            // filled from the signed-in customer.
            Assert.Equal("503", read[0].customerID);
        }

        [Fact]
        public void DisconnectedDriveIsDroppedFromTheRecord()
        {
            SignIn(504, "");
            XMLHelper.WriteXML(new List<DirInfo>
            {
                new DirInfo { driveLetter = "W", driveName = "Work", cloudPath = "\\Work", driveURL = "http://127.0.0.3:40961/Work", driveType = DirInfo.DirType.WebDAV },
                new DirInfo { driveLetter = "S", driveName = "Subst", cloudPath = "\\S", driveURL = "http://127.0.0.3:40961/S", driveType = DirInfo.DirType.Subst }
            });

            // Lowercase "w" still removes the W drive, so the test expects letter matching to
            // ignore case.
            TraySession.ForgetDrive("w");
            Assert.Equal(new[] { "S" }, XMLHelper.ReadXML().Select(d => d.driveLetter));
            TraySession.ForgetDrive("S");
            Assert.Empty(XMLHelper.ReadXML());   // the record's backup does not bring it back
        }

        [Fact]
        public void SavingSystemOptionsKeepsOtherPagesAndTheRunValue()
        {
            CommonTests.EnsureCacheRoot();
            // The same config instance is shared by the test and by VMSettings, so values set here
            // are what SaveData sees.
            WebDAVConfigHelper config = WebDAVConfigHelper.Singleleton;
            config.SetValue("CacheExpiredDays", "3");                       // saved by the page from its text box
            config.SetValue("EnableAutomaticallyCheckForpdates", "false");  // the Update page's choice
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey))
                run.SetValue("DriveMappingTool", "\"MapDrive.exe\" autorun");   // written by the page

            SetAutorunWhenReboot.IsAutoRunWhenReboot = false;   // App, at each start
            // Saves with fixed arguments. The asserts below check what this call leaves alone, not
            // what it writes.
            new VMSettings().SaveData(true, false, false, false, true, 10, true, false);   // the page's Save

            // Saving the system options must not overwrite values that belong to other pages.
            Assert.Equal("3", config.GetValue("CacheExpiredDays"));
            Assert.Equal("false", config.GetValue("EnableAutomaticallyCheckForpdates"));
            Assert.False(SetAutorunWhenReboot.IsAutoRunWhenReboot);   // so the logon page does not log on by itself
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey, true))
            {
                // The Run value written by the page must still exist after the save. It is then
                // deleted so it does not affect other tests or the machine.
                Assert.NotNull(run.GetValue("DriveMappingTool"));
                run.DeleteValue("DriveMappingTool");
            }
        }

        [Fact]
        public void OptionsPagesLoadTheStoredSettingsAndTheEventLogDefault()
        {
            CommonTests.EnsureCacheRoot();
            WebDAVConfigHelper config = WebDAVConfigHelper.Singleleton;
            config.SetValue("EnableAutoLockFile", "true");
            config.SetValue("EnableAutoLockFileType", "false");
            config.SetValue("IsInstallShellExtension", "true");
            config.SetValue("ProxyRunningNonSvcModel", "true");
            // An empty stored value stands for nothing stored. The assert on IsEnableEventLog
            // expects this to load as enabled.
            config.SetValue(WebDAVConfigHelper.CONFIG_KEY_IsEnableEventLog, "");   // nothing stored
            // Registry key names ignore case, so this is the same Run key that the save test uses.
            const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey))
                run.SetValue("DriveMappingTool", "\"MapDrive.exe\" autorun");   // written by System Options

            // The settings are loaded while the Run value exists. The value is deleted right
            // after, and IsAutoRun must keep the value read at load time.
            var settings = new LoadedSettings();
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey, true))
                run.DeleteValue("DriveMappingTool");

            Assert.True(settings.IsAutoRun);
            Assert.True(settings.IsEnableAutoLockFile);
            Assert.False(settings.IsEnableAutoLockFileType);
            Assert.True(settings.IsInstallShellExtension);
            Assert.True(settings.IsNonServiceMode);
            Assert.True(settings.IsEnableEventLog);
        }

        /// <summary>
        /// Loads as LoadData does off the UI thread; LoadData's hand-over to WPF's UI thread can't
        /// run under Mono.
        /// </summary>
        private class LoadedSettings : VMSettings
        {
            public LoadedSettings()
            {
                // Runs the load in the constructor on the calling thread, so the asserts can read
                // the results at once.
                DoLoadData();
            }
        }
    }
}
