using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Base of the cloud API calls. SendRequestToServer builds the URL and calls BeginSendRequest,
    /// which sends the request, parses the reply into mapResults and runs EndRequestToServer (and
    /// so ActionCallback) before it returns.
    /// The reply holds lines "&lt;p&gt;RETURN_KEY=value&lt;/p&gt;". Keys are stored upper-case; a key
    /// seen again is stored as RETURN_KEY_1, RETURN_KEY_2, ... and RETURN_KEY_NUM holds the
    /// highest suffix, so a list of n items runs from RETURN_KEY to RETURN_KEY_(n-1).
    /// </summary>
    public abstract class APIBase<T>
    {
        private static readonly Regex regReturnLine = new Regex(@">\s*(RETURN_[A-Za-z0-9_]+?)\s*=\s*(.*)<", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>
        /// Milliseconds to wait for the reply; transfers set more.
        /// </summary>
        protected int requestTimeout = 30000;

        public Action<FuncResult<T>> ActionCallback;

        protected Dictionary<string, string> mapResults = new Dictionary<string, string>();

        public abstract void SendRequestToServer();

        protected virtual void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        /// <summary>
        /// Called on RETURN_STATUS 0: marks success. Subclasses read their values after it.
        /// </summary>
        protected virtual void GetValueFromServer(FuncResult<T> fres)
        {
            fres.Result = true;
            fres.status = StringUtil.StrToInt(GetMapValue("RETURN_STATUS"), 0);
            fres.Description = GetMapValue("RETURN_STATUSDESCR");
        }

        /// <summary>
        /// Default completion: checks RETURN_STATUS, fills fres (a new one when null) and calls
        /// ActionCallback unless bCallback is false (calls made of several requests).
        /// </summary>
        protected void endRequestToServer(FuncResult<bool> fRet, FuncResult<T> fres, bool bCallback = true)
        {
            if (fres == null)
            {
                fres = new FuncResult<T>();
            }
            if (!fRet.Result)
            {
                fres.Result = false;
                fres.Description = fRet.Description;
            }
            else
            {
                string retStatus;
                if (!mapResults.TryGetValue("RETURN_STATUS", out retStatus))
                {
                    fres.Result = false;
                    fres.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
                else if (retStatus == "0")
                {
                    try
                    {
                        GetValueFromServer(fres);
                    }
                    catch (Exception ex)
                    {
                        // A reply lacking a key the call needs.
                        LogUtil.LogError(ex);
                        fres.Result = false;
                        fres.Description = DictUtil.GetResource("API.ServerUnknowError");
                    }
                }
                else
                {
                    fres.Result = false;
                    fres.status = StringUtil.StrToInt(retStatus, -1);
                    fres.Description = GetMapValue("RETURN_STATUSDESCR");
                    if (string.IsNullOrEmpty(fres.Description))
                    {
                        fres.Description = DictUtil.GetResource(retStatus == "1" ? "API.NotLogOn" : (retStatus == "3" ? "API.FileNotExist" : "API.Error"));
                    }
                }
            }
            if (bCallback)
            {
                ActionCallback?.Invoke(fres);
            }
        }

        protected string GetMapValue(string key)
        {
            string value;
            return mapResults.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>
        /// Number of items of a list whose every item carries key: 0 without key, else
        /// RETURN_KEY_NUM + 1.
        /// </summary>
        protected int GetItemCount(string key)
        {
            return mapResults.ContainsKey(key) ? StringUtil.StrToInt(GetMapValue(key + "_NUM"), 0) + 1 : 0;
        }

        /// <summary>
        /// Value of key for list item index (0 = no suffix).
        /// </summary>
        protected string GetItemValue(string key, int index)
        {
            return GetMapValue(index == 0 ? key : key + "_" + index.ToString());
        }

        /// <summary>
        /// A file or folder from the reply, item index of a list: OBJID, OBJNAME, OBJPATH, OBJTYPE
        /// (0 folder, 1 file), OBJSIZE, CREATETIME, MODIFYTIME (UTC, "MM/dd/yyyy HH:mm:ss.fffffff"),
        /// PERMISSIONID, SHAREID, CREATORID, SUBFILESCOUNT, SUBFOLDERSCOUNT, ATTRIBUTES, LOCKOWNER,
        /// LOCKTOKEN.
        /// </summary>
        protected ObjItemBase ReadObjItem(int index)
        {
            ObjItemBase item = new ObjItemBase();
            item.ObjID = StringUtil.StrToLong(GetItemValue("RETURN_OBJID", index), 0);
            item.ObjName = GetItemValue("RETURN_OBJNAME", index);
            item.ObjPath = GetItemValue("RETURN_OBJPATH", index);
            item.ObjType = StringUtil.StrToInt(GetItemValue("RETURN_OBJTYPE", index), 0);
            item.ObjSize = StringUtil.StrToLong(GetItemValue("RETURN_OBJSIZE", index), 0);
            item.CreateTime = GetItemValue("RETURN_CREATETIME", index).UTCStringFullToDate();
            item.ModifyTime = GetItemValue("RETURN_MODIFYTIME", index).UTCStringFullToDate();
            item.Permission = StringUtil.StrToDouble(GetItemValue("RETURN_PERMISSIONID", index), 0);
            item.ShareID = StringUtil.StrToLong(GetItemValue("RETURN_SHAREID", index), 0);
            item.CreatorID = StringUtil.StrToLong(GetItemValue("RETURN_CREATORID", index), 0);
            item.SubFilesCount = StringUtil.StrToInt(GetItemValue("RETURN_SUBFILESCOUNT", index), 0);
            item.SubFolderCount = StringUtil.StrToInt(GetItemValue("RETURN_SUBFOLDERSCOUNT", index), 0);
            item.Attributes = StringUtil.StrToInt(GetItemValue("RETURN_ATTRIBUTES", index), 0);
            item.LockOwner = GetItemValue("RETURN_LOCKOWNER", index);
            item.LockToken = GetItemValue("RETURN_LOCKTOKEN", index);
            item.RefTime = DateTime.Now;
            return item;
        }

        /// <summary>
        /// A share from the reply, item index of a list: SHAREID, SHARENAME, SHAREDESCR,
        /// SHAREPASSWORD, VISITNUM, CREATETIME, MODIFYTIME, USERS, CATID, SUBCATID, PRICEPERFILE,
        /// SEARCHABLE, OBJID, OBJTYPE, PERMISSIONID, ACCESSTIMES, SHARESTATUS, SHARECHGNOTIFICATION,
        /// OBJPATH, FILTERS, RESHARE, CREATORID, CUSTOMERID, DISABLECOMMENT, EXPIRATIONDATE.
        /// </summary>
        protected ShareListDetail ReadShareListDetail(int index)
        {
            ShareListDetail share = new ShareListDetail();
            share.ShareID = StringUtil.StrToLong(GetItemValue("RETURN_SHAREID", index), 0);
            share.ShareName = GetItemValue("RETURN_SHARENAME", index);
            share.ShareDescr = GetItemValue("RETURN_SHAREDESCR", index);
            share.SharePassword = GetItemValue("RETURN_SHAREPASSWORD", index);
            share.Visitnum = StringUtil.StrToLong(GetItemValue("RETURN_VISITNUM", index), 0);
            share.createTime = GetItemValue("RETURN_CREATETIME", index).UTCStringFullToDate();
            share.modifyTime = GetItemValue("RETURN_MODIFYTIME", index).UTCStringFullToDate();
            share.toUsers = GetItemValue("RETURN_USERS", index);
            share.catID = StringUtil.StrToLong(GetItemValue("RETURN_CATID", index), 0);
            share.subCatID = StringUtil.StrToLong(GetItemValue("RETURN_SUBCATID", index), 0);
            share.priceperfile = StringUtil.StrToLong(GetItemValue("RETURN_PRICEPERFILE", index), 0);
            share.searchAble = GetItemValue("RETURN_SEARCHABLE", index);
            share.ObjID = StringUtil.StrToLong(GetItemValue("RETURN_OBJID", index), 0);
            share.ObjType = StringUtil.StrToLong(GetItemValue("RETURN_OBJTYPE", index), 0);
            share.permissionID = StringUtil.StrToDouble(GetItemValue("RETURN_PERMISSIONID", index), 0);
            share.accessTimes = StringUtil.StrToLong(GetItemValue("RETURN_ACCESSTIMES", index), 0);
            share.ShareStatus = GetItemValue("RETURN_SHARESTATUS", index);
            share.ShareChgNotification = StringUtil.StrToLong(GetItemValue("RETURN_SHARECHGNOTIFICATION", index), 0);
            share.ObjPath = GetItemValue("RETURN_OBJPATH", index);
            share.Filters = GetItemValue("RETURN_FILTERS", index);
            share.ReShare = StringUtil.StrToLong(GetItemValue("RETURN_RESHARE", index), 0);
            share.CreatorID = StringUtil.StrToLong(GetItemValue("RETURN_CREATORID", index), 0);
            share.CustomerID = StringUtil.StrToLong(GetItemValue("RETURN_CUSTOMERID", index), 0);
            share.DisableComment = GetItemValue("RETURN_DISABLECOMMENT", index);
            share.ExpirationDate = GetItemValue("RETURN_EXPIRATIONDATE", index);
            return share;
        }

        /// <summary>
        /// URL with the session, ready for "&amp;name=value". bNoCache adds a time stamp so no cache
        /// between answers an earlier reply.
        /// </summary>
        protected string GetBaseUrlWithSessionID(string api, bool bNoCache = false)
        {
            string url = WellaNoSystem.Instance.UrlBase + api + "?sesID=" + UriUtil.EscapeDataString(WellaNoSystem.Instance.SessionID ?? "");
            if (bNoCache)
            {
                url += "&t=" + DateTime.Now.Ticks.ToString();
            }
            return url;
        }

        protected string GetUrlWithSessionID(string api)
        {
            return GetBaseUrlWithSessionID(api, false);
        }

        protected string GetBaseUrlWithoutSessionID(string api)
        {
            return WellaNoSystem.Instance.UrlBase + api + "?";
        }

        protected void BeginSendRequest(string url, string body)
        {
            BeginSendRequest(url, body, null, null, null, "");
        }

        /// <summary>
        /// Sends the request and completes it before returning: GET when there is neither body nor
        /// content, else POST of the form body, or of content (read to its end, reporting each
        /// block to progress, stopped by cancel) with contentType.
        /// </summary>
        protected void BeginSendRequest(string url, string body, Stream content, Action<long> progress, CancellationToken? cancel, string contentType)
        {
            mapResults.Clear();
            FuncResult<bool> fRet = new FuncResult<bool>();
            string responseText = null;
            try
            {
                HttpWebRequest req = CreateRequest(url);
                req.Timeout = requestTimeout;
                if (content != null || !string.IsNullOrEmpty(body))
                {
                    req.Method = "POST";
                    req.ContentType = string.IsNullOrEmpty(contentType) ? "application/x-www-form-urlencoded" : contentType;
                    if (content != null)
                    {
                        req.AllowWriteStreamBuffering = false;
                        req.SendChunked = true;
                    }
                    using (Stream reqStream = req.GetRequestStream())
                    {
                        if (content != null)
                        {
                            byte[] buffer = new byte[64 * 1024];
                            int read;
                            while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (cancel.HasValue && cancel.Value.IsCancellationRequested)
                                {
                                    req.Abort();
                                    throw new OperationCanceledException();
                                }
                                reqStream.Write(buffer, 0, read);
                                progress?.Invoke(read);
                            }
                        }
                        else
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(body);
                            reqStream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                using (WebResponse resp = req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    responseText = reader.ReadToEnd();
                }
                fRet.Result = true;
            }
            catch (Exception ex)
            {
                fRet.Result = false;
                fRet.Description = ex.Message;
            }
            if (fRet.Result)
            {
                ParseResults(responseText);
            }
            else
            {
                LogUtil.LogError(string.Format("API {0} failed: {1}", GetType().Name, fRet.Description));
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            EndRequestToServer(fRet);
        }

        /// <summary>
        /// A request to url with the headers every call carries.
        /// </summary>
        protected static HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = APIConfig.UserAgent;
            req.Headers["x-os"] = APIConfig.XOS ?? "";
            req.Headers["x-dotnetversion"] = APIConfig.XDotNetVersion ?? "";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            return req;
        }

        /// <summary>
        /// Fills mapResults from the reply (see the class comment).
        /// </summary>
        protected void ParseResults(string content)
        {
            foreach (Match m in regReturnLine.Matches(content ?? ""))
            {
                string key = m.Groups[1].Value.ToUpperInvariant();
                string value = m.Groups[2].Value.TrimEnd('\r');
                if (!mapResults.ContainsKey(key))
                {
                    mapResults[key] = value;
                    continue;
                }
                int num = StringUtil.StrToInt(GetMapValue(key + "_NUM"), 0) + 1;
                mapResults[key + "_" + num.ToString()] = value;
                mapResults[key + "_NUM"] = num.ToString();
            }
        }
    }
}
