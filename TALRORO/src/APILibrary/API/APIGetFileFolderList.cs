using System.Collections.Generic;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Children of a folder, one page at a time. status is a Defobjstatus value (OK, NotLogOn,
    /// NotExist).
    /// </summary>
    public class APIGetFileFolderList : APIBase<List<ObjItemBase>>
    {
        public const int LIST_ALL = 1;

        string path;
        int listType;
        bool virtualGroup;
        int offset;
        int pageSize;

        /// <summary>
        /// listType: 0 (folders only, as the folder tree wants) or LIST_ALL.
        /// virtualGroup pages big folders into groups; offset and pageSize pick the page.
        /// </summary>
        public APIGetFileFolderList(string path, int listType, bool virtualGroup, int offset, int pageSize = 3000)
        {
            this.path = path;
            this.listType = listType;
            this.virtualGroup = virtualGroup;
            this.offset = offset;
            this.pageSize = pageSize;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetFileFolderList);
            url += string.Format("&parentPath={0}&type={1}&virtualGroup={2}&offset={3}&pageSize={4}",
                UriUtil.EscapeDataString(path), listType, virtualGroup ? "true" : "false", offset, pageSize);
            BeginSendRequest(url, "");
        }

        protected override void GetValueFromServer(FuncResult<List<ObjItemBase>> fres)
        {
            base.GetValueFromServer(fres);
            List<ObjItemBase> list = new List<ObjItemBase>();
            int count = GetItemCount("RETURN_OBJPATH");
            for (int index = 0; index < count; index++)
            {
                list.Add(ReadObjItem(index));
            }
            fres.ObjValue = list;
        }
    }
}
