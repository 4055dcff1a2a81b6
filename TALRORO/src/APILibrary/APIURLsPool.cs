/*
 * Holds the cloud API endpoints as public static strings grouped by area; the request classes hand
 * them to GetBaseUrlWithSessionID or GetBaseUrlWithoutSessionID. API_Uploadtodropbox is the one
 * exception: a property that builds a full URL from WellaNoSystem.Instance.UrlBase on every read.
 * None of the fields is readonly, so any code can repoint an endpoint at run time.
 */
namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Relative paths of the cloud web API. APIBase joins them to the scheme and host of
    /// WellaNoSystem.Instance (UseSSL, Host).
    /// </summary>
    public static class APIURLsPool
    {
        // Account and session
        public static string API_Logon = "/api/secure/apilogon.aspx";
        /// <summary>
        /// APIVerifyDevice uses this without the stored session and appends sesID and DeviceID
        /// itself.
        /// </summary>
        public static string API_VerifyDevice = "/api/secure/verifydevice.aspx";
        public static string API_GetAccountBalance = "/api/secure/accountbalance.aspx";
        public static string API_ChangePassword = "/api/secure/changepassword.aspx";
        public static string API_ComparePassword = "/api/secure/comparepassword.aspx";
        public static string API_UpdateAccountSecurityPassword = "/api/secure/updatesecuritypassword.aspx";
        public static string API_SendEmail = "/api/sendemail.aspx";
        /// <summary>
        /// This path sits under mapdrive, apart from the other account endpoints.
        /// </summary>
        public static string API_UpdateWebDAV = "/api/mapdrive/updatewebdav.aspx";
        public static string API_RecordEventToWellaNo = "/api/recordevent.aspx";

        // Files and folders
        public static string API_GetFileFolderList = "/api/getfilefolderlist.aspx";
        /// <summary>
        /// APIGetChildCount sends its escaped path as the single parameter here.
        /// </summary>
        public static string API_GetChildCount = "/api/getchildcount.aspx";
        public static string API_GetFolderDetail = "/api/getfolderdetail.aspx";
        /// <summary>
        /// APIGetFileDetail reuses APIGetFolderDetail entirely and only swaps in this path.
        /// </summary>
        public static string API_GetFileDetail = "/api/getfiledetail.aspx";
        public static string API_NewEditFolder = "/api/neweditfolder.aspx";
        public static string API_Download = "/api/download.aspx";
        /// <summary>
        /// This is APIUpload's default target; it is ignored once SetUploadAPIURL has set a URL.
        /// </summary>
        public static string API_Upload = "/api/upload.aspx";
        public static string API_UpdateFileAttributes = "/api/updatefileattributes.aspx";
        public static string API_EditLockPathList = "/api/editlockpathlist.aspx";
        /// <summary>
        /// This is a relative path like its neighbours, despite the URL suffix.
        /// </summary>
        public static string API_SearchFileURL = "/api/searchfile.aspx";
        // A full URL: SendEmailPage hands it with its query to APIUpload.SetUploadAPIURL.
        public static string API_Uploadtodropbox { get { return TALRORO.Common.WellaNoSystem.Instance.UrlBase + "/api/uploadtodropbox.aspx"; } }

        // Shares and links
        public static string API_Publish = "/api/publish.aspx";
        public static string API_Getsharedetails = "/api/getsharedetails.aspx";
        public static string API_GetShareList = "/api/getsharelist.aspx";
        /// <summary>
        /// Both this and API_GetShareMoreInfo are called with either the stored session or a
        /// caller-given sesID.
        /// </summary>
        public static string API_GetShareListDetail = "/api/getsharelistdetail.aspx";
        public static string API_GetShareMoreInfo = "/api/getsharemoreinfo.aspx";
        public static string API_CheckFullTextSearch = "/api/checkfulltextsearch.aspx";

        // Groups and licences
        public static string API_EditSubUser = "/api/group/editsubuser.aspx";
        public static string API_Group_AllocateStorage = "/api/group/allocatestorage.aspx";
        public static string API_Group_AllocateDownloadbytes = "/api/group/allocatedownloadbytes.aspx";
        /// <summary>
        /// As with API_SearchFileURL, the URL suffix is only in the name; the value is relative.
        /// </summary>
        public static string API_GetGroupMemberListURL = "/api/group/getmemberlist.aspx";
        public static string API_GetContactGroupList = "/api/getcontactgrouplist.aspx";
        public static string API_AddLicense = "/api/camera/addlicense.aspx";
        public static string API_AllocateLicense = "/api/camera/allocatelicense.aspx";
    }
}
