/*
 * Fetches the members of the session's group and turns the flat RETURN_ key/value reply into a
 * list of GroupMemberInfo. SendRequestToServer appends the session ID given to the constructor.
 * EndRequestToServer checks RETURN_STATUS, and on status "0" GetValueFromServer reads the numbered
 * member fields into the FuncResult that ActionCallback receives.
 */
using System;
using System.Collections.Generic;
using TALRORO.Common;
using TALRORO.APILibrary.MOD;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// 获取群中用户列表
    /// </summary>
    public class APIGetGroupMembers : APIBase<List<GroupMemberInfo>>
    {
        /// <summary>
        /// Session ID sent as the sesID query value on a URL built by GetBaseUrlWithoutSessionID.
        /// </summary>
        string _sessionID;

        public APIGetGroupMembers(string sessionID)
        {
            _sessionID = sessionID;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithoutSessionID(APIURLsPool.API_GetGroupMemberListURL);
            url += "&sesID=" + _sessionID;

            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<List<GroupMemberInfo>> fres = new FuncResult<List<GroupMemberInfo>>();
            if (fRet.Result)
            {
                string retStatus = string.Empty;

                // The callback always gets fres, which only GetValueFromServer fills; a non-zero
                // or missing status is recorded on fRet instead, so in those cases fres keeps its
                // defaults.
                if (mapResults.TryGetValue("RETURN_STATUS", out retStatus))
                {
                    // int.Parse throws if RETURN_STATUS is not an integer.
                    fRet.status = int.Parse(retStatus);
                    if (retStatus != "0")
                    {
                        fRet.Result = false;
                        fRet.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else
                    { 
                    GetValueFromServer(fres);

                   }
                }
                else
                {
                    fRet.Result = false;
                    fRet.Description = DictUtil.GetResource("API.Error");
                }
            }

            ActionCallback?.Invoke(fres);
        }

        protected override void GetValueFromServer(FuncResult<List<GroupMemberInfo>> fres)
        {

            base.GetValueFromServer(fres);

            int objCount = 0;
            string recordNum = "RETURN_OBJNAME_NUM";
            string suffix = "";
            string sRetParam = "RETURN_";

            // Each member's keys carry a suffix: none for the first member, then _1, _2 and so on,
            // and objCount ends as the highest suffix to read.
            if (mapResults.ContainsKey(recordNum))
            {
                objCount = StringUtil.StrToInt(mapResults[recordNum], 0);
            }
            else
            {
                // Without a count key, the USERNAME keys are probed in order until one is missing.
                // For example, with RETURN_USERNAME and RETURN_USERNAME_1 present and _2 absent,
                // objCount goes 0, 1, 2 and then drops back to 1, which yields two members. With
                // no RETURN_USERNAME at all it becomes -1 and the list stays empty.
                for (int i = 0; i < mapResults.Count; i++)
                { 
                    string userName = sRetParam + "USERNAME_" + objCount.ToString();
                    if (objCount == 0)
                        userName = sRetParam + "USERNAME";

                    if (mapResults.ContainsKey(userName))
                    {
                        objCount++;
                    }
                    else 
                    {
                        objCount--;
                        break;
                    }
                }
            
            
            }


            List<GroupMemberInfo> list = new List<GroupMemberInfo>(); 

            // The bound is inclusive, so objCount is treated as the last index rather than as the
            // number of members.
            for (int index = 0; index <= objCount; index++)
            {
                if (index == 0)
                {
                    suffix = "";
                }
                else
                {
                    suffix = "_" + index.ToString();
                }

                GroupMemberInfo memberInfo = new GroupMemberInfo();

                // A missing or unparsable key stops filling this member and the error is logged,
                // but finally still adds the partly filled object.
                try
                {
                    memberInfo.CustomerID = StringUtil.StrToLong(mapResults[sRetParam + "CUSTOMERID" + suffix], 0);
                    memberInfo.UserName = mapResults[ sRetParam + "USERNAME" + suffix];  
                    memberInfo.EmailAddress = mapResults[sRetParam + "EMAIL" + suffix];


                    memberInfo.ParentID = StringUtil.StrToLong(mapResults[sRetParam + "PARENTID" + suffix], 0);
                    memberInfo.SubGroupID = StringUtil.StrToLong(mapResults[sRetParam + "SUBGROUPID" + suffix], 0);  
                }
                catch (Exception err)
                {
                    LogUtil.Trace(err);
                }
                finally
                {
                    list.Add(memberInfo);
                }
                

            }

            fres.ObjValue = list;

        }


    }
}
