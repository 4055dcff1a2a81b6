// Stand-in for Explorer, the host program of the shell extensions, which cannot run here. It asks
// the two lock overlays (002, 006), the context menu (009) and the drop-box menu (001) about items
// it creates on a mapped drive, as Explorer does, builds the menus and clicks three items. Started
// by a menu click as MapDrive.exe (its own copy in the install folder), it only records the command
// it was given.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SharpShell.Interop;

namespace ExplorerHost
{
    public static class Program
    {
        public const string MapDriveRecord = "MapDrive-received.txt";

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "ShellExtensionMenu")
            {
                // The sender starts it in the working folder of the host, which reads the record there.
                File.AppendAllText(MapDriveRecord, args[1] + " " + args[2] + Environment.NewLine);
                return 0;
            }
            Run(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "ExplorerHost"));
            return 0;
        }

        static void Run(string workDir)
        {
            if (Directory.Exists(workDir))
                Directory.Delete(workDir, true);
            Directory.CreateDirectory(workDir);
            Environment.SetEnvironmentVariable(TALRORO.Common.Util.WebDAVCacheDir.ENV_CACHE_ROOT, Path.Combine(workDir, "cache"));
            TALRORO.Common.Util.LogUtil.SetLogRoot(workDir);
            TALRORO.Common.Util.LogUtil.Start();
            // Drive X: is the folder "X:" here: X:/Projects/plan.txt is a path in this folder.
            Directory.SetCurrentDirectory(workDir);

            const long customer = 1001;
            string install = Path.Combine(workDir, "install");
            Directory.CreateDirectory(install);
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(install, "MapDrive.exe"));
            Desktop.EnableShellExtensions(install);
            Desktop.SignIn("alice", customer);
            Desktop.MapDrive(customer, "X", "/");
            Desktop.CreateShellDatabase();
            string folder = Desktop.AddItem("X:/Projects", 100, true);
            string mine = Desktop.AddItem("X:/Projects/plan.txt", 101, false);
            string others = Desktop.AddItem("X:/Projects/budget.xlsx", 102, false);
            string free = Desktop.AddItem("X:/Projects/notes.txt", 103, false);
            string archive = Desktop.AddItem("X:/Archive", 104, true);
            Desktop.AddLock(mine, "alice", "alice");
            Desktop.AddLock(others, "alice", "bob");
            Desktop.AddShare(folder, 1, "bob");
            // The tray app's Create File Drop Box Link (19) publishes the folder on the cloud, then
            // records its link with this writer; here a made-up link stands in for the cloud's.
            Desktop.AddDropBox(folder, "https://example.com/dropbox/Projects");
            Console.WriteLine("Explorer stand-in in " + workDir + ": user alice, customer " + customer + ", drive X: mapped to /");

            var byOwner = (IShellIconOverlayIdentifier)new CloudDriveLockByOwner.LockByOwner();
            var byOther = (IShellIconOverlayIdentifier)new CloudDriveLockByOther.LockByOther();
            Console.WriteLine("overlays (priority LockByOwner " + byOwner.GetPriority() + ", LockByOther " + byOther.GetPriority() + ", icons " + (byOwner.GetOverlayInfo() != null && byOther.GetOverlayInfo() != null ? "loaded" : "missing") + "):");
            foreach (string path in new[] { mine, others, free })
            {
                Console.WriteLine("  {0,-26} LockByOwner: {1,-3}  LockByOther: {2}", path,
                    byOwner.IsMemberOf(path, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL) ? "yes" : "no",
                    byOther.IsMemberOf(path, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL) ? "yes" : "no");
            }

            ContextMenuStrip fileMenu = ShowMenu(free);
            ShowMenu(folder);
            foreach (string text in new[] { "Lock", "Copy Share Link" })
                Click(fileMenu, text);

            Console.WriteLine("drop-box menu (001):");
            ContextMenuStrip dropBoxMenu = ShowMenu(folder, new CloudDriveDropBoxContentMenu.DropBoxContentMenu());
            ShowMenu(archive, new CloudDriveDropBoxContentMenu.DropBoxContentMenu());
            ShowMenu(free, new CloudDriveDropBoxContentMenu.DropBoxContentMenu());
            Find(dropBoxMenu.Items, "Copy WellaNo True Drop Box URL").PerformClick();
            Console.WriteLine("click \"Copy WellaNo True Drop Box URL\": the clipboard holds " + Clipboard.GetText());
        }

        /// <summary>
        /// Right-click on one item: the menu Explorer would show, or null.
        /// </summary>
        public static ContextMenuStrip QueryMenu(string path, object menu = null)
        {
            menu = menu ?? new TelnoVo.ShellExtensionMenu();
            ((IShellExtInit)menu).Initialize(new[] { path });
            return ((IContextMenu)menu).QueryContextMenu();
        }

        static ContextMenuStrip ShowMenu(string path, object menu = null)
        {
            ContextMenuStrip strip = QueryMenu(path, menu);
            Console.WriteLine("menu for " + path + ": CanShowMenu = " + (strip != null));
            if (strip != null)
                Print(strip.Items, "  ");
            return strip;
        }

        static void Print(ToolStripItemCollection items, string indent)
        {
            foreach (ToolStripItem item in items)
            {
                Console.WriteLine(indent + (item is ToolStripSeparator ? "----" : item.Text + (item.Enabled ? "" : " (disabled)")));
                if (item is ToolStripMenuItem sub && sub.DropDownItems.Count > 0)
                    Print(sub.DropDownItems, indent + "  ");
            }
        }

        public static ToolStripMenuItem Find(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                if (item.Text == text)
                    return item;
                ToolStripMenuItem found = Find(item.DropDownItems, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Clicks the item and prints what the sender logged and, if it fell back to starting
        /// MapDrive.exe, the command that copy received.
        /// </summary>
        static void Click(ContextMenuStrip strip, string text)
        {
            string log = TALRORO.Common.Util.LogUtil.LogFilePath;
            int logLines = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            string record = Path.GetFullPath(MapDriveRecord);
            int received = File.Exists(record) ? File.ReadAllLines(record).Length : 0;

            Console.WriteLine("click \"" + text + "\":");
            Find(strip.Items, text).PerformClick();
            if (File.Exists(log))
            {
                foreach (string line in File.ReadAllLines(log).Skip(logLines).Where(l => l.Contains("SendMessage_CODEC")))
                    Console.WriteLine("  " + line.Substring(line.IndexOf("SendMessage_CODEC")));
            }
            for (int i = 0; i < 100 && (!File.Exists(record) || File.ReadAllLines(record).Length <= received); i++)
                Thread.Sleep(100);
            string sent = File.Exists(record) ? File.ReadAllLines(record).Skip(received).FirstOrDefault() : null;
            Console.WriteLine(sent == null ? "  MapDrive.exe was not started"
                : "  fell back to starting MapDrive.exe, which received: ShellExtensionMenu " + sent);
        }
    }
}
