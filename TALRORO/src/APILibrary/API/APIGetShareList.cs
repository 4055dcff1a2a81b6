/*
 * Requests the shares under a share ID and turns the numbered reply into ShareObjItem entries.
 * Each entry holds an object ID and whether it is shared with all members or with individuals.
 * EndRequestToServer does all the parsing: it checks transport success and RETURN_STATUS, reads
 * the entries on status "0", and passes the FuncResult to ActionCallback when a callback is set.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Collections.Generic;
namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// 用于获取指定分享ID的All分享列表
    /// </summary>
    public class APIGetShareList : APIBase<List<ShareObjItem>>
    {
        private long shareID;
        public APIGetShareList(long shareID)
        {
            this.shareID = shareID;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetShareList);
            // The share ID goes in the second argument to BeginSendRequest instead of on the URL.
            string parameters = string.Format("shareID={0}", shareID.ToString() ?? "");

            BeginSendRequest(url, parameters);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<List<ShareObjItem>> fres = new FuncResult<List<ShareObjItem>>();
            List<ShareObjItem> listGroup = null;
            if (fRet.Result)
            {
                string retStatus = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out retStatus))
                {
                    // Only status 1 gets a description, and for any non-zero status ObjValue stays
                    // null.
                    fres.status = StringUtil.StrToInt(retStatus);
                    if (retStatus != "0")
                    {
                        fres.Result = false;
                        if (retStatus == "1")
                        {
                          fres.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                    }
                    else
                    {
                        int count = 0;
                        string count_str = "RETURN_SHAREID_NUM";
                        string rep_str = "RETURN_SHAREID";
                       
                        // RETURN_SHAREID_NUM sets the last suffix to read; without it, only the
                        // unsuffixed entry is considered.
                        if (mapResults.ContainsKey(count_str))
                        {
                            count = StringUtil.StrToInt(mapResults[count_str], 0);
                        }

                        string strIndex = "";
                        string strRetParam = "RETURN_";
                         listGroup = new List<ShareObjItem>();
                        // Suffixes run empty, _1, _2 and so on up to count inclusive, so a count
                        // of 2 reads three entries.
                        for (int index = 0; index <= count; index++)
                        {
                            if (index == 0)
                            {
                                strIndex = "";
                            }
                            else
                            {
                                strIndex = "_" + index.ToString();
                            }

                            ShareObjItem itemPath = new ShareObjItem();
                            
                            // With a count of 0, an entry is added only if RETURN_SHAREID exists,
                            // so a reply with no shares gives an empty list rather than one blank
                            // item.
                            if (count != 0 || mapResults.ContainsKey(rep_str))
                            {
                                

                                itemPath.ObjID = StringUtil.StrToLong(mapResults[strRetParam + "OBJID" + strIndex], 0);
                                // Only the exact value ALL_MEMBERS selects AllMembers; every other
                                // value, including an empty one, gives Individuals.
                                string users = mapResults[strRetParam + "USERS" + strIndex] ?? "";

                                itemPath.ShareType = users == "ALL_MEMBERS" ? ShareType.AllMembers : ShareType.Individuals;


                                listGroup.Add(itemPath);
                            }

                        
                           
                        }
                        // Success sets ObjValue to the list even when the list is empty.
                        fres.Result = true;
                        fres.ObjValue = listGroup;


                    }
                }
                else
                {
                    fres.Result = false;
                    fres.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else 
            {
   
                // A failed transport passes fRet's description through unchanged.
                fres.Description = fRet.Description;
                fres.Result = false;
            }

            if (ActionCallback != null)
            {
                ActionCallback.Invoke(fres);
            }
        }
    }
}
