using System;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Sets the times and the hidden flag of a file or folder. A time left at DateTime.MinValue is
    /// sent empty and kept by the server. Status 3 = not found.
    /// </summary>
    public class APIUpdateFileAttributes : APIBase<bool>
    {
        string path;
        DateTime createTime;
        DateTime modifyTime;
        bool hidden;

        public APIUpdateFileAttributes(string path, DateTime createTime, DateTime modifyTime, bool hidden)
        {
            this.path = path;
            this.createTime = createTime;
            this.modifyTime = modifyTime;
            this.hidden = hidden;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_UpdateFileAttributes);
            url += string.Format("&path={0}&createTime={1}&modifyTime={2}&hidden={3}", UriUtil.EscapeDataString(path),
                createTime == DateTime.MinValue ? "" : UriUtil.EscapeDataString(createTime.DateToUTCStringFull()),
                modifyTime == DateTime.MinValue ? "" : UriUtil.EscapeDataString(modifyTime.DateToUTCStringFull()),
                hidden ? "true" : "false");
            BeginSendRequest(url, "");
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
