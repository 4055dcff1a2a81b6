/*
 * Lists every share of the account and turns each reply row into a ShareListDetail through
 * ReadShareListDetail. An explicit session ID, when given, replaces the stored session in the URL.
 */
using System.Collections.Generic;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Every share and publish of the account, its own and those received, with a given session or
    /// (empty) the current one.
    /// </summary>
    public class APIGetShareListDetail : APIBase<List<ShareListDetail>>
    {
        string sessionID;

        public APIGetShareListDetail(string sessionID)
        {
            this.sessionID = sessionID;
        }

        public override void SendRequestToServer()
        {
            // With a session given, sesID follows the session-less base URL with no leading '&'.
            // The logon and verify-device calls add their first parameter the same way.
            string url = string.IsNullOrEmpty(sessionID) ? GetBaseUrlWithSessionID(APIURLsPool.API_GetShareListDetail)
                : GetBaseUrlWithoutSessionID(APIURLsPool.API_GetShareListDetail) + "sesID=" + UriUtil.EscapeDataString(sessionID);
            BeginSendRequest(url, "");
        }

        protected override void GetValueFromServer(FuncResult<List<ShareListDetail>> fres)
        {
            base.GetValueFromServer(fres);
            List<ShareListDetail> list = new List<ShareListDetail>();
            // The RETURN_SHAREID column sets the row count.
            int count = GetItemCount("RETURN_SHAREID");
            for (int index = 0; index < count; index++)
            {
                list.Add(ReadShareListDetail(index));
            }
            fres.ObjValue = list;
        }
    }
}
