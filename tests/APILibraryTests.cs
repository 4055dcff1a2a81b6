/*
 * Runs the cloud API request classes and the APIUtil helpers against a server owned by
 * CloudServerFixture. Each test first puts its data on that server by writing files under
 * server.UserFolder or server.Root, then sends requests and checks the parsed FuncResult. Call
 * sends one request and takes its result from the callback. Most tests start with LogOn, which
 * leaves the session id in WellaNoSystem.Instance, where the later requests read it. Some tests
 * set that session id, or APIUtil's _deviceID, directly to force a lapsed session or a different
 * device.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.Enums;
using CloudAPIUtil = TALRORO.APILibrary.APIUtil;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The cloud API classes of 008 against the stand-in cloud server.
    /// </summary>
    public class APILibraryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each fact, so every test gets its own
        /// server and empty folders; Dispose stops that server when the test ends.
        /// </summary>
        readonly CloudServerFixture server = new CloudServerFixture();

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Subscribes to ActionCallback before sending, so a callback raised during
        /// SendRequestToServer is not missed. If the result arrived later on another thread, the
        /// NotNull check would fail the test here instead of letting it read a null result.
        /// </summary>
        static FuncResult<T> Call<T>(APIBase<T> api)
        {
            FuncResult<T> result = null;
            api.ActionCallback += r => result = r;
            api.SendRequestToServer();
            // APIBase finishes the call before SendRequestToServer returns.
            Assert.NotNull(result);
            return result;
        }

        string LogOn()
        {
            // A successful logon must return a Customers whose SesID is also stored in
            // WellaNoSystem.Instance, because the later requests in each test read the session
            // from there.
            FuncResult<Customers> logon = Call(new APILogon_WebDAV(CloudServerFixture.User, CloudServerFixture.Password, "dev-1", false, true));
            Assert.True(logon.Result, logon.Description);
            Assert.Equal(logon.ObjValue.SesID, WellaNoSystem.Instance.SessionID);
            return logon.ObjValue.SesID;
        }

        /// <summary>
        /// A listing repeats the same RETURN_ keys per item; every item must come back whole.
        /// </summary>
        [Fact]
        public void FolderList_ReadsEveryRepeatedItem()
        {
            LogOn();
            string dir = Path.Combine(server.UserFolder, "t");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "hello");

            // Lists the folder with LIST_ALL; the second listing below passes 0 instead and
            // expects exactly one item back.
            FuncResult<List<ObjItemBase>> list = Call(new APIGetFileFolderList(@"\t", APIGetFileFolderList.LIST_ALL, false, 0));

            Assert.True(list.Result, list.Description);
            Assert.Equal((int)Defobjstatus.OK, list.status);
            var byName = list.ObjValue.ToDictionary(i => i.ObjName);
            Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, byName.Keys.OrderBy(n => n));
            // b.txt was written as "hello", 5 bytes, while a.txt has 3. A size of 5 therefore
            // shows that each item keeps its own values and does not take those of another item in
            // the listing.
            Assert.Equal(5, byName["b.txt"].ObjSize);
            Assert.Equal(@"\t\b.txt", byName["b.txt"].ObjPath);
            Assert.Equal(ObjItemType.Folder, byName["sub"].ObjType);
            Assert.Equal(ObjItemType.File, byName["a.txt"].ObjType);
            Assert.Single(Call(new APIGetFileFolderList(@"\t", 0, false, 0)).ObjValue);
        }

        /// <summary>
        /// A non-zero RETURN_STATUS reaches the caller as a failed result with that status: 3 for
        /// a missing path, 1 for a lapsed session (011 logs on again on 1).
        /// </summary>
        [Fact]
        public void FailedCall_CarriesServerStatus()
        {
            LogOn();
            FuncResult<ObjItemBase> missing = Call(new APIGetFolderDetail(@"\no such folder"));
            Assert.False(missing.Result);
            Assert.Equal(3, missing.status);

            // Replaces the session with an id the server never issued, so the next request fails
            // with status 1.
            WellaNoSystem.Instance.SessionID = "lapsed";
            FuncResult<ObjItemBase> lapsed = Call(new APIGetFolderDetail(@"\"));
            Assert.False(lapsed.Result);
            Assert.Equal(1, lapsed.status);
        }

        /// <summary>
        /// Logon gives the customer (a refused one leaves the session alone), the device check
        /// tells another device apart, and the balance counts the stored bytes.
        /// </summary>
        [Fact]
        public void Logon_Refusal_DeviceCheck_AndBalance()
        {
            // The session id is preset so the test can show that the refused logon (status 2)
            // leaves it unchanged.
            WellaNoSystem.Instance.SessionID = "earlier";
            FuncResult<Customers> refused = Call(new APILogon_WebDAV(CloudServerFixture.User, "wrong", "dev-1", false, true));
            Assert.False(refused.Result);
            Assert.Equal(2, refused.status);
            Assert.Equal("earlier", WellaNoSystem.Instance.SessionID);

            FuncResult<Customers> logon = Call(new APILogon_WebDAV(CloudServerFixture.User, CloudServerFixture.Password, "dev-1", false, true));
            string ses = logon.ObjValue.SesID;
            Assert.Equal(ses, WellaNoSystem.Instance.SessionID);
            Assert.Equal(CloudServerFixture.User, logon.ObjValue.Username);
            Assert.Equal("tester@localhost", logon.ObjValue.EmailAddress);
            Assert.True(logon.ObjValue.CustomerID > 0);

            Assert.True(Call(new APIVerifyDevice(ses, "dev-1")).ObjValue);
            // Same session but a device id other than the one used at logon: the test expects
            // status 2 and a non-empty description.
            FuncResult<bool> other = Call(new APIVerifyDevice(ses, "dev-2"));
            Assert.Equal(2, other.status);
            Assert.False(string.IsNullOrEmpty(other.Description));

            // The fixture's user folder starts empty in each test, so this 5-byte file is all that
            // is stored and UsedSpace must be exactly 5.
            File.WriteAllText(Path.Combine(server.UserFolder, "x.txt"), "12345");
            AccountBalance balance = Call(new APIGetAccountBalance(true)).ObjValue;
            Assert.Equal(5, balance.UsedSpace);
            Assert.True(balance.TotalSpace > balance.UsedSpace && balance.TotalDownload > 0);
        }

        /// <summary>
        /// A new folder (a second one of the same name is refused), its child count, and times and
        /// the hidden flag set on a file read back through APIUtil's detail helpers.
        /// </summary>
        [Fact]
        public void NewFolder_ChildCount_AndAttributesReadBack()
        {
            LogOn();
            // The parent is given only as a path; "\" is the root of the user's space.
            var root = new ObjItem { ObjPath = @"\" };
            Assert.True(Call(new APINewEditFolder(root, "docs")).Result);
            Assert.Equal(5, Call(new APINewEditFolder(root, "docs")).status);
            ObjItemBase folder = new CloudAPIUtil().GetFolderDetail(@"\docs").ObjValue;
            Assert.Equal(ObjItemType.Folder, folder.ObjType);
            Assert.Equal(@"\docs", folder.ObjPath);

            File.WriteAllText(Path.Combine(server.UserFolder, "docs", "a.txt"), "abc");
            Assert.Equal(1, Call(new APIGetChildCount(@"\docs")).ObjValue);

            // Both times are UTC. The values read back are converted with ToUniversalTime before
            // comparing, so the local time zone of the machine does not affect equality.
            DateTime made = new DateTime(2023, 1, 2, 3, 4, 5, DateTimeKind.Utc), changed = new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            Assert.True(Call(new APIUpdateFileAttributes(@"\docs\a.txt", made, changed, true)).Result);
            ObjItemBase file = new CloudAPIUtil().GetFileDetail(@"\docs\a.txt").ObjValue;
            Assert.Equal(made, file.CreateTime.ToUniversalTime());
            Assert.Equal(changed, file.ModifyTime.ToUniversalTime());
            // The hidden flag passed as true reads back as an Attributes value of 2.
            Assert.Equal(2, file.Attributes);
        }

        /// <summary>
        /// Search with a name pattern, a modify-time window and full-text words; the full-text check
        /// of the folder says supported.
        /// </summary>
        [Fact]
        public void Search_WithFilters_AndFullTextCheck()
        {
            LogOn();
            string dir = Path.Combine(server.UserFolder, "s");
            Directory.CreateDirectory(dir);
            DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), recent = new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc);
            // The *.txt pattern matches all three files. old.txt holds "budget" but falls outside
            // the modify-time window, and other.txt is inside the window without the word. Only
            // new.txt passes both filters, so exactly one hit is expected.
            foreach (var f in new[] { Tuple.Create("old.txt", "budget", old), Tuple.Create("new.txt", "budget", recent), Tuple.Create("other.txt", "nothing", recent) })
            {
                File.WriteAllText(Path.Combine(dir, f.Item1), f.Item2);
                File.SetLastWriteTimeUtc(Path.Combine(dir, f.Item1), f.Item3);
            }
            var info = new SearchConditionInfo
            {
                SearchFolderPath = @"\s", SearchName = "*.txt", StrSearchContext = "budget", IsFilterTime = true,
                ModifyTimeStart = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), ModifyTimeEnd = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            };
            FuncResult<List<SearchResultInfo>> found = Call(new APIGetSearchResultList(info));
            Assert.True(found.Result, found.Description);
            SearchResultInfo hit = Assert.Single(found.ObjValue);
            Assert.Equal(@"\s\new.txt", hit.ObjPath);
            Assert.False(hit.IsFolder);
            Assert.Equal(recent, hit.ModifyTime.ToUniversalTime());

            FuncResult<bool> fullText = new CloudAPIUtil().CheckShareUserSupportFullTextSearch(@"\s");
            Assert.True(fullText.Result && fullText.ObjValue, fullText.Description);
        }

        /// <summary>
        /// A link made by APIUtil.CreateALink serves the file; a share with a group member shows in
        /// the owner's list and, asked by the member with a lapsed session, APIUtil logs on again
        /// and answers it.
        /// </summary>
        [Fact]
        public void Link_ShareList_AndShareInfoAfterLapsedSession()
        {
            // The owner's session id is kept to build the raw share URL below and to compare
            // against at the end.
            string ses = LogOn();
            Directory.CreateDirectory(Path.Combine(server.UserFolder, "team"));
            File.WriteAllText(Path.Combine(server.UserFolder, "team", "a.txt"), "linked");
            FuncResult<ALinkInfo> link = new CloudAPIUtil().CreateALink(@"\team\a.txt");
            Assert.True(link.Result, link.Description);
            // The owner's group is expected to hold exactly one member, the fixture's other user,
            // whose name is then used as the share target.
            GroupMemberInfo member = Assert.Single(Call(new APIGetGroupMembers(ses)).ObjValue);
            Assert.Equal(CloudServerFixture.OtherUser, member.UserName);
            Assert.Equal("other@localhost", member.EmailAddress);
            using (var web = new WebClient())
            {
                Assert.Equal("linked", web.DownloadString(link.ObjValue.ShareURL));
                // The share is created by a direct HTTP GET. %5C is the URL-encoded backslash, so
                // folderPath is \team, and permission 7 is what the share info must return later.
                web.DownloadString("http://" + server.Host + "/api/share.aspx?sesID=" + ses + "&folderPath=%5Cteam&shareName=team&users=" + member.UserName + "&permissionID=7");
            }

            // An empty filter lists all of the owner's shares; only the one just made exists.
            ShareListDetail mine = Assert.Single(new CloudAPIUtil().APIGetShareListDetail("").ObjValue);
            Assert.Equal("team", mine.ShareName);
            Assert.Equal(@"\team", mine.ObjPath);
            Assert.Equal(CloudServerFixture.OtherUser, mine.toUsers);

            // _deviceID is set on the shared APIUtil.Instance, so the new APIUtil object below
            // asks as device dev-2.
            CloudAPIUtil.Instance._deviceID = "dev-2";
            FuncResult<ShareListDetail> info = new CloudAPIUtil().APIGetShareMoreInfo(mine.ShareID, CloudServerFixture.OtherUser, CloudServerFixture.OtherPassword, "lapsed");
            Assert.True(info.Result, info.Description);
            // For the member, the shared folder is reported under the owner's name, in the form
            // \\owner\team.
            Assert.Equal(@"\\" + CloudServerFixture.User + @"\team", info.ObjValue.ObjPath);
            Assert.Equal(7, info.ObjValue.permissionID);
            // After the new logon, the session held in WellaNoSystem is expected to equal the id
            // from the first logon.
            Assert.Equal(ses, WellaNoSystem.Instance.SessionID);
        }

        /// <summary>
        /// The update check names the newest build and a working download; a support mail reaches
        /// the server's mail store.
        /// </summary>
        [Fact]
        public void UpdateCheck_AndSendEmail()
        {
            LogOn();
            // Update packages are files named by version under Root/.server/updates/{channel}.
            // With 2.0.9 and 2.1.0 present, 2.1.0 must be picked, and its URL must serve "new",
            // the content of that file.
            string updates = Path.Combine(server.Root, ".server", "updates", "stable");
            Directory.CreateDirectory(updates);
            File.WriteAllText(Path.Combine(updates, "2.0.9.msi"), "old");
            File.WriteAllText(Path.Combine(updates, "2.1.0.msi"), "new");
            WebDAVUpdateModel update = Call(new API_UpdateWebDAV("stable")).ObjValue;
            Assert.Equal("2.1.0", update.Version);
            using (var web = new WebClient())
                Assert.Equal("new", web.DownloadString(update.DownloadUrl));

            // The body contains '&', and mail.log must show it unchanged, so the body is not cut
            // at that character.
            Assert.True(Call(new APISendEmail("support@example.com", "Help", "line 1 & more")).Result);
            Assert.Contains("to=support@example.com subject=Help body=line 1 & more", File.ReadAllText(Path.Combine(server.Root, ".server", "mail.log")));
        }

        /// <summary>
        /// The password panel's calls: compare the WebDAV password, set it (old one given), change it,
        /// and log on with the result.
        /// </summary>
        [Fact]
        public void ComparePassword_SetIt_ChangeIt()
        {
            LogOn();
            Assert.True(Call(new API_ComparePassword(CloudServerFixture.Password, EnumPasswordType.Password4WebDAV)).Result);
            Assert.Equal(2, Call(new API_ComparePassword("wrong", EnumPasswordType.Password4WebDAV)).status);

            // The new WebDAV password is set with the current one passed as the old password; the
            // compare that follows confirms "second" is now accepted.
            Assert.True(Call(new API_UpdateAccountSecurityPassword("second", CloudServerFixture.Password, EnumPasswordType.Password4WebDAV)).Result);
            Assert.True(Call(new API_ComparePassword("second", EnumPasswordType.Password4WebDAV)).Result);

            // The Customers object carries the current password "second" alongside the customer
            // id. The logon that follows succeeds only with "third", which shows the change took
            // effect.
            var customer = new Customers { CustomerID = 1000, Password = "second" };
            FuncResult<bool> changed = Call(new APIChangePassword("third", customer));
            Assert.True(changed.Result, changed.Description);
            Assert.True(Call(new APILogon_WebDAV(CloudServerFixture.User, "third", "dev-1", false, false)).Result);
        }
    }
}
