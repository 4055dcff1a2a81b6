using System.Collections.Generic;
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary
{
    /// <summary>
    /// Blocking forms of the API calls for callers without a callback. Each returns when the reply
    /// is in (APIBase completes before SendRequestToServer returns).
    /// </summary>
    public class APIUtil
    {
        public static readonly APIUtil Instance = new APIUtil();

        /// <summary>
        /// Device ID sent when a call has to log on again; set once on Instance.
        /// </summary>
        public string _deviceID = "";

        /// <summary>
        /// One share. Empty sessionID = the current session. When the given session has lapsed
        /// (status 1) and user and password are given, logs on with them and asks once more.
        /// </summary>
        public FuncResult<ShareListDetail> APIGetShareMoreInfo(long shareID, string user, string password, string sessionID)
        {
            FuncResult<ShareListDetail> result = Run(new APIGetShareMoreInfo(shareID, sessionID));
            if (result.status == 1 && !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
            {
                FuncResult<Customers> logon = Run(new APILogon_WebDAV(user, password, Instance._deviceID, true, false));
                if (logon.Result)
                {
                    result = Run(new APIGetShareMoreInfo(shareID, logon.ObjValue.SesID));
                }
            }
            return result;
        }

        public FuncResult<List<ShareListDetail>> APIGetShareListDetail(string sessionID)
        {
            return Run(new APIGetShareListDetail(sessionID));
        }

        /// <summary>
        /// Result true with status 0 (supported) or 2 (not).
        /// </summary>
        public FuncResult<bool> CheckShareUserSupportFullTextSearch(string cloudPath)
        {
            return Run(new APICheckFullTextSearch(cloudPath));
        }

        /// <summary>
        /// Publishes cloudPath and returns its link.
        /// </summary>
        public FuncResult<ALinkInfo> CreateALink(string cloudPath)
        {
            FuncResult<string> publish = Run(new APIGetPublishUrl(cloudPath));
            FuncResult<ALinkInfo> result = new FuncResult<ALinkInfo>();
            result.Result = publish.Result;
            result.status = publish.status;
            result.Description = publish.Description;
            if (publish.Result)
            {
                result.ObjValue = new ALinkInfo { ShareURL = publish.ObjValue };
            }
            return result;
        }

        public FuncResult<ObjItemBase> GetFolderDetail(string path)
        {
            return Run(new APIGetFolderDetail(path));
        }

        public FuncResult<ObjItemBase> GetFileDetail(string path)
        {
            return Run(new APIGetFileDetail(path));
        }

        private static FuncResult<T> Run<T>(APIBase<T> api)
        {
            FuncResult<T> result = null;
            api.ActionCallback += (ret) => result = ret;
            api.SendRequestToServer();
            return result ?? new FuncResult<T> { Description = DictUtil.GetResource("API.Error") };
        }
    }
}
