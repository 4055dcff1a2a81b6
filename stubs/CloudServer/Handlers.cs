// Stand-in for the cloud web API server (not part of the product): the table of the API paths the
// client calls, and their handlers. Statuses: 0 ok, 1 not logged on, 2 bad credentials or request,
// 3 not found, 4 locked by another user, 5 exists already, 6 no permission, 60 server error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CloudServer
{
    partial class Server
    {
        class Route { public bool Session; public Action<Call> Run; }
        Dictionary<string, Route> routes;

        void InitRoutes()
        {
            var open = new Dictionary<string, Action<Call>>
            {
                ["/api/secure/apilogon.aspx"] = Logon,
                ["/api/getresellerinfo.aspx"] = ResellerInfo,
            };
            var secure = new Dictionary<string, Action<Call>>
            {
                ["/api/secure/customerinfo.aspx"] = CustomerInfo,
                ["/api/secure/verifydevice.aspx"] = VerifyDevice,
                ["/api/secure/accountbalance.aspx"] = AccountBalance,
                ["/api/secure/changepassword.aspx"] = ChangePassword,
                ["/api/secure/comparepassword.aspx"] = ComparePassword,
                ["/api/secure/updatesecuritypassword.aspx"] = UpdateSecurityPassword,
                ["/api/mapdrive/getwebdav.aspx"] = WebDAVUrl,
                ["/api/mapdrive/settings.aspx"] = Settings,
                ["/api/mapdrive/updatewebdav.aspx"] = UpdateWebDAV,
                ["/api/sendemail.aspx"] = c => Append(c, "mail.log", "to=" + c.Q("to") + " subject=" + c.Q("subject") + " body=" + c.Q("body")),
                ["/api/getfilefolderlist.aspx"] = List,
                ["/api/getchildcount.aspx"] = ChildCount,
                ["/api/getfolderdetail.aspx"] = c => Detail(c, true),
                ["/api/getfiledetail.aspx"] = c => Detail(c, false),
                ["/api/neweditfolder.aspx"] = NewEditFolder,
                ["/api/download.aspx"] = Download,
                ["/api/upload.aspx"] = Upload,
                ["/api/uploadtodropbox.aspx"] = DropBox,
                ["/api/updatefileattributes.aspx"] = UpdateAttributes,
                ["/api/editlockpathlist.aspx"] = EditLock,
                ["/api/searchfile.aspx"] = Search,
                ["/api/publish.aspx"] = Publish,
                ["/api/share.aspx"] = CreateShare,
                ["/api/getsharelistdetail.aspx"] = ShareListDetail,
                ["/api/getsharemoreinfo.aspx"] = ShareMoreInfo,
                ["/api/checkfulltextsearch.aspx"] = c => Existing(c, c.Q("path")),
                ["/api/group/getmemberlist.aspx"] = GroupMembers,
                ["/api/getcontactgrouplist.aspx"] = ContactGroups,
            };
            routes = open.ToDictionary(kv => kv.Key, kv => new Route { Run = kv.Value });
            foreach (var kv in secure) routes[kv.Key] = new Route { Session = true, Run = kv.Value };
        }

        // ---- accounts ----

        void Logon(Call c)
        {
            if (c.B("logoff"))
            {
                lock (gate) sessions.Remove(c.Q("sesID"));
                return;
            }
            Account a;
            lock (gate) accounts.TryGetValue(c.Q("username"), out a);
            if (a == null || a.Password != c.Q("password")) { c.Status(2, "Invalid username or password."); return; }
            if (c.Q("DeviceID") == "") { c.Status(70, "The device ID is missing."); return; }
            var s = new Session { Id = Guid.NewGuid().ToString("N"), User = a, DeviceID = c.Q("DeviceID") };
            lock (gate) sessions[s.Id] = s;
            c.Add("SESSIONID", s.Id);
            Profile(c, a);
            c.Add("ALLOWSUBSCRIBE", 1);
            c.Add("SUPPORTFULLTEXTSEARCH", 1);
        }

        static void Profile(Call c, Account a)
        {
            c.Add("CUSTOMERID", a.Id);
            c.Add("USERNAME", a.Name);
            c.Add("USERTYPE", "P");
            c.Add("EMAIL", a.Email);
            c.Add("PARENTID", 0);
            c.Add("GROUPID", 0);
            c.Add("GROUPNAME", "");
            c.Add("SUBGROUPID", 0);
            c.Add("SUBGROUPNAME", "");
            c.Add("FIRSTNAME", a.Name);
            c.Add("LASTNAME", "");
            c.Add("HOMEPHONENUMBER", "");
        }

        void CustomerInfo(Call c)
        {
            Profile(c, c.User);
            c.Add("PASSWORD", c.User.Password);
        }

        /// <summary>The stand-in has one group: every other account is a member of the caller's.</summary>
        void GroupMembers(Call c)
        {
            lock (gate)
                foreach (Account a in accounts.Values.Where(a => a != c.User).OrderBy(a => a.Id))
                {
                    c.Add("CUSTOMERID", a.Id);
                    c.Add("USERNAME", a.Name);
                    c.Add("EMAIL", a.Email);
                    c.Add("PARENTID", 0);
                    c.Add("SUBGROUPID", 0);
                }
        }

        /// <summary>The stand-in's address book has one contact group, "Contacts": every other account.</summary>
        void ContactGroups(Call c)
        {
            lock (gate)
                foreach (Account a in accounts.Values.Where(a => a != c.User).OrderBy(a => a.Id))
                {
                    c.Add("GROUPID", 1);
                    c.Add("GROUPNAME", "Contacts");
                    c.Add("CONTACTID", a.Id);
                    c.Add("EMAIL", a.Email);
                    c.Add("FIRSTNAME", a.Name);
                    c.Add("LASTNAME", "");
                }
        }

        void VerifyDevice(Call c)
        {
            if (!Same(c.Session.DeviceID, c.Q("deviceID"))) c.Status(2, "This device is not the one the session was opened on.");
        }

        void AccountBalance(Call c)
        {
            long used = Directory.EnumerateFiles(Path.Combine(root, c.User.Name), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            c.Add("TOTALSPACE", Quota);
            c.Add("USEDSPACE", used);
            c.Add("TOTALDOWNLOAD", DownloadQuota);
            lock (gate) c.Add("USEDDOWNLOAD", c.User.Downloaded);
        }

        const long Quota = 10L << 30, DownloadQuota = 20L << 30;

        void ChangePassword(Call c)
        {
            lock (gate)
                if (c.Q("oldPassword") != c.User.Password) c.Status(2, "The old password does not match.");
                else if (c.Q("newPassword") == "") c.Status(2, "The new password is empty.");
                else c.User.Password = c.Q("newPassword");
        }

        /// <summary>The WebDAV password (passwordType 0) is the one the account logs on with; status 3 while none is set.</summary>
        void ComparePassword(Call c)
        {
            lock (gate)
                if (c.User.Password == "") c.Status(3, "No password has been set.");
                else if (c.User.Password != c.Q("password")) c.Status(2, "The password does not match.");
        }

        void UpdateSecurityPassword(Call c)
        {
            lock (gate)
                if (c.User.Password != "" && c.User.Password != c.Q("oldPassword")) c.Status(2, "The old password does not match.");
                else c.User.Password = c.Q("newPassword");
        }

        /// <summary>The account's WebDAV root; its path is "/" as the session, not the URL, names the account.</summary>
        void WebDAVUrl(Call c) => c.Add("WEBDAVURL", "http://" + c.Ctx.Request.Url.Authority + "/");

        void Settings(Call c)
        {
            string file = Path.Combine(state, "settings-" + c.User.Name + ".txt");
            c.Raw(200, "text/plain; charset=utf-8", File.Exists(file) ? File.ReadAllBytes(file) : new byte[0]);
        }

        void ResellerInfo(Call c)
        {
            c.Add("CURRENTVERSION", UpdateVersion("stable").Item1);
            c.Add("COMPANYNAME", "Cloud stand-in");
            c.Add("FULLCOMPANYNAME", "Cloud stand-in");
            c.Add("DOMAINNAME", c.Ctx.Request.Url.Host);
            c.Add("WEBSITEHOST", c.Ctx.Request.Url.Authority);
            c.Add("COPYRIGHT", "");
            c.Add("SITEID", 0);
        }

        /// <summary>Updates are files put in &lt;root&gt;/.server/updates/&lt;channel&gt;/; the newest one by name is offered.</summary>
        Tuple<string, string> UpdateVersion(string channel)
        {
            string dir = Path.Combine(state, "updates", channel);
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).LastOrDefault() : null;
            return Tuple.Create(file == null ? "" : Path.GetFileNameWithoutExtension(file), file);
        }

        void UpdateWebDAV(Call c)
        {
            var v = UpdateVersion(c.Q("version") == "" ? "stable" : c.Q("version"));
            c.Add("VERSION", v.Item1);
            c.Add("DOWNLOADURL", v.Item2 == null ? "" : "http://" + c.Ctx.Request.Url.Authority + "/publish/" + Link(v.Item2) + "/" + Uri.EscapeDataString(Path.GetFileName(v.Item2)));
        }

        void Append(Call c, string log, string text)
        {
            lock (gate) File.AppendAllText(Path.Combine(state, log), DateTime.UtcNow.ToString("o") + " " + c.User.Name + " " + text + Environment.NewLine);
        }

        // ---- files and folders ----

        /// <summary>The entry of an existing path, else status 3 and null.</summary>
        Entry Existing(Call c, string path)
        {
            Entry e = Resolve(c.User, path);
            if (e != null && e.Exists) return e;
            c.Status(3, "The file or folder does not exist.");
            return null;
        }

        bool Writable(Call c, Entry e)
        {
            if (!e.Virtual && e.Perm > 6) return true;
            c.Status(6, "No permission to change this path.");
            return false;
        }

        bool LockedByOther(Call c, string disk)
        {
            Lock l = LiveLock(disk);
            if (l == null || Same(l.Owner, c.User.Name)) return false;
            c.Status(4, "Locked by " + l.Owner + ".");
            LockKeys(c, l, false);
            return true;
        }

        /// <summary>Children of "parentPath" (type=0: folders only), "pageSize" of them from "offset" on.</summary>
        void List(Call c)
        {
            Entry e = Existing(c, c.Q("parentPath"));
            if (e == null) return;
            if (!e.IsDir) { c.Status(2, "Not a folder."); return; }
            List<Entry> all = Children(c.User, e).Where(x => c.Q("type") != "0" || x.IsDir).ToList();
            int size = (int)c.N("pageSize", 3000);
            foreach (Entry x in all.Skip((int)c.N("offset")).Take(size <= 0 ? int.MaxValue : size)) Item(c, x);
        }

        void ChildCount(Call c)
        {
            Entry e = Existing(c, c.Q("path"));
            if (e != null) c.Add("COUNT", e.IsDir ? Children(c.User, e).Count : 0);
        }

        void Detail(Call c, bool folder)
        {
            Entry e = Existing(c, c.Q("path"));
            if (e == null) return;
            if (e.IsDir != folder) c.Status(3, folder ? "Not a folder." : "Not a file.");
            else Item(c, e);
        }

        /// <summary>Creates folder "folderName" in "parentPath".</summary>
        void NewEditFolder(Call c)
        {
            Entry e = Existing(c, c.Q("parentPath"));
            if (e == null || !Writable(c, e) || !ValidName(c, c.Q("folderName"))) return;
            Entry n = Resolve(c.User, Child(e.Cloud, c.Q("folderName")));
            if (n.Exists) { c.Status(5, "A file or folder of that name exists."); return; }
            Directory.CreateDirectory(n.Disk);
        }

        static bool ValidName(Call c, string name)
        {
            if (name.Trim() != "" && name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) < 0 && name != "." && name != "..") return true;
            c.Status(2, "Invalid name.");
            return false;
        }

        /// <summary>The file's bytes; a Range header "bytes=a-b" or "bytes=a-" gives 206 and that part.</summary>
        void Download(Call c)
        {
            Entry e = Existing(c, c.Q("path"));
            if (e == null) return;
            if (e.IsDir) { c.Status(3, "Not a file."); return; }
            long sent = Send(c, e.Disk);
            lock (gate) c.User.Downloaded += sent;
        }

        static long Send(Call c, string file)
        {
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long len = fs.Length, start = 0, end = len - 1;
                string range = c.Ctx.Request.Headers["Range"];
                bool partial = range != null && range.StartsWith("bytes=");
                if (partial)
                {
                    string[] p = range.Substring(6).Split(',')[0].Split('-');
                    start = long.Parse(p[0]);
                    if (p[1] != "") end = Math.Min(end, long.Parse(p[1]));
                    if (start >= len && len > 0) { c.Ctx.Response.AddHeader("Content-Range", "bytes */" + len); c.Raw(416, "text/plain", new byte[0]); return 0; }
                    c.Ctx.Response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + len);
                }
                var resp = c.Ctx.Response;
                resp.StatusCode = partial ? 206 : 200;
                resp.ContentType = "application/octet-stream";
                resp.AddHeader("Accept-Ranges", "bytes");
                resp.ContentLength64 = Math.Max(0, end - start + 1);
                fs.Position = start;
                var buf = new byte[64 * 1024];
                for (long left = resp.ContentLength64; left > 0;)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) break;
                    resp.OutputStream.Write(buf, 0, n);
                    left -= n;
                }
                resp.OutputStream.Close();
                c.Sent = true;
                return resp.ContentLength64;
            }
        }

        /// <summary>Writes the request body as file "fileName" in folder "parentPath" from byte "offset" on
        /// (0: a new file; an existing one needs overwrite=true), then sets its times.</summary>
        void Upload(Call c)
        {
            Entry d = Existing(c, c.Q("parentPath"));
            if (d == null || !ValidName(c, c.Q("fileName"))) return;
            if (!d.IsDir || !Writable(c, d)) { if (c.StatusCode == 0) c.Status(2, "Not a folder."); return; }
            Entry f = Resolve(c.User, Child(d.Cloud, c.Q("fileName")));
            long offset = c.N("offset");
            if (f.IsDir || (f.Exists && offset == 0 && !c.B("overwrite"))) { c.Status(5, "A file or folder of that name exists."); return; }
            if (LockedByOther(c, f.Disk)) return;
            if (offset > 0 && (!File.Exists(f.Disk) || new FileInfo(f.Disk).Length < offset)) { c.Status(2, "The offset is past the end of the file."); return; }
            using (var fs = new FileStream(f.Disk, offset > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write))
            {
                fs.SetLength(offset);
                fs.Position = offset;
                c.Ctx.Request.InputStream.CopyTo(fs);
            }
            SetTimes(f.Disk, c.Q("createTime"), c.Q("modifyTime"));
            c.Add("OBJID", ObjID(f));
        }

        /// <summary>A file sent to drop box "dropboxID": the body, from "offset" on, stored as
        /// &lt;root&gt;/.server/dropbox/&lt;dropboxID&gt;/&lt;uniqueID&gt;/&lt;Subfolder&gt;/&lt;Name&gt;.</summary>
        void DropBox(Call c)
        {
            var segs = new[] { c.Q("dropboxID"), c.Q("uniqueID") }.Concat(c.Q("Subfolder").Split('\\', '/')).Where(x => x != "").ToList();
            if (segs.Count < 2 || segs.Any(x => x == ".." || x == ".") || !ValidName(c, c.Q("Name"))) { if (c.StatusCode == 0) c.Status(2, "Invalid drop box path."); return; }
            string dir = Path.Combine(new[] { state, "dropbox" }.Concat(segs).ToArray()), file = Path.Combine(dir, c.Q("Name"));
            long offset = c.N("offset");
            if (File.Exists(file) && offset == 0 && !c.B("overwrite")) { c.Status(5, "The file exists."); return; }
            Directory.CreateDirectory(dir);
            using (var fs = new FileStream(file, offset > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
            {
                fs.SetLength(Math.Min(offset, fs.Length));
                fs.Position = fs.Length;
                c.Ctx.Request.InputStream.CopyTo(fs);
            }
            c.Add("OBJID", ObjID(new Entry { Cloud = file, Disk = file }));
        }

        void SetTimes(string disk, string create, string modify)
        {
            DateTime made = ParseDate(create), changed = ParseDate(modify);
            if (made != DateTime.MinValue) lock (gate) created[disk] = made;
            if (changed != DateTime.MinValue)
                if (Directory.Exists(disk)) Directory.SetLastWriteTimeUtc(disk, changed); else File.SetLastWriteTimeUtc(disk, changed);
        }

        /// <summary>Sets the times sent (empty: kept) and, when "hidden" is sent, the hidden flag.</summary>
        void UpdateAttributes(Call c)
        {
            Entry e = Existing(c, c.Q("path"));
            if (e == null || !Writable(c, e) || LockedByOther(c, e.Disk)) return;
            SetTimes(e.Disk, c.Q("createTime"), c.Q("modifyTime"));
            if (c.Q("hidden") != "") lock (gate) if (c.B("hidden")) hidden.Add(e.Disk); else hidden.Remove(e.Disk);
        }

        /// <summary>action=lock: a new lock (or the holder's refresh) for "timeout" seconds;
        /// action=unlock: the holder's lock goes.</summary>
        void EditLock(Call c)
        {
            Entry e = Existing(c, c.Q("path"));
            if (e == null || e.Virtual) { if (e != null) c.Status(2, "Cannot lock this path."); return; }
            lock (gate)
            {
                Lock l = LiveLock(e.Disk);
                if (LockedByOther(c, e.Disk)) return;
                if (Same(c.Q("action"), "unlock"))
                {
                    if (l == null) { c.Status(3, "Not locked."); return; }
                    locks.Remove(e.Disk);
                    LockKeys(c, l, true);
                    return;
                }
                if (!Writable(c, e)) return;
                long secs = c.N("timeout", 3600);
                if (l == null)
                    locks[e.Disk] = l = new Lock { Token = Guid.NewGuid().ToString(), Owner = c.User.Name, Time = DateTime.UtcNow, Type = c.Q("lockType"), Scope = c.Q("lockScope") };
                l.Expiry = DateTime.UtcNow.AddSeconds(secs <= 0 ? 3600 : secs);
                LockKeys(c, l, true);
            }
        }

        static void LockKeys(Call c, Lock l, bool mine)
        {
            c.Add("LOCKOWNER", l.Owner);
            c.Add("LOCKTOKEN", mine ? l.Token : "");
            c.Add("LOCKTYPE", l.Type);
            c.Add("LOCKSCOPE", l.Scope);
            c.Add("LOCKTIME", Date(l.Time));
            c.Add("EXPIRATIONTIME", Date(l.Expiry));
        }

        /// <summary>Files and folders under parentPath whose name contains objName (or matches it with
        /// * and ?), within the size and modify-time bounds sent (0/empty: none), files containing
        /// fullTextKeywords when sent; "page" (from 0, as SearchConditionInfo starts) of "pageSize".</summary>
        void Search(Call c)
        {
            Entry e = Existing(c, c.Q("parentPath"));
            if (e == null) return;
            if (!e.IsDir) { c.Status(2, "Not a folder."); return; }
            string name = c.Q("objName"), words = c.Q("fullTextKeywords");
            long min = c.N("minSize"), max = c.N("maxSize");
            DateTime after = ParseDate(c.Q("afterDate")), before = ParseDate(c.Q("beforeDate"));
            var pattern = name.IndexOfAny(new[] { '*', '?' }) >= 0
                ? new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(name).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                : null;
            var hits = new List<Entry>();
            var todo = new Queue<Entry>(new[] { e });
            while (todo.Count > 0)
                foreach (Entry x in Children(c.User, todo.Dequeue()))
                {
                    bool dir = x.IsDir;
                    if (dir) todo.Enqueue(x);
                    if (x.Virtual) continue;
                    long size = dir ? 0 : new FileInfo(x.Disk).Length;
                    DateTime m = dir ? Directory.GetLastWriteTimeUtc(x.Disk) : File.GetLastWriteTimeUtc(x.Disk);
                    if (pattern != null ? !pattern.IsMatch(x.Name) : x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if ((min > 0 || max > 0) && (dir || size < min || (max > 0 && size > max))) continue;
                    if ((after != DateTime.MinValue && m < after) || (before != DateTime.MinValue && m > before)) continue;
                    if (words != "" && (dir || File.ReadAllText(x.Disk).IndexOf(words, StringComparison.OrdinalIgnoreCase) < 0)) continue;
                    hits.Add(x);
                }
            int size2 = (int)c.N("pageSize", 3000), page = (int)Math.Max(0, c.N("page"));
            c.Add("TOTAL", hits.Count);
            foreach (Entry x in hits.Skip(page * size2).Take(size2 <= 0 ? int.MaxValue : size2)) Item(c, x);
        }

        // ---- shares and links ----

        string Link(string disk)
        {
            lock (gate)
            {
                string token = links.FirstOrDefault(kv => Same(kv.Value, disk)).Key;
                if (token == null) links[token = Guid.NewGuid().ToString("N")] = disk;
                return token;
            }
        }

        /// <summary>A link anyone can fetch: GET /publish/&lt;token&gt;/&lt;name&gt; for a file (with ranges);
        /// for a folder /publish/&lt;token&gt;/ lists its names and /publish/&lt;token&gt;/&lt;path&gt; gets a file in it.</summary>
        void Publish(Call c)
        {
            Entry e = Existing(c, c.Q("path"));
            if (e == null) return;
            if (e.Virtual) { c.Status(2, "This path cannot be published."); return; }
            c.Add("PUBLISHURL", "http://" + c.Ctx.Request.Url.Authority + "/publish/" + Link(e.Disk) + "/" + (e.IsDir ? "" : Uri.EscapeDataString(e.Name)));
        }

        void Published(Call c, string rest)
        {
            string[] parts = rest.Split('/');
            string disk;
            lock (gate) links.TryGetValue(parts[0], out disk);
            var sub = parts.Skip(1).Select(Uri.UnescapeDataString).Where(x => x != "").ToList();
            if (disk != null && Directory.Exists(disk) && !sub.Contains("..")) disk = Locate(disk, sub);
            if (disk != null && File.Exists(disk)) Send(c, disk);
            else if (disk != null && Directory.Exists(disk))
                c.Raw(200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(string.Join("\r\n", Directory.GetFileSystemEntries(disk).Select(Path.GetFileName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))));
            else c.Raw(404, "text/plain", Encoding.UTF8.GetBytes("no such link"));
        }

        /// <summary>Shares the folder "folderPath" of the caller as "shareName" with "users" (comma
        /// separated names or e-mails) or with everyone (isShareToAllMembers=true; shareToGroup=true, as the
        /// stand-in has one group).</summary>
        void CreateShare(Call c)
        {
            Entry e = Existing(c, c.Q("folderPath"));
            if (e == null) return;
            if (e.Cloud.StartsWith("\\\\") || !e.IsDir || !ValidName(c, c.Q("shareName"))) { if (c.StatusCode == 0) c.Status(2, "Only an own folder can be shared."); return; }
            lock (gate)
            {
                if (shares.Any(s => s.Owner == c.User && Same(s.Name, c.Q("shareName")))) { c.Status(5, "A share of that name exists."); return; }
                var sh = new Share
                {
                    Id = shares.Count + 1, Owner = c.User, Name = c.Q("shareName"), Descr = c.Q("shareDescription"), Password = c.Q("sharePassword"),
                    Users = c.Q("users"), Disk = e.Disk, ChgNotify = c.Q("sendChgNotification"), AllMembers = c.B("isShareToAllMembers") || c.B("shareToGroup"),
                    Filters = c.Q("filters"), ReShare = c.Q("reShare"), DisableComment = c.Q("disableComment"), Expiration = c.Q("expirationDate"),
                    Permission = double.TryParse(c.Q("permissionID"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double p) ? p : 1, Created = DateTime.UtcNow,
                };
                shares.Add(sh);
                c.Add("SHAREID", sh.Id);
            }
        }

        void ShareRecord(Call c, Share s)
        {
            bool own = s.Owner == c.User;
            c.Add("SHAREID", s.Id);
            c.Add("SHARENAME", s.Name);
            c.Add("SHAREDESCR", s.Descr);
            c.Add("SHAREPASSWORD", own ? s.Password : "");
            c.Add("VISITNUM", 0);
            c.Add("CREATETIME", s.Created);
            c.Add("MODIFYTIME", s.Created);
            c.Add("USERS", s.AllMembers ? "ALL_MEMBERS" : s.Users);
            c.Add("CATID", 0);
            c.Add("SUBCATID", 0);
            c.Add("PRICEPERFILE", 0);
            c.Add("SEARCHABLE", 0);
            c.Add("OBJID", ObjID(new Entry { Cloud = SharePath(s), Disk = s.Disk }));
            c.Add("OBJTYPE", 0);
            c.Add("PERMISSIONID", s.Permission);
            c.Add("ACCESSTIMES", 0);
            c.Add("SHARESTATUS", 1);
            c.Add("SHARECHGNOTIFICATION", s.ChgNotify);
            c.Add("OBJPATH", own ? SharePath(s) : "\\\\" + s.Owner.Name + "\\" + s.Name);
            c.Add("FILTERS", s.Filters);
            c.Add("RESHARE", s.ReShare);
            c.Add("CREATORID", s.Owner.Id);
            c.Add("CUSTOMERID", s.Owner.Id);
            c.Add("DISABLECOMMENT", s.DisableComment);
            c.Add("EXPIRATIONDATE", s.Expiration);
        }

        /// <summary>The shares the caller made, then those shared with the caller.</summary>
        void ShareListDetail(Call c)
        {
            List<Share> list;
            lock (gate) list = shares.Where(s => s.Owner == c.User).Concat(SharesFor(c.User)).ToList();
            foreach (Share s in list) ShareRecord(c, s);
        }

        /// <summary>One share the caller owns or may see, by "ShareID"; else status 3.</summary>
        void ShareMoreInfo(Call c)
        {
            Share s;
            lock (gate) s = shares.FirstOrDefault(x => x.Id.ToString() == c.Q("ShareID") && (x.Owner == c.User || SharesFor(c.User).Contains(x)));
            if (s == null) c.Status(3, "No such share."); else ShareRecord(c, s);
        }
    }
}
