/*
 * Asks for the newest client version on a release channel ("stable" by default). It returns the
 * version text and the download URL as a WebDAVUpdateModel.
 */
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Latest client version of a release channel ("stable") and where to download it.
    /// </summary>
    public class API_UpdateWebDAV : APIBase<WebDAVUpdateModel>
    {
        string version;

        public API_UpdateWebDAV(string version = "stable")
        {
            this.version = version;
        }

        public override void SendRequestToServer()
        {
            // The channel name is URL-escaped and sent with the current session.
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_UpdateWebDAV) + "&version=" + UriUtil.EscapeDataString(version), "");
        }

        protected override void GetValueFromServer(FuncResult<WebDAVUpdateModel> fres)
        {
            base.GetValueFromServer(fres);
            WebDAVUpdateModel model = new WebDAVUpdateModel();
            // Both fields come through GetMapValue, so whatever it yields for a missing key passes
            // through unchanged.
            model.Version = GetMapValue("RETURN_VERSION");
            model.DownloadUrl = GetMapValue("RETURN_DOWNLOADURL");
            fres.ObjValue = model;
        }
    }
}
