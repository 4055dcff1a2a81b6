using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TALRORO.Common.Util;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CloudStorageProvider against the stand-in cloud server: listing, ranged and cached
    /// downloads, and an upload through the background queue.
    /// </summary>
    [Collection("CloudServer")]
    public class StorageProviderTests : IClassFixture<CloudServerFixture>
    {
        private const long CustID = 4242;
        private readonly CloudServerFixture cloud;
        private readonly CloudStorageProvider provider;

        public StorageProviderTests(CloudServerFixture cloud)
        {
            this.cloud = cloud;
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(WebDAVCacheDir.ENV_CACHE_ROOT)))
                Environment.SetEnvironmentVariable(WebDAVCacheDir.ENV_CACHE_ROOT, Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N")));
            cloud.LogOn();
            Directory.CreateDirectory(Path.Combine(cloud.UserFolder, "Docs"));
            File.WriteAllText(Path.Combine(cloud.UserFolder, "Docs", "digits.txt"), "0123456789");
            File.WriteAllText(Path.Combine(cloud.UserFolder, "Docs", "b.txt"), "b");
            provider = new CloudStorageProvider(CustID);
        }

        private static string ReadAll(Stream stream)
        {
            using (stream)
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public void ListsFolderWithServerPaths()
        {
            var list = provider.GetSubFileFolderList("/Docs", false, 0, 0);

            Assert.Equal(new[] { "b.txt", "digits.txt" }, list.Select(i => i.ObjName).OrderBy(n => n).ToArray());
            Assert.Equal(@"\Docs\digits.txt", list.Single(i => i.ObjName == "digits.txt").ObjPath);
            Assert.Equal(2, provider.GetFileFolderCount("/Docs"));
        }

        [Fact]
        public void GetsRangeThenWholeFileFillsCache()
        {
            ObjItem obj = provider.GetInfo("/Docs/digits.txt", true);
            Assert.Equal(10, obj.ObjSize);

            Stream range = provider.Get(obj, 2, 4);
            Assert.Equal(4, range.Length);
            Assert.Equal("2345", ReadAll(range));
            Assert.False(provider.GetCacheFileInfo(obj).Exists);

            Assert.Equal("0123456789", ReadAll(provider.Get(obj, 0, 0)));
            Assert.True(provider.GetCacheFileInfo(obj).Exists);
            Assert.IsType<CustFileStream>(provider.Get(obj, 0, 0));
        }

        [Fact]
        public void PutIsPendingThenUploadedByQueue()
        {
            Directory.CreateDirectory(Path.Combine(cloud.UserFolder, "Up"));
            Assert.True(provider.Put("/Up/new.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello")), null));
            ObjItem obj = provider.GetInfo("/Up/new.txt", false);
            Assert.Equal(SyncStatus.Pending, obj.SyncStatus);
            Assert.Equal(5, obj.ObjSize);
            Assert.Equal("hello", ReadAll(provider.Get(obj, 0, 0)));

            for (int i = 0; i < 100 && obj.SyncStatus != SyncStatus.Synced; i++)
            {
                Thread.Sleep(100);
                obj = provider.GetInfo("/Up/new.txt", false);
            }
            Assert.Equal(SyncStatus.Synced, obj.SyncStatus);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(cloud.UserFolder, "Up", "new.txt")));
            Assert.True(provider.GetCacheFileInfo(obj).Exists);
        }

        [Fact]
        public void LockIsRecordedAndUnlockReleasesIt()
        {
            var lockInfo = new WebDAVProxyCore.CommandHandler.Entity.LockInfo { ExpirationInSecond = 300 };
            Assert.True(provider.TrytoLockfileByPath("/Docs/b.txt", lockInfo));
            Assert.False(string.IsNullOrEmpty(lockInfo.LockToken));
            Assert.Equal(lockInfo.LockToken, provider.GetLock("/Docs/b.txt", false).LockToken);

            provider.UnLock("/Docs/b.txt", lockInfo.LockToken);
            Assert.Null(provider.GetLock("/Docs/b.txt", false));
        }

        [Fact]
        public void CacheCleanerSparesUploadsAndNonCacheFiles()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sd-" + Guid.NewGuid().ToString("N"), "LocalCache", CustID.ToString(), "My Storage", "A");
            Directory.CreateDirectory(folder);
            string cached = Path.Combine(folder, "x.txt"), other = Path.Combine(folder, "y.txt"), db = Path.Combine(folder, "..", "..", "..", "data.sqlite");
            string upload = cached + ".0a1b.upload";
            foreach (string f in new[] { cached, other, upload, db })
                File.WriteAllText(f, "1");
            var uploads = new System.Collections.Generic.List<string> { upload };

            Assert.False(new SafeDeleteCacheFile(cached, CustID, null, null, false).AllowToDelete(uploads));
            Assert.False(new SafeDeleteCacheFile(upload, CustID, null, null, true).AllowToDelete(uploads));
            Assert.False(new SafeDeleteCacheFile(Path.GetFullPath(db)).AllowToDelete());
            Assert.True(new SafeDeleteCacheFile(other, CustID, null, null, false).AllowToDelete(uploads));
        }

        [Fact]
        public void LongNamesAreShortenedAndRestored()
        {
            string folder = "/" + new string('f', 150);
            string longName = new string('n', 120) + ".docx";
            var list = new System.Collections.Generic.List<ObjItem> { new ObjItem { ObjName = longName, ObjType = ObjItemType.File }, new ObjItem { ObjName = "short.txt", ObjType = ObjItemType.File } };
            string cloudFolder = provider.GetCloudFullPath(folder);

            Assert.True(ShortNamePathUtil.NeedShortenFiles(folder, list));
            ShortNamePathUtil.ShortenObjItemList(list, folder, cloudFolder);

            string shortName = list[0].ObjName;
            Assert.Equal("NNNNNN~1.DOCX", shortName);
            Assert.Equal("short.txt", list[1].ObjName);
            string requestPath = folder + "/" + shortName;
            Assert.Equal(folder + "/" + longName, ShortNamePathUtil.RestoreShortPathWebDav(requestPath, provider.GetCloudFullPath(requestPath)));
        }

        [Fact]
        public void MissingPathIsNull()
        {
            Assert.Null(provider.GetInfo("/Docs/none.txt", false));
            Assert.Null(provider.GetInfo("/NoFolder/a.txt", true));
        }
    }
}
