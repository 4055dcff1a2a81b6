using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Moves (renames) or copies a file or folder to destPath, the full new path. Status 3 =
    /// source not found, 4 = locked by another user, 5 = destination exists and overwrite is off.
    /// </summary>
    public class APIMoveCopy : APIBase<bool>
    {
        string srcPath;
        string destPath;
        bool isMove;
        bool overwrite;

        public APIMoveCopy(string srcPath, string destPath, bool isMove, bool overwrite)
        {
            this.srcPath = srcPath;
            this.destPath = destPath;
            this.isMove = isMove;
            this.overwrite = overwrite;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_MoveCopy);
            url += string.Format("&srcPath={0}&destPath={1}&move={2}&overwrite={3}", UriUtil.EscapeDataString(srcPath),
                UriUtil.EscapeDataString(destPath), isMove ? "true" : "false", overwrite ? "true" : "false");
            BeginSendRequest(url, "");
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
