/*
 * Answers a client search request. The request body carries `<p>REQUEST...=value</p>` pairs, which
 * GetSearch parses with ParseCommandHtmlString. It turns them into folder, name, size and
 * modification-time filters and passes these to DBUtil for the requesting user. Each returned item
 * is written as an HTML block after a RETURN_STATUS line, and the whole page is gzip-compressed
 * and Base64-encoded through CompressionHelper. Process replies 200 Multi-Status in every case,
 * with an empty body when GetSearch fails or has nothing to search. All headers are added before
 * OutputHeader, and the body is sent last.
 */
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WebDAVProxyCore.CommandHandler;
using WebDAVProxyCore.Data;

namespace WebDAVProxyCore.Command.ClientCommandHelper
{
    /// <summary>
    /// 查询文件
    /// 此方法为客户端使用，查询文件列表为压缩的文件
    /// </summary>
    public class ClientSearch : CommandHandlerBase
    {
        /// <summary>
        /// Any exception from GetSearch is only logged, so the client then gets an empty body with
        /// Content-Length 0 rather than an error status.
        /// </summary>
        protected override void Process()
        {
            string path = _request.RequestPath;
            string requestContent = _request.ReadWholeBodyContent();

            _response.HttpStatusCode = 200;
            _response.HttpStatusDescription = "Multi-Status";

            _response.AddHeader("Content-Type", "text/xml");

            string result = string.Empty;
            string fullPath = GetFullPath(path);
            _response.AddHeader("Content-Location", fullPath);

            // Timing starts before the search and ends after Send, so the logged cost covers the
            // whole request.
            DateTime startTime = DateTime.Now;
            try
            {
                result = GetSearch(path, requestContent);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message);
            }

            // The result is Base64 text, so its UTF-8 byte count equals its character count.
            byte[] respBytes = Encoding.UTF8.GetBytes(result);

            _response.AddHeader("Content-Length", respBytes.Length.ToString());

            LogUtil.LogInfo("[ClientSearch] - Content-Length " + respBytes.Length.ToString());

            _response.OutputHeader("");
            _response.Send(respBytes, 0, respBytes.Length);

            TimeSpan cost = DateTime.Now.Subtract(startTime);
            LogUtil.LogInfo("[ClientSearch] - ClientSearch " + path + "; cost=" + cost.TotalMilliseconds + "ms");
        }

