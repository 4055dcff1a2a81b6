using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TALRORO.Common.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using Xunit;

namespace Tests
{
    [Collection("SessionSettings")]
    public class SQLiteClientTests
    {
        /// <summary>
        /// A lock row for the server path of a file on a mapped drive comes back as the lock type
        /// the overlay icons show. Mono has no drive letters: "Q:/..." is folder "Q:" in the cwd.
        /// </summary>
        [Fact]
        public void LockRow_ReadBackAsLockTypeOfLocalPath()
        {
            string root = CommonTests.EnsureCacheRoot();
            File.WriteAllText(Path.Combine(root, SSIDManager.WindowSSID + "Settings.bin.ini"), "LoginUserName=alice\r\nCustomerID=7315\r\n");
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            File.WriteAllText(Path.Combine(root, "Data", "7315DriveRecord.xml"),
                "<Drives><Drive><DriveLetter>Q</DriveLetter><DriveName>Cloud</DriveName><CloudPath>\\</CloudPath></Drive></Drives>");
            string localPath = "Q:/Locked.txt";
            Directory.CreateDirectory("Q:");
            File.WriteAllText(localPath, "x");

            // The path lookup sets the process-wide customer (as in the shell extension); put it back after.
            var customer = TALRORO.Common.WellaNoSystem.Instance.Customer;
            try
            {
                // The tray app opens the shell database (and so creates its file) before any lock is kept.
                Assert.NotNull(DBShareFileWriterHelper.InstanceShareFileWriter);
                var lockDB = new LockCloudFileDB();
                lockDB.CreateTable();
                lockDB.DeletePath("\\locked.txt", 7315);
                Assert.Equal(LockCloudFileDB.ENUM_LOCK_TYPE.defaultType, lockDB.GetLockType(localPath));

                lockDB.Insert(new LockFileInfo { ServerPath = "\\locked.txt", LockOwner = "bob", LockBy = "bob", LockTime = DateTime.Now, ExpirationTime = DateTime.Now.AddHours(1), CusID = 7315 });
                Assert.Equal(LockCloudFileDB.ENUM_LOCK_TYPE.lockByOther, lockDB.GetLockType(localPath));
                Assert.Equal("bob", LockCloudFileDBHelper.Instance.GetLockListWithPath("\\locked.txt", 7315).LockBy);
            }
            finally
            {
                TALRORO.Common.WellaNoSystem.Instance.Customer = customer;
            }
        }

        /// <summary>
        /// Items added to the metadata cache are found again by path, name pattern, size range and
        /// modify-time range (the proxy's local search).
        /// </summary>
        [Fact]
        public void MetadataCache_AddThenSearchByConditions()
        {
            CommonTests.EnsureCacheRoot();
            long custID = 8000 + DateTime.Now.Millisecond;
            var db = new DBObjItem(custID);
            Func<string, long, DateTime, ObjItemBase> item = (path, size, modified) => new ObjItemBase
            {
                ObjPath = path, ObjName = Path.GetFileName(path.Replace('\\', '/')), ObjSize = size, ObjType = 1,
                CreateTime = modified, ModifyTime = modified, RefTime = DateTime.Now, Uid = custID
            };
            bool added = false;
            db.AddDBObjItems(new List<ObjItemBase>
            {
                item("\\Docs\\Report 2024.txt", 500, new DateTime(2024, 5, 1, 10, 0, 0)),
                item("\\Docs\\Report 2020.txt", 500, new DateTime(2020, 5, 1, 10, 0, 0)),
                item("\\Docs\\Report big.txt", 50000, new DateTime(2024, 5, 1, 10, 0, 0)),
                item("\\Docs\\Notes.txt", 500, new DateTime(2024, 5, 1, 10, 0, 0)),
                item("\\Other\\Report.txt", 500, new DateTime(2024, 5, 1, 10, 0, 0)),
            }, r => added = r.Result);
            Assert.True(added);

            List<ObjItemBase> found = null;
            db.GetObjItmesByConditions("\\docs", "rep*", 100, 10000, "2024-01-01 00:00:00.000", "2024-12-31 23:59:59.999", r => found = r.ObjValue);
            Assert.Equal(new[] { "\\Docs\\Report 2024.txt" }, found.Select(o => o.ObjPath).ToArray());
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), found[0].ModifyTime);
            db.Close();
        }
    }
}
