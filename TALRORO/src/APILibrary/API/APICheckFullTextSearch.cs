/*
 * Asks the server whether full-text search works under a cloud path and reports through
 * ActionCallback. EndRequestToServer runs the shared completion without its callback, then turns
 * status 2, which that completion counts as a failure, into a success with ObjValue false; status
 * 0 goes through GetValueFromServer, which sets ObjValue true.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Whether full-text search works under cloudPath (the owner of a share decides). Both answers
    /// are a success: status 0 = supported, 2 = not.
    /// </summary>
    public class APICheckFullTextSearch : APIBase<bool>
    {
        string cloudPath;

        public APICheckFullTextSearch(string cloudPath)
        {
            this.cloudPath = cloudPath;
        }

        public override void SendRequestToServer()
        {
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_CheckFullTextSearch) + "&path=" + UriUtil.EscapeDataString(cloudPath), "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> fres = new FuncResult<bool>();
            // bCallback is false so the callback runs once, after the status 2 rewrite below.
            endRequestToServer(fRet, fres, false);
            if (fres.status == 2)
            {
                fres.Result = true;
                fres.ObjValue = false;
            }
            ActionCallback?.Invoke(fres);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
