using System;
using System.Globalization;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// What the main window does for one Explorer menu command.
    /// </summary>
    public enum ShellMenuAction
    {
        None,
        Lock,
        Unlock,
        ForceUnlock,
        ManageLocks,
        ManageShares,
        ManagePublishes,
        ManageDropBoxes,
        Search,
        Publish,
        ShowPublishURL,
        Share,
        EditShare,
        Reshare,
        GetALink,
        DropBoxLink,
        Preview
    }

    /// <summary>
    /// One command of the Explorer menu (TelnoVo ExtensionMenusHelper), as it arrives by
    /// WM_COPYDATA (id in dwData, data as text) or on the command line as
    /// "ShellExtensionMenu &lt;id&gt; &lt;data&gt;". Parse turns id and data into the action and its
    /// fields; MainWindow opens the matching window.
    /// </summary>
    public class ShellMenuCommand
    {
        public const string CommandLineVerb = "ShellExtensionMenu";

        public int Id { get; private set; }
        public ShellMenuAction Action { get; private set; }
        /// <summary>
        /// The Explorer path the command is about (local drive path).
        /// </summary>
        public string Path { get; private set; }
        public bool IsFolder { get; private set; }
        public double Permission { get; private set; }
        public long ObjID { get; private set; }
        public string LockBy { get; private set; }
        /// <summary>
        /// The drop box link the menu already knows (19, 20).
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// A command given on the command line before the main window exists; the main window runs
        /// it once it is up.
        /// </summary>
        public static ShellMenuCommand Pending { get; set; }

        /// <summary>
        /// Data layouts by id: 1, 4, 7-10, 21, 22 "path"; 2, 3 "path|lockBy"; 11-14 "flag|path";
        /// 15-18 "flag|permission|objID|path"; 19, 20 "flag|path|url"; flag "1" = folder. 5 and 6
        /// (older menus) send a folder path. An unknown id gives Action None.
        /// </summary>
        public static ShellMenuCommand Parse(string id, string data)
        {
            ShellMenuCommand cmd = new ShellMenuCommand();
            int n;
            int.TryParse(id, out n);
            cmd.Id = n;
            data = data ?? "";
            cmd.Path = data;
            string[] f;
            switch (n)
            {
                case 1: cmd.Action = ShellMenuAction.Lock; break;
                case 2:
                case 3:
                    cmd.Action = n == 2 ? ShellMenuAction.Unlock : ShellMenuAction.ForceUnlock;
                    int pos = data.LastIndexOf('|');
                    if (pos >= 0)
                    {
                        cmd.Path = data.Substring(0, pos);
                        cmd.LockBy = data.Substring(pos + 1);
                    }
                    break;
                case 4: cmd.Action = ShellMenuAction.ManageLocks; break;
                case 5: cmd.Action = ShellMenuAction.Share; cmd.IsFolder = true; break;
                case 6: cmd.Action = ShellMenuAction.Publish; cmd.IsFolder = true; break;
                case 7: cmd.Action = ShellMenuAction.ManageShares; break;
                case 8: cmd.Action = ShellMenuAction.ManagePublishes; break;
                case 9:
                case 21: cmd.Action = ShellMenuAction.ManageDropBoxes; break;
                case 10: cmd.Action = ShellMenuAction.Search; cmd.IsFolder = true; break;
                case 11:
                case 12:
                case 13:
                case 14:
                    cmd.Action = n == 11 ? ShellMenuAction.Publish : n == 12 ? ShellMenuAction.ShowPublishURL : n == 13 ? ShellMenuAction.Share : ShellMenuAction.EditShare;
                    f = data.Split(new[] { '|' }, 2);
                    cmd.IsFolder = f[0] == "1";
                    cmd.Path = f.Length > 1 ? f[1] : "";
                    break;
                case 15:
                case 16:
                case 17:
                case 18:
                    cmd.Action = n <= 16 ? ShellMenuAction.Reshare : ShellMenuAction.GetALink;
                    f = data.Split(new[] { '|' }, 4);
                    cmd.IsFolder = f[0] == "1";
                    if (f.Length == 4)
                    {
                        cmd.Permission = ParseDouble(f[1]);
                        long objID;
                        long.TryParse(f[2], out objID);
                        cmd.ObjID = objID;
                        cmd.Path = f[3];
                    }
                    break;
                case 19:
                case 20:
                    cmd.Action = ShellMenuAction.DropBoxLink;
                    f = data.Split(new[] { '|' }, 3);
                    cmd.IsFolder = f[0] == "1";
                    cmd.Path = f.Length > 1 ? f[1] : "";
                    cmd.Url = f.Length > 2 ? f[2] : "";
                    break;
                case 22: cmd.Action = ShellMenuAction.Preview; break;
                default: cmd.Action = ShellMenuAction.None; break;
            }
            return cmd;
        }

        /// <summary>
        /// "MapDrive.exe ShellExtensionMenu &lt;id&gt; &lt;data&gt;" (args[0] is the program); null for any
        /// other command line.
        /// </summary>
        public static ShellMenuCommand FromArgs(string[] args)
        {
            if (args == null || args.Length < 3 || string.Compare(args[1], CommandLineVerb, true) != 0)
                return null;
            return Parse(args[2], args.Length > 3 ? args[3] : "");
        }

        /// <summary>
        /// What a second instance sends the running one: its command line (one argument per line)
        /// only for an Explorer menu command; any other launch only brings the window up ("").
        /// </summary>
        public static string SecondInstanceMessage(string[] args)
        {
            return FromArgs(args) != null ? string.Join("\n", args) : "";
        }

        /// <summary>
        /// The menu writes the permission with the user's culture ("6,5" in some locales).
        /// </summary>
        static double ParseDouble(string s)
        {
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d)) return d;
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            return d;
        }
    }
}
