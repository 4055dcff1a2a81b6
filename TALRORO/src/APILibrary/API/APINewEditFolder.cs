/*
 * Creates a folder by sending the parent's ObjPath and the new name. The reply carries no data, so
 * ObjValue only marks that it was parsed.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Creates folder name in parent (parent.ObjPath). Status 3 = parent not found, 5 = the name
    /// is taken.
    /// </summary>
    public class APINewEditFolder : APIBase<bool>
    {
        ObjItem parent;
        string name;

        public APINewEditFolder(ObjItem parent, string name)
        {
            this.parent = parent;
            this.name = name;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_NewEditFolder);
            // parent is dereferenced here, so it must be non-null. Both values are URL-escaped.
            url += "&parentPath=" + UriUtil.EscapeDataString(parent.ObjPath) + "&folderName=" + UriUtil.EscapeDataString(name);
            BeginSendRequest(url, "");
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            // Callers should check the result's Result and status too, since ObjValue alone does
            // not separate outcomes.
            fres.ObjValue = true;
        }
    }
}
