/*
 * Keeps one login context per Windows session ID. Each instance reads the user's stored
 * credentials through a config helper, logs in through ApiUtil, and records the returned customer,
 * session ID and customer ID. The config helper and ApiUtil are created once per session ID and
 * shared by every instance built for it. The first instance for each session ID is registered in a
 * static table, which the lookup methods and the two server callbacks set up in the static
 * constructor search. Failures are reported to that session's UI as error transfer items, and
 * after a rejected login further attempts are held off for a minute.
 */
using TALRORO.Common;
using WebDAVProxyCore.Notify;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using DataContract.Command;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace WebDAVProxyCore.Util
{
    public class ConstructDataSet
    {
        /// <summary>
        /// Instances keyed by session ID. Only the first instance added for a key is kept, until
        /// TryRemove drops it.
        /// </summary>
        static ConcurrentDictionary<string, ConstructDataSet> _constructDataSetDic = new ConcurrentDictionary<string, ConstructDataSet>();
        private string SSID = "";
        public WebDAVConfigHelper configHelper;
        private string reqId = "";
        public string sessionID { get; set; }
        public long customerID { get; set; }
        public Customers Customer { get; set; }

        private ApiUtil apiUtil;

        /// <summary>
        /// Shared config helper and ApiUtil for each session ID. They are created once, under
        /// namedLock, in the constructor and are never removed here.
        /// </summary>
        private static ConcurrentDictionary<string, SessionData> dictSession = new ConcurrentDictionary<string, SessionData>();

        static NamedLock namedLock = new NamedLock();

        //for login fast issue
        static int count = 0;
        /// <summary>
        /// Time of the last rejected login. While it is under 60 seconds old, login refuses to call
        /// the server; its default of DateTime.MinValue never throttles.
        /// </summary>
        public DateTime inviladTime;
        /// <summary>
        /// Username of the last successful login. login reuses sessionID only while the configured
        /// username still matches it, ignoring case.
        /// </summary>
        private string prevUsername;
        /// <summary>
        /// Wires two server callbacks that walk every cached instance, so each one acts on all
        /// sessions at once.
        /// </summary>
        static ConstructDataSet()
        {
            // When the server issues a new session for a user, every cached instance logged in
            // under that username (ignoring case) takes the new session ID and user type.
            WellaNoSystem.Instance.UpdateCustomSessionHandler = (custSession, ssid) =>
            {
                foreach (var obj in _constructDataSetDic)
                {
                    if (obj.Value.Customer != null && string.Compare(obj.Value.Customer.Username, custSession.Username, true) == 0)
                    {
                        obj.Value.sessionID = ssid;
                        obj.Value.Customer.SesID = ssid;
                        obj.Value.Customer.UserType = custSession.UserType;
                    }
                }
            };
            // On a login error, notifies only the first cached instance whose Username or
            // loginusername setting matches and whose stored password equals psd ignoring case,
            // then stops; status is not read.
            WellaNoSystem.Instance.changePasswordHandler = (username, psd, status) =>
            {
                LogUtil.LogError("The server returned a login-error message. Send a message to the UI to logout.");
                foreach (var obj in _constructDataSetDic)
                {
                    if (obj.Value.configHelper != null)
                    {
                        string user = obj.Value.configHelper.GetValue("Username");
                        string psw = obj.Value.configHelper.GetValue("Password");
                        string cacheUserName = obj.Value.configHelper.GetValue("loginusername");
                        if (string.Compare(user, username, true) == 0 || string.Compare(cacheUserName, username, true) == 0)
                        {
                            if (string.Compare(psw, psd, true) == 0)
                            {
                                string msg = "Your username or password is incorrect, Please log on WellaNo WebDAV Mapping Tool again.";
                                obj.Value.SendNotification(DataContract.Command.TransferAction.Error, msg);
                                LogUtil.LogError("The server returned a login-error message. Successfully send a message to the UI to logout.");
                                return;
                            }
                        }
                    }
                }
            };
        }
        /// <summary>
        /// Double-checked creation. The unlocked TryGetValue skips the lock on the common path, and
        /// the second check inside the per-ssid lock stops two threads from building two config
        /// helpers for the same session. Either way sessData ends up holding the shared objects
        /// copied below.
        /// </summary>
        public ConstructDataSet(string ssid)
        {
            SSID = ssid;

            SessionData sessData;
            if (dictSession.TryGetValue(ssid, out sessData) == false)
            {
                namedLock.RunwithLock(ssid, () =>
                {
                    if (dictSession.TryGetValue(ssid, out sessData) == false)
                    {
                        configHelper = new WebDAVConfigHelper();
                        configHelper.SwitchSettingPath(ssid);
                        // Runs after SwitchSettingPath so the defaults are written to this
                        // session's settings.
                        SetDefaultSetting();

                        AddAuthorityForSetting(ssid);
                        apiUtil = new ApiUtil();

                        sessData = new SessionData() { sesID = ssid, configHelper = configHelper, apiUtil = apiUtil };
                        dictSession.TryAdd(ssid, sessData);
                    }
                });

            }
            apiUtil = sessData.apiUtil;
            configHelper = sessData.configHelper;

            // An empty ssid still gets the shared objects but is not registered, so the lookup
            // methods cannot find it.
            if (!string.IsNullOrEmpty(ssid))
            {
                TrytoCacheObject(this);
            }

        }

        /// <summary>
        /// Fills in only missing keys, so values already set are kept.
        /// </summary>
        private void SetDefaultSetting()
        {
            if (string.IsNullOrEmpty(configHelper.GetValue(WebDAVConfigHelper.CONFIG_KEY_IsHideBalloon)))
            {
                configHelper.SetValue(WebDAVConfigHelper.CONFIG_KEY_IsHideBalloon, "false");
            }
            if (string.IsNullOrEmpty(configHelper.GetValue(WebDAVConfigHelper.CONFIG_KEY_IsEnableEventLog)))
            {
                configHelper.SetValue(WebDAVConfigHelper.CONFIG_KEY_IsEnableEventLog, "true");
            }
        }
        #region add acl
        /// <summary>
        /// Creates the cache folder under the common application data directory if needed. It then
        /// grants full control on each file directly inside it (not in subfolders) to the user
        /// account, to the local service account unless that names SYSTEM, and to any of the
        /// current user's groups whose account name starts with the prefix checked below. Returns
        /// early when the folder has no files.
        /// </summary>
        private void AddAuthorityForSetting(string ssid)
        {
            string Path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Path = System.IO.Path.Combine(Path, "WellaNo");
            if (!Directory.Exists(Path))
            {
                Directory.CreateDirectory(Path);
            }

            Path = System.IO.Path.Combine(Path, "WebDAVcache");
            if (!Directory.Exists(Path))
            {
                Directory.CreateDirectory(Path);
            }

            //enumerate sub items, and add full control
            {
                var subitems = Directory.GetFiles(Path, "*.*", SearchOption.TopDirectoryOnly);
                if (subitems == null || subitems.Length == 0)
                {
                    return;
                }

                foreach (string child in subitems)
                {
                    // Each file has its own try block. A failure, such as a group SID that cannot
                    // be translated, skips the rest of that file's grants but not the other files.
                    try
                    {
                        //Add the Directory ACLs.
                        ApiUtil.Instance.AddFileSecurity(child, ApiUtil.USERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                        if (ApiUtil.LOCALSERVICEACCOUNT.IndexOf("\\SYSTEM", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            ApiUtil.Instance.AddFileSecurity(child, ApiUtil.LOCALSERVICEACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                        }

                        //add for windows live account
                        IdentityReferenceCollection myGroups = System.Security.Principal.WindowsIdentity.GetCurrent().Groups;
                        foreach (IdentityReference MyGroup in myGroups)
                        {
                            IdentityReference Translated = MyGroup.Translate(typeof(NTAccount));
                            if (Translated.Value.StartsWith("MicrosoftAccount", StringComparison.OrdinalIgnoreCase))  //Value[0] == 'MicrosoftAccount' not support on zh-cn, it is '微软账户'
                            {
                                ApiUtil.Instance.AddFileSecurity(child, Translated.Value, FileSystemRights.FullControl, AccessControlType.Allow);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Logging is switched on before writing, so the error is recorded even
                        // when logging was off.
                        TALRORO.Common.Util.LogUtil.IsEnabled = true;
                        TALRORO.Common.Util.LogUtil.Start();
                        TALRORO.Common.Util.LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// When a session ID is already held for the same username, returns the previous result
        /// without calling the server. Otherwise it tries up to five times, re-reading the config
        /// whenever credentials are missing. It stops early on success, on a status that rejects
        /// the credentials or second factor, or when the API returns null. Returns null while
        /// throttled.
        /// </summary>
        public FuncResult<Customers> login()
        {
            //for login fast issue
            string username = configHelper.GetValue("Username");
            // userLogname and sessionID are cleared when the configured name differs from the last
            // successful one, which also forces the config to be re-read on the first attempt.
            // Until a login succeeds prevUsername is null, so the first call always logs in
            // afresh.
            string userLogname = username;
            string password = configHelper.GetValue("Password");
            if (string.IsNullOrEmpty(userLogname) || string.IsNullOrEmpty(prevUsername) || string.Compare(userLogname, prevUsername, true) != 0)
            {
                sessionID = "";
                userLogname = "";
            }
            // count is static and shared by all instances. Only the first blocked call after a
            // rejection sends the UI message; later blocked calls just add to count, and any call
            // that passes this check resets it.
            if (DateTime.Now.Subtract(inviladTime).TotalSeconds < 60)
            {
                if (count == 0)
                {
                    SendNotification(TransferAction.Error, "Please log on WellaNo WebDAV Mapping Tool again after 1 minute.");
                    LogUtil.LogError("Log on frequency is too fast, will try to log on after 1 minute.");
                }
                count++;
                return null;
            }
            count = 0;
            if (string.IsNullOrEmpty(sessionID))
            {
                // Cleared so that an earlier result is not returned when every attempt is skipped
                // for missing credentials; in that case login returns null.
                fRet = null;
                for (var times = 0; times < 5; times++)
                {
                    if (string.IsNullOrEmpty(userLogname) || string.IsNullOrEmpty(password))
                    {
                        configHelper.ReadConfig(false);
                        userLogname = configHelper.GetValue("Username");
                        password = configHelper.GetValue("Password");

                        LogUtil.LogError("Username/password is empty; force to read config file again, new username=" + userLogname + "; password empty:" + ((string.IsNullOrEmpty(password)) ? "true" : "false"));

                    }

                    if (string.IsNullOrEmpty(userLogname))
                    {
                        SendNotification(TransferAction.Error, string.Format("Cannot get username. times: {0}", times + 1));
                        LogUtil.LogError(string.Format("Cannot get username. times: {0}", times + 1));
                        Thread.Sleep(200);
                        continue;
                    }
                    if (string.IsNullOrEmpty(password))
                    {
                        SendNotification(TransferAction.Error, string.Format("Cannot get password. times: {0}", times + 1));
                        LogUtil.LogError(string.Format("Cannot get password. times: {0}", times + 1));
                        continue;
                    }


                    if (string.IsNullOrEmpty(sessionID))
                    {
                        fRet = apiUtil.APILogin(userLogname, password);
                    }
                    // On success the customer, session ID and customer ID are all taken from the
                    // server's reply.
                    if (fRet != null && fRet.Result)
                    {
                        Customer = fRet.ObjValue;
                        this.sessionID = fRet.ObjValue.SesID;
                        this.customerID = fRet.ObjValue.CustomerID;

                        //for login fast issue
                        prevUsername = username;

                        break;
                    }
                    else if (fRet != null && !fRet.Result)
                    {
                        // A missing description, or the literal text null, is logged as a bad
                        // response from the host.
                        if (string.IsNullOrEmpty(fRet.Description) || fRet.Description == "null")
                        {
                            LogUtil.LogError(string.Format("times {0}, Catch err in Login --- api-status:{1}, host={2} response error.", times, fRet.status, WellaNoSystem.Instance.Host));
                        }
                        else
                        {
                            LogUtil.LogError(string.Format("times {0}, Catch err in Login --- api-status:{1}, api-descr={2}, host={3}", times, fRet.status, fRet.Description, WellaNoSystem.Instance.Host));
                        }

                        // Each rejecting status below starts the 60-second hold-off and replaces
                        // the description with the text the UI will show. Any other failure status
                        // goes on to the next attempt.
                        if (fRet.status == 1) //invalid user
                        {
                            inviladTime = DateTime.Now;
                            fRet.Description = "Your username or password is incorrect, Please log on WellaNo WebDAV Mapping Tool again.";
                            break;
                        }
                        if (fRet.status == (int)DHQAPIStatus.WEBDAV_INVALID_USER) // invalid user cust.UserType == "I"
                        {
                            inviladTime = DateTime.Now;
                            fRet.Description = "Your username or password is incorrect, Please log on WellaNo WebDAV Mapping Tool again.";
                            break;
                        }
                        if (fRet.status == (int)DHQAPIStatus.ST_AUTHENTICATION_CODE_VERIFY_SETTING)//69
                        {
                            inviladTime = DateTime.Now;
                            fRet.Description = "Two-factor authentication has been turned on. You must log on WellaNo WebDAV Mapping Tool again with your password and a verification code sent to your mobile phone";
                            break;
                        }
                        if (fRet.status == (int)DHQAPIStatus.ST_DEVICE_ID_REQUIRED)//device id is empty
                        {
                            inviladTime = DateTime.Now;
                            fRet.Description = "Device ID is required. Please log on WellaNo WebDAV Mapping Tool again.";
                            break;
                        }
                        if (fRet.status == (int)DHQAPIStatus.ST_AUTH_CODE_VERIFY_SETTING_FOR_GROUP)//group admin set the flag
                        {
                            inviladTime = DateTime.Now;
                            fRet.Description = "Please go to set two-factor authentication on website, that is in case of Group Admin enabled the feature and sub users have not set up.";
                            break;
                        }

                        continue;
                    }
                    else
                    {
                        // A null result ends the loop and backdates inviladTime by ten minutes, so
                        // the next call is not throttled.
                        inviladTime = DateTime.Now.AddMinutes(-10);
                        break;
                    }
                }

                // Invalid-user statuses show just the message, while other failures also show the
                // status code. For example, status 7 with description Timeout gives a line break,
                // then API Status Code: 7, a line break, and API Description: Timeout.
                if (fRet != null && !fRet.Result)
                {
                    string msg = fRet.Description;
                    if (string.IsNullOrEmpty(msg))
                    {
                        msg = "Failed to logon your WellaNo account.";
                    }
                    string msgOut = "\r\nAPI Status Code: " + fRet.status + "\r\n";
                    msgOut += "API Description: " + msg;

                    if (fRet.status == (int)DHQAPIStatus.WEBDAV_INVALID_USER || fRet.status == (int)DHQAPIStatus.ST_INVALID_USER)
                    {
                        SendNotification(TransferAction.Error, msg);
                    }
                    else
                    {
                        SendNotification(TransferAction.Error, msgOut);
                    }

                    // After a failed login, customerID is still filled from the stored customerid
                    // setting when that parses as a number.
                    string custIDStr = configHelper.GetValue("customerid");
                    long custIDLong = 0;
                    if (long.TryParse(custIDStr, out custIDLong))
                    {
                        this.customerID = custIDLong;
                        LogUtil.LogError(string.Format("Use customerID:{0} after failed login. UserName:{1}, SSID:{2}", customerID, userLogname, SSID));
                    }
                }
                else
                {
                    // This branch also runs when fRet is null. The stored customerid is used only
                    // if login left customerID at zero.
                    string custIDStr = configHelper.GetValue("customerid");

                    long custIDLong = 0;
                    if (long.TryParse(custIDStr, out custIDLong))
                    {
                        if (customerID == 0)
                        {
                            this.customerID = custIDLong;
                            LogUtil.LogError("Use customerID is empty after login. UserName:" + userLogname + ", SSID:" + SSID);
                        }
                        LogUtil.LogInfo(string.Format("Use customerID:{0} after login. UserName:{1}, SSID:{2}", customerID, userLogname, SSID));
                    }
                }
            }

            // Registers this instance unless another one for the same SSID is already cached.
            TrytoCacheObject(this);

            return fRet;
        }
        /// <summary>
        /// Last login result, kept across calls and returned when an existing session skips the
        /// login.
        /// </summary>
        private FuncResult<Customers> fRet;
        public bool IsNameOrPasswordExist
        {
            get
            {
                return GetNameAndPassword();
            }
            set
            {
            }
        }

        /// <summary>
        /// False when either stored value is empty or reading the config throws.
        /// </summary>
        private bool GetNameAndPassword()
        {
            bool retval = true;
            try
            {
                string propUsername = configHelper.GetValue(WebDAVConfigHelper.CONFIG_KEY_USERNAME);  //"Username"
                string propPassword = configHelper.GetValue(WebDAVConfigHelper.CONFIG_KEY_PASSWORD);  //"Password"
                if (string.IsNullOrEmpty(propUsername) || string.IsNullOrEmpty(propPassword))
                {
                    retval = false;
                }

            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
                retval = false;
            }
            return retval;
        }
        /// <summary>
        /// Sends the text to this SSID's UI as a finished error item. Each call gets a new GUID,
        /// kept in reqId, as its item ID; the text goes into ObjName as is and into Message with a
        /// prefix.
        /// </summary>
        private void SendNotification(DataContract.Command.TransferAction action, string msg)
        {
            reqId = Utility.GetGUIDString();

            DataContract.Command.TransferItem item = new DataContract.Command.TransferItem();
            item.Action = action;
            item.Status = (int)TransferItemStatus.None;
            item.TransferItemID = reqId;

            item.ObjSize = 0;
            item.ObjDoneSize = 0;
            item.ObjPath = "";
            item.ObjName = msg;
            item.Precentage = 100;
            item.Speed = "";

            item.Message = "WellaNo WebDAV Proxy Service, an error occurred: " + msg;
            NotifyManager.Instance.SendAsyncWithSSID(SSID, item);
        }
        /// <summary>
        /// Linear scan that returns the first cached instance with that customer ID, or null.
        /// Instances not yet given a customer ID keep 0, so a lookup for 0 can match any of them.
        /// </summary>
        public static ConstructDataSet GetDataSetByCustomerID(long custID)
        {
            foreach (var obj in _constructDataSetDic)
            {
                if (obj.Value.customerID == custID)
                {
                    return obj.Value;
                }
            }
            return null;
        }
        public static ConstructDataSet GetDataSetByWinSSID(string winSSID)
        {
            ConstructDataSet retval = null;
            _constructDataSetDic.TryGetValue(winSSID, out retval);
            return retval;
        }
        /// <summary>
        /// Keeps the first instance for an SSID; a later instance with the same SSID is not stored.
        /// </summary>
        public static void TrytoCacheObject(ConstructDataSet cds)
        {
            ConstructDataSet retval;
            if (_constructDataSetDic.TryGetValue(cds.SSID, out retval))
            {
                return;
            }
            _constructDataSetDic.TryAdd(cds.SSID, cds);
        }

        public static void TryRemove(string winSSID)
        {
            ConstructDataSet retval = null;
            _constructDataSetDic.TryRemove(winSSID, out retval);
        }
    }


}
