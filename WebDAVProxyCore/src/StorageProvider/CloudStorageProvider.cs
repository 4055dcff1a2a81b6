using System;
using System.Collections.Generic;
using System.IO;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.StorageProvider
{
    /// <summary>
    /// The cloud account of one customer as WebDAV storage. Metadata comes from the cloud API
    /// and is kept in the local SQLite cache (DBUtil), which also answers while the cloud cannot
    /// be reached; file contents are cached under LocalCache\&lt;custID&gt;. Uploads are written
    /// to a ".upload" file, marked pending in the cache and sent by QueueThread.
    /// </summary>
    public class CloudStorageProvider : IStorageProvider
    {
        /// <summary>
        /// Status the API classes give when the server says "not found".
        /// </summary>
        private const int STATUS_NOT_FOUND = 3;
        private long custID;
        private SvcAPIUtil api;
        private DBUtil db;

        public CloudStorageProvider(long custID)
        {
            this.custID = custID;
            api = new SvcAPIUtil(custID);
            db = DBUtil.GetInstance(custID);
        }

        public string GetCloudFullPath(string path)
        {
            string cloudPath = (path ?? "").Replace("/", "\\");
            if (cloudPath.Length > 1 && cloudPath.EndsWith("\\"))
                cloudPath = cloudPath.Substring(0, cloudPath.Length - 1);
            return cloudPath.Length == 0 ? "\\" : cloudPath;
        }

        public string GetFullPath(string path)
        {
            return Utility.ConvertWellaNoSharePathToShortPath(GetCloudFullPath(path));
        }

        private static ObjItem ToObjItem(ObjItemBase item)
        {
            ObjItem obj;
            item.CopyTo(out obj);
            return obj;
        }

        public ObjItem GetInfo(string path, bool checkParent)
        {
            string fullPath = GetFullPath(path);
            if (checkParent && fullPath != "\\" && GetInfo(Utility.GetParentPath(path), false) == null)
                return null;

            ObjItemBase cached = db.GetObjItemByPathSync(fullPath)?.ObjValue;
            // A file waiting for upload is known only here.
            if (cached != null && cached.SyncStatus != SyncStatus.Synced)
                return ToObjItem(cached);

            if (fullPath == "\\")
                return new ObjItem() { ObjPath = "\\", ObjName = "My Storage", ObjType = ObjItemType.Folder, ObjID = 1, Permission = 7, ModifyTime = DateTime.Now, CreateTime = DateTime.Now, RefTime = DateTime.Now };

            FuncResult<ObjItemBase> fres = api.GetDetail(fullPath, cached == null || cached.ObjType == ObjItemType.Folder);
            if (fres.Result && fres.ObjValue != null)
            {
                db.SaveItem(fres.ObjValue);
                return ToObjItem(fres.ObjValue);
            }
            if (fres.status == STATUS_NOT_FOUND)
            {
                if (cached != null)
                    db.DeleteByPath(fullPath);
                return null;
            }
            // The cloud did not answer: the cached row stands in.
            LogUtil.LogInfo(string.Format("GetInfo {0}: cloud status {1}, cached={2}", fullPath, fres.status, cached != null));
            return cached == null ? null : ToObjItem(cached);
        }

        public CustFileInfo GetCacheFileInfo(ObjItem obj)
        {
            return LongFile.GetInfo(Utility.GetLocalPath(obj.ObjPath, custID));
        }

        /// <summary>
        /// A cache file with the cloud size and modify time is served from disk; otherwise the
        /// file is downloaded, and a whole-file download fills the cache on the way.
        /// </summary>
        public Stream Get(ObjItem obj, long start, long length)
        {
            string cacheFile = Utility.GetLocalPath(obj.ObjPath, custID);
            CustFileInfo cacheInfo = LongFile.GetInfo(cacheFile);
            long count = length > 0 ? length : obj.ObjSize - start;
            // A file still waiting for upload is read from its upload body.
            string uploadFile = obj.SyncStatus != SyncStatus.Synced ? QueueThread.Singleton.FindUploadFile(custID, obj.ObjPath) : null;
            if (uploadFile != null && LongFile.Exists(uploadFile))
                return OpenLocal(uploadFile, start, length, count, obj.ModifyTime);
            if (cacheInfo.Exists && cacheInfo.Size == obj.ObjSize && Utility.CompareTimeIgnoreMilliseconds(cacheInfo.LastModifyTime, obj.ModifyTime) == 0)
                return OpenLocal(cacheFile, start, length, count, obj.ModifyTime);

            FuncResult<Stream> fres = api.Download(obj.ObjPath, start, length);
            if (!fres.Result || fres.ObjValue == null)
            {
                LogUtil.LogError(string.Format("Download {0} failed, status={1}, {2}", obj.ObjPath, fres.status, fres.Description));
                return null;
            }
            return new DFintermediaStream(fres.ObjValue, count, start == 0 && length == 0 ? cacheFile : null, obj.ModifyTime);
        }

        private static Stream OpenLocal(string file, long start, long length, long count, DateTime modifyTime)
        {
            CustFileStream fileStream = new CustFileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (start == 0 && length == 0)
                return fileStream;
            fileStream.Seek(start, SeekOrigin.Begin);
            return new DFintermediaStream(fileStream, count, null, modifyTime);
        }

        /// <summary>
        /// Keeps the body as "&lt;cache file&gt;.&lt;guid&gt;.upload", records the file as pending and
        /// queues the upload; the answer does not wait for the cloud.
        /// </summary>
        public bool Put(string path, Stream body, object option)
        {
            string fullPath = GetFullPath(path);
            string cacheFile = Utility.GetLocalPath(fullPath, custID);
            string uploadFile = cacheFile + "." + Guid.NewGuid().ToString("N") + ".upload";
            long size = 0;
            try
            {
                using (FileStream output = LongFile.Open(uploadFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[128 * 1024];
                    int read;
                    while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        size += read;
                    }
                }
            }
            catch (Exception)
            {
                // A body cut off by the client is not uploaded.
                Utility.DeleteFile(uploadFile);
                throw;
            }

            ObjItemBase existing = db.GetObjItemByPathSync(fullPath)?.ObjValue;
            DateTime now = DateTime.Now;
            ObjItemBase pending = new ObjItemBase()
            {
                ObjPath = fullPath,
                ObjName = Utility.GetThisName(fullPath),
                ObjType = ObjItemType.File,
                ObjSize = size,
                CreateTime = existing != null ? existing.CreateTime : now,
                ModifyTime = now,
                Permission = existing != null ? existing.Permission : 7,
                SyncStatus = SyncStatus.Pending
            };
            db.SaveItem(pending);
            QueueThread.Singleton.Enqueue(new QueueThread.UploadItem()
            {
                CustID = custID,
                CloudPath = fullPath,
                UploadFile = uploadFile,
                CacheFile = cacheFile,
                CreateTime = pending.CreateTime,
                ModifyTime = now
            });
            return true;
        }

        public void UpdateFile(string path, DateTime created, DateTime modified, bool hidden)
        {
            string fullPath = GetFullPath(path);
            FuncResult<bool> fres = api.UpdateFileAttributes(fullPath, created, modified, hidden);
            if (!fres.Result)
                LogUtil.LogError(string.Format("UpdateFile {0} failed, status={1}, {2}", fullPath, fres.status, fres.Description));
            // The next GetInfo reads the new times from the cloud.
            ObjItemBase cached = db.GetObjItemByPathSync(fullPath)?.ObjValue;
            if (cached != null && cached.SyncStatus == SyncStatus.Synced)
                db.DeleteByPath(fullPath);
        }

        public void UnLock(string path, string token)
        {
            string fullPath = GetFullPath(path);
            FuncResult<LockItemInfo> fres = api.APIEditLockUnlockFileEx("unlock", fullPath, "W", "E", 0, "", "", "true");
            LogUtil.LogInfo(string.Format("Unlock {0}: result={1}, status={2}", fullPath, fres.Result, fres.status));
            new LockManager(custID).Remove(fullPath);
        }

        public LockInfo GetLock(string path, bool lockdiscovery)
        {
            return new LockManager(custID).GetLockByFilePath(GetFullPath(path), lockdiscovery);
        }

        /// <summary>
        /// Takes (or, when this customer holds it already, refreshes) the cloud lock of path and
        /// records it in LockManager; lockInfo gets owner, token and expiry. False when the cloud
        /// refused (e.g. locked by someone else).
        /// </summary>
        public bool TrytoLockfileByPath(string path, LockInfo lockInfo)
        {
            string fullPath = GetFullPath(path);
            LockManager lockManager = new LockManager(custID);
            string action = lockManager.GetLockByFilePath(fullPath, false) != null ? "refresh" : "lock";
            FuncResult<LockItemInfo> fres = api.APIEditLockUnlockFileEx(action, fullPath, string.IsNullOrEmpty(lockInfo.LockType) ? "W" : lockInfo.LockType,
                string.IsNullOrEmpty(lockInfo.LockScope) ? "E" : lockInfo.LockScope, lockInfo.ExpirationInSecond, "", "", "true");
            if (!fres.Result || fres.ObjValue == null)
            {
                LogUtil.LogInfo(string.Format("Lock {0} ({1}) refused, status={2}", fullPath, action, fres.status));
                return false;
            }
            LockItemInfo item = fres.ObjValue;
            lockInfo.LockOwner = item.LockOwner;
            lockInfo.LockToken = item.LockToken;
            lockInfo.LockType = item.LockType;
            lockInfo.LockScope = item.LockScope;
            lockInfo.LockStartTime = item.LockTime.ToLocalTime();
            lockInfo.ExpirationInSecond = (int)(item.ExpirationTime - item.LockTime).TotalSeconds;
            return lockManager.AddorUpdate(fullPath, lockInfo);
        }

        public int GetFileFolderCount(string path)
        {
            string fullPath = GetFullPath(path);
            FuncResult<int> fres = api.GetChildCount(fullPath);
            if (fres.Result)
                return fres.ObjValue;
            return db.GetSubItemsCount(fullPath);
        }

        /// <summary>
        /// A whole listing (pageSize 0) refreshes the cache; pending uploads not yet in the
        /// cloud stay listed. Without the cloud, the cache answers.
        /// </summary>
        public List<ObjItem> GetSubFileFolderList(string path, bool virtualGroup, int pageSize, int offset)
        {
            string fullPath = GetFullPath(path);
            List<ObjItemBase> items;
            FuncResult<List<ObjItemBase>> fres = api.GetList(fullPath, virtualGroup, offset, pageSize);
            if (fres.Result && fres.ObjValue != null)
            {
                items = fres.ObjValue;
                if (pageSize == 0)
                {
                    List<ObjItemBase> pendings = db.GetSubItems(fullPath, 0, 0).ObjValue ?? new List<ObjItemBase>();
                    pendings = pendings.FindAll(p => p.SyncStatus != SyncStatus.Synced && !items.Exists(i => string.Equals(i.ObjName, p.ObjName, StringComparison.OrdinalIgnoreCase)));
                    ObjItemBase folder = db.GetObjItemByPathSync(fullPath)?.ObjValue
                        ?? new ObjItemBase() { ObjPath = fullPath, ObjName = Utility.GetThisName(fullPath) ?? "My Storage", ObjType = ObjItemType.Folder };
                    db.SaveFolderList(folder, items);
                    foreach (ObjItemBase pending in pendings)
                    {
                        db.SaveItem(pending);
                        items.Add(pending);
                    }
                }
            }
            else
            {
                LogUtil.LogInfo(string.Format("List {0}: cloud status {1}, using the cache", fullPath, fres.status));
                items = db.GetSubItems(fullPath, pageSize, offset).ObjValue ?? new List<ObjItemBase>();
            }
            return items.ConvertAll(ToObjItem);
        }
    }
}
