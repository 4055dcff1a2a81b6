using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The cloud API classes of 008 against the stand-in cloud server.
    /// </summary>
    public class APILibraryTests : IDisposable
    {
        readonly CloudServerFixture server = new CloudServerFixture();

        public void Dispose()
        {
            server.Dispose();
        }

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

            FuncResult<List<ObjItemBase>> list = Call(new APIGetFileFolderList(@"\t", APIGetFileFolderList.LIST_ALL, false, 0));

            Assert.True(list.Result, list.Description);
            Assert.Equal((int)Defobjstatus.OK, list.status);
            var byName = list.ObjValue.ToDictionary(i => i.ObjName);
            Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, byName.Keys.OrderBy(n => n));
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

            WellaNoSystem.Instance.SessionID = "lapsed";
            FuncResult<ObjItemBase> lapsed = Call(new APIGetFolderDetail(@"\"));
            Assert.False(lapsed.Result);
            Assert.Equal(1, lapsed.status);
        }

        /// <summary>
        /// What the proxy does with a file: upload with times, read back a byte range, lock it.
        /// </summary>
        [Fact]
        public void Upload_ThenRangedDownload_AndLock()
        {
            LogOn();
            Directory.CreateDirectory(Path.Combine(server.UserFolder, "t"));
            DateTime modified = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var file = new UploadFileInfo
            {
                FileName = "f.bin",
                FileStreamReader = new MemoryStream(new byte[] { 10, 11, 12, 13, 14, 15, 16 }),
                Filesize = 7,
                CreateTime = modified,
                ModifyTime = modified
            };
            long reported = 0;
            FuncResult<long> up = Call(new APIUpload(@"\t", new List<UploadFileInfo> { file }, p => reported = p.DoneSize, true));
            Assert.True(up.Result, up.Description);
            Assert.Equal(7, reported);

            FuncResult<ObjItemBase> detail = Call(new APIGetFileDetail(@"\t\f.bin"));
            Assert.Equal(7, detail.ObjValue.ObjSize);
            Assert.Equal(modified, detail.ObjValue.ModifyTime.ToUniversalTime());

            FuncResult<Stream> down = Call(new APIDownload(@"\t\f.bin", 2, 3));
            Assert.True(down.Result, down.Description);
            using (var ms = new MemoryStream())
            {
                down.ObjValue.CopyTo(ms);
                down.ObjValue.Dispose();
                Assert.Equal(new byte[] { 12, 13, 14 }, ms.ToArray());
            }

            FuncResult<LockItemInfo> locked = Call(new APIEditLockPathList("lock", @"\t\f.bin", "W", "E", 600, "", "", "true"));
            Assert.True(locked.Result, locked.Description);
            Assert.False(string.IsNullOrEmpty(locked.ObjValue.LockToken));
            Assert.True(locked.ObjValue.ExpirationTime > locked.ObjValue.LockTime);
            Assert.True(Call(new APIEditLockPathList("unlock", @"\t\f.bin", "W", "E", 0, "", "", "true")).Result);
        }
    }
}
