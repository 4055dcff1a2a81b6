using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ExplorerHost;
using Microsoft.Win32;
using SharpShell.Interop;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Explorer extensions (001, 002, 006, 009), asked as Explorer asks them about items of a
    /// mapped drive that the desktop app keeps rows for, and 012 registering one. The menus are
    /// WinForms, so these run under an X display (xvfb-run). Mono has no drive letters: "Q:/..." is
    /// folder "Q:" in the cwd.
    /// </summary>
    [Collection("SessionSettings")]
    public class ShellExtensionTests : IClassFixture<ShellExtensionTests.Drive>, IClassFixture<CloudServerFixture>
    {
        const string Mine = "Q:/ShellTests/mine.txt", Others = "Q:/ShellTests/others.txt", Free = "Q:/ShellTests/free.txt";

        static readonly string Install = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shell-install");

        /// <summary>
        /// What the desktop app would have left: files, their object rows, two locks, and
        /// MapDrive.exe (the Explorer stand-in's recorder) in the install folder.
        /// </summary>
        public class Drive
        {
            public Drive()
            {
                SignIn();
                Desktop.CreateShellDatabase();
                Desktop.AddItem("Q:/ShellTests", 9100, true);
                Desktop.AddItem(Mine, 9101, false);
                Desktop.AddItem(Others, 9102, false);
                Desktop.AddItem(Free, 9103, false);
                Desktop.AddLock(Mine, "alice", "alice");
                Desktop.AddLock(Others, "alice", "bob");
                Directory.CreateDirectory(Install);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExplorerHost.exe"), Path.Combine(Install, "MapDrive.exe"), true);
            }
        }

        // Same user, customer and drive as SQLiteClientTests: both write the one session file.
        static void SignIn()
        {
            CommonTests.EnsureCacheRoot();
            Desktop.SignIn("alice", 7315);
            Desktop.MapDrive(7315, "Q", "\\");
        }

        readonly CloudServerFixture cloud;

        public ShellExtensionTests(CloudServerFixture cloud)
        {
            this.cloud = cloud;
            SignIn();
            Desktop.EnableShellExtensions(Install);
        }

        [Fact]
        public void Overlays_ShowOnlyForTheirLockState()
        {
            var byOwner = (IShellIconOverlayIdentifier)new CloudDriveLockByOwner.LockByOwner();
            var byOther = (IShellIconOverlayIdentifier)new CloudDriveLockByOther.LockByOther();
            const FILE_ATTRIBUTE normal = FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL;

            Assert.True(byOwner.IsMemberOf(Mine, normal));
            Assert.False(byOther.IsMemberOf(Mine, normal));
            Assert.True(byOther.IsMemberOf(Others, normal));
            Assert.False(byOwner.IsMemberOf(Others, normal));
            Assert.False(byOwner.IsMemberOf(Free, normal) || byOther.IsMemberOf(Free, normal));
        }

        [Fact]
        public void Menu_OffersUnlockForOwnLockAndLockForUnlockedFile()
        {
            var mine = Program.QueryMenu(Mine);
            Assert.NotNull(Program.Find(mine.Items, "Unlock"));
            Assert.Null(Program.Find(mine.Items, "Lock"));
            Assert.NotNull(Program.Find(Program.QueryMenu(Free).Items, "Lock"));
        }

        /// <summary>
        /// No window takes the message here, so the click starts MapDrive.exe with its id and data.
        /// </summary>
        [Fact]
        public void Click_SendsItsIdAndData()
        {
            string record = Path.GetFullPath(Program.MapDriveRecord);
            File.Delete(record);

            Program.Find(Program.QueryMenu(Free).Items, "Copy Share Link").PerformClick();

            for (int i = 0; i < 150 && !(File.Exists(record) && File.ReadAllText(record).EndsWith(Environment.NewLine)); i++)
                Thread.Sleep(100);
            // folder flag 0, permission 7, object id, sanitized path (':' escaped)
            Assert.Equal("17 0|7|9103|Q_-ColN/ShellTests/free.txt", File.ReadAllText(record).Trim());
        }

        [Fact]
        public void RegistrationManager_RegistersThenUnregistersAServer()
        {
            string dir = Path.Combine(Path.GetTempPath(), "shellreg-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudDriveLockByOwner.dll"), dir + "CloudDriveLockByOwner.dll");
            new RegistryHelper().SetStringValue(Registry.CurrentUser, @"SOFTWARE\WellaNo\MapDrive", "InstallPath", dir);
            const string overlayKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\     aDHQDMTLockByOwner";

            new ShellServerRegistrationManager.Application().Run(new[] { "install", "CloudDriveLockByOwner.dll" });
            string clsid = (string)Registry.LocalMachine.OpenSubKey(overlayKey)?.GetValue("");
            Assert.NotNull(clsid);
            Assert.Equal("CloudDriveLockByOwner.LockByOwner", Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32").GetValue("Class"));

            new ShellServerRegistrationManager.Application().Run(new[] { "uninstall", "CloudDriveLockByOwner.dll" });
            Assert.Null(Registry.LocalMachine.OpenSubKey(overlayKey));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid));
            Assert.False(File.Exists(dir + "CloudDriveLockByOwner.dll"));   // moved aside, then purged:
            new ShellServerRegistrationManager.Application().Run(new[] { "deleteAllFiesType" });

            // Uninstalling all types still unregisters when the proxy service cannot be removed
            // (Mono has no service uninstall).
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudDriveLockByOwner.dll"), dir + "CloudDriveLockByOwner.dll");
            new ShellServerRegistrationManager.Application().Run(new[] { "install", "CloudDriveLockByOwner.dll" });
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(overlayKey));
            new ShellServerRegistrationManager.Application().Run(new[] { "uninstallType", "AllTypes" });
            Assert.Null(Registry.LocalMachine.OpenSubKey(overlayKey));
        }

        /// <summary>
        /// The tray app's Create File Drop Box Link (19) against the cloud stand-in records the link
        /// where 001 reads it: 001's menu then shows for that folder (not for a file) and copies it.
        /// </summary>
        [Fact]
        public void DropBoxLinkAction_BringsTheDropBoxMenu()
        {
            const string folder = "Q:/ShellTests";
            Assert.Null(Program.QueryMenu(folder, new CloudDriveDropBoxContentMenu.DropBoxContentMenu()));
            cloud.LogOn();
            Directory.CreateDirectory(Path.Combine(cloud.UserFolder, "ShellTests"));

            var link = TraySession.CreateDropBoxLink(folder, "\\ShellTests");

            Assert.True(link.Result, link.Description);
            Assert.Null(Program.QueryMenu(Free, new CloudDriveDropBoxContentMenu.DropBoxContentMenu()));
            ContextMenuStrip menu = Program.QueryMenu(folder, new CloudDriveDropBoxContentMenu.DropBoxContentMenu());
            Program.Find(menu.Items, "Copy WellaNo True Drop Box URL").PerformClick();
            Assert.Equal(link.ObjValue.ShareURL, Clipboard.GetText());
        }
    }
}
