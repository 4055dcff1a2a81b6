/*
 * Asks how many entries sit directly in one folder and returns the RETURN_COUNT field of the reply
 * as an int.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Number of files and folders directly in a folder. Status 3 = not found.
    /// </summary>
    public class APIGetChildCount : APIBase<int>
    {
        string path;

        public APIGetChildCount(string path)
        {
            this.path = path;
        }

        public override void SendRequestToServer()
        {
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_GetChildCount) + "&path=" + UriUtil.EscapeDataString(path), "");
        }

        protected override void GetValueFromServer(FuncResult<int> fres)
        {
            base.GetValueFromServer(fres);
            // This reads mapResults by key directly, where most sibling calls use GetMapValue;
            // StrToInt falls back to 0.
            fres.ObjValue = StringUtil.StrToInt(mapResults["RETURN_COUNT"], 0);
        }
    }
}
