using System;
using System.Collections.Generic;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// The non-window steps of the tray app's session: logon from the start pages, logoff from the
    /// tray menu, forgetting a disconnected drive, and the share call that completes the share and
    /// publish dialogs.
    /// </summary>
    public static class TraySession
    {
        /// <summary>
        /// Logs on. A full logon (status 0) keeps the user name and password in the shared settings
        /// file, where the proxy service reads them to log on itself. Status 69 (two-factor
        /// pending) keeps nothing yet: the caller shows the page in Description, then calls
        /// Remember.
        /// </summary>
        public static AsyncResult<bool> Logon(string username, string password, bool isAutoLogOn = false)
        {
            AsyncResult<bool> ret = Singleton<APIUtil>.Instance.Logon(username, password, isAutoLogOn);
            if (ret.Result && ret.StatusCode != 69)
                Remember(username, password);
            return ret;
        }

        public static void Remember(string username, string password)
        {
            WebDAVConfigHelper.Singleleton.SetValue("Username", username);
            WebDAVConfigHelper.Singleleton.SetValue("Password", password);
            WebDAVConfigHelper.Singleleton.SetValue("SessionID", Singleton<WebDAVSystem>.Instance.SessionID);
            // The Explorer extensions' databases and the proxy read the logged-on user under these names.
            WebDAVConfigHelper.Singleleton.SetValue("LoginUserName", username);
            if (Singleton<WebDAVSystem>.Instance.CurrentCustomer != null)
                WebDAVConfigHelper.Singleleton.SetValue("CustomerID", Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString());
        }

        /// <summary>
        /// Ends the session: the proxy logs its session off (UNREGISTER /DELETESESSIONID), the cloud
        /// ends the session, and the app forgets it. With the setting IsDeleteUserInfo
        /// (the log-off dialog's check box) the stored password goes too.
        /// </summary>
        public static void LogOff()
        {
            string sesID = Singleton<WebDAVSystem>.Instance.SessionID;
            ProxyServer.TryToSendMsgToProxyDeleteSesID();
            if (!string.IsNullOrEmpty(sesID))
                Singleton<APIUtil>.Instance.LogOff(sesID);

            Singleton<WebDAVSystem>.Instance.SessionID = string.Empty;
            WellaNoSystem.Instance.SessionID = string.Empty;
            Singleton<APIUtil>.Instance.SetSesID(string.Empty);
            WebDAVConfigHelper.Singleleton.SetValue("SessionID", string.Empty);
            if (StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsDeleteUserInfo")))
                WebDAVConfigHelper.Singleleton.SetValue("Password", string.Empty);
        }

        /// <summary>
        /// Drops a drive the user disconnected from the drive record, so the next start does not
        /// map it again (MainWindow.MapDisappearedDrives maps every saved drive that is missing).
        /// </summary>
        public static void ForgetDrive(string driveLetter)
        {
            List<DirInfo> saved = XMLHelper.ReadXML();
            saved.RemoveAll(d => string.Compare(d.driveLetter, driveLetter, true) == 0);
            XMLHelper.WriteXML(saved);
        }

        /// <summary>
        /// Creates the share (or, with toUsers "ALL_MEMBERS", the publish) that ShareFolderWindow or
        /// PublishFolderWindow filled in, for its ObjPath (a published file gets its own folder) or
        /// else cloudPath. Returns "" on success, else the reason.
        /// </summary>
        public static string CreateShare(ShareListDetail d, string cloudPath)
        {
            bool allMembers = string.Compare(d.toUsers, "ALL_MEMBERS", true) == 0;
            bool group = string.Compare(d.toUsers, "GROUP_MEMBERS", true) == 0;
            string url = APIUtil.api_host + "/api/share.aspx?sesID=" + Uri.EscapeDataString(Singleton<WebDAVSystem>.Instance.SessionID ?? "")
                + "&folderPath=" + Uri.EscapeDataString(string.IsNullOrEmpty(d.ObjPath) ? cloudPath ?? "" : d.ObjPath)
                + "&shareName=" + Uri.EscapeDataString(d.ShareName ?? "")
                + "&shareDescription=" + Uri.EscapeDataString(d.ShareDescr ?? "")
                + "&permissionID=" + d.permissionID.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "&sharePassword=" + Uri.EscapeDataString(d.SharePassword ?? "")
                + "&users=" + Uri.EscapeDataString(allMembers || group ? "" : (d.toUsers ?? "").Replace(';', ',').Trim(','))
                + "&shareToGroup=" + (group ? "true" : "false")
                + "&isShareToAllMembers=" + (allMembers ? "true" : "false")
                + "&sendChgNotification=" + d.ShareChgNotification
                + "&filters=" + Uri.EscapeDataString(d.Filters ?? "")
                + "&saveAccessLog=" + d.SaveAccessLog
                + "&disableComment=" + d.DisableComment
                + "&reShare=" + d.ReShare
                // ShareFolderWindow has escaped the date already
                + "&expirationDate=" + d.ExpirationDate;
            string content = APIUtil.SimpleRequest(url);
            if (string.IsNullOrEmpty(content))
                return ResManager.GetResString("SysAPISvcNoResponse");
            if (Singleton<APIUtil>.Instance.GetAPIValue(content, "STATUS") != "0")
            {
                string descr = Singleton<APIUtil>.Instance.GetAPIValue(content, "STATUSDESCR");
                return string.IsNullOrEmpty(descr) ? "The share could not be created." : descr;
            }
            d.ShareID = StringUtil.StrToLong(Singleton<APIUtil>.Instance.GetAPIValue(content, "SHAREID"));
            return string.Empty;
        }

        /// <summary>
        /// Explorer's Create File Drop Box Link (19): publishes the folder and keeps its link where
        /// the Explorer menus read it, so the folder's next menu offers copy and open.
        /// </summary>
        public static FuncResult<TALRORO.APILibrary.MOD.ALinkInfo> CreateDropBoxLink(string localPath, string cloudPath)
        {
            FuncResult<TALRORO.APILibrary.MOD.ALinkInfo> ret = new TALRORO.APILibrary.APIUtil().CreateALink(cloudPath);
            if (ret.Result && ret.ObjValue != null)
            {
                global::WebDAV.SQLiteClient.DropBoxContentMenuDB db = new global::WebDAV.SQLiteClient.DropBoxContentMenuDB();
                db.SetDropBoxURL(localPath, ret.ObjValue.ShareURL);
                db.CloseDB();
            }
            return ret;
        }
    }
}
