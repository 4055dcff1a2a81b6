using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Deletes a file, or a folder with everything in it. Status 3 = not found, 4 = locked by
    /// another user.
    /// </summary>
    public class APIDelete : APIBase<bool>
    {
        string path;
        bool isFolder;

        public APIDelete(string path, bool isFolder)
        {
            this.path = path;
            this.isFolder = isFolder;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_Delete);
            url += "&path=" + UriUtil.EscapeDataString(path) + "&isFolder=" + (isFolder ? "true" : "false");
            BeginSendRequest(url, "");
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
