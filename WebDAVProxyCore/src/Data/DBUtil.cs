using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;

namespace WebDAVProxyCore.Data
{
    /// <summary>
    /// The local metadata cache of one customer (table TALRORO_FileFolders through DBObjItem):
    /// cloud paths with backslashes, children keyed by the hash of the lower-cased parent path.
    /// </summary>
    public class DBUtil
    {
        private static ConcurrentDictionary<long, DBUtil> instances = new ConcurrentDictionary<long, DBUtil>();
        private DBObjItem dbObjItem;
        private long custID;

        public DBUtil(long custID)
        {
            this.custID = custID;
            dbObjItem = new DBObjItem(custID);
        }

        public static DBUtil GetInstance(long custID)
        {
            return instances.GetOrAdd(custID, id => new DBUtil(id));
        }

        public static long GetParentID(string parentPath)
        {
            return parentPath.ToLower().GetHashCode();
        }

        public FuncResult<ObjItemBase> GetObjItemByPathSync(string path)
        {
            FuncResult<ObjItemBase> result = null;
            dbObjItem.SearchByPath(path, r => result = r);
            return result;
        }

        public FuncResult<List<ObjItemBase>> GetObjItmesByConditions(string folder, string name, int minSize, int maxSize, string timeStart, string timeEnd)
        {
            FuncResult<List<ObjItemBase>> result = null;
            dbObjItem.GetObjItmesByConditions(folder, name, minSize, maxSize, timeStart, timeEnd, r => result = r);
            return result;
        }

        /// <summary>
        /// Rows of this customer still waiting to be uploaded (SyncStatus &gt; 0).
        /// </summary>
        public FuncResult<List<ObjItemBase>> GetAllSyncItemsFromDB()
        {
            FuncResult<List<ObjItemBase>> result = dbObjItem.SearchBySyncStatus();
            if (result.ObjValue != null)
                result.ObjValue = result.ObjValue.FindAll(item => item.Uid == custID);
            return result;
        }

        public FuncResult<int> DeleteByPathWithStrict(string path)
        {
            return dbObjItem.DeleteByPathWithStrict(path);
        }

        /// <summary>
        /// Children of a folder, limit 0 = all.
        /// </summary>
        public FuncResult<List<ObjItemBase>> GetSubItems(string parentPath, int limit, int offset)
        {
            return dbObjItem.GetVirtulGroupItemByPathSync(parentPath, limit, offset);
        }

        public int GetSubItemsCount(string parentPath)
        {
            return dbObjItem.GetItemsCountByPath(parentPath);
        }

        /// <summary>
        /// Replaces the cached children of folder with the server's list (rows not in the list go).
        /// </summary>
        public void SaveFolderList(ObjItemBase folder, List<ObjItemBase> children)
        {
            SaveItem(folder);
            long parentID = GetParentID(folder.ObjPath);
            List<ObjItemBase> list = new List<ObjItemBase>() { folder };
            foreach (ObjItemBase child in children)
            {
                child.ParentID = parentID;
                child.Uid = custID;
                list.Add(child);
            }
            dbObjItem.MergeObjItems(list, folder.ObjPath);
        }

        /// <summary>
        /// Writes one row, replacing the row of the same path.
        /// </summary>
        public void SaveItem(ObjItemBase item)
        {
            item.Uid = custID;
            item.ParentID = GetParentID(TALRORO.Common.Util.FileSystemUtil.GetParnetFolderPath(item.ObjPath));
            item.RefTime = DateTime.Now;
            dbObjItem.DeleteByPath(item.ObjPath, null);
            dbObjItem.AddDBObjItem(item, null);
        }

        /// <summary>
        /// Empties the cache of this customer (EXECUTE CLEARDB).
        /// </summary>
        public void ClearDB()
        {
            dbObjItem.DeleteAllFileFolders(null);
        }

        public void DeleteByPath(string path)
        {
            dbObjItem.DeleteByPath(path, null);
        }
    }
}
