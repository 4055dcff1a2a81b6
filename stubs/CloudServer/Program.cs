// Stand-in for the cloud web API server, which cannot be had here (not part of the product).
// A small HTTP server on 127.0.0.1 that does the work on a folder on disk: accounts and sessions,
// folders and files, downloads with ranges, uploads, times, locks, search, shares and publish links,
// account data. Replies are in the format the client parses: text/html with one
// <p>RETURN_KEY=value</p> line per value, RETURN_STATUS first; a list repeats the same keys once per
// record. Start: mono CloudServer.exe --port <p> --root <dir> --user name:password ...
// Layout: <root>/<user>/ is the user's storage ("\" in cloud paths); <root>/.server/ holds
// settings-<user>.txt (returned by settings.aspx) and mail.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudServer
{
    class Account { public long Id, Downloaded; public string Name, Password, Email; }
    class Session { public string Id, DeviceID; public Account User; }
    class Lock { public string Token, Owner, Type, Scope; public DateTime Time, Expiry; }
    class Share
    {
        public long Id; public Account Owner; public string Name, Descr, Password, Users, Disk, ChgNotify, Filters, ReShare, DisableComment, Expiration;
        public double Permission; public bool AllMembers; public DateTime Created;
    }

    /// <summary>A cloud path resolved for one user: a file or folder on disk, or a virtual share folder.</summary>
    class Entry
    {
        public string Cloud, Disk; public bool Virtual; public double Perm = 7; public long ShareID;
        public bool IsDir => Virtual || Directory.Exists(Disk);
        public bool Exists => Virtual || Directory.Exists(Disk) || File.Exists(Disk);
        public string Name => Cloud == "\\" ? "My Storage" : Cloud.Substring(Cloud.TrimEnd('\\').LastIndexOf('\\') + 1);
    }

    /// <summary>One request: arguments from the query and a form body, the user of the session, the reply lines.</summary>
    class Call
    {
        public HttpListenerContext Ctx; public Account User; public Session Session; public bool Sent;
        public readonly Dictionary<string, string> Args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> lines = new List<string>();
        int status;
        string descr;

        public Call(HttpListenerContext ctx)
        {
            Ctx = ctx;
            string raw = ctx.Request.RawUrl;
            int q = raw.IndexOf('?');
            if (q >= 0) Parse(raw.Substring(q + 1));
            string type = ctx.Request.ContentType ?? "";
            if (ctx.Request.HttpMethod == "POST" && type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) Parse(r.ReadToEnd());
        }

        void Parse(string s)
        {
            foreach (string pair in s.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string k = Unescape(eq < 0 ? pair : pair.Substring(0, eq)).Trim(), v = eq < 0 ? "" : Unescape(pair.Substring(eq + 1));
                if (!Args.ContainsKey(k)) Args[k] = v;
            }
        }

        static string Unescape(string s) { try { return Uri.UnescapeDataString(s.Replace('+', ' ')); } catch (UriFormatException) { return s; } }

        public string Q(string key) => Args.TryGetValue(key, out string v) ? v : "";
        public long N(string key, long fallback = 0) => long.TryParse(Q(key), NumberStyles.Float, CultureInfo.InvariantCulture, out long v) ? v : fallback;
        public bool B(string key) => Q(key).Equals("true", StringComparison.OrdinalIgnoreCase) || Q(key) == "1";

        public void Status(int s, string description = null) { status = s; descr = description; }
        public int StatusCode => status;

        public void Add(string key, object value)
        {
            string v = value is DateTime d ? Server.Date(d) : value is double f ? f.ToString(CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            lines.Add("<p>RETURN_" + key.ToUpperInvariant() + "=" + (v ?? "").Replace("\r", " ").Replace("\n", " ") + "</p>");
        }

        public void Send()
        {
            var sb = new StringBuilder("<html><body>\r\n<p>RETURN_STATUS=" + status + "</p>\r\n");
            if (descr != null) sb.Append("<p>RETURN_STATUSDESCR=" + descr.Replace("\r", " ").Replace("\n", " ") + "</p>\r\n");
            foreach (string l in lines) sb.Append(l).Append("\r\n");
            Raw(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(sb.Append("</body></html>\r\n").ToString()));
        }

        public void Raw(int code, string type, byte[] body)
        {
            var resp = Ctx.Response;
            resp.StatusCode = code;
            resp.ContentType = type;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.OutputStream.Close();
            Sent = true;
        }
    }

    partial class Server
    {
        const string DateFormat = "MM/dd/yyyy HH:mm:ss.fffffff";
        readonly string root, state;
        readonly DateTime started = DateTime.UtcNow;
        readonly object gate = new object();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        // The next three are keyed by full disk path, so an owner and the users of a share see the same state.
        readonly Dictionary<string, Lock> locks = new Dictionary<string, Lock>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DateTime> created = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly List<Share> shares = new List<Share>();
        readonly Dictionary<string, string> links = new Dictionary<string, string>(); // publish token -> disk path

        static int Main(string[] args)
        {
            int port = 0;
            string dir = null;
            var users = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--root") dir = args[i + 1];
                else if (args[i] == "--user") users.Add(args[i + 1]);
            }
            if (port <= 0 || dir == null)
            {
                Console.Error.WriteLine("usage: CloudServer.exe --port <p> --root <dir> [--user name:password]...");
                return 2;
            }
            new Server(dir, users).Run(port);
            return 0;
        }

        Server(string dir, List<string> users)
        {
            root = Path.GetFullPath(dir);
            state = Path.Combine(root, ".server");
            Directory.CreateDirectory(state);
            foreach (string u in users)
            {
                string[] p = u.Split(':');
                var a = new Account { Id = 1000 + accounts.Count, Name = p[0], Password = p.Length > 1 ? p[1] : "", Email = p[0] + "@localhost" };
                accounts[a.Name] = a;
                Directory.CreateDirectory(Path.Combine(root, a.Name));
            }
            InitRoutes();
        }

        void Run(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("CloudServer listening on http://127.0.0.1:" + port + "/ root " + root);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            Call c = null;
            try
            {
                c = new Call(ctx);
                string path = ctx.Request.Url.AbsolutePath.ToLowerInvariant();
                if (path.StartsWith("/publish/")) Published(c, ctx.Request.Url.AbsolutePath.Substring(9));
                else if (!routes.TryGetValue(path, out Route r)) c.Raw(404, "text/plain", Encoding.UTF8.GetBytes("no such API"));
                else if (r.Session && !Logged(c)) c.Status(1, "Not logged on.");
                else r.Run(c);
                if (!c.Sent) c.Send();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(ctx.Request.RawUrl + ": " + e);
                try { if (c != null && !c.Sent) { c.Status(60, e.Message); c.Send(); } } catch (Exception) { }
            }
        }

        bool Logged(Call c)
        {
            lock (gate)
            {
                if (!sessions.TryGetValue(c.Q("sesID"), out Session s)) return false;
                c.Session = s;
                c.User = s.User;
                return true;
            }
        }

        public static string Date(DateTime d) => d.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture);

        /// <summary>A client date: the full UTC format, else any invariant form taken as UTC; MinValue when empty.</summary>
        static DateTime ParseDate(string s)
        {
            if (DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d)) return d;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d) ? d : DateTime.MinValue;
        }

        // ---- paths ----

        /// <summary>"\a\b" is the user's own storage; "\\owner\share\a" is inside a share visible to the user.</summary>
        Entry Resolve(Account me, string path)
        {
            path = (path ?? "").Replace('/', '\\');
            List<string> segs = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (segs.Any(s => s == ".." || s == ".")) return null;
            string cloud = string.Join("\\", segs);
            if (!path.StartsWith("\\\\"))
                return Under("\\", Path.Combine(root, me.Name), segs, 7, 0);
            List<Share> mine = SharesFor(me);
            if (segs.Count == 0 || (segs.Count == 1 && mine.Any(s => Same(s.Owner.Name, segs[0]))))
                return new Entry { Cloud = "\\\\" + cloud, Virtual = true, Perm = 1 };
            Share sh = segs.Count < 2 ? null : mine.FirstOrDefault(s => Same(s.Owner.Name, segs[0]) && Same(s.Name, segs[1]));
            if (sh == null) return null;
            return Under("\\\\" + sh.Owner.Name + "\\" + sh.Name, sh.Disk, segs.Skip(2), sh.Permission, sh.Id);
        }

        /// <summary>The entry of segs below a base folder; the cloud path takes the names as they are on disk.</summary>
        static Entry Under(string cloud, string disk, IEnumerable<string> segs, double perm, long shareID)
        {
            foreach (string s in segs)
            {
                disk = Locate(disk, new[] { s });
                cloud = Child(cloud, Path.GetFileName(disk));
            }
            return new Entry { Cloud = cloud, Disk = disk, Perm = perm, ShareID = shareID };
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Walks the segments case-insensitively, as the cloud's paths are.</summary>
        static string Locate(string dir, IEnumerable<string> segs)
        {
            foreach (string s in segs)
            {
                string[] all = Directory.Exists(dir) ? Directory.GetFileSystemEntries(dir) : new string[0];
                dir = all.FirstOrDefault(e => Path.GetFileName(e) == s) ?? all.FirstOrDefault(e => Same(Path.GetFileName(e), s)) ?? Path.Combine(dir, s);
            }
            return dir;
        }

        /// <summary>The owner's cloud path of a shared folder.</summary>
        string SharePath(Share s) => "\\" + s.Disk.Substring(Path.Combine(root, s.Owner.Name).Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');

        List<Share> SharesFor(Account me)
        {
            lock (gate)
                return shares.Where(s => s.Owner != me && (s.AllMembers || (s.Users ?? "").Split(',', ';').Any(u => Same(u.Trim(), me.Name) || Same(u.Trim(), me.Email)))).ToList();
        }

        long ShareOwnerID(long id) { lock (gate) return shares.FirstOrDefault(s => s.Id == id)?.Owner.Id ?? 0; }

        static string Child(string parent, string name) => parent.EndsWith("\\") ? parent + name : parent + "\\" + name;

        /// <summary>Folders first, then files, each by name.</summary>
        List<Entry> Children(Account me, Entry dir)
        {
            if (!dir.Virtual)
            {
                var ds = Directory.GetDirectories(dir.Disk).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
                var fs = Directory.GetFiles(dir.Disk).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
                return ds.Concat(fs).Select(p => new Entry { Cloud = Child(dir.Cloud, Path.GetFileName(p)), Disk = p, Perm = dir.Perm, ShareID = dir.ShareID }).ToList();
            }
            List<Share> mine = SharesFor(me);
            if (dir.Cloud == "\\\\")
                return mine.Select(s => s.Owner.Name).Distinct(StringComparer.OrdinalIgnoreCase).Select(o => Resolve(me, "\\\\" + o)).ToList();
            return mine.Where(s => Same("\\\\" + s.Owner.Name, dir.Cloud)).Select(s => Resolve(me, Child(dir.Cloud, s.Name))).ToList();
        }

        static long ObjID(Entry e)
        {
            if (e.Cloud == "\\") return 1;
            if (e.Cloud == "\\\\") return 2;
            ulong h = 14695981039346656037;
            foreach (char ch in (e.Disk ?? e.Cloud).ToLowerInvariant()) { h ^= ch; h *= 1099511628211; }
            return (long)(h % 9000000000000UL) + 1000;
        }

        Lock LiveLock(string disk)
        {
            lock (gate)
            {
                if (disk == null || !locks.TryGetValue(disk, out Lock l)) return null;
                if (l.Expiry > DateTime.UtcNow) return l;
                locks.Remove(disk);
                return null;
            }
        }

        /// <summary>The keys of one file or folder; every record has all of them, in this order.</summary>
        void Item(Call c, Entry e)
        {
            bool dir = e.IsDir;
            int files = 0, folders = 0;
            if (dir && !e.Virtual) { files = Directory.GetFiles(e.Disk).Length; folders = Directory.GetDirectories(e.Disk).Length; }
            else if (e.Virtual) folders = Children(c.User, e).Count;
            DateTime modified = e.Virtual ? started : dir ? Directory.GetLastWriteTimeUtc(e.Disk) : File.GetLastWriteTimeUtc(e.Disk);
            DateTime made;
            lock (gate) if (e.Virtual || !created.TryGetValue(e.Disk, out made)) made = e.Virtual ? started : File.GetCreationTimeUtc(e.Disk);
            Lock l = e.Virtual ? null : LiveLock(e.Disk);
            c.Add("OBJID", ObjID(e));
            c.Add("OBJNAME", e.Name);
            c.Add("OBJPATH", e.Cloud);
            c.Add("OBJTYPE", dir ? 0 : 1);
            c.Add("OBJSIZE", dir ? 0 : new FileInfo(e.Disk).Length);
            c.Add("CREATETIME", made);
            c.Add("MODIFYTIME", modified);
            c.Add("PERMISSIONID", e.Perm);
            c.Add("SHAREID", e.ShareID);
            c.Add("CREATORID", e.ShareID == 0 ? c.User.Id : ShareOwnerID(e.ShareID));
            c.Add("SUBFILESCOUNT", files);
            c.Add("SUBFOLDERSCOUNT", folders);
            lock (gate) c.Add("ATTRIBUTES", !e.Virtual && hidden.Contains(e.Disk) ? 2 : 0);
            c.Add("LOCKOWNER", l?.Owner ?? "");
            c.Add("LOCKTOKEN", l != null && Same(l.Owner, c.User.Name) ? l.Token : "");
        }
    }
}
