/*
 * Runs a file search using the name, folder, full-text keyword, date range, size range and paging
 * from a SearchConditionInfo. The constructor normalizes the conditions and formats the dates
 * once. SendRequestToServer turns them into a query and records the start time. EndRequestToServer
 * logs slow replies and maps RETURN_STATUS to a result and description. On status "0",
 * GetValueFromServer builds one SearchResultInfo per numbered reply entry before ActionCallback
 * receives the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRORO.Common.Util;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// 获取搜索文件
    /// </summary>
    public class APIGetSearchResultList : APIBase<List<SearchResultInfo>>
    {
        SearchConditionInfo searchInfo = new SearchConditionInfo();
        string startDate = "";
        string endDate = "";
        string strIncludePath = "";
        string strIncludeName = "";
        /// <summary>
        /// Reset just before sending, so the cost measured in EndRequestToServer covers only the
        /// request round trip.
        /// </summary>
        DateTime dtReqStart = DateTime.Now;

        public APIGetSearchResultList(SearchConditionInfo info)
        {
            searchInfo = info;

            // Negative size bounds are clamped to 0 before they are sent.
            if (searchInfo.MinSize < 0)
            {
                searchInfo.MinSize = 0;
            }

            if (searchInfo.MaxSize < 0)
            {
                searchInfo.MaxSize = 0;
            }

            // Without time filtering, afterDate and beforeDate are sent empty; with it, both ends
            // are formatted by DateToUTCStringFull.
            if (searchInfo.IsFilterTime)
            {
                startDate = searchInfo.ModifyTimeStart.DateToUTCStringFull();
                endDate = searchInfo.ModifyTimeEnd.DateToUTCStringFull();
            }
            else
            {
                startDate = "";;
                endDate = "";
            }

            strIncludePath = searchInfo.SearchFolderPath;
            strIncludeName = searchInfo.SearchName;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_SearchFileURL, false);

            // Only the path, name and keyword text are escaped; paging, dates and sizes are
            // inserted as formatted.
            string param = string.Format("parentPath={0}&objName={1}&fullTextKeywords={2}&page={3}&pageSize={4}&afterDate={5}&beforeDate={6}&minSize={7}&maxSize={8}",
                UriUtil.EscapeDataString(strIncludePath),
                UriUtil.EscapeDataString(strIncludeName),
                UriUtil.EscapeDataString(searchInfo.StrSearchContext),
                searchInfo.Page, searchInfo.PageSize,
                startDate,
                endDate,
                searchInfo.MinSize,
                searchInfo.MaxSize
                );

            url += "&" + param;
            dtReqStart = DateTime.Now;
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            TimeSpan tsCost = DateTime.Now.Subtract(dtReqStart);
            // Round trips longer than five seconds go to the performance log together with the
            // search path and name.
            if (tsCost.TotalSeconds > 5)
            {
                LogUtil.LogPerf(string.Format("API-APIGetSearchResultList - path={0}, searchName={1}, cost={2}ms", searchInfo.SearchFolderPath, strIncludeName, tsCost.TotalMilliseconds));
            }

            FuncResult<List<SearchResultInfo>> fres = new FuncResult<List<SearchResultInfo>>();
            if (fRet.Result)
            {
                string retStatus = string.Empty;

                if (mapResults.TryGetValue("RETURN_STATUS", out retStatus))
                {
                    fres.status = int.Parse(retStatus);
                    fRet.status = int.Parse(retStatus);
                    // Status 1 maps to the not-logged-on text and 3 to file-not-exist; any other
                    // non-zero code fails without a description.
                    if (retStatus != "0")
                    {
                        fres.Result = false;
                        if (retStatus == "1")
                        {
                            fres.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (retStatus == "3")
                        { 
                           fres.Description = DictUtil.GetResource("API.FileNotExist");
                        }
                    }
                    else
                    {
                        GetValueFromServer(fres);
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
                // A failed transport gets the generic network-error text, not fRet's own
                // description.
                fres.Description = DictUtil.GetResource("API.Network.Error");
                fres.Result = false;
            }

            ActionCallback?.Invoke(fres);
        }


        protected override void GetValueFromServer(FuncResult<List<SearchResultInfo>> fres)
        {
            DateTime dtBegin = DateTime.Now;
            base.GetValueFromServer(fres);

            int objCount = 0;
            string recordNum = "RETURN_OBJNAME_NUM";
            string suffix = "";

            // Without RETURN_OBJNAME_NUM, objCount stays 0 and only the unsuffixed entry is read.
            if (mapResults.ContainsKey(recordNum))
            {
                objCount = StringUtil.StrToInt(mapResults[recordNum], 0);
            }

            string sRetParam = "RETURN_";

            List<SearchResultInfo> searchResultList = new List<SearchResultInfo>();

            string total = "RETURN_TOTAL";
            // RETURN_TOTAL is copied onto every entry as ITotal.
            int iTotal = StringUtil.StrToInt(mapResults[total], 0);

            // Entry keys have no suffix for index 0 and _1, _2 and so on after that; the loop
            // includes objCount itself.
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

                // objPath

                string objPath;
                // An index with no OBJPATH key is skipped and adds nothing to the list.
                if (mapResults.TryGetValue(sRetParam + "OBJPATH" + suffix, out objPath))
                {
                    SearchResultInfo searcheInfo = new SearchResultInfo();

                    try
                    {
                        // objID
                        searcheInfo.ObjID = StringUtil.StrToLong(mapResults[sRetParam + "OBJID" + suffix], 0);

                        // objName
                        string objName;
                        // A continue here still runs the finally block, so an entry missing
                        // OBJNAME, or OBJTYPE below, is added with only the fields set so far.
                        if (!mapResults.TryGetValue(sRetParam + "OBJNAME" + suffix, out objName))
                            continue;
                        searcheInfo.ObjName = objName;


                        // One trailing backslash is trimmed except from the root forms \ and \\;
                        // for example, \Docs\Work\ becomes \Docs\Work.
                        if (objPath != @"\" && objPath != @"\\" && objPath.EndsWith(@"\"))
                        {
                            searcheInfo.ObjPath = objPath.Remove(objPath.Length - 1);
                        }
                        else
                        {
                            searcheInfo.ObjPath = objPath;
                        }

                        searcheInfo.ITotal = iTotal;

                        // objSize
                        searcheInfo.ObjSize = StringUtil.StrToLong(mapResults[sRetParam + "OBJSIZE" + suffix], 0);
                        searcheInfo.SubFileCount = StringUtil.StrToInt(mapResults[sRetParam + "SUBFILESCOUNT" + suffix], 0);
                        searcheInfo.SubFolderCount = StringUtil.StrToInt(mapResults[sRetParam + "SUBFOLDERSCOUNT" + suffix], 0);

                        // modifyTime

                        searcheInfo.ModifyTime = mapResults[sRetParam + "MODIFYTIME" + suffix].UTCStringFullToDate();

                        // shareID
                        searcheInfo.ShareID = StringUtil.StrToLong(mapResults[sRetParam + "SHAREID" + suffix], 0);


                        // permission ID
                        searcheInfo.FPermissionID = StringUtil.StrToDouble(mapResults[sRetParam + "PERMISSIONID" + suffix], 0);

                        //Create Time

                        searcheInfo.CreateTime = mapResults[sRetParam + "CREATETIME" + suffix].UTCStringFullToDate();

                        // objType
                        string objType;
                        if (!mapResults.TryGetValue(sRetParam + "OBJTYPE" + suffix, out objType))
                            continue;

                        // Any OBJTYPE other than "1" is treated as a folder.
                        searcheInfo.IsFolder = true;

                        if (objType == "1") // file
                        {
                            searcheInfo.IsFolder = false;
                        }
                    }
                    catch (Exception err)
                    {
                        // A failed lookup or parse is logged, and the partly filled entry is still
                        // added by finally.
                        LogUtil.Trace(err);
                    }
                    finally 
                    {
                        searchResultList.Add(searcheInfo);
                    }
                }

            }

            // Logs objCount and, when parsing took more than one second, also the time it took.
            LogUtil.LogInfo(string.Format("[API APIGetSearchResultList] - Get {0} file(s) from {1}", objCount, searchInfo.SearchFolderPath));
            TimeSpan ts = DateTime.Now.Subtract(dtBegin);
            if (ts.TotalSeconds > 1)
            {
                LogUtil.LogPerf(string.Format("[API APIGetSearchResultList] - GetValueFromServer-Records: {0}; cost={1}ms", objCount, ts.TotalMilliseconds));
            }
            fres.ObjValue = searchResultList;
        }
    }
}