        /// <summary>
        /// Returns an empty string when the body is empty, when no REQUEST-prefixed pair is found,
        /// or when REQUEST_SearchFolderPath is missing or empty. Otherwise it returns the
        /// compressed page.
        /// </summary>
        private string GetSearch(string path, string requestContent)
        {
            if (string.IsNullOrEmpty(requestContent))
            {
                return "";
            }

            DateTime startTime = DateTime.Now;
            LogUtil.LogInfo("[ClientSearch] - Start getting search");

            // Only keys made of REQUEST followed by letters or underscores are captured, and each
            // gets an occurrence suffix. So `<p>REQUEST_SearchName=abc</p>` is stored as
            // REQUEST_SearchName0, and GetValue with the default index returns "abc". A repeated
            // key is read only at its first occurrence.
            ParseCommandHtmlString requestDataHandler = new ParseCommandHtmlString("REQUEST");
            requestDataHandler.ParseHtmlString(requestContent);

            if (requestDataHandler.GetCount() > 0)
            {
                string rSearchFolderPath = requestDataHandler.GetValue("REQUEST_SearchFolderPath");
                // A missing name stays null and is passed to the query as is.
                string rSearchName = requestDataHandler.GetValue("REQUEST_SearchName");

                if (string.IsNullOrEmpty(rSearchFolderPath))
                {
                    return "";
                }

                //文件大小的查询起止范围
                int minFileSize = -1;
                // -1 is what the query receives for a bound that is absent, or for both bounds
                // when size filtering is off.
                int maxFileSize = -1;
                //文件修改时间的查询起止范围
                string modifyTimeStart = "";
                string modifyTimeEnd = "";


                // Filters apply only when the flag is exactly "1"; any other value or a missing
                // flag leaves the defaults.
                string strParamValue = requestDataHandler.GetValue("REQUEST_ISFILTERSIZE");
                //根据文件大小查询
                if (strParamValue != null && strParamValue == "1")
                {
                    strParamValue = requestDataHandler.GetValue("REQUEST_MinSize");
                    if (strParamValue != null)
                    {
                        minFileSize = StringUtil.StrToInt(strParamValue);
                    }

                    strParamValue = requestDataHandler.GetValue("REQUEST_MaxSize");
                    if (strParamValue != null)
                    {
                        maxFileSize = StringUtil.StrToInt(strParamValue);
                    }
                }

                // Time bounds are passed through as raw strings with no parsing here; an absent
                // bound stays empty.
                strParamValue = requestDataHandler.GetValue("REQUEST_ISFILTERTIME");
                //根据文件修改时间查询
                if (strParamValue != null && strParamValue == "1")
                {
                    strParamValue = requestDataHandler.GetValue("REQUEST_ModifyTimeStart");
                    if (strParamValue != null)
                    {
                        modifyTimeStart = strParamValue;
                    }

                    strParamValue = requestDataHandler.GetValue("REQUEST_ModifyTimeEnd");
                    if (strParamValue != null)
                    {
                        modifyTimeEnd = strParamValue;
                    }

                }

                //返回查询结果
                LogUtil.LogInfo("[ClientSearch] - Start getting search results from the database file.");
                // The query is scoped to the requesting user's ID.
                DBUtil dbutil = new DBUtil(_request.ReqUserID);
                FuncResult<List<ObjItemBase>> objVal = dbutil.GetObjItmesByConditions(rSearchFolderPath,
                    rSearchName, minFileSize, maxFileSize, modifyTimeStart, modifyTimeEnd);

                TimeSpan getObjSpan = DateTime.Now.Subtract(startTime);
                LogUtil.LogInfo("[ClientSearch] - Finished getting search results from the database file. Cost=" + getObjSpan.TotalMilliseconds + "ms");

                LogUtil.LogInfo("[ClientSearch] - Start combining response data.");
                StringBuilder search = new StringBuilder();
                search.AppendLine("<HTML>");
                search.AppendLine("<body>");


                int totalFilesCount = 0;
                // A null or empty result list yields RETURN_STATUS=3 with no item blocks.
                if (objVal.ObjValue != null && objVal.ObjValue.Count() > 0)
                {
                    int totalFiles = objVal.ObjValue.Count();
                    totalFilesCount = totalFiles;
                    search.AppendLine("<p>RETURN_STATUS=0</p>");

                    foreach (var sr in objVal.ObjValue)
                    {
                        SearchResultInfo resultInfo = new SearchResultInfo();
                        // Every block repeats the total; for example, three results give ITotal=3
                        // on each.
                        resultInfo.ITotal = totalFiles;
                        resultInfo.ObjPath = sr.ObjPath;
                        resultInfo.ObjName = sr.ObjName;

                        // ObjType 1 marks a file; any other value, including 0, is reported as a
                        // folder.
                        if (sr.ObjType == 1)
                        {
                            resultInfo.IsFolder = false;
                        }
                        else
                        {
                            resultInfo.IsFolder = true;
                        }

                        resultInfo.ObjSize = sr.ObjSize;
                        resultInfo.SubFileCount = sr.SubFilesCount;
                        resultInfo.SubFolderCount = sr.SubFolderCount;
                        resultInfo.CreateTime = sr.CreateTime;
                        resultInfo.ModifyTime = sr.ModifyTime;
                        resultInfo.ShareID = sr.ShareID;
                        resultInfo.FPermissionID = sr.Permission;

                        search.AppendLine(resultInfo.ToHtmlBody());

                    }
                }
                else
                {
                    search.AppendLine("<p>RETURN_STATUS=3</p>");
                }


                search.AppendLine("</body>");
                search.AppendLine("</HTML>");

                // Measured from the same startTime, so this cost includes the database query.
                var combineSpan = DateTime.Now.Subtract(startTime);
                LogUtil.LogInfo("[ClientSearch] - Finished combining response data. Cost=" + combineSpan.TotalMilliseconds + "ms");
                LogUtil.LogInfo(string.Format("[ClientSearch] - Get {0} file(s) from {1}", totalFilesCount, path));
                // The client has to Base64-decode and gunzip the reply, as UnzipStringFromBase64
                // does, before reading the HTML.
                return CompressionHelper.ZipStringToBase64(search.ToString());
            }
            else
            {
                TimeSpan span1 = DateTime.Now.Subtract(startTime);
                LogUtil.LogInfo("[ClientSearch] - Finished getting search. Path=" + path + "; cost=" + span1.TotalMilliseconds + "ms");
                return "";
            }

        }
    }
}
