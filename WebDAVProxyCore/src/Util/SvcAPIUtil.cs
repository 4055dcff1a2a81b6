using System;
using System.Collections.Generic;
using System.IO;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Cloud API calls of the service for one customer. Each call runs under the session of that
    /// customer's ConstructDataSet (logging on when it has none); status 1 (session lapsed) logs
    /// on again and repeats the call, at most maxAccessCount times.
    /// </summary>
    public class SvcAPIUtil
    {
        private const int maxAccessCount = 3;
        private long custID;

        public SvcAPIUtil(long custID)
        {
            this.custID = custID;
        }

        private void UseSession(bool renew)
        {
            ConstructDataSet dataSet = ConstructDataSet.GetDataSetByCustomerID(custID);
            if (dataSet != null)
            {
                if (renew)
                    dataSet.sessionID = "";
                if (string.IsNullOrEmpty(dataSet.sessionID))
                    dataSet.login();
            }
            // a customer with no session (no logon, or a refused one) calls with none
            WellaNoSystem.Instance.SessionID = dataSet?.sessionID ?? "";
        }

        /// <summary>
        /// The API classes finish (callback run) before SendRequestToServer returns. A call that
        /// never answers gives status -1.
        /// </summary>
        private FuncResult<T> Call<T>(Func<APIBase<T>> createApi)
        {
            FuncResult<T> result = null;
            for (int times = 0; ; times++)
            {
                UseSession(times > 0);
                result = null;
                APIBase<T> api = createApi();
                api.ActionCallback = (FuncResult<T> ret) => { result = ret; };
                api.SendRequestToServer();
                if (result == null)
                    result = new FuncResult<T>() { Result = false, status = -1 };
                if (result.status != 1 || times >= maxAccessCount || ConstructDataSet.GetDataSetByCustomerID(custID) == null)
                    return result;
            }
        }

        public FuncResult<LockItemInfo> APIEditLockUnlockFileEx(string action, string path, string lockType, string lockScope, int timeoutSec, string share, string permission, string flag)
        {
            return Call(() => new APIEditLockPathList(action, path, lockType, lockScope, timeoutSec, share, permission, flag));
        }

        /// <summary>
        /// isFolder tells which detail call to make first; the other follows when the first says
        /// "not found" (status 3).
        /// </summary>
        public FuncResult<ObjItemBase> GetDetail(string path, bool isFolder)
        {
            FuncResult<ObjItemBase> result = isFolder ? Call<ObjItemBase>(() => new APIGetFolderDetail(path)) : Call<ObjItemBase>(() => new APIGetFileDetail(path));
            if (result.status == 3)
                result = isFolder ? Call<ObjItemBase>(() => new APIGetFileDetail(path)) : Call<ObjItemBase>(() => new APIGetFolderDetail(path));
            return result;
        }

        /// <summary>
        /// pageSize 0 lists every child.
        /// </summary>
        public FuncResult<List<ObjItemBase>> GetList(string path, bool virtualGroup, int offset, int pageSize)
        {
            return Call(() => new APIGetFileFolderList(path, APIGetFileFolderList.LIST_ALL, virtualGroup, offset, pageSize));
        }

        public FuncResult<int> GetChildCount(string path)
        {
            return Call(() => new APIGetChildCount(path));
        }

        /// <summary>
        /// length 0 = from start to the end. ObjValue is the open reply stream.
        /// </summary>
        public FuncResult<Stream> Download(string path, long start, long length)
        {
            return Call(() => new APIDownload(path, start, length));
        }

        public FuncResult<long> Upload(string parentPath, UploadFileInfo file, Action<ProgressInfo> progress)
        {
            return Call(() => new APIUpload(parentPath, new List<UploadFileInfo>() { file }, progress, true));
        }

        public FuncResult<bool> UpdateFileAttributes(string path, DateTime created, DateTime modified, bool hidden)
        {
            return Call(() => new APIUpdateFileAttributes(path, created, modified, hidden));
        }

        /// <summary>
        /// Lists the folder from the server into the local cache; changed tells whether the
        /// children (names, sizes, times) differ from what the cache held.
        /// </summary>
        public void RefreshListFromServer(string path, out bool changed)
        {
            changed = false;
            string folderPath = path.Replace("/", "\\");
            FuncResult<List<ObjItemBase>> fres = GetList(folderPath, false, 0, 0);
            if (!fres.Result || fres.ObjValue == null)
                return;
            DBUtil dbUtil = DBUtil.GetInstance(custID);
            FuncResult<List<ObjItemBase>> cached = dbUtil.GetSubItems(folderPath, 0, 0);
            HashSet<string> before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (cached.ObjValue != null)
            {
                foreach (ObjItemBase item in cached.ObjValue)
                    before.Add(item.ObjName + "|" + item.ObjSize + "|" + item.ModifyTime.ToString("yyyyMMddHHmmss"));
            }
            changed = before.Count != fres.ObjValue.Count;
            foreach (ObjItemBase item in fres.ObjValue)
            {
                if (!before.Contains(item.ObjName + "|" + item.ObjSize + "|" + item.ModifyTime.ToString("yyyyMMddHHmmss")))
                    changed = true;
            }
            ObjItemBase folder = dbUtil.GetObjItemByPathSync(folderPath).ObjValue
                ?? new ObjItemBase() { ObjPath = folderPath, ObjName = Utility.GetThisName(folderPath), ObjType = ObjItemType.Folder };
            dbUtil.SaveFolderList(folder, fres.ObjValue);
        }
    }
}
