/*
 * Asks the server for the publish URL of a folder or file path. After endRequestToServer handles
 * the reply, GetValueFromServer returns the URL as the result string, read from RETURN_PUBLISHURL.
 */
using TALRORO.Common.Util;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    public class APIGetPublishUrl : APIBase<string>
    {
        string FolderFilePath = string.Empty;
        public APIGetPublishUrl(string aFolderFilePath)
        {
            this.FolderFilePath = aFolderFilePath;
        }

        public override void SendRequestToServer()
        {
            string url = "";
            url = GetBaseUrlWithSessionID(APIURLsPool.API_Publish, false);

            // The path is escaped so that spaces, & or = in it cannot break the query string.
            string strParam = string.Format("Path={0}", UriUtil.EscapeDataString(FolderFilePath));


            BeginSendRequest(url + "&" + strParam, "");
        }

        protected override void EndRequestToServer(TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<string> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = mapResults["RETURN_PUBLISHURL"];
        }
    }
}
