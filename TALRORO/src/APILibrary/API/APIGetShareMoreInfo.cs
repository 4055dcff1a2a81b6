using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// One share by ID, with a given session or (empty) the current one. Status 3 = no such share
    /// for this user.
    /// </summary>
    public class APIGetShareMoreInfo : APIBase<ShareListDetail>
    {
        long shareID;
        string sessionID;

        public APIGetShareMoreInfo(long shareID, string sessionID)
        {
            this.shareID = shareID;
            this.sessionID = sessionID;
        }

        public override void SendRequestToServer()
        {
            string url = string.IsNullOrEmpty(sessionID) ? GetBaseUrlWithSessionID(APIURLsPool.API_GetShareMoreInfo)
                : GetBaseUrlWithoutSessionID(APIURLsPool.API_GetShareMoreInfo) + "sesID=" + UriUtil.EscapeDataString(sessionID);
            BeginSendRequest(url + "&ShareID=" + shareID.ToString(), "");
        }

        protected override void GetValueFromServer(FuncResult<ShareListDetail> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = ReadShareListDetail(0);
        }
    }
}
