/*
 * Answers sharing questions about a local path and keeps a local SQLite table of share records for
 * the signed-in customer. Each of the five check methods first reloads login details from a
 * per-window settings file through InitUserNameAndCusID, then converts the local path to a server
 * path. The three permission checks then look the object up through GetPathDetail and decide from
 * the share table, a cache or the back-end share-info API. Every table statement goes through
 * ExecuteSQL or the Get readers, which serialize on the static safeMultipleThreadLock and open the
 * connection on first use. RefreshShareList rebuilds the table from the API by clearing it and
 * reinserting each share through a shared writer instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRORO.APILibrary;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using SQLite;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// One instance holds the login state read from the settings file and its own lazily opened
    /// connection. Both locks are static, so calls are serialized across every instance in the
    /// process, not just within one.
    /// </summary>
    public class DBShareFileWithOthers
    {
        /// <summary>
        /// Stays null until OpenDB succeeds. CloseDB sets it back to null, including after a
        /// corruption report, and ExecuteSQL and the readers reopen it on the next call.
        /// </summary>
        private SQLiteConnection sqliteConnection;
        /// <summary>
        /// Spliced directly into every SQL statement in this class, so the create, insert, update
        /// and select statements all target this one table.
        /// </summary>
        private string tableName = "ShareFileWithOthers";
        /// <summary>
        /// Held for the whole of each check method, including the back-end API call. A slow network
        /// call therefore delays every other check on every instance until it returns.
        /// </summary>
        private static object safeShareFileLock = new object();
        /// <summary>
        /// Guards both connection creation and every statement. ExecuteSQL and the readers call
        /// OpenDB while already holding it; C# locks are re-entrant on the same thread, so OpenDB's
        /// own lock on this object does not block.
        /// </summary>
        private static object safeMultipleThreadLock = new object();
        /// <summary>
        /// Only the file name; the constructor resolves it to a full path with GetShellDBFilePath.
        /// </summary>
        private string DBName = "TALROROShellExtension.sqlite";
        private int allowRefreshTimeSpan = 60;
        /// <summary>
        /// Full database path, filled in by the constructor and passed to the SQLiteConnection
        /// created in OpenDB.
        /// </summary>
        private string strDBPath = "";

        /// <summary>
        /// Set true only after a settings read that found a user name or a customer id. Together
        /// with SettingFileModifyTime it lets InitUserNameAndCusID skip rereading a file that has
        /// not changed.
        /// </summary>
        private bool bReadSettingFile;
        /// <summary>
        /// Captured once in the constructor and used as the prefix of the settings file name, so
        /// each instance reads the settings file for this value.
        /// </summary>
        private string winSSID;
        /// <summary>
        /// Zero until the settings file supplies CustomerID. It is both the key passed to path
        /// conversion and the currentUserID value the table queries filter on.
        /// </summary>
        public long custID { get; set; }
        public string CurrentUseName { get; set; }
        /// <summary>
        /// Kept as read from the settings file and decrypted with StringUtil.DecryptCustomString
        /// just before each API call; cleared to an empty string when the setting is absent.
        /// </summary>
        public string Password { get; set; }
        public string SessionID { get; set; }
        /// <summary>
        /// Starts at the construction time, but InitUserNameAndCusID ignores it until
        /// bReadSettingFile is true; it then holds the write time of the last successfully read
        /// settings file.
        /// </summary>
        public DateTime SettingFileModifyTime { get; set; }

        /// <summary>
        /// Private and set false in the constructor; it gates the verbose logging and the exception
        /// logging in the check methods' catch blocks, which stay off while it is false.
        /// </summary>
        private bool bDebug;

        /// <summary>
        /// Default API host. InitUserNameAndCusID replaces it with the settings file's host value
        /// when one is present, and CanShareInStorageAndSharePath copies it into the API system
        /// instance before calling.
        /// </summary>
        private string _host = "www.wellano.com";

        /// <summary>
        /// Opens no database and reads no settings; every check method calls InitUserNameAndCusID
        /// itself, so an instance can be created before the settings file exists.
        /// </summary>
        public DBShareFileWithOthers()
        {
            strDBPath = UtilitySQLiteCommands.GetShellDBFilePath(DBName);

            custID = 0;

            SettingFileModifyTime = DateTime.Now;
            bReadSettingFile = false;

            winSSID = SSIDManager.WindowSSID;
            CurrentUseName = "";
            bDebug = false;
        }


        /// <summary>
        /// Returns (answered, inStorage, permission, objID, isSharedPath, allowToReshare). For a
        /// path inside a share, a cache hit or an API ReShare of 1 yields (true, false,
        /// itemPermission, objID, true, flag); an API ReShare other than 1 yields (true, false,
        /// itemPermission, objID, true, false); a failed API result yields Item5 false; a thrown
        /// API call yields Item1 false. Outside shares, permission is 7 and inStorage comes from
        /// ExistStorageSharePathInDB.
        /// </summary>
        public Tuple<bool, bool, double, long, bool, bool> CanShareInStorageAndSharePath(String localPath, bool bFolder)
        {
            lock (safeShareFileLock)
            {
                try
                {
                    if (bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog("allowToReshare:" + localPath, true);
                    // Must run before the conversion below, because custID from the settings file
                    // is passed into it; with no settings file custID keeps its previous value,
                    // initially 0.
                    InitUserNameAndCusID();

                    // An empty result means the local path could not be mapped for this customer,
                    // and the check ends with Item1 false and permission 0.
                    string serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, custID, bDebug);
                    double permission = 0;
                    long objID = 0;
                    if (string.IsNullOrEmpty(serverPath))
                    {
                        if (bDebug)
                            LogShellWrHelper.shellLogWriter.SaveLog(string.Format("Failed to get local path, localpath={0}, serverpath={1}, customerID={2}", localPath, serverPath, custID), false);
                        return Tuple.Create<bool, bool, double, long, bool, bool>(false, false, permission, 0, false, false);
                    }

                    // The root, given as one or two backslashes, and the paths the helpers
                    // classify as a share user name or a share name are rejected before any
                    // database work, returning the same all-false tuple.
                    if (serverPath.Equals("\\") || serverPath.Equals("\\\\") || UtilitySQLiteCommands.IsShareUserName(serverPath) || UtilitySQLiteCommands.IsShareName(serverPath))
                    {
                        return Tuple.Create<bool, bool, double, long, bool, bool>(false, false, permission, 0, false, false);
                    }

                    // Get share detail from db
                    ObjItemBase folderItem = GetPathDetail(serverPath, custID);
                    // A null item means the object table has no row for this server path, or the
                    // lookup failed; GetPathDetail returns null in both cases.
                    if (folderItem == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath folderItem is null, serverPath={0}, custID={1}", serverPath, custID), true, false);
                        return Tuple.Create<bool, bool, double, long, bool, bool>(false, false, permission, 0, false, false);
                    }

                    // Chooses the route: paths inside a share go through the cache and the API to
                    // decide resharing, other paths are checked against the local share table.
                    bool isSharedPath = UtilitySQLiteCommands.IsSharePath(serverPath);
                    objID = folderItem.ObjID;
                    permission = folderItem.Permission;
                    bool bInStorage = false;
                    bool allowToReshare = false;
                    string sharePathName = "";
                    if (isSharedPath)
                    {
                        // Check share info, if not, call back end API
                        bool bNeedCheckWithBackendAPI = true;
                        // The share name path keys the cache together with custID, so the same
                        // share name for a different customer is cached separately.
                        sharePathName = UtilitySQLiteCommands.GetShareNamePath(serverPath);
                        if (!string.IsNullOrEmpty(sharePathName))
                        {
                            // A cache hit supplies the reshare flag and skips the API call;
                            // entries are written below with a 30 minute expiry.
                            CloudCacheItem item = CloudCache.Get(sharePathName, custID);
                            if (item != null)
                            {
                                bNeedCheckWithBackendAPI = false;
                                allowToReshare = item.bReshare;
                            }
                        }


                        // Reached only when the share name path was empty or the cache had no
                        // entry for it.
                        if(bNeedCheckWithBackendAPI)
                        {
                            APIUtil apiUtil = new APIUtil();
                            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath query API share more info, ShareID={0}, serverPath={1}", folderItem.ShareID, serverPath), true, true);
                            FuncResult<ShareListDetail> funResult = null;
                            try
                            {
                                // Decrypted on every call, so a password changed in the settings
                                // file is used as soon as InitUserNameAndCusID has reloaded it.
                                string newPassword = StringUtil.DecryptCustomString(Password);
                                // Host and UseSSL are set on a process-wide instance just before
                                // the call, so these values stay in place for later API calls made
                                // by other code too.
                                WellaNoSystem.Instance.Host = _host;
                                WellaNoSystem.Instance.UseSSL = true;
                                // Only whether the password and session id are empty is logged,
                                // not their values.
                                LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath API check, ShareID={0}, CurrentUseName={1},Password={2},SessionID={3},host:{4}", folderItem.ShareID, CurrentUseName, string.IsNullOrEmpty(newPassword), string.IsNullOrEmpty(SessionID), _host), true, true);
                                funResult = apiUtil.APIGetShareMoreInfo(folderItem.ShareID, CurrentUseName, newPassword, SessionID);
                            }
                            catch (Exception ex)
                            {
                                LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath API call failed, ShareID={0}, ex={1}", folderItem.ShareID, ex.Message), true, false);
                                LogUtil.LogError(ex);
                                // A thrown call ends with Item1 false, but unlike the other early
                                // exits it still carries the permission read from the object
                                // table.
                                return Tuple.Create<bool, bool, double, long, bool, bool>(false, false, permission, 0, false, false);
                            }
                            // Success needs both a non-null result and its Result flag; the
                            // ReShare value of the returned detail then decides the answer.
                            if (funResult != null && funResult.Result)
                            {
                                if (funResult.ObjValue.ReShare == 1)
                                {
                                    allowToReshare = true;

                                    if (!string.IsNullOrEmpty(sharePathName))
                                    {
                                        // Caches true for this share and customer with an expiry
                                        // 30 minutes after this call, so repeated checks in that
                                        // window skip the API.
                                        CloudCache.Set(sharePathName, custID, true, DateTime.Now.AddMinutes(30));
                                    }

                                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath ShareID={0}, permission={1}, objID:{2}, sharePathName:{3}, AllowToReshare:{4}", folderItem.ShareID, permission, objID, sharePathName, allowToReshare), true, true);
                                }
                                else
                                {
                                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath ShareID={0}, permission:{1}, objID:{2}, sharePathName:{3}, AllowToReshare:{4}", folderItem.ShareID, permission, objID, sharePathName, allowToReshare), true, false);
                                    if (!string.IsNullOrEmpty(sharePathName))
                                    {
                                        // The negative answer is cached for 30 minutes too, so a
                                        // share whose reshare setting changes on the server is
                                        // seen only after the entry expires.
                                        CloudCache.Set(sharePathName, custID, false, DateTime.Now.AddMinutes(30));
                                    }
                                    // Returns early with isSharedPath true and reshare false; the
                                    // closing log and the final tuple below are not reached on
                                    // this path.
                                    return Tuple.Create<bool, bool, double, long, bool, bool>(true, false, permission, objID, true, false);
                                }
                            }
                            else
                            {
                                // The API answered but reported failure, or returned nothing; its
                                // status and description are logged when a result object exists.
                                if (funResult != null)
                                {
                                    string strResult = "";
                                    if (!string.IsNullOrEmpty(funResult.Description))
                                    {
                                        strResult = funResult.Description;
                                    }
                                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath funcResult is null or empty, ShareID={0}, status:{1}, description:{2}", folderItem.ShareID, funResult.status, strResult), true, false);
                                }
                                else
                                {
                                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath funcResult is null or empty, ShareID={0}", folderItem.ShareID), true, false);
                                }
                                
                                // Item1 is true here, but isSharedPath is reported false even
                                // though the path is inside a share, which is how callers can tell
                                // a failed API answer from a denied reshare.
                                return Tuple.Create<bool, bool, double, long, bool, bool>(true, false, permission, objID, false, false);
                            }
                        }

                    }
                    else
                    {
                        // Outside shares the item's own permission is replaced by the fixed value
                        // 7.
                        permission = 7;

                        // True only when a record at exactly this path exists that is not an
                        // ALL_MEMBERS share and whose CustomerID equals its CreatorID.
                        bInStorage = ExistStorageSharePathInDB(serverPath, custID);
                    }


                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CanShareInStorageAndSharePath, localpath={0}, serverpath={1}, customerID={2}, bExist:{3}, isSharedPath:{4}, permission:{5}, objID:{6}, sharePathName:{7}, AllowToReshare:{8}", localPath, serverPath, custID, bInStorage, isSharedPath, permission, objID, sharePathName, allowToReshare), true, true);
                    // Reached for paths outside shares, for cache hits, and for an API answer of
                    // ReShare 1; allowToReshare is false on the non-share route.
                    return Tuple.Create(true, bInStorage, permission, objID, isSharedPath, allowToReshare);

                }
                catch (Exception ex)
                {
                    // Exceptions from any step, including the database lookups, end here and are
                    // only logged when bDebug is set; execution falls through to the all-false
                    // tuple.
                    if (bDebug)
                    {
                        string strMsg = ex.Message + " " + ex.StackTrace;
                        LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                    }
                }
                return Tuple.Create<bool, bool, double, long, bool, bool>(false, false, 0, 0, false, false);
            }
        }

        /// <summary>
        /// Returns (answered, isSharedPath, permission, objID). Permission starts at -1, so the
        /// exits before the object lookup return -1 while later failures return 0. A share path
        /// with a received-share record in the table returns (true, true, -1, objID); without one,
        /// an API ReShare of 1 returns (true, false, itemPermission, objID). A path outside shares
        /// returns permission 7 with isSharedPath from the table.
        /// </summary>
        public Tuple<bool, bool, double, long> AllowToGetALink(String localPath, bool bFolder)
        {
            lock (safeShareFileLock)
            {
                try
                {
                    if (bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog("allowToReshare:" + localPath, true);
                    // Reloads the login details before conversion, since the converted path and
                    // the table lookups depend on custID.
                    InitUserNameAndCusID();

                    string serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, custID, bDebug);
                    double permission = -1;
                    long objID = 0;
                    if (string.IsNullOrEmpty(serverPath))
                    {
                        if (bDebug)
                            LogShellWrHelper.shellLogWriter.SaveLog(string.Format("Failed to get local path, localpath={0}, serverpath={1}, customerID={2}", localPath, serverPath, custID), false);
                        return Tuple.Create<bool, bool, double, long>(false, false, permission, 0);
                    }

                    // Same exclusions as CanShareInStorageAndSharePath, but the rejection here
                    // carries permission -1.
                    if (serverPath.Equals("\\") || serverPath.Equals("\\\\") || UtilitySQLiteCommands.IsShareUserName(serverPath) || UtilitySQLiteCommands.IsShareName(serverPath))
                    {
                        return Tuple.Create<bool, bool, double, long>(false, false, permission, 0);
                    }

                    // Get share detail from db
                    ObjItemBase folderItem = GetPathDetail(serverPath, custID);
                    if (folderItem == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToGetALink folderItem is null, serverPath={0}, custID={1}", serverPath, custID), true, false);
                        // Unlike the earlier exits, this failure reports permission 0 rather than
                        // -1.
                        return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
                    }

                    objID = folderItem.ObjID;

                    // True when this user holds a record for this object whose CustomerID differs
                    // from its CreatorID; for a path outside shares this value is returned as is.
                    bool isSharedPath = ExistReshareInDB(custID, folderItem.ObjID);
                    if (UtilitySQLiteCommands.IsSharePath(serverPath))
                    {
                        // Only a share path with no such record goes to the API; a share path that
                        // has one skips it and keeps permission at -1.
                        if (!isSharedPath)
                        {
                            // Query Back end API, do not get share detail from db, it is directory. Here the passed localpath is the top directory
                            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToGetALink not shared in DB, query path detail, serverPath={0}, custID={1}", serverPath, custID), true, true);
                            
                            APIUtil apiUtil = new APIUtil();
                            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToGetALink query API share more info, ShareID={0}, serverPath={1}", folderItem.ShareID, serverPath), true, true);
                            FuncResult<ShareListDetail> funResult = null;
                            try
                            {
                                string newPassword = StringUtil.DecryptCustomString(Password);
                                // Sets only Host, to a fixed value rather than _host, and leaves
                                // UseSSL as any earlier call set it.
                                WellaNoSystem.Instance.Host = "www.wellano.com";
                                LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToGetALink API check, ShareID={0}, CurrentUseName={1},Password={2},SessionID={3}", folderItem.ShareID, CurrentUseName, string.IsNullOrEmpty(newPassword), string.IsNullOrEmpty(SessionID)), true, true);
                                funResult = apiUtil.APIGetShareMoreInfo(folderItem.ShareID, CurrentUseName, newPassword, SessionID);
                            }
                            catch (Exception ex)
                            {
                                LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToGetALink API call failed, ShareID={0}, ex={1}", folderItem.ShareID, ex.Message), true, false);
                                LogUtil.LogError(ex);
                                // A thrown call returns Item1 false with permission still -1.
                                return Tuple.Create<bool, bool, double, long>(false, false, permission, 0);
                            }
                            if (funResult != null && funResult.Result)
                            {
                                if (funResult.ObjValue.ReShare == 1)
                                {
                                    // The item's permission from the object table is reported only
                                    // when the server allows resharing.
                                    permission = folderItem.Permission;
                                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToGetALink ReShare=true, allow reshare, ShareID={0}, permission={1}", folderItem.ShareID, permission), true, true);
                                    // False here marks that the answer came from the server rather
                                    // than from a table record.
                                    isSharedPath = false; // Get it from server, so set it as false
                                }
                                else
                                {
                                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToGetALink ReShare=false, not allowed, ShareID={0}", folderItem.ShareID), true, false);
                                    // A ReShare value other than 1 denies the link outright with
                                    // Item1 false, unlike CanShareInStorageAndSharePath, which
                                    // answers true.
                                    return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
                                }
                            }
                            else
                            {
                                LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToGetALink funcResult is null or empty, ShareID={0}", folderItem.ShareID), true, false);
                                return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
                            }
                        }
                    }
                    else
                    {
                        // Paths outside shares get the fixed permission 7, and isSharedPath keeps
                        // the table result from ExistReshareInDB.
                        permission = 7;
                    }

                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("Check share info, localpath={0}, serverpath={1}, customerID={2}, isSharedPath:{3}, permission:{4}, objID:{5}", localPath, serverPath, custID, isSharedPath, permission, objID), true, false);

                    // Example: a share path with a received-share record returns (true, true, -1,
                    // objID), because the permission was never filled in on that route.
                    return Tuple.Create(true, isSharedPath, permission, objID);

                }
                catch (Exception ex)
                {
                    if (bDebug)
                    {
                        string strMsg = ex.Message + " " + ex.StackTrace;
                        LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                    }
                }
                return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
            }
        }

        /// <summary>
        /// Returns (answered, isSharedPath, permission, objID) for folders inside a share. With a
        /// received-share record in the table it returns (true, true, 0, objID). Without one, an
        /// API ReShare of 1 returns (true, false, itemPermission, objID), and any other outcome
        /// returns Item1 false.
        /// </summary>
        public Tuple<bool, bool, double, long> AllowToReshare(String localPath, bool bFolder)
        {
            lock (safeShareFileLock)
            {
                try
                {
                    if(bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog("allowToReshare:" + localPath, true);
                    // Reloads the login details so custID and the credentials used below are
                    // current.
                    InitUserNameAndCusID();

                    string serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, custID, bDebug);
                    double permission = 0;
                    long objID = 0;
                    if (string.IsNullOrEmpty(serverPath))
                    {
                        if(bDebug)
                            LogShellWrHelper.shellLogWriter.SaveLog(string.Format("Failed to get local path, localpath={0}, serverpath={1}, customerID={2}", localPath, serverPath, custID), false);
                        return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
                    }

                    // Rejects files, paths outside shares, and the share user name and share name
                    // levels; only a folder below a share's name level continues.
                    if (!bFolder || !UtilitySQLiteCommands.IsSharePath(serverPath) || UtilitySQLiteCommands.IsShareUserName(serverPath) || UtilitySQLiteCommands.IsShareName(serverPath))
                    {
                        return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
                    }

                    // Get share detail from db
                    ObjItemBase folderItem = GetPathDetail(serverPath, custID);
                    if (folderItem == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToReshare folderItem is null, serverPath={0}, custID={1}", serverPath, custID), true, false);
                        return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
                    }

                    objID = folderItem.ObjID;

                    // A matching record lets the method answer without the API, with permission
                    // left at 0.
                    bool isSharedPath = ExistReshareInDB(custID, folderItem.ObjID);
                    if (!isSharedPath)
                    {
                        // Query Back end API, do not get share detail from db, it is directory. Here the passed localpath is the top directory
                        LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToReshare not shared in DB, query path detail, serverPath={0}, custID={1}", serverPath, custID), true, true);
                        
                        APIUtil apiUtil = new APIUtil();
                        LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToReshare query API share more info, ShareID={0}, serverPath={1}", folderItem.ShareID, serverPath), true, true);
                        FuncResult<ShareListDetail> funResult = null;
                        try
                        {
                            string newPassword = StringUtil.DecryptCustomString(Password);
                            // Like AllowToGetALink, only Host is set here, leaving UseSSL
                            // unchanged.
                            WellaNoSystem.Instance.Host = "www.wellano.com";
                            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToReshare API check, ShareID={0}, CurrentUseName={1},Password={2},SessionID={3}", folderItem.ShareID, CurrentUseName, string.IsNullOrEmpty(newPassword), string.IsNullOrEmpty(SessionID)), true, true);
                            funResult = apiUtil.APIGetShareMoreInfo(folderItem.ShareID, CurrentUseName, newPassword, SessionID);
                        }
                        catch (Exception ex)
                        {
                            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToReshare API call failed, ShareID={0}, ex={1}", folderItem.ShareID, ex.Message), true, false);
                            LogUtil.LogError(ex);
                            // permission is still 0 at this point, so this exit matches the other
                            // failures apart from logging.
                            return Tuple.Create<bool, bool, double, long>(false, false, permission, 0);
                        }
                        if (funResult != null && funResult.Result)
                        {
                            if (funResult.ObjValue.ReShare == 1)
                            {
                                permission = folderItem.Permission;
                                LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToReshare ReShare=true, allow reshare, ShareID={0}, permission={1}", folderItem.ShareID, permission), true, true);
                                // False here marks that the permission came from the server check
                                // rather than from a table record.
                                isSharedPath = false; // Get it from server, so set it as false
                            }
                            else
                            {
                                LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToReshare ReShare=false, not allowed, ShareID={0}", folderItem.ShareID), true, false);
                                return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
                            }
                        }
                        else
                        {
                            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("AllowToReshare funcResult is null or empty, ShareID={0}", folderItem.ShareID), true, false);
                            return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
                        }
                    }

                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("Check share info, localpath={0}, serverpath={1}, customerID={2}, isSharedPath:{3}, permission:{4}, objID:{5}", localPath, serverPath, custID, isSharedPath, permission, objID), true, false);

                    // Item1 true is reached only through a table record or an API ReShare of 1;
                    // every other route returns Item1 false.
                    return Tuple.Create(true, isSharedPath, permission, objID);

                }
                catch (Exception ex)
                {
                    if (bDebug)
                    {
                        string strMsg = ex.Message + " " + ex.StackTrace;
                        LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                    }
                }
                return Tuple.Create<bool, bool, double, long>(false, false, 0, 0);
            }
        }

        /// <summary>
        /// Returns (answered, shared). Share paths and the root return (false, false), so Item1
        /// false means either no answer or a path this check does not cover. Otherwise Item2 comes
        /// from ExistShareInDB for this exact server path.
        /// </summary>
        public Tuple<bool, bool> IsSharedFile(String localPath)
        {
            lock (safeShareFileLock)
            {
                try
                {
                    if(bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog("IsSharedFile:" + localPath, true);
                    InitUserNameAndCusID();

                    string serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, custID, bDebug);
                    if (string.IsNullOrEmpty(serverPath))
                    {
                        if (bDebug)
                            LogShellWrHelper.shellLogWriter.SaveLog(string.Format("Failed to get local path, localpath={0}, serverpath={1}, customerID={2}", localPath, serverPath, custID), false);
                        return Tuple.Create<bool, bool>(false, false);
                    }
                    // The comparison ignores case; only a single backslash counts as the root
                    // here, unlike the permission checks, which also reject a double backslash.
                    if (UtilitySQLiteCommands.IsSharePath(serverPath) || string.Compare(serverPath, "\\", true) == 0)
                    {
                        return Tuple.Create<bool, bool>(false, false);
                    }

                    // True when any record at exactly this path is not an ALL_MEMBERS share.
                    bool isSharedPath = ExistShareInDB(serverPath, custID);

                    // Written on every call, not only when bDebug is set.
                    LogShellWrHelper.shellLogWriter.SaveLog(string.Format("Check share info, localpath={0}, serverpath={1}, customerID={2}, isSharedPath:{3}", localPath, serverPath, custID, isSharedPath), false);

                    return Tuple.Create(true, isSharedPath);

                }
                catch (Exception ex)
                {
                    if (bDebug)
                    {
                        string strMsg = ex.Message + " " + ex.StackTrace;
                        LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                    }
                }
                return Tuple.Create<bool, bool>(false, false);
            }
        }

        /// <summary>
        /// Returns (answered, published), using the same exclusions as IsSharedFile; Item2 is true
        /// when any ALL_MEMBERS record covers this path or one of its parent folders.
        /// </summary>
        public Tuple<bool, bool> IsPublishedFile(String localPath)
        {
            lock (safeShareFileLock)
            {
                try
                {
                    if(bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog("IsPublishedFile:" + localPath, true);
                    InitUserNameAndCusID();

                    string serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, custID, bDebug);
                    if (string.IsNullOrEmpty(serverPath))
                    {
                        // Unlike the other checks, the conversion failure is logged even when
                        // bDebug is false.
                        LogShellWrHelper.shellLogWriter.SaveLog(string.Format("Failed to get local path, localpath={0}, serverpath={1}, customerID={2}", localPath, serverPath, custID), true);
                        return Tuple.Create<bool, bool>(false, false);
                    }
                    if (UtilitySQLiteCommands.IsSharePath(serverPath) || string.Compare(serverPath, "\\", true) == 0)
                    {
                        return Tuple.Create<bool, bool>(false, false);
                    }

                    // ExistPublishInDB matches by prefix, so a file inside a published folder
                    // counts as published.
                    bool isPublished = ExistPublishInDB(serverPath, custID);

                    LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("Check publish info, localpath={0}, serverpath={1}, customerID={2}, IsPublish:{3}", localPath, serverPath, custID, isPublished), true, false);

                    return Tuple.Create(true, isPublished);

                }
                catch (Exception ex)
                {
                    if (bDebug)
                    {
                        string strMsg = ex.Message + " " + ex.StackTrace;
                        LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                    }
                }
                return Tuple.Create<bool, bool>(false, false);
            }
        }

        /// <summary>
        /// Reads the login details from the settings file for winSSID under the cache root. A
        /// missing file leaves all previous values as they were. The file is reread unless the last
        /// read succeeded and its write time still equals SettingFileModifyTime. Password and
        /// SessionID are cleared when absent; user name, customer id and host keep their old values
        /// when absent. Example: a file holding only host updates _host, clears Password and
        /// SessionID, and leaves bReadSettingFile false.
        /// </summary>
        public void InitUserNameAndCusID()
        {
            try
            {
                // The file name is winSSID followed by a fixed suffix, so instances with different
                // winSSID values read different files.
                string fileName = winSSID + "Settings.bin.ini";
                string cacheRootPath = WebDAVCacheDir.GetCacheRootPath();
                cacheRootPath = System.IO.Path.Combine(cacheRootPath, fileName);
                if(bDebug)
                    LogShellWrHelper.shellLogWriter.SaveLog("Checking setting file:" + cacheRootPath, true);
                if (!System.IO.File.Exists(cacheRootPath))
                {
                    // Logged on every call while the file is missing, since the early return
                    // leaves bReadSettingFile unchanged.
                    LogShellWrHelper.shellLogWriter.SaveLog(cacheRootPath + " is not exists", false);
                    return;
                }

                // Local write time, compared below through CompareTimesIgnoreMilliseconds, where a
                // result of 0 means equal.
                DateTime fileModifyTime = System.IO.File.GetLastWriteTime(cacheRootPath);
                // Both conditions are needed: after a failed read bReadSettingFile is false, so
                // the file is reread even when its time has not changed.
                if (bReadSettingFile && UtilitySQLiteCommands.CompareTimesIgnoreMilliseconds(fileModifyTime, SettingFileModifyTime) == 0)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog(string.Format("Same time:{0}, {1}", fileModifyTime, SettingFileModifyTime), true);
                    return;
                }

                bool bSaveOk = false;
                // Read from settings file
                AppConfig ac = new AppConfig();
                ac.SetAppConfigFile(cacheRootPath, false);
                ac.ReadConfig();
                string name = ac.GetValue("LoginUserName");
                // An empty or missing user name keeps the previous CurrentUseName rather than
                // clearing it.
                if (!string.IsNullOrEmpty(name))
                {
                    CurrentUseName = name;
                    if (bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog("User name:" + name, true);
                    bSaveOk = true;
                }
                
                // Get customerID
                string customerID = ac.GetValue("CustomerID");
                if (!string.IsNullOrEmpty(customerID))
                {
                    // Parsed with 0 as the fallback argument, and the read still counts as
                    // successful even if the parsed value is 0.
                    custID = StringUtil.StrToLong(customerID, 0);
                    if (bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog("customerID:" + customerID, true);
                    bSaveOk = true;
                }

                // Get Password
                string strPassword = ac.GetValue("password");
                // Missing values become empty strings, so a file without a password cannot leave
                // an older password in place.
                if (!string.IsNullOrEmpty(strPassword))
                {
                    Password = strPassword;
                }
                else
                {
                    Password = "";
                }

                // The same local variable is reused for the session id and then the host.
                strPassword = ac.GetValue("sessionid");
                if (!string.IsNullOrEmpty(strPassword))
                {
                    SessionID = strPassword;
                }
                else
                {
                    SessionID = "";
                }

                strPassword = ac.GetValue("host");
                // A missing host keeps the current _host, which starts as the built-in default.
                if (!string.IsNullOrEmpty(strPassword))
                {
                    _host = strPassword;
                }

                // Success needs the user name or the customer id; password, session id and host
                // alone do not count.
                if (bSaveOk)
                {
                    bReadSettingFile = true;
                    // Recording the write time only on success is what lets the next call skip an
                    // unchanged file.
                    SettingFileModifyTime = fileModifyTime;
                    if(bDebug)
                        LogUtil.LogInfo(string.Format("LockCloudFileDB get username:{0}, cusID:{1}", CurrentUseName, custID));
                }
                else
                {
                    // Keeps the next call rereading the file until it yields a user name or a
                    // customer id.
                    bReadSettingFile = false;
                    if (bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog("Failed to read from Settings.bin.ini", true);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers continue with whatever login
                // state was already set.
                string strMsg = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                LogUtil.LogError(ex);
            }
        }





        #region Get All Info
        /// <summary>
        /// Opens a separate object database for this customer, runs SearchByPath, and returns the
        /// item its callback reports, or null when none was found or any step threw. objItem is
        /// read right after SearchByPath returns, so only a callback that runs before the return is
        /// seen.
        /// </summary>
        public ObjItemBase GetPathDetail(string path, long custID)
        {
            try
            {
                if (bDebug)
                    LogShellWrHelper.shellLogWriter.SaveLog(string.Format("GetPathDetail start, path={0}, custID={1}", path, custID), true);
                ObjItemBase objItem = null;
                DBObjItem objDB = null;
                try
                {
                    objDB = new DBObjItem(custID, true);
                    // Only a successful result sets the item; a failed result leaves it null,
                    // which the caller treats as not found.
                    objDB.SearchByPath(path, (funcResult) =>
                    {
                        if (funcResult.Result)
                        {
                            objItem = funcResult.ObjValue;
                        }
                    });
                }
                finally
                {
                    // Closed in the finally block, so the object database is released even when
                    // SearchByPath throws.
                    if (objDB != null)
                        objDB.Close();
                }
                if (objItem == null)
                {
                    if (bDebug)
                        LogShellWrHelper.shellLogWriter.SaveLog(string.Format("GetPathDetail no data, path={0}, custID={1}", path, custID), true);
                    return null;
                }

                if (bDebug)
                    LogShellWrHelper.shellLogWriter.SaveLog(string.Format("GetPathDetail found, path={0}, ShareID={1}, ObjPath={2}, Permission={3}", path, objItem.ShareID, objItem.ObjPath, objItem.Permission), true);
                return objItem;
            }
            catch (Exception e)
            {
                // Exceptions are logged to both logs and turned into a null result, the same as no
                // data.
                string strMsg = e.Message + " " + e.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                LogUtil.LogError(strMsg);
            }
            return null;
        }
        #endregion
        
        #region Open and Close DB
        /// <summary>
        /// Creates the connection once, using a check before and after taking
        /// safeMultipleThreadLock so concurrent first calls create only one. A constructor failure
        /// is logged and leaves the field null, and the callers then pass that null connection on
        /// to the command helper.
        /// </summary>
        public void OpenDB()
        {
            if (sqliteConnection == null)
            {
                lock (safeMultipleThreadLock)
                {
                    if (sqliteConnection == null)
                    {
                        try
                        {
                            SQLiteConnection tmp = null;
                            tmp = new SQLiteConnection(strDBPath, false);
                            if (tmp != null)
                            {
                                this.sqliteConnection = tmp;
                                UtilitySQLiteCommands cmd = new UtilitySQLiteCommands();
                                // Checked and logged on every successful open, so the log shows
                                // the threading mode after each reopen as well.
                                if (cmd.IsSqlite3Threadsafe(sqliteConnection))
                                    LogUtil.LogInfo("Sqlite3 is thread safe");
                                else
                                    LogUtil.LogError("Sqlite3 is not thread safe");
                            }

                        }
                        catch (System.Exception e)
                        {
                            LogUtil.LogError(e);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Takes no lock itself; the calls from inside this class come from code already holding
        /// safeMultipleThreadLock.
        /// </summary>
        public void CloseDB()
        {
            if (sqliteConnection != null)
            {
                sqliteConnection.Close();
                sqliteConnection.Dispose();
                // Reset to null so the next ExecuteSQL or reader call opens a fresh connection.
                sqliteConnection = null;
            }
        }
        #endregion

        /// <summary>
        /// The statement has no WHERE clause, so it removes the rows of every user, not just the
        /// current one.
        /// </summary>
        public void RemoveAll()
        {
            try
            {
                string strSQL = "Delete from " + tableName;
                ExecuteSQL(strSQL);
            }
            catch (Exception error)
            {
                LogUtil.LogError(error.Message + " " + error.StackTrace);
            }
        }

        public void CreateTable()
        {
            try
            {
                // The COLLATE NOCASE text columns make equality tests on ObjPath, ShareName and
                // Users case-insensitive in SQLite, which the path and name lookups below rely on.
                string strSQL = "create table if not exists " + tableName + " (ShareID NUMERIC, ShareName nvarchar(512) null COLLATE NOCASE, ShareDescr nvarchar(512) null COLLATE NOCASE, SharePassword nvarchar(512) null COLLATE NOCASE, VisitNum NUMERIC, CreateTime nvarchar(50), ModifyTime nvarchar(50), Users nvarchar(512) null COLLATE NOCASE, CatID NUMERIC, SubCatID NUMERIC, PricePerFile nvarchar(50), Searchable nvarchar(10) null COLLATE NOCASE, ObjID NUMERIC, ObjTypeID NUMERIC, PermissionID NUMERIC(10,1), AccessTimes NUMERIC, ShareStatus nvarchar(10) null COLLATE NOCASE, ShareChgNotification NUMERIC, ObjPath nvarchar(1024) null COLLATE NOCASE, Filters nvarchar(512) null COLLATE NOCASE, ReShare NUMERIC, CreatorID NUMERIC, CustomerID NUMERIC, DisableComment nvarchar(10) null COLLATE NOCASE, ExpirationDate nvarchar(50), currentUserID numeric, primary key (currentUserID, ShareID));";
                ExecuteSQL(strSQL);

                //Speed Up DB access. If you care about corruption of the SQLITE database.
                ExecuteSQL("PRAGMA synchronous = OFF;");
                ExecuteSQL("PRAGMA page_size = 4096;");
                ExecuteSQL("PRAGMA cache_size = 10000;");
                ExecuteSQL("PRAGMA temp_store = MEMORY;");

                // Covers the currentUserID filter used by every reader in this class.
                strSQL = "CREATE INDEX If NOT EXISTS ShareIDAndCurrentUserID_INDEX ON " + tableName + "(currentUserID, ShareID);";
                ExecuteSQL(strSQL);

            }
            catch (Exception error)
            {
                LogUtil.LogError(error.Message + " " + error.StackTrace);
            }
        }

        /// <summary>
        /// Runs one statement under safeMultipleThreadLock, opening the connection first if needed,
        /// and returns the helper's result unchanged. When the helper reports a corrupted database
        /// the connection is closed, so the next call reopens it.
        /// </summary>
        public int ExecuteSQL(string sql)
        {
            lock (safeMultipleThreadLock)
            {
                if (this.sqliteConnection == null)
                {
                    this.OpenDB();
                }
                UtilitySQLiteCommands sqliteCmd = new UtilitySQLiteCommands();
                int retVal = sqliteCmd.ExecuteSQL(sql, this.sqliteConnection);
                if (sqliteCmd.IsDBCorrupted)
                {
                    // Closing here forces the next statement to start with a fresh connection
                    // instead of reusing the one that reported corruption.
                    this.CloseDB();
                }
                return retVal;
            }
        }

        /// <param name="info">ShareFileInfo type</param>
        public void Insert(ShareFileInfo info)
        {
            // A null info is ignored silently.
            if (info != null)
            {
                try
                {
                    // Runs before the statement is built, because the format string places every
                    // field into the SQL text without adding quotes; the string fields must
                    // already hold SQL literal text when this call returns.
                    info.ConvertSqlStatementToStr();
                    // The 26 placeholders follow the table's column order, so each value lines up
                    // with the column named at the same position.
                    string strSQL = "INSERT INTO " + tableName + "(ShareID, ShareName, ShareDescr, SharePassword, VisitNum, CreateTime, ModifyTime, Users, CatID, SubCatID, PricePerFile, Searchable, ObjID, ObjTypeID, PermissionID, AccessTimes, ShareStatus, ShareChgNotification, ObjPath, Filters, ReShare, CreatorID, CustomerID, DisableComment, ExpirationDate, currentUserID) VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15}, {16}, {17}, {18}, {19}, {20}, {21}, {22}, {23}, {24}, {25})";
                    // Builds the full statement as text; any failure from ExecuteSQL or the
                    // formatting is caught and logged, and the caller gets no signal.
                    strSQL = string.Format(strSQL, info.ShareID, info.ShareName, info.ShareDescr, info.SharePassword, info.VisitNum, info.CreateTime, info.ModifyTime, info.Users, info.CatID, info.SubCatID, info.PricePerFile, info.Searchable, info.ObjID, info.ObjTypeID, info.PermissionID, info.AccessTimes, info.ShareStatus, info.ShareChgNotification, info.ObjPath, info.Filters, info.ReShare, info.CreatorID, info.CustomerID, info.DisableComment, info.ExpirationDate, info.CurrentUserID);
                    ExecuteSQL(strSQL);
                }
                catch (System.Exception error)
                {
                    LogUtil.LogError(error.Message + " " + error.StackTrace);
                }
            }
        }

        /// <summary>
        /// Sets ObjPath on every row of this user with the given share name; the ShareName column's
        /// NOCASE collation makes the name match case-insensitive.
        /// </summary>
        public void UpdateObjPath(long currentUserID, string shareName, string objPath)
        {
            try
            {
                string name = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(shareName);
                string path = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(objPath);
                // Both text values go through ConvertSqlStatementToStrValue before being spliced
                // in; the user id is formatted as a plain number.
                string strSQL = string.Format("UPDATE {0} SET ObjPath={1} WHERE currentUserID={2} AND ShareName={3};", tableName, path, currentUserID, name);
                ExecuteSQL(strSQL);
            }
            catch (System.Exception error)
            {
                LogUtil.LogError(error.Message + " " + error.StackTrace);
            }
        }

        /// <summary>
        /// Returns every record of this user whose ObjPath equals the server path, compared
        /// case-insensitively by the column collation. The list is empty when nothing matches, when
        /// the reader returns null, or when an exception occurs before the first row.
        /// </summary>
        public List<ShareFileInfo> GetShareListByPath(string serverPath, long customerID)
        {
            List<ShareFileInfo> infoList = new List<ShareFileInfo>();
            try
            {
                string strPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);
                // Exact equality only, so records for parent folders of the path are not returned;
                // the prefix matching is done separately by FindPathNoCaseModern.
                string strSQL = string.Format("SELECT * FROM {0} WHERE currentUserID={1} AND ObjPath={2};", tableName, customerID, strPath);
                lock (safeMultipleThreadLock)
                {
                    if (this.sqliteConnection == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("sqliteConnection is null", false);
                        // Opened under the lock already held here; if opening fails the connection
                        // stays null and is still passed to the helper.
                        this.OpenDB();
                    }
                    UtilitySQLiteCommands sqliteCmd = new UtilitySQLiteCommands();
                    // Rows come back as lists of objects indexed in the table's column order.
                    var retVal = sqliteCmd.ExecuteReader(strSQL, this.sqliteConnection);
                    if (retVal != null)
                    {
                        var colItr = retVal.GetEnumerator();

                        List<object> row = null;

                        while (colItr.MoveNext())
                        {
                            ShareFileInfo info = new ShareFileInfo();
                            row = colItr.Current;

                            // Numeric columns go through StrToLong with 0 as the fallback
                            // argument, while text columns use ToString.
                            info.ShareID = StringUtil.StrToLong(row[0], 0);
                            // If the reader yields null for a nullable text column, ToString
                            // throws and the outer catch returns the rows collected so far.
                            info.ShareName = row[1].ToString();
                            info.ShareDescr = row[2].ToString();
                            info.SharePassword = row[3].ToString();
                            info.VisitNum = StringUtil.StrToLong(row[4], 0);
                            info.CreateTime = row[5].ToString();
                            info.ModifyTime = row[6].ToString();
                            info.Users = row[7].ToString();
                            info.CatID = StringUtil.StrToLong(row[8], 0);
                            info.SubCatID = StringUtil.StrToLong(row[9], 0);
                            info.PricePerFile = row[10].ToString();
                            info.Searchable = row[11].ToString();
                            info.ObjID = StringUtil.StrToLong(row[12], 0);
                            info.ObjTypeID = StringUtil.StrToLong(row[13], 0);
                            info.PermissionID = StringUtil.StrToLong(row[14], 0);
                            info.AccessTimes = StringUtil.StrToLong(row[15], 0);
                            info.ShareStatus = row[16].ToString();
                            info.ShareChgNotification = StringUtil.StrToLong(row[17], 0);
                            info.ObjPath = row[18].ToString();
                            info.Filters = row[19].ToString();
                            info.ReShare = StringUtil.StrToLong(row[20], 0);
                            info.CreatorID = StringUtil.StrToLong(row[21], 0);
                            info.CustomerID = StringUtil.StrToLong(row[22], 0);
                            info.DisableComment = row[23].ToString();
                            info.ExpirationDate = row[24].ToString();
                            info.CurrentUserID = StringUtil.StrToLong(row[25], 0);

                            infoList.Add(info);
                        }

                    }
                    else
                    {
                        LogUtil.LogError("Get:no data in DB");
                        LogShellWrHelper.shellLogWriter.SaveLog("Get:no data in DB", false);
                    }

                    // Checked after the rows are read, so rows already collected are still
                    // returned even when corruption is reported.
                    if (sqliteCmd.IsDBCorrupted)
                    {
                        LogUtil.LogError("Get:DB is Corrupted");
                        LogShellWrHelper.shellLogWriter.SaveLog("Get:DB is Corrupted", false);
                        this.CloseDB();
                    }

                    return infoList;
                }

            }
            catch (Exception ex)
            {
                string strMsg = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                LogUtil.LogError(strMsg);
            }
            return infoList;
        }
        /// <summary>
        /// Same query as GetShareList apart from the column name's case; SQLite column names are
        /// case-insensitive, so both return the same rows.
        /// </summary>
        public List<ShareFileInfo> GetShareListWithCurrentUserID(long currentUserID)
        {
            List<ShareFileInfo> infoList = new List<ShareFileInfo>();
            try
            {
                // The id is formatted into the SQL text as a plain number.
                string strSQL = string.Format("SELECT * FROM {0} WHERE CurrentUserID={1};", tableName, currentUserID);
                lock (safeMultipleThreadLock)
                {
                    if (this.sqliteConnection == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("sqliteConnection is null", false);
                        this.OpenDB();
                    }
                    UtilitySQLiteCommands sqliteCmd = new UtilitySQLiteCommands();
                    var retVal = sqliteCmd.ExecuteReader(strSQL, this.sqliteConnection);
                    if (retVal != null)
                    {
                        var colItr = retVal.GetEnumerator();

                        List<object> row = null;

                        while (colItr.MoveNext())
                        {
                            ShareFileInfo info = new ShareFileInfo();
                            row = colItr.Current;

                            info.ShareID = StringUtil.StrToLong(row[0], 0);
                            info.ShareName = row[1].ToString();
                            info.ShareDescr = row[2].ToString();
                            info.SharePassword = row[3].ToString();
                            info.VisitNum = StringUtil.StrToLong(row[4], 0);
                            info.CreateTime = row[5].ToString();
                            info.ModifyTime = row[6].ToString();
                            info.Users = row[7].ToString();
                            info.CatID = StringUtil.StrToLong(row[8], 0);
                            info.SubCatID = StringUtil.StrToLong(row[9], 0);
                            info.PricePerFile = row[10].ToString();
                            info.Searchable = row[11].ToString();
                            info.ObjID = StringUtil.StrToLong(row[12], 0);
                            info.ObjTypeID = StringUtil.StrToLong(row[13], 0);
                            info.PermissionID = StringUtil.StrToLong(row[14], 0);
                            info.AccessTimes = StringUtil.StrToLong(row[15], 0);
                            info.ShareStatus = row[16].ToString();
                            info.ShareChgNotification = StringUtil.StrToLong(row[17], 0);
                            info.ObjPath = row[18].ToString();
                            info.Filters = row[19].ToString();
                            info.ReShare = StringUtil.StrToLong(row[20], 0);
                            info.CreatorID = StringUtil.StrToLong(row[21], 0);
                            info.CustomerID = StringUtil.StrToLong(row[22], 0);
                            info.DisableComment = row[23].ToString();
                            info.ExpirationDate = row[24].ToString();
                            info.CurrentUserID = StringUtil.StrToLong(row[25], 0);

                            infoList.Add(info);
                        }

                    }
                    else
                    {
                        LogUtil.LogError("Get:no data in DB");
                        LogShellWrHelper.shellLogWriter.SaveLog("Get:no data in DB", false);
                    }

                    if (sqliteCmd.IsDBCorrupted)
                    {
                        LogUtil.LogError("Get:DB is Corrupted");
                        LogShellWrHelper.shellLogWriter.SaveLog("Get:DB is Corrupted", false);
                        this.CloseDB();
                    }

                    return infoList;
                }

            }
            catch (Exception ex)
            {
                string strMsg = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                LogUtil.LogError(strMsg);
            }
            return infoList;
        }
        /// <summary>
        /// Returns every record stored for this user; ExistPublishInDB, IsSameShareName and
        /// GetPublish filter this list in memory.
        /// </summary>
        public List<ShareFileInfo> GetShareList(long customerID)
        {
            List<ShareFileInfo> infoList = new List<ShareFileInfo>();
            try
            {
                string strSQL = string.Format("SELECT * FROM {0} WHERE currentUserID={1};", tableName, customerID);
                lock (safeMultipleThreadLock)
                {
                    if (this.sqliteConnection == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("sqliteConnection is null", false);
                        this.OpenDB();
                    }
                    UtilitySQLiteCommands sqliteCmd = new UtilitySQLiteCommands();
                    var retVal = sqliteCmd.ExecuteReader(strSQL, this.sqliteConnection);
                    if (retVal != null)
                    {
                        var colItr = retVal.GetEnumerator();

                        List<object> row = null;

                        while (colItr.MoveNext())
                        {
                            ShareFileInfo info = new ShareFileInfo();
                            row = colItr.Current;

                            info.ShareID = StringUtil.StrToLong(row[0],0);
                            info.ShareName = row[1].ToString();
                            info.ShareDescr = row[2].ToString();
                            info.SharePassword = row[3].ToString();
                            info.VisitNum = StringUtil.StrToLong(row[4], 0);
                            info.CreateTime = row[5].ToString();
                            info.ModifyTime = row[6].ToString();
                            info.Users = row[7].ToString();
                            info.CatID = StringUtil.StrToLong(row[8], 0);
                            info.SubCatID = StringUtil.StrToLong(row[9], 0);
                            info.PricePerFile = row[10].ToString();
                            info.Searchable = row[11].ToString();
                            info.ObjID = StringUtil.StrToLong(row[12], 0);
                            info.ObjTypeID = StringUtil.StrToLong(row[13], 0);
                            info.PermissionID = StringUtil.StrToLong(row[14], 0);
                            info.AccessTimes = StringUtil.StrToLong(row[15], 0);
                            info.ShareStatus = row[16].ToString();
                            info.ShareChgNotification = StringUtil.StrToLong(row[17], 0);
                            info.ObjPath = row[18].ToString();
                            info.Filters = row[19].ToString();
                            info.ReShare = StringUtil.StrToLong(row[20], 0);
                            info.CreatorID = StringUtil.StrToLong(row[21], 0);
                            info.CustomerID = StringUtil.StrToLong(row[22], 0);
                            info.DisableComment = row[23].ToString();
                            info.ExpirationDate = row[24].ToString();
                            info.CurrentUserID = StringUtil.StrToLong(row[25], 0);

                            infoList.Add(info);
                        }

                    }
                    else
                    {
                        LogUtil.LogError("Get:no data in DB");
                        LogShellWrHelper.shellLogWriter.SaveLog("Get:no data in DB", false);
                    }

                    if (sqliteCmd.IsDBCorrupted)
                    {
                        LogUtil.LogError("Get:DB is Corrupted");
                        LogShellWrHelper.shellLogWriter.SaveLog("Get:DB is Corrupted", false);
                        this.CloseDB();
                    }

                    return infoList;
                }

            }
            catch (Exception ex)
            {
                string strMsg = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                LogUtil.LogError(strMsg);
            }
            return infoList;
        }

        /// <summary>
        /// True when an ALL_MEMBERS record with a non-empty ObjPath covers the server path.
        /// Example: serverPath \A\B\c.txt and ObjPath \a\b become \A\B\c.txt\ and \a\b\, and the
        /// first starts with the second ignoring case, so the result is true.
        /// </summary>
        public bool ExistPublishInDB(string serverPath, long customerID)
        {
            List<ShareFileInfo> infoList = GetShareList(customerID);

            foreach (ShareFileInfo info in infoList)
            {
                if (string.Compare(info.Users, "ALL_MEMBERS", true) == 0 && !string.IsNullOrEmpty(info.ObjPath))
                {
                    if (FindPathNoCaseModern(serverPath, info.ObjPath))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        
        /// <summary>
        /// Fetches the full share list from the API and, on success, replaces the whole table
        /// through the shared writer instance rather than this instance's connection. A failed
        /// result leaves the table as it was; a successful result with a null list leaves it empty.
        /// </summary>
        public void RefreshShareList(long customerID)
        {
            APIUtil apiUtil = new APIUtil();
            var funResult = apiUtil.APIGetShareListDetail("");

            if (funResult.Result)
            {
                // Remove all shares first
                DBShareFileWriterHelper.InstanceShareFileWriter.RemoveAll();

                if (funResult.ObjValue != null)
                {
                    foreach (ShareListDetail shareInfo in funResult.ObjValue)
                    {
                        ShareFileInfo info = new ShareFileInfo();

                        info.ShareID = shareInfo.ShareID;
                        info.ShareName = shareInfo.ShareName;
                        info.ShareDescr = shareInfo.ShareDescr;
                        info.SharePassword = shareInfo.SharePassword;
                        info.VisitNum = shareInfo.Visitnum;
                        // DateTime.ToString uses the current culture, so the stored time text
                        // depends on the machine's settings.
                        info.CreateTime = shareInfo.createTime.ToString();
                        info.ModifyTime = shareInfo.modifyTime.ToString();
                        info.Users = shareInfo.toUsers;
                        info.CatID = shareInfo.catID;
                        info.SubCatID = shareInfo.subCatID;
                        info.PricePerFile = shareInfo.priceperfile.ToString();
                        info.Searchable = shareInfo.searchAble;
                        info.ObjID = shareInfo.ObjID;
                        info.ObjTypeID = shareInfo.ObjType;
                        info.PermissionID = shareInfo.permissionID;
                        info.AccessTimes = shareInfo.accessTimes;
                        info.ObjPath = shareInfo.ObjPath;
                        info.ShareStatus = shareInfo.ShareStatus;
                        info.ShareChgNotification = shareInfo.ShareChgNotification;
                        info.Filters = shareInfo.Filters;
                        info.ReShare = shareInfo.ReShare;
                        info.CreatorID = shareInfo.CreatorID;
                        info.CustomerID = shareInfo.CustomerID;
                        info.DisableComment = shareInfo.DisableComment;
                        info.ExpirationDate = shareInfo.ExpirationDate;
                        // Every inserted row is keyed to the given customerID rather than to a
                        // value from the response.
                        info.CurrentUserID = customerID;

                        // Each row is inserted separately; a row that fails, such as a duplicate
                        // share id for this user, is logged by Insert and the loop continues.
                        DBShareFileWriterHelper.InstanceShareFileWriter.Insert(info);
                    }
                }
            }
        }

        /// <summary>
        /// True when this user holds a record for the object whose CustomerID differs from its
        /// CreatorID; the first match ends the scan.
        /// </summary>
        public bool ExistReshareInDB(long currentUserID, long objID)
        {
            bool bExisting = false;
            List<ShareFileInfo> infoList = GetShareListWithCurrentUserID(currentUserID);

            foreach (ShareFileInfo info in infoList)
            {
                if (info.CustomerID != info.CreatorID && info.ObjID == objID)
                {
                    bExisting = true;
                    break;
                }
            }
            return bExisting;
        }

        /// <summary>
        /// True when a record at exactly this path is not an ALL_MEMBERS share and its CustomerID
        /// equals its CreatorID; records from other creators at the same path do not count.
        /// </summary>
        public bool ExistStorageSharePathInDB(string serverPath, long customerID)
        {
            bool bExisting = false;
            List<ShareFileInfo> infoList = GetShareListByPath(serverPath, customerID);

            foreach (ShareFileInfo info in infoList)
            {
                // The ignore-case comparison treats all_members and ALL_MEMBERS alike.
                if (string.Compare(info.Users, "ALL_MEMBERS", true) != 0)
                {
                    if (info.CustomerID == info.CreatorID)
                    {
                        bExisting = true;
                        break;
                    }
                }
            }
            return bExisting;
        }

        /// <summary>
        /// True when any record at exactly this path is not an ALL_MEMBERS share, whoever created
        /// it.
        /// </summary>
        public bool ExistShareInDB(string serverPath, long customerID)
        {
            bool bExisting = false;
            List<ShareFileInfo> infoList = GetShareListByPath(serverPath, customerID);

            foreach (ShareFileInfo info in infoList)
            {
                if (string.Compare(info.Users, "ALL_MEMBERS", true) != 0)
                {
                    bExisting = true;
                    break;
                }
            }
            return bExisting;
        }

        /// <summary>
        /// Compares share names case-insensitively across all of this user's records and returns
        /// true on the first match; serverPath takes no part in the comparison.
        /// </summary>
        public bool IsSameShareName(string shareName, string serverPath, long customerID)
        {
            bool bExisting = false;
            List<ShareFileInfo> infoList = GetShareList(customerID);

            foreach (ShareFileInfo info in infoList)
            {
                if (string.Compare(info.ShareName, shareName, true) == 0)
                {
                    return true;
                }
            }
            return bExisting;
        }

        /// <summary>
        /// Returns the first ALL_MEMBERS record whose ObjPath covers the path, or null. Unlike
        /// ExistPublishInDB there is no empty check, so an empty ObjPath becomes a single
        /// backslash, which every path beginning with a backslash starts with.
        /// </summary>
        public ShareFileInfo GetPublish(string path, long customerID)
        {
            List<ShareFileInfo> infoList = GetShareList(customerID);

            foreach (ShareFileInfo info in infoList)
            {
                if (string.Compare(info.Users, "ALL_MEMBERS", true) == 0)
                {
                    if (FindPathNoCaseModern(path, info.ObjPath))
                    {
                        return info;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first record at exactly this path for the user, or null when there is none
        /// or any step throws.
        /// </summary>
        public ShareFileInfo Get(string serverPath, long customerID)
        {
            try
            {
                string strPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);
                string strSQL = string.Format("SELECT * FROM {0} WHERE currentUserID={1} AND ObjPath={2};", tableName, customerID, strPath);
                lock (safeMultipleThreadLock)
                {
                    if (this.sqliteConnection == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("sqliteConnection is null", false);
                        this.OpenDB();
                    }
                    UtilitySQLiteCommands sqliteCmd = new UtilitySQLiteCommands();
                    var retVal = sqliteCmd.ExecuteReader(strSQL, this.sqliteConnection);
                    if (retVal != null)
                    {
                        var colItr = retVal.GetEnumerator();

                        List<object> row = null;

                        while (colItr.MoveNext())
                        {
                            ShareFileInfo info = new ShareFileInfo();
                            row = colItr.Current;

                            info.ShareID = StringUtil.StrToLong(row[0], 0);
                            info.ShareName = row[1].ToString();
                            info.ShareDescr = row[2].ToString();
                            info.SharePassword = row[3].ToString();
                            info.VisitNum = StringUtil.StrToLong(row[4], 0);
                            info.CreateTime = row[5].ToString();
                            info.ModifyTime = row[6].ToString();
                            info.Users = row[7].ToString();
                            info.CatID = StringUtil.StrToLong(row[8], 0);
                            info.SubCatID = StringUtil.StrToLong(row[9], 0);
                            info.PricePerFile = row[10].ToString();
                            info.Searchable = row[11].ToString();
                            info.ObjID = StringUtil.StrToLong(row[12], 0);
                            info.ObjTypeID = StringUtil.StrToLong(row[13], 0);
                            info.PermissionID = StringUtil.StrToLong(row[14], 0);
                            info.AccessTimes = StringUtil.StrToLong(row[15], 0);
                            info.ShareStatus = row[16].ToString();
                            info.ShareChgNotification = StringUtil.StrToLong(row[17], 0);
                            info.ObjPath = row[18].ToString();
                            info.Filters = row[19].ToString();
                            info.ReShare = StringUtil.StrToLong(row[20], 0);
                            info.CreatorID = StringUtil.StrToLong(row[21], 0);
                            info.CustomerID = StringUtil.StrToLong(row[22], 0);
                            info.DisableComment = row[23].ToString();
                            info.ExpirationDate = row[24].ToString();
                            info.CurrentUserID = StringUtil.StrToLong(row[25], 0);

                            // Returning from inside the loop skips the corruption check below,
                            // which therefore runs only when no row was read.
                            return info;
                        }

                    }
                    else
                    {
                        LogUtil.LogError("Get:no data in DB");
                        LogShellWrHelper.shellLogWriter.SaveLog("Get:no data in DB", false);
                    }

                    if (sqliteCmd.IsDBCorrupted)
                    {
                        LogUtil.LogError("Get:DB is Corrupted");
                        LogShellWrHelper.shellLogWriter.SaveLog("Get:DB is Corrupted", false);
                        this.CloseDB();
                    }

                    return null;
                }

            }
            catch (Exception ex)
            {
                string strMsg = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(strMsg, false);
                LogUtil.LogError(strMsg);
            }
            return null;
        }

        /// <summary>
        /// Tests whether str equals strFind or lies below it, ignoring case. Both get a trailing
        /// backslash first, so \a\bc does not match \a\b because \a\bc\ does not start with \a\b\,
        /// while \a\b\c does. A null argument makes EndsWith throw.
        /// </summary>
        public bool FindPathNoCaseModern(string str, string strFind)
        {
            string strTmp;
            string strFindTmp;
            strTmp = str.EndsWith(@"\") ? str : str + @"\";
            strFindTmp = strFind.EndsWith(@"\") ? strFind : strFind + @"\";
            if (strTmp.StartsWith(strFindTmp, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }
    }
}
