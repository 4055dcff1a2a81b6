using System;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// One folder by path. Status 1 = session lapsed, 3 = not found.
    /// </summary>
    public class APIGetFolderDetail : APIBase<ObjItemBase>
    {
        protected string path;
        protected string api = APIURLsPool.API_GetFolderDetail;

        public APIGetFolderDetail(string path)
        {
            // Callers may pass the drive's full WebDAV URL; the server knows only the path part.
            int schemeEnd = path.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd > 0)
            {
                int pathStart = path.IndexOf('/', schemeEnd + 3);
                path = pathStart < 0 ? "/" : path.Substring(pathStart);
            }
            this.path = path;
        }

        public override void SendRequestToServer()
        {
            BeginSendRequest(GetBaseUrlWithSessionID(api) + "&path=" + UriUtil.EscapeDataString(path), "");
        }

        protected override void GetValueFromServer(FuncResult<ObjItemBase> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = ReadObjItem(0);
        }
    }
}
