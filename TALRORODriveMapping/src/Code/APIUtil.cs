/*
 * Wraps a customer HTTP API for a drive-mapping client. It logs on, fetches reseller, profile,
 * WebDAV and settings data, and hands folder, lock, upload, update, mail and balance calls to
 * APILibrary request objects. Text endpoints go through the static SimpleRequest, which returns
 * the response body as a string, and GetAPIValue/GetAPIValues read "RETURN_KEY=value" pairs out of
 * that body with a regex. Logon stores the session ID in _sesID, WebDAVSystem and WellaNoSystem,
 * and records the Customer whose username and password the retry paths reuse later.
 * GetResellerInfo can replace api_host, and the APILibrary wrappers block on a ManualResetEvent,
 * logging on again on status 1 up to maxAccessCount times.
 */
using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// This class will provide all API Operations related with
    /// Customer directly.
    /// </summary>
    public class APIUtil : Singleton<APIUtil>
    {
        static public readonly string LOCALSERVICEACCOUNT = "NT AUTHORITY\\LOCAL SERVICE";
        /// <summary>
        /// Evaluated once, when the type is initialized, from the domain and user name of the
        /// current process, so it keeps that account even if later code runs under another
        /// identity.
        /// </summary>
        static public readonly string USERACCOUNT = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
        static public readonly string BUILDINUSERACCOUNT = "BUILTIN\\Users";
        /// <summary>
        /// api主机
        /// </summary>
        public static string api_host = Config.SecureUrlBase;
        /// <summary>
        /// Each of these format strings captures api_host when the class is first used, and
        /// GetResellerInfo rebuilds the ones in use when it changes api_host.
        /// </summary>
        static string api_Logon = api_host + @"/api/secure/apilogon.aspx?username={0}&password={1}";
        /// <summary>
        /// Formatted with the session ID; Logon uses it after a status "0" logon, and
        /// ApiGetMyProfile uses it directly.
        /// </summary>
        static string api_CustomerInfo = api_host + @"/api/secure/customerinfo.aspx?sesID={0}";
        static string api_WebDAVURL = api_host + @"/api/MapDrive/getwebdav.aspx?sesID={0}&action={1}";
        /// <summary>
        /// LogOff fills the single slot with the session ID passed to it, not with _sesID.
        /// </summary>
        static string api_LogOff = api_host + @"/api/secure/apilogon.aspx?sesID={0}&logoff=true";
        /// <summary>
        /// Always https and always built from Config.BasicHostVosibiz rather than api_host, so a
        /// host change made by GetResellerInfo does not move this request.
        /// </summary>
        static string api_GetResellerInfo = @"https://" + Config.BasicHostVosibiz + "/api/getresellerinfo.aspx?sesID={0}";
        /// <summary>
        /// Logon fills the five slots with the escaped session ID, device ID, machine name, client
        /// type and user agent, and returns the result for status "69".
        /// </summary>
        static string api_mobiletfactorauthentication = api_host + @"/secure/mobiletfactorauthentication.aspx?sesID={0}&DeviceID={1}&DeviceName={2}&ClientType={3}&UserAgent={4}";

        /// <summary>
        /// Machine name captured when the instance is created; it is sent only as the DeviceName
        /// slot of the second-factor URL.
        /// </summary>
        string DeviceName = System.Environment.MachineName;
        /// <summary>
        /// Fixed ClientType value sent in the second-factor URL.
        /// </summary>
        string ClientType = "WindowsDoNet";
        /// <summary>
        /// 用户标识
        /// </summary>
        static string UserAgent = "DriveMapping Tool " + APIConfigBase.UserAgent;

        /// <summary>
        /// Retry bound for the wrappers that log on again on status 1. Traced with times starting
        /// at 0: requests go out at times 0, 1, 2 and 3, with a Logon between each pair, so there
        /// are at most 4 requests and 3 re-logons before the last result is returned.
        /// </summary>
        private int maxAccessCount = 3;
        /// <summary>
        /// Session标识
        /// </summary>
        string _sesID = "";
        /// <summary>
        /// 设备标识
        /// </summary>
        string _deviceID = UACCheckUtil.GetMachineDeviceID("WIN_OBRAZO_");

        /// <summary>
        /// Read from SSIDManager on each access, with no caching here.
        /// </summary>
        public static string WindowSSID
        {
            get
            {
                return SSIDManager.WindowSSID;
            }
        }

        public static string NotifyHost
        {
            get
            {
                return $"127.{WindowSSID}.0.1";
            }
        }


        /// <summary>
        /// 最后校验时间
        /// </summary>
        public DateTime checkedTime { get; private set; }

        /// <summary>
        /// 初始化API
        /// </summary>
        protected override void Initilize()
        {
        }
        /// <summary>
        /// 把用户验证好的Session留给API调用
        /// </summary>
        /// <param name="sesID"></param>
        public void SetSesID(string sesID)
        {
            // Only _sesID changes; unlike Logon, this leaves the session IDs held by WebDAVSystem
            // and WellaNoSystem as they were.
            _sesID = sesID;
        }
        /// <summary>
        /// 登出
        /// </summary>
        /// <param name="sessionID"></param>
        public void LogOff(string sessionID)
        {
            WellaNoSystem.Instance.Host = api_host.StartsWith("https") ? api_host.Substring(8) : api_host.Substring(7);

            // The response and the success flag are discarded; a failed request is only logged
            // inside SimpleRequest.
            SimpleRequest(string.Format(api_LogOff, sessionID));
        }
        /// <summary>
        /// 获取Reseller信息
        /// </summary>
        /// <param name="sessionID"></param>
        public string GetResellerInfo(string sessionID)
        {
            // SimpleRequest returns an empty string both on a network failure and on an empty
            // body, so both cases get the no-response message.
            string retContent = SimpleRequest(string.Format(api_GetResellerInfo, sessionID));
            if (string.IsNullOrEmpty(retContent))
            {
                // Errors come back as localized text rather than exceptions; success returns
                // string.Empty at the end, so a non-empty return means failure.
                return ResManager.GetResString("SysAPISvcNoResponse");
            }
            //如果状态OK
            if (GetAPIValue(retContent, "STATUS") == "0")
            {
                // Each field is read from its RETURN_ key; a missing key yields an empty string,
                // not null.
                ResellerInfo sInfo = new ResellerInfo();
                sInfo.CurrentVersion = GetAPIValue(retContent, "CURRENTVERSION");
                sInfo.CompanyName = GetAPIValue(retContent, "COMPANYNAME");
                sInfo.FullCompanyName = GetAPIValue(retContent, "FULLCOMPANYNAME");
                sInfo.DomainName = GetAPIValue(retContent, "DOMAINNAME");
                sInfo.WebSiteHost = GetAPIValue(retContent, "WEBSITEHOST");
                sInfo.CopyRight = GetAPIValue(retContent, "COPYRIGHT");
                sInfo.SiteID = GetAPIValue(retContent, "SITEID");
                // The host reported by the reseller replaces api_host for every later call and is
                // persisted as "APIHost". The format strings held in the static fields are rebuilt
                // from the new host.
                api_host = (Config.IsTestHost ? "http://" : "https://") + sInfo.WebSiteHost;
                // Only these three formats are rebuilt. Logon, GetWebDAVURL and GetSettings build
                // their URLs inline from api_host on each call, so they also follow the new host.
                api_CustomerInfo = api_host + @"/api/secure/customerinfo.aspx?sesID={0}";
                api_LogOff = api_host + @"/api/secure/apilogon.aspx?sesID={0}&logoff=true";
                api_mobiletfactorauthentication = api_host + @"/secure/mobiletfactorauthentication.aspx?sesID={0}&DeviceID={1}&DeviceName={2}&ClientType={3}&UserAgent={4}";
                // WellaNoSystem receives the bare host without a scheme, the same form that LogOff
                // and Logon produce by stripping the prefix.
                WellaNoSystem.Instance.Host = sInfo.WebSiteHost;
                // Stored through WebDAVConfigHelper under the "APIHost" key.
                WebDAVConfigHelper.Singleleton.SetValue("APIHost", api_host);
                //关键文件
                string[] relPath = GetAPIValues(retContent, "RELATIVEPATH");
                // RELATIVEPATH and REMOTEFILE are parallel lists paired by index, so the second
                // RELATIVEPATH maps to the second REMOTEFILE. A repeated RELATIVEPATH value makes
                // Dictionary.Add throw, and this method does not catch it.
                string[] relFile = GetAPIValues(retContent, "REMOTEFILE");
                // Both lists must be present; if either key is absent, DictResources is not
                // assigned here.
                if (relPath != null && relFile != null)
                {
                    sInfo.DictResources = new Dictionary<string, string>();
                    for (int idx = 0; idx < relPath.Length; idx++)
                    {
                        sInfo.DictResources.Add(relPath[idx], relFile[idx]);
                    }
                }
                // The reseller info is published only on status "0"; a failed call leaves the
                // earlier value in place.
                WebDAVSystem.Instance.resellerInfo = sInfo;
            }
            else
            {
                // Any status other than "0", including a missing one, is reported with the
                // invalid-credentials text.
                return ResManager.GetResString("SysAPIInvalidUsrPwd");
            }
            return string.Empty;
        }
        /// <summary>
        /// 用户登录
        /// </summary>
        public AsyncResult<bool> Logon(string username, string password, bool isAutoLogOn = false)
        {
            // Filled in and returned synchronously; no request is in flight when the caller
            // receives it.
            AsyncResult<bool> ret = new AsyncResult<bool>();
            // Empty credentials fail before any request is sent and leave StatusCode unset.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ret.Result = false;
                ret.Description = "Username or password is required.";
                return ret;
            }

            string api_Login_param = "&relogon=true";
            // The "&relogon=true" flag is added only for automatic logons, which is how the retry
            // loops and GetWebDAVURL call this method.
            string api_Login_local = isAutoLogOn ? api_Login_param : "";

            // Built from the current api_host on each call, so it follows a host set by
            // GetResellerInfo.
            string api_Login = api_host + @"/api/secure/apilogon.aspx?username={0}&password={1}&DeviceID={2}" + api_Login_local;
            WellaNoSystem.Instance.Host = api_host.StartsWith("https") ? api_host.Substring(8) : api_host.Substring(7);

            // Each value is percent-escaped before it goes into the query; for example, a username
            // "a b&c" is sent as "a%20b%26c", so "&" cannot start a new parameter.
            string retContent = SimpleRequest(string.Format(api_Login, Uri.EscapeDataString(username), Uri.EscapeDataString(password), Uri.EscapeDataString(_deviceID)));
            // 400 is a local code for "no response" and does not come from the server.
            if (string.IsNullOrEmpty(retContent))
            {
                ret.Result = false;
                ret.StatusCode = 400;
                ret.Description = ResManager.GetResString("SysAPISvcNoResponse");
                return ret;
            }
            //PH-202 当前桌面是否支持全文检索
            var status = GetAPIValue(retContent, "STATUS");
            // "0" is a full logon; "69" also issues a session but needs a second factor, handled
            // after the customer is recorded.
            if (status == "0" || status == "69")
            {
                // Reset first so that a missing SUPPORTFULLTEXTSEARCH key, or any value other than
                // "1", leaves full-text search off.
                WebDAVSystem.Instance.IsSupportFullTextSearch = false;
                string IsSupportFullTextSearchStr = GetAPIValue(retContent, "SUPPORTFULLTEXTSEARCH");
                if (!string.IsNullOrEmpty(IsSupportFullTextSearchStr) && IsSupportFullTextSearchStr == "1")
                {
                    WebDAVSystem.Instance.IsSupportFullTextSearch = true;
                }

                // The session is stored for both accepted statuses, before the status "0"-only
                // steps run.
                _sesID = GetAPIValue(retContent, "SESSIONID");
                WebDAVSystem.Instance.SessionID = _sesID;
                ///为了处理域名配置
                if (WellaNoSystem.Instance.Host == null)
                {
                    // StartApp is called only while WellaNoSystem still has no Host.
                    WellaNoSystem.Instance.StartApp("", "www.cloudhost.example", "26661821", "10", true, true);
                }
                WellaNoSystem.Instance.SessionID = _sesID;

                //先把Customer记录下来

                Customer c = new Customer();

                // GetAPIValues matches keys without regard to case, so "customerID" matches
                // RETURN_CUSTOMERID.
                c.CustomerID = StringUtil.StrToLong(GetAPIValue(retContent, "customerID"));
                c.Username = username;
                c.Password = password;
                c.GroupID = StringUtil.StrToLong(GetAPIValue(retContent, "ParentID"));
                c.GroupNameBelongsTo = GetAPIValue(retContent, "GroupName");
                c.SubGroupID = StringUtil.StrToLong(GetAPIValue(retContent, "SubGroupID"));
                c.SubGroupNameBelongsTo = GetAPIValue(retContent, "SubGroupName");
                // Replaces the username the caller typed with the server's UserName value; if the
                // response lacks that key, Username becomes an empty string, and GetWebDAVURL will
                // then not log on again.
                c.Username = GetAPIValue(retContent, "UserName");
                c.UserType = GetAPIValue(retContent, "USERTYPE");

                c.FirstName = GetAPIValue(retContent, "FirstName");
                c.LastName = GetAPIValue(retContent, "LastName");
                c.HomeNumber = GetAPIValue(retContent, "HomePhoneNumber");

                // Only a full logon reads AllowSubscribe and fetches customer info; status "69"
                // stores the customer without them.
                if (status == "0")
                {
                    // A missing key gives an empty string, and "".CompareTo("0") is not 0, so only
                    // an explicit "0" turns subscription off.
                    if (GetAPIValue(retContent, "AllowSubscribe").CompareTo("0") == 0)
                    {
                        c.IsAllowSubscribe = false;
                    }
                    else
                    {
                        c.IsAllowSubscribe = true;
                    }

                    // The credentials go to WellaNoSystem only on a full logon.
                    WellaNoSystem.Instance.username = username;
                    WellaNoSystem.Instance.password = password;

                    // Both retContent and status are overwritten by the customer-info response, so
                    // the checks after the if/else see this second reply, not the logon reply.
                    retContent = SimpleRequest(string.Format(api_CustomerInfo, _sesID));
                    status = GetAPIValue(retContent, "STATUS");
                    // On success, the e-mail and the name and phone fields from customer info
                    // replace those read from the logon reply.
                    if (status == "0")
                    {
                        c.EmailAddr = GetAPIValue(retContent, "EMAIL");
                        c.FirstName = GetAPIValue(retContent, "FirstName");
                        c.LastName = GetAPIValue(retContent, "LastName");
                        c.HomeNumber = GetAPIValue(retContent, "HomePhoneNumber");
                    }
                }

                // Stored for both "0" and "69"; the retry paths read the username and password
                // from this object.
                WebDAVSystem.Instance.CurrentCustomer = c;
            }
            else
            {
                ret.Result = false;

                // With no STATUS value, StatusCode keeps its default instead of being parsed.
                if (!string.IsNullOrEmpty(status))
                    ret.StatusCode = int.Parse(status);

                // The server's own description is preferred, and the generic credentials text is
                // the fallback.
                string statusDescr = GetAPIValue(retContent, "STATUSDESCR");
                if (!string.IsNullOrEmpty(statusDescr))
                {
                    ret.Description = statusDescr;
                }
                else
                {
                    ret.Description = ResManager.GetResString("SysAPIInvalidUsrPwd");
                }

                // For 70, 71 and 21, localized text overrides both of the descriptions above.
                switch (status)
                {
                    case "70":
                        ret.Description = ResManager.GetResString("Status70Msg");
                        break;
                    case "71":
                        ret.Description = ResManager.GetResString("Status71Msg");
                        break;
                    case "21":
                        ret.Description = ResManager.GetResString("AccountNotActivate");
                        break;
                }

                return ret;
            }

            // For "69", Result is true and Description holds the formatted second-factor URL
            // rather than a message.
            if (status == "69")
            {
                ret.Result = true;
                ret.StatusCode = int.Parse(status);
                ret.Description = string.Format(
                      api_mobiletfactorauthentication,
                      Uri.EscapeDataString(_sesID),
                      Uri.EscapeDataString(_deviceID),
                      Uri.EscapeDataString(DeviceName),
                      Uri.EscapeDataString(ClientType),
                      Uri.EscapeDataString(UserAgent));
                return ret;
            }

            // Reached only after a status "0" logon. An empty customer-info reply fails with 400,
            // even though the session and customer are already stored.
            if (string.IsNullOrEmpty(retContent))
            {
                ret.Result = false;
                ret.StatusCode = 400;
                ret.Description = ResManager.GetResString("SysAPISvcNoResponse");

                return ret;
            }

            ret.Result = true;
            // StatusCode comes from the customer-info status, not from the logon status.
            ret.StatusCode = int.Parse(status);
            ret.Description = "";
            return ret;
        }
        /// <summary>
        /// 获取用户简单信息
        /// </summary>
        /// <returns></returns>
        public string ApiGetMyProfile()
        {
            // Uses whatever _sesID was last stored; with no reply, status is an empty string,
            // which is returned as is.
            string retContent = SimpleRequest(string.Format(api_CustomerInfo, _sesID));
            string status = GetAPIValue(retContent, "STATUS");
            if (status == "0")
            {
                Customer c = new Customer();

                c.CustomerID = StringUtil.StrToLong(GetAPIValue(retContent, "customerID"));
                // The key names differ from Logon: GROUPID and SUBGROUPID here, ParentID and
                // SubGroupID there. The password is also taken from the server's PASSWORD value.
                c.Password = GetAPIValue(retContent, "PASSWORD");
                c.GroupID = StringUtil.StrToLong(GetAPIValue(retContent, "GROUPID"));
                c.GroupNameBelongsTo = GetAPIValue(retContent, "GROUPNAME");
                c.SubGroupID = StringUtil.StrToLong(GetAPIValue(retContent, "SUBGROUPID"));
                c.SubGroupNameBelongsTo = GetAPIValue(retContent, "SUBGROUPNAME");
                c.Username = GetAPIValue(retContent, "UserName");
                c.UserType = GetAPIValue(retContent, "USERTYPE");

                c.EmailAddr = GetAPIValue(retContent, "EMAIL");
                c.FirstName = GetAPIValue(retContent, "FirstName");
                c.LastName = GetAPIValue(retContent, "LastName");
                c.HomeNumber = GetAPIValue(retContent, "HomePhoneNumber");

                // CurrentCustomer is replaced only on status "0"; otherwise the previous object
                // stays.
                WebDAVSystem.Instance.CurrentCustomer = c;
            }
            return status;
        }
        /// <summary>
        /// 用API获取用户的返回是否已经是存在WebDAV了
        /// </summary>
        /// <param name="autoCreate"></param>
        /// <returns></returns>
        public string GetWebDAVURL(bool autoCreate)
        {
            // Starts the session-retry counter at 0.
            return GetWebDAVURL(autoCreate, 0);
        }
        /// <summary>
        /// 带错误次数限制的获取用户的返回是否已经是存在WebDAV了
        /// </summary>
        /// <param name="autoCreate"></param>
        /// <param name="times"></param>
        /// <returns></returns>
        private string GetWebDAVURL(bool autoCreate, int times)
        {
            // The action is "create" when autoCreate is true and empty otherwise; the URL uses the
            // current api_host.
            string retContent = SimpleRequest(string.Format(api_host + @"/api/MapDrive/getwebdav.aspx?sesID={0}&action={1}", _sesID, autoCreate ? "create" : ""));
            if (string.IsNullOrEmpty(retContent))
            {
                // "NORESPONSE" is a sentinel that callers can tell apart from the empty string
                // returned for other statuses.
                return "NORESPONSE";
            }
            string status = GetAPIValue(retContent, "STATUS");
            if (status == "0")
            {
                string ret = GetAPIValue(retContent, "WEBDAVURL");
                if (!Config.IsTestHost)
                {//For Windows7.
                    if (Environment.OSVersion.Version.Major >= 6 && ret.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        ret = ret.Replace("http://", "https://");
                    }
                }
                return ret;
            }
            else if (status == "1")
            {
                // Status "1" is treated as a session failure. Traced from times 0: requests are
                // made at times 0, 1, 2 and 3 with three automatic logons between them, and the
                // fourth "1" falls through to device verification.
                if (times >= 3)
                {
                    // A verification status of 1, 2 or 3 returns "ERR101", a carriage return and
                    // the verification description; any other status returns an empty string.
                    FuncResult<bool> verifyResult = APIVerifyDevice();
                    if (verifyResult.status == 1)
                    {
                        return "ERR101\r" + verifyResult.Description;
                    }
                    else if (verifyResult.status == 2)
                    {
                        return "ERR101\r" + verifyResult.Description;
                    }
                    else if (verifyResult.status == 3)
                    {
                        return "ERR101\r" + verifyResult.Description;
                    }
                    return "";
                }
                // Logs on again only with a stored username and password; without them the status
                // "1" case returns string.Empty.
                if (WebDAVSystem.Instance.CurrentCustomer != null && !string.IsNullOrEmpty(WebDAVSystem.Instance.CurrentCustomer.Username) && !string.IsNullOrEmpty(WebDAVSystem.Instance.CurrentCustomer.Password))
                {
                    times++;
                    //session报错
                    Logon(WebDAVSystem.Instance.CurrentCustomer.Username, WebDAVSystem.Instance.CurrentCustomer.Password, true);

                    // Recurses with the incremented count, which bounds the depth at three
                    // re-logons.
                    return GetWebDAVURL(autoCreate, times);
                }
            }
            // Any other status, or a missing one, returns string.Empty.
            return string.Empty;
        }
        /// <summary>
        /// 从API获取配置
        /// </summary>
        /// <returns></returns>
        public WebDAVSettings GetSettings()
        {
            try
            {
                // mergeGroupSettings=true is sent with every settings request; the session ID is
                // appended without escaping.
                string retContent = SimpleRequest(api_host + @"/api/mapdrive/settings.aspx?sesID=" + _sesID + @"&mergeGroupSettings=true");
                if (!string.IsNullOrEmpty(retContent))
                {
                    WebDAVSettings settins = new WebDAVSettings();
                    // Path errors found during parsing are forwarded through SettingSelegate to
                    // CathErrDelegate.
                    settins.ParsePathErrDelegate += SettingSelegate;
                    if (settins.Parse(retContent))
                    {
                        return settins;
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception is logged with its stack trace, and the method then returns null,
                // as it does for an empty reply or a failed Parse.
                LogUtil.LogError(e.StackTrace + "---" + e.Message);
            }
            
            return null;
        }

        /// <summary>
        /// Public subscriber hook; SettingSelegate raises it with the original sender and null
        /// event arguments.
        /// </summary>
        public EventHandler CathErrDelegate;
        private void SettingSelegate(object sender, EventArgs arg)
        {
            if (CathErrDelegate != null)
            {
                CathErrDelegate(sender, null);
            }
        }

        /// <summary>
        /// 提交到服务器，检查路径
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool CheckPath(string path)
        {
            bool result = false;
            // Unescapes and normalizes separators; for example, "%5Cdocs%5C" becomes "\docs\" and
            // then "/docs/".
            path = Uri.UnescapeDataString(path).Replace("\\", "/");
            // Root paths count as valid without any request.
            if (path == "/" || path == "//")
            {
                return true;
            }

            // APIGetFolderDetail removes one trailing slash and may log on again on status 1
            // before returning.
            FuncResult<ObjItemBase> retValue = APIGetFolderDetail(path);
            // A null result, as after a 10-second wait with no callback, leaves the answer false
            // without logging.
            if (retValue != null)
            {
                result = retValue.Result;
                if (!result)
                {
                    LogUtil.LogError(string.Format("API-status: {0}, descr={1}", retValue.status, retValue.Description));
                }
            }
            return result;
        }
        /// <summary>
        /// 获取API接口配置的结果
        /// </summary>
        /// <param name="content"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetAPIValue(string content, string key)
        {
            // Only the first match is used; no content or no match gives string.Empty, never null.
            string[] retValue = GetAPIValues(content, key);

            if (retValue == null)
            {
                return string.Empty;
            }

            return retValue[0];
        }

        public string[] GetAPIValues(string content, string key)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }
            // The key is inserted into the regex as is. For example, with key STATUS,
            // "<td>RETURN_STATUS = 0</td>" captures "0". Because "." does not cross a newline and
            // is greedy, the capture runs to the last "<" on that line.
            string regPattern = ">[\\s]*RETURN_" + key + "[\\s]*=[\\s]*(.*)<";
            // Matching ignores case. Multiline has no effect since the pattern has no anchors, and
            // IgnorePatternWhitespace drops unescaped spaces in the pattern, so keys containing
            // spaces would not match literally.
            Regex reg = new Regex(regPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);

            MatchCollection mc = reg.Matches(content);

            if (mc != null && mc.Count > 0)
            {
                string[] matchList = new string[mc.Count];
                int i = 0;
                foreach (Match m in mc)
                {
                    if (m.Success)
                    {
                        // Group 1 is the text between "=" and the closing "<"; one entry is
                        // produced per match, in document order.
                        matchList[i++] = m.Groups[1].Value;
                    }
                }
                return matchList;
            }

            return null;
        }

        #region 请求最终处理

        /// <summary>
        /// 处理请求
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string SimpleRequest(string url)
        {
            // Collapses every failure to an empty string, so callers cannot tell a failed request
            // from an empty body.
            string retContent = string.Empty;
            string tmp;

            SimpleRequest(url, "GET", out tmp);

            if (tmp != null)
            {
                retContent = tmp;
            }

            return retContent;
        }
        /// <summary>
        /// 处理请求 带action请求标识
        /// </summary>
        /// <param name="url"></param>
        /// <param name="method"></param>
        /// <param name="retContent"></param>
        /// <returns></returns>
        public static bool SimpleRequest(string url, string method, out string retContent)
        {
            // Set first so that every failure path returns false with an empty string.
            retContent = "";
            HttpWebRequest req = null;
            WebResponse webResp = null;
            Stream s = null;

            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.UserAgent = UserAgent;

                var os = "Windows";
                try
                {
                    // The WMI query for the OS caption runs on every request; if it fails or
                    // returns nothing, the header falls back to "Windows".
                    var name = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().OfType<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
                    if(name!=null)
                        os = name.ToString();
                }
                catch (Exception ex)
                {
                }

                // The caption goes through StrToUTF8Encoder with Encoding.Default before it is
                // placed in the x-os header; x-dotnetversion carries the runtime version.
                req.Headers["x-os"] = TALRORO.Common.Util.StringUtil.StrToUTF8Encoder(os, Encoding.Default);
                req.Headers["x-dotnetversion"] = Environment.Version.ToString();
                // 30-second limits on connecting and on reads and writes; the stream's ReadTimeout
                // below uses the same value.
                req.ReadWriteTimeout = 30000;
                req.Timeout = 30000;
                
                req.KeepAlive = true;
                webResp = req.GetResponse();
                string ret = "";
                // The body is read only when Content-Length is positive; an unknown (-1) or zero
                // length returns an empty string with true.
                if (webResp.ContentLength > 0)
                {
                    s = webResp.GetResponseStream();
                    s.ReadTimeout = 30000;
                    byte[] arr = new byte[webResp.ContentLength];
                    Int32 total = 0;
                    // For HEAD, no body bytes are read from the stream.
                    if (string.Compare(method, "head", true) != 0)
                    {
                        int exceptionNum = 0;
                        // Reads until the declared length is filled; after the third read that
                        // returns 0 bytes, the loop gives up.
                        while (total < arr.Length)
                        {
                            int remaining = arr.Length - total;
                            int retCount = s.Read(arr, total, remaining);
                            if (retCount == 0)
                            {
                                exceptionNum++;
                                if (exceptionNum > 2)
                                {
                                    break;
                                }
                            }
                            total += retCount;
                        }
                    }
                    // The body is always decoded as UTF-8, whatever charset the response declares.
                    UTF8Encoding encoder = new UTF8Encoding();
                    ret = encoder.GetString(arr);
                }
                retContent = ret;
                return true;
            }
            catch (WebException webEx)
            {
                // Only the part of the URL before "?" is logged, keeping credentials and session
                // IDs in the query out of the log.
                LogUtil.LogError("URL=" + GetLogSafeUrl(url) + ", method=" + method + " SimpleR webException:" + webEx.Message + "---" + webEx.StackTrace);
                return false;
            }
            catch (IOException ioEx)
            {
                LogUtil.LogError("URL=" + GetLogSafeUrl(url) + ", method=" + method + " SimpleR ioex:" + ioEx.Message + "---" + ioEx.StackTrace);
                return false;
            }
            catch (TimeoutException tiEx)
            {
                LogUtil.LogError("URL=" + GetLogSafeUrl(url) + ", method=" + method + " SimpleR tiex:" + tiEx.Message + "---" + tiEx.StackTrace);
                return false;
            }
            catch (Exception e)
            {
                LogUtil.LogError("URL=" + GetLogSafeUrl(url) + ", method=" + method + " SimpleR ex:" + e.Message + "---" + e.StackTrace);
                return false;
            }
            finally
            {
                // Runs on success and failure; it closes the response and the stream opened above.
                if (req != null)
                {
                    req = null;
                }
                if (webResp != null)
                {
                    webResp.Close();
                }
                if (s != null)
                {
                    s.Close();
                    s.Dispose();
                }
            }

        }

        /// <summary>
        /// 去掉查询参数，避免日志中出现密码和Session
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static string GetLogSafeUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            int queryIndex = url.IndexOf('?');
            return queryIndex >= 0 ? url.Substring(0, queryIndex) : url;
        }

        #endregion

        /// <summary>
        /// 获取账户余额
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string GetAccountBalance(string url)
        {
            // Returns the raw body for the caller's URL, or an empty string on failure.
            string resultContent = SimpleRequest(url);
            return resultContent;
        }

        /// <summary>
        /// 账户余额
        /// </summary>
        /// <returns></returns>
        public AccountBalance APIGetAccountBalanceSync(bool quickset)
        {
            // Turns the callback API into a blocking call that waits at most 10 seconds. If the
            // callback comes later, null is already returned, and the late assignment only changes
            // the captured local.
            AccountBalance resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            APILibrary.API.APIGetAccountBalance getQuery = new APILibrary.API.APIGetAccountBalance(quickset);

            getQuery.ActionCallback += (FuncResult<AccountBalance> exeResult) =>
            {
                resultValue = exeResult.ObjValue;
                mre.Set();
            };
            getQuery.SendRequestToServer();
            mre.WaitOne(10000);
            return resultValue;
        }
        /// <summary>
        /// Same as APIGetAccountBalanceSync but returns the whole FuncResult, so callers can see
        /// its status and description; it is null on timeout.
        /// </summary>
        public FuncResult<AccountBalance> APIGetAccountBalanceSyncEx(bool quickset)
        {
            FuncResult<AccountBalance> resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            APILibrary.API.APIGetAccountBalance getQuery = new APILibrary.API.APIGetAccountBalance(quickset);

            getQuery.ActionCallback += (FuncResult<AccountBalance> exeResult) =>
            {
                resultValue = exeResult;
                mre.Set();
            };
            getQuery.SendRequestToServer();
            mre.WaitOne(10000);
            return resultValue;
        }
        /// <summary>
        /// 验证设备
        /// </summary>
        /// <returns></returns>
        public FuncResult<bool> APIVerifyDevice()
        {
            // Checks the current _sesID and _deviceID with the server; GetWebDAVURL calls this
            // after its session retries run out.
            FuncResult<bool> resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            APILibrary.API.APIVerifyDevice verifyDevice = new APILibrary.API.APIVerifyDevice(_sesID, _deviceID);

            verifyDevice.ActionCallback += (FuncResult<bool> exeResult) =>
            {
                resultValue = exeResult;
                mre.Set();
            };
            verifyDevice.SendRequestToServer();
            mre.WaitOne(10000);
            return resultValue;
        }
        /// <summary>
        /// 获取文件夹属性
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public FuncResult<ObjItemBase> APIGetFolderDetail(string path, int times = 0)
        {
            // The loop runs the request, stops on a result that is not status 1, and otherwise
            // logs on again and repeats, as bounded by maxAccessCount.
            FuncResult<ObjItemBase> result = null;
            while (true)
            {
                // Removes one trailing slash; for example, "/docs/" becomes "/docs", while "/docs"
                // is left unchanged.
                path = path.Substring(path.Length - 1, 1) == "/" ? path.Remove(path.LastIndexOf('/'), 1) : path;
                result = null;
                var mre = new ManualResetEvent(false);
                APILibrary.API.APIGetFolderDetail getQuery = new APILibrary.API.APIGetFolderDetail(path);

                getQuery.ActionCallback += (FuncResult<ObjItemBase> exeResult) =>
                {
                    result = exeResult;
                    mre.Set();
                };
                getQuery.SendRequestToServer();
                mre.WaitOne(10000);
                // Stops on a timeout (null), on any status other than 1, or once the retry count
                // reaches maxAccessCount.
                if (result == null || result.status != 1 || times >= maxAccessCount)
                {
                    break;
                }

                // The retry reads the credentials stored by an earlier Logon in
                // WebDAVSystem.CurrentCustomer.
                var username = WebDAVSystem.Instance.CurrentCustomer.Username;
                var password = WebDAVSystem.Instance.CurrentCustomer.Password;
                Logon(username, password, true);

                times++;
            }
            return result;
        }
        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="path"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public FuncResult<bool> APICreateFolder(string path, string folderName, int times = 0)
        {
            FuncResult<bool> result = null;
            while (true)
            {
                // Only ObjPath is set on the item; the new folder name is passed separately to
                // APINewEditFolder.
                ObjItem curItem = new ObjItem { ObjPath = path };
                result = null;
                var mre = new ManualResetEvent(false);
                APILibrary.API.APINewEditFolder getQuery = new APILibrary.API.APINewEditFolder(curItem, folderName);

                getQuery.ActionCallback += (FuncResult<bool> exeResult) =>
                {
                    result = exeResult;
                    mre.Set();
                };
                getQuery.SendRequestToServer();
                mre.WaitOne(10000);
                // A callback that does not arrive within 10 seconds leaves result null, which ends
                // the loop and is returned.
                if (result == null || result.status != 1 || times >= maxAccessCount)
                {
                    break;
                }

                var username = WebDAVSystem.Instance.CurrentCustomer.Username;
                var password = WebDAVSystem.Instance.CurrentCustomer.Password;
                Logon(username, password, true);

                times++;
            }
            return result;
        }
        /// <summary>
        /// 请求检查是否有升级
        /// </summary>
        /// <param name="times"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public FuncResult<APILibrary.MOD.WebDAVUpdateModel> APIUpdateOBRAZO( int times = 0, string version="stable")
        {
            FuncResult<APILibrary.MOD.WebDAVUpdateModel> Result = null;
            while (true)
            {
                // Updated at the start of every attempt, so after retries it holds the time of the
                // last one.
                checkedTime = DateTime.Now;
                Result = null;
                var mre = new ManualResetEvent(false);
                // The update channel defaults to "stable".
                APILibrary.API.API_UpdateWebDAV getQuery = new APILibrary.API.API_UpdateWebDAV(version);
                getQuery.ActionCallback += (FuncResult<APILibrary.MOD.WebDAVUpdateModel> exeResult) =>
                {
                    Result = exeResult;
                    mre.Set();
                };
                getQuery.SendRequestToServer();
                mre.WaitOne(10000);
                if (Result == null || Result.status != 1 || times >= maxAccessCount)
                {
                    break;
                }

                var username = WebDAVSystem.Instance.CurrentCustomer.Username;
                var password = WebDAVSystem.Instance.CurrentCustomer.Password;
                Logon(username, password, true);

                times++;
            }
            return Result;
        }
        /// <summary>
        /// 请求文件上传
        /// </summary>
        /// <param name="parentpath"></param>
        /// <param name="files"></param>
        /// <param name="funcProgress"></param>
        /// <param name="isOverwrite"></param>
        /// <returns></returns>
        public FuncResult<long> APIUploadFile(string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite, int times = 0)
        {
            FuncResult<long> result = null;
            while (true)
            {
                result = null;
                var mre = new ManualResetEvent(false);
                // Each retry builds a new upload with the same file list, progress callback and
                // overwrite flag.
                APILibrary.API.APIUpload getQuery = new APILibrary.API.APIUpload(parentpath, files, funcProgress, isOverwrite);

                getQuery.ActionCallback += (FuncResult<long> exeResult) =>
                {
                    result = exeResult;
                    mre.Set();
                };
                getQuery.SendRequestToServer();
                mre.WaitOne(10000);
                // A null result after the 10 second wait ends the loop and is returned, so the
                // upload is not sent again.
                if (result == null || result.status != 1 || times >= maxAccessCount)
                {
                    break;
                }

                var username = WebDAVSystem.Instance.CurrentCustomer.Username;
                var password = WebDAVSystem.Instance.CurrentCustomer.Password;
                Logon(username, password, true);

                times++;
            }
            return result;
        }
        /// <summary>
        /// 发送请求到指定邮箱
        /// </summary>
        /// <param name="supportemail"></param>
        /// <returns></returns>
        public FuncResult<bool> SendEmailToServer(string supportemail, string subject, string body, int times = 0)
        {
            FuncResult<bool> Result = null;
            while (true)
            {
                // Result is created before each attempt, so on a 30-second timeout the status
                // check runs on this new object rather than on null.
                Result = new FuncResult<bool>();
                var mre = new ManualResetEvent(false);
                APILibrary.API.APISendEmail send = new APILibrary.API.APISendEmail(supportemail, subject, body, "webdav");
                send.ActionCallback += (FuncResult<bool> exeResult) =>
                {
                    Result = exeResult;
                    mre.Set();
                };
                send.SendRequestToServer();
                // Waits up to 30 seconds, longer than the 10 seconds the other wrappers use.
                mre.WaitOne(30000);
                if (Result.status != 1 || times >= maxAccessCount)
                {
                    break;
                }

                var username = WebDAVSystem.Instance.CurrentCustomer.Username;
                var password = WebDAVSystem.Instance.CurrentCustomer.Password;
                Logon(username, password, true);

                times++;
            }
            return Result;
        }
        /// <summary>
        /// 给文件添加安全项
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="Account"></param>
        /// <param name="Rights"></param>
        /// <param name="ControlType"></param>        
        public void AddFileSecurity(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            // Reads the file's ACL, appends one allow or deny rule for the account, and writes the
            // whole ACL back; the existing rules are kept.
            var fi = new FileInfo(FileName);
            var fileSecurity = fi.GetAccessControl();
            fileSecurity.AddAccessRule(new FileSystemAccessRule(Account, Rights, ControlType));
            fi.SetAccessControl(fileSecurity);
        }

        /// <summary>
        /// 向事件中添加日志
        /// </summary>
        /// <param name="errMsg"></param>
        public void WriteErrMsgIntoEventViewer(string errMsg)
        {
            string sSource;
            string sLog;
            var tmpErr = errMsg;
            sSource = "Application Error";
            sLog = "Application";         

            // The "Application Error" source is created in the Application log the first time;
            // creating a source needs administrative rights.
            if (!EventLog.SourceExists(sSource))
            {
                EventLog.CreateEventSource(sSource, sLog);
            }
            EventLog.WriteEntry(sSource, tmpErr, EventLogEntryType.Error);
        }
        /// <summary>
        /// 锁定解锁文件
        /// </summary>
        /// <param name="action"></param>
        /// <param name="objPath"></param>
        /// <param name="lockType"></param>
        /// <param name="lockScope"></param>
        /// <param name="timeoutInSec"></param>
        /// <param name="share"></param>
        /// <param name="permission"></param>
        /// <returns></returns>
        public FuncResult<LockItemInfo> APIEditLockUnlockFile(string action, string objPath, string lockType, string lockScope, int timeoutInSec, string share, string permission, int times = 0)
        {
            FuncResult<LockItemInfo> result = null;
            while (true)
            {
                // Created before each attempt, so the status check after the wait runs on a
                // non-null object.
                result = new FuncResult<LockItemInfo>();
                ManualResetEvent mre = new ManualResetEvent(false);
                APILibrary.API.APIEditLockPathList apiEdit =
                    new APILibrary.API.APIEditLockPathList(action, objPath, lockType, lockScope, timeoutInSec, share, permission,
                        "true");
                // Uses assignment rather than +=, so this handler replaces any callback already
                // set on the request.
                apiEdit.ActionCallback = ((FuncResult<LockItemInfo> ret) =>
                {
                    result = ret;
                    mre.Set();
                });
                apiEdit.SendRequestToServer();
                // Waits with no timeout, so this call blocks until the callback fires.
                mre.WaitOne();
                if (result.status != 1 || times >= maxAccessCount)
                {
                    break;
                }

                var username = WebDAVSystem.Instance.CurrentCustomer.Username;
                var password = WebDAVSystem.Instance.CurrentCustomer.Password;
                Logon(username, password, true);

                times++;
            }
            return result;
        }
    }
}
