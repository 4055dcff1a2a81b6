/*
 * Keeps a local SQLite table of WebDAV file lock records for each customer. For a local file, it
 * reports whether the file is unlocked, locked by the current user or locked by someone else. All
 * instances share one static lock, and each instance opens its single connection lazily on first
 * use. The query methods, ExecuteSQL and ExecuteSQLWithParameters hold that lock while they work,
 * and when a command reports corruption they close the connection so the next call reopens it.
 * GetLockInfo is the main path: it reloads the user name and customer ID when the settings file's
 * write time changes, converts the local path to a server path, then reads the row keyed by
 * customer ID and server path. A separate in-memory map, guarded by its own lock, limits how often
 * a folder's lock list may be refreshed.
 */
using TALRORO.APILibrary;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Most methods take the customer ID as an argument, while GetLockInfo uses the custID property
    /// filled from the settings file, so the two can differ.
    /// </summary>
    public class LockCloudFileDB 
    {
        // lock table name
        private string tableName = "DHQDMTLockUnlockCloudFiles"; 
        /// <summary>
        /// Only the file name; the constructor resolves it to the full path in strDBPath, and
        /// OpenDB requires that file to exist already because it never creates it.
        /// </summary>
        private string DBName = "TALROROShellExtension.sqlite";
        private string strDBPath = "";
        /// <summary>
        /// Customer ID that GetLockInfo uses for path conversion and for its currentUserID filter;
        /// it stays 0 until InitUserNameAndCusID reads a non-empty CustomerID value.
        /// </summary>
        public long custID
        {
            get;
            set;
        }
        /// <summary>
        /// Shared connection: null until OpenDB succeeds and set back to null by CloseDB, including
        /// after corruption, which is why each access path checks for null and reopens.
        /// </summary>
        private SQLiteConnection sqliteConnection;
        /// <summary>
        /// Maps a folder path to the time until which a new refresh of its lock list is refused;
        /// written by AddRefreshPath and read by AllowToRefreshLockList, both under
        /// safeRefreshLockListLock.
        /// </summary>
        private Dictionary<string, DateTime> lockListRefreshPathDict = new Dictionary<string, DateTime>();
        /// <summary>
        /// Seconds that AddRefreshPath adds to the current time; with 10, a path added at 12:00:00
        /// is refused until after 12:00:10.
        /// </summary>
        private int allowRefreshTimeSpan = 10;
        /// <summary>
        /// Read once in the constructor and used as the prefix of the per-user settings file name.
        /// </summary>
        private string winSSID;
        /// <summary>
        /// Set to false in the constructor and never set to true anywhere in this class, so the
        /// debug-only logging branches do not run.
        /// </summary>
        private bool bDebug;

        /// <summary>
        /// Name compared with a row's LockBy in GetLockInfo; it stays empty until the settings file
        /// supplies LoginUserName.
        /// </summary>
        public string CurrentUseName { get; set; }

        //Setting file modify time
        public DateTime SettingFileModifyTime { get; set; }
        /// <summary>
        /// True only after a settings read found a user name or a customer ID; together with
        /// SettingFileModifyTime it lets InitUserNameAndCusID skip rereading an unchanged file.
        /// </summary>
        private bool bReadSettingFile;

        /// <summary>
        /// Does not open the database; OpenDB runs lazily on first use. SettingFileModifyTime
        /// starts at now but is ignored for skipping until bReadSettingFile becomes true.
        /// </summary>
        public LockCloudFileDB() {
            strDBPath = GetDbFilePath(DBName);
            custID = 0;
            SettingFileModifyTime = DateTime.Now;
            bReadSettingFile = false;
            winSSID = SSIDManager.WindowSSID;
            CurrentUseName = "";
            bDebug = false;
        }

        private string GetDbFilePath(string filename)
        {
            return UtilitySQLiteCommands.GetShellDBFilePath(filename);
        }

        /// <summary>
        /// Result of GetLockInfo; defaultType also covers a missing file, a failed path conversion,
        /// a missing table and a path with no row, not only an unlocked file.
        /// </summary>
        public enum ENUM_LOCK_TYPE
        {
            defaultType = 0, //normal file
            lockOwner,      // lock by self
            lockByOther  // locked by others
        }

        /// <summary>
        /// Reloads the user name and customer ID from the per-user settings file in the cache root.
        /// It returns early when the file is missing, or when an earlier read succeeded and the
        /// write time is unchanged; exceptions are logged and swallowed, leaving the old values in
        /// place.
        /// </summary>
        public void InitUserNameAndCusID()
        {
            try
            {
                // The file name is the winSSID value followed by Settings.bin.ini, so each Windows
                // user reads a different file.
                string strFileName = winSSID + "Settings.bin.ini";
                string cacheRootPath = WebDAVCacheDir.GetCacheRootPath();
                string tmSetFile = System.IO.Path.Combine(cacheRootPath, strFileName);
                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Checking setting file:" + tmSetFile, true);
                }
                if (!File.Exists(tmSetFile))
                {
                    LogShellWrHelper.shellLogWriter.SaveLog(tmSetFile + " is not exists", false);
                    return;
                }
                //Check whether file changed
                DateTime shellSettingFileModifyTime = System.IO.File.GetLastWriteTime(tmSetFile);
                // Milliseconds are ignored, so a write time of 10:15:30.200 matches a stored
                // 10:15:30.900 and the file is not reread.
                if (true == bReadSettingFile &&
                    0 == UtilitySQLiteCommands.CompareTimesIgnoreMilliseconds(shellSettingFileModifyTime, this.SettingFileModifyTime))
                {
                    LogShellWrHelper.shellLogWriter.SaveLog(string.Format("Same time:{0}, {1}", shellSettingFileModifyTime, SettingFileModifyTime), true);
                    return; //No change, no need to get
                }

                //Read setting file and get username and customer ID
                bool bValueUpdate = false;
                // Values that come back null or empty leave the current user name or customer ID
                // unchanged rather than clearing it.
                AppConfig appSettingObj = new AppConfig();
                appSettingObj.SetAppConfigFile(tmSetFile, false);                
                appSettingObj.ReadConfigNoLockNoThrow();
                string username = appSettingObj.GetValue("LoginUserName");
                if (!string.IsNullOrEmpty(username))
                {
                    CurrentUseName = username;
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("User name:"+ username, true);
                    }
                    bValueUpdate = true;
                }
                string aValue = appSettingObj.GetValue("CustomerID");
                if (!string.IsNullOrEmpty(aValue))
                {
                    // Any non-empty CustomerID counts as an update, even one that StrToLong turns
                    // into its 0 fallback.
                    custID = StringUtil.StrToLong(aValue, 0);
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("customerID:" + aValue, true);
                    }
                    bValueUpdate = true;
                }

                // The write time is remembered only when at least one value was found; otherwise
                // bReadSettingFile is cleared so the next call rereads the file even if it has not
                // changed.
                if (true == bValueUpdate)
                {
                    bReadSettingFile = true;
                    SettingFileModifyTime = shellSettingFileModifyTime; //Update last read time
                    if (bDebug)
                    {
                        LogUtil.LogInfo(string.Format("LockCloudFileDB get username:{0}, cusID:{1}", CurrentUseName, custID));
                    }
                }
                else
                {
                    bReadSettingFile = false;
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("Failed to read from Settings.bin.ini", true);
                    }
                }
            }
            catch (Exception ex)
            {
                string info = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(info, false);
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Double-checked: the outer null test avoids the lock once connected, and the inner one
        /// stops two threads from both opening a connection. Callers invoke it while already
        /// holding safeMultipleThreadLock, which works because Monitor locks are reentrant on the
        /// same thread. True skips only the table check; false also rejects a database without the
        /// lock table. On any failure the field stays null, so callers must recheck it.
        /// </summary>
        public void OpenDB(bool bCreateIfMissing=true)
        {
            if(this.sqliteConnection == null)
            {
                lock(safeMultipleThreadLock)
                {
                    if (this.sqliteConnection == null)
                    {
                        try
                        {
                            if (!File.Exists(strDBPath))
                            {
                                LogShellWrHelper.shellLogWriter.SaveLog("OpenDB--DB file does not exist:" + strDBPath, false);
                                return;
                            }

                            SQLiteConnection conn = null;
                            conn = new SQLiteConnection(strDBPath, false);
                            if (conn != null)
                            {
                                if(bCreateIfMissing == false)
                                {
                                    //Check whether the table exists
                                    bool bTableExist = false;
                                    UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
                                    IEnumerable<List<Object>> results = commandObj.ExecuteReader("SELECT name FROM sqlite_master WHERE type='table' AND name='" + this.tableName + "'", conn);
                                    if (results != null)
                                    {
                                        // A single returned row from sqlite_master proves the
                                        // table exists, so the loop stops at the first one.
                                        foreach (var item in results)
                                        {
                                            bTableExist = true;
                                            break;
                                        }
                                    }
                                    if (false == bTableExist)
                                    {
                                        LogShellWrHelper.shellLogWriter.SaveLog("OpenDB--table " + this.tableName + " does not exist, skip DB:"+ this.strDBPath, false);
                                        // The rejected connection is closed and disposed here
                                        // because it was never stored in the field and would
                                        // otherwise stay open.
                                        conn.Close();
                                        conn.Dispose();
                                        return;
                                    }
                                }

                                // The thread-safety check below only logs; it never rejects the
                                // connection stored here.
                                this.sqliteConnection = conn;

                                UtilitySQLiteCommands connCmdObj = new UtilitySQLiteCommands();
                                //confirm sqlite3 threadsafe has been set
                                if (true == connCmdObj.IsSqlite3Threadsafe(sqliteConnection))
                                {
                                    LogUtil.LogInfo("Sqlite3 is thread safe");
                                }
                                else
                                {
                                    LogUtil.LogError("Sqlite3 is not thread safe");
                                }
                            }
                            return;
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(ex);
                            return;
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// Takes no lock itself; within the class it is called from code that already holds
        /// safeMultipleThreadLock. Setting the field to null makes the next query or ExecuteSQL
        /// reopen the database.
        /// </summary>
        public void CloseDB()
        {
            if(this.sqliteConnection != null)
            {
                this.sqliteConnection.Close();
                this.sqliteConnection.Dispose();
                this.sqliteConnection = null;
            }
        }

        /// <summary>
        /// Each statement goes through ExecuteSQL, which opens without the table check, so this
        /// works on an existing file that lacks the table. Errors are logged, not thrown.
        /// </summary>
        public void CreateTable()
        {
            try
            {
                // The primary key (currentUserID, ServerPath) allows one row per customer and
                // path, and NOCASE makes paths and user names compare case-insensitively. A second
                // Insert for the same customer and path, even in different case, therefore breaks
                // the key. Times are stored as text.
                string strSQL = "create table if not exists " + this.tableName + " (ServerPath nvarchar(1024) null COLLATE NOCASE, LockOwner nvarchar(512) null COLLATE NOCASE, LockBy nvarchar(512) null COLLATE NOCASE, LockTime nvarchar(20), ExpirationTime  nvarchar(20),ParentID NUMERIC, currentUserID numeric, primary key (currentUserID, ServerPath));";
                ExecuteSQL(strSQL);

                ExecuteSQL("PRAGMA synchronous = OFF;");

                ExecuteSQL("PRAGMA page_size = 4096;");

                ExecuteSQL("PRAGMA cache_size = 10000;");

                ExecuteSQL("PRAGMA temp_store = MEMORY;");

                // No need to keep the unique constraint of "ServerPath" since it can't be duplicated by design.
                strSQL = "CREATE INDEX If NOT EXISTS PathAndCurrentUserID_INDEX ON " + this.tableName + "(currentUserID, ServerPath);";
                ExecuteSQL(strSQL);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Requires the connection to be open already; unlike the query methods it neither takes
        /// the lock nor reopens a null connection.
        /// </summary>
        public void UpdateDB()
        {
            string strSQL = "pragma table_info(\"" + this.tableName + "\")";

            UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
            commandObj.IsColumnExisting(strSQL, sqliteConnection, "test");
        }

        //Skip getting lock info when file is not exists
        public bool SkipCheckLockType(string localPath)
        {
            // File.Exists is false for directories, so a folder path also returns true here, and
            // GetLockInfo reports folders as defaultType.
            if (!File.Exists(localPath))
            {
                LogShellWrHelper.shellLogWriter.SaveLog("SkipCheckLockType--" + localPath + " is not exists", false);
                return true;
            }
            return false;
        }
        // rename的时候， 修改了窗口或者目录的名称需要把对应的相关文件进行更改   
        public void ReplacePath(string oldPath, string dest, long custID)
        {
            // The custID parameter, not the property, filters the rows. Exceptions are logged and
            // swallowed.
            try
            {
                string strSQL = "";
                string sqlPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(oldPath??"");
                string destPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(dest??"");
                // Appends a backslash and the LIKE wildcard so that only entries below oldPath
                // match; renaming \\s\A does not touch \\s\AB.
                string keyPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(oldPath+"\\%" ?? "");

                // Rewrites the exact path and everything beneath it, keeping each row's suffix:
                // with oldPath \\s\A and dest \\s\B, the row \\s\A\x.doc becomes \\s\B\x.doc,
                // because substr starts just after length(oldPath) characters.
                strSQL = string.Format("Update {0} set ServerPath = {2} || substr(ServerPath, length({1}) + 1) where ( ServerPath={3} or ServerPath like {5}) and currentUserID={4}", 
                    this.tableName, sqlPath, destPath, sqlPath, custID, keyPath);

                if (bDebug)
                {
                    LogUtil.LogInfo("LockCloudFile sql ReplacePath:" + strSQL);
                }

                ExecuteSQL(strSQL);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns every row of one customer under a ParentID; the list is empty when nothing
        /// matches, and null only when an exception escapes.
        /// </summary>
        public List<LockFileInfo> GetLockList(long parentID, long custID)
        {
            try
            {
                //数据表格查询
                string strSQL = string.Format("SELECT * FROM {0} WHERE currentUserID={1} AND ParentID={2};", this.tableName, custID, parentID);
                LogUtil.LogInfo("Sql:" + strSQL + ", path:" + strDBPath);
                lock(safeMultipleThreadLock)
                {
                    if(this.sqliteConnection == null)
                    {
                        LogUtil.LogError("GetLockList:sqliteConnection is null");
                        OpenDB(true);
                    }

                    List<LockFileInfo> lockList = new List<LockFileInfo>();

                    UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
                    IEnumerable<List<Object>> resultsDict = commandObj.ExecuteReader(strSQL, sqliteConnection);
                    if (resultsDict != null)
                    {
                        foreach (var item in resultsDict)
                        {
                            // Columns are read by position in the order CreateTable declares them
                            // (ServerPath, LockOwner, LockBy, LockTime, ExpirationTime, ParentID,
                            // currentUserID), which SELECT * follows; reordering the table breaks
                            // this mapping.
                            int colIndex = 0;
                            LockFileInfo lockObj = new LockFileInfo();
                            lockObj.ServerPath = item[colIndex++].ToString();
                            lockObj.LockOwner  = item[colIndex++].ToString();
                            lockObj.LockBy     = item[colIndex++].ToString();
                            // Insert stores times as US-format text, and they are parsed back
                            // here.
                            lockObj.LockTime   = StringUtil.USDateStringToDate(item[colIndex++].ToString());
                            lockObj.ExpirationTime = StringUtil.USDateStringToDate(item[colIndex++].ToString());
                            lockObj.ParentID  = StringUtil.StrToLong(item[colIndex++],0);
                            lockObj.CusID = StringUtil.StrToLong(item[colIndex++], 0);

                            lockList.Add(lockObj);
                        }
                    }
                    else
                    {
                        LogUtil.LogError("GetLockList:no data in DB");
                    }

                    // Closing sets the field to null so the next call reopens, while the rows
                    // already read are still returned.
                    if (commandObj.IsDBCorrupted)
                    {
                        LogUtil.LogError("GetLockList:DB is Corrupted");
                        CloseDB();
                    }

                    return lockList;
                }
            }
            catch (Exception ex)
            {
                string info = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(info, false);
                LogUtil.LogError(info);
            }
            return null;
        }


        /// <summary>
        /// Same mapping as GetLockList but for all of a customer's rows. It opens with the table
        /// check and returns an empty list, not null, when no connection results.
        /// </summary>
        public List<LockFileInfo> GetAllLockList(long custID)
        {
            try
            {
                //数据表格查询
                string strSQL = string.Format("SELECT * FROM {0} WHERE currentUserID={1};", this.tableName, custID);
                LogUtil.LogInfo("GetAllLockList Sql:" + strSQL + ", path:" + strDBPath);
                lock (safeMultipleThreadLock)
                {
                    if(this.sqliteConnection == null)
                    {
                        LogUtil.LogError("GetAllLockList:sqliteConnection is null");
                        OpenDB(false);
                    }

                    List<LockFileInfo> lockList = new List<LockFileInfo>();
                    if(this.sqliteConnection == null)
                    {
                        return lockList;
                    }
                    UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
                    IEnumerable<List<Object>> resultsDict = commandObj.ExecuteReader(strSQL, sqliteConnection);
                    if (resultsDict != null)
                    {
                        foreach (var item in resultsDict)
                        {
                            int colIndex = 0;
                            LockFileInfo lockObj = new LockFileInfo();
                            lockObj.ServerPath = item[colIndex++].ToString();
                            lockObj.LockOwner = item[colIndex++].ToString();
                            lockObj.LockBy = item[colIndex++].ToString();
                            lockObj.LockTime = StringUtil.USDateStringToDate(item[colIndex++].ToString());
                            lockObj.ExpirationTime = StringUtil.USDateStringToDate(item[colIndex++].ToString());
                            lockObj.ParentID = StringUtil.StrToLong(item[colIndex++], 0);
                            lockObj.CusID = StringUtil.StrToLong(item[colIndex++], 0);

                            lockList.Add(lockObj);
                        }
                    }
                    else
                    {
                        LogUtil.LogError("GetAllLockList:no data in DB");
                    }

                    if (commandObj.IsDBCorrupted)
                    {
                        LogUtil.LogError("GetAllLockList:DB is Corrupted");
                        CloseDB();
                    }

                    return lockList;
                }
            }
            catch (Exception ex)
            {
                string info = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(info, false);
                LogUtil.LogError(info);
            }
            return null;
        }

        /// <summary>
        /// Looks up the single row for a customer and server path; NOCASE makes the path match
        /// case-insensitive. Returns null when no row is found or an exception occurs.
        /// </summary>
        public LockFileInfo GetLockListWithPath(string serverPath, long custID)
        {
            try
            {
                string pathName = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);

                //数据表格查询
                string strSQL = string.Format("SELECT * FROM {0} WHERE  currentUserID={1} AND ServerPath={2};", this.tableName, custID, pathName);
                lock (safeMultipleThreadLock)
                {
                    if(this.sqliteConnection == null)
                    {
                        LogUtil.LogError("GetLockList:sqliteConnection is null");
                        OpenDB(true);
                    }
                    UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
                    IEnumerable<List<Object>> resultsDict = commandObj.ExecuteReader(strSQL, sqliteConnection);
                    if (resultsDict != null)
                    {
                        foreach (var item in resultsDict)
                        {
                            int colIndex = 0;
                            LockFileInfo lockObj = new LockFileInfo();
                            lockObj.ServerPath = item[colIndex++].ToString();
                            lockObj.LockOwner = item[colIndex++].ToString();
                            lockObj.LockBy = item[colIndex++].ToString();
                            lockObj.LockTime = StringUtil.USDateStringToDate(item[colIndex++].ToString());
                            lockObj.ExpirationTime = StringUtil.USDateStringToDate(item[colIndex++].ToString());
                            lockObj.ParentID  = StringUtil.StrToLong(item[colIndex++],0);
                            lockObj.CusID = StringUtil.StrToLong(item[colIndex++], 0);

                            // Returning from inside the loop releases the lock, and skips the
                            // corruption check below on this call.
                            return  lockObj;
                        }
                    }
                    else
                    {
                        LogUtil.LogError("GetLockList:no data in DB");
                    }

                    if (commandObj.IsDBCorrupted)
                    {
                        LogUtil.LogError("GetLockList:DB is Corrupted");
                        CloseDB();
                    }

                    return null;
                }
            }
            catch(Exception ex)
            {
                string info = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(info, false);
                LogUtil.LogError(info);
            }
            return null;
        }
        //3 status
        public ENUM_LOCK_TYPE GetLockType(string localPath)
        {
            // Keeps only the lock state from GetLockInfo, which returns a tuple on every path, so
            // Item1 is always available.
            Tuple<ENUM_LOCK_TYPE, string, string, string, bool, bool> lockResult = GetLockInfo(localPath);
            return lockResult.Item1;
        }

        // SPECIAL NOTE: This method take a LOCAL path as INPUT.
        public System.Tuple<ENUM_LOCK_TYPE,  string, string, string, bool, bool> GetLockInfo(string localPath)
        {
            // Tuple items in order: lock state, the row's LockOwner, its LockBy, CurrentUseName,
            // whether the query finished without an exception, and whether the path is a share
            // path. The early returns fill empty strings and mostly false.
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("GetLockType:" + localPath, true);
            }

            if(this.SkipCheckLockType(localPath))
            {
                return Tuple.Create(ENUM_LOCK_TYPE.defaultType, "", "", "", false, false);
            }

            string serverPath = null;
            try
            {
                //The user info and customer id may change on the fly in the current use resource
                InitUserNameAndCusID();
                // Settings are refreshed first because custID feeds both this conversion and the
                // query below.
                serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(
                    localPath, custID, this.bDebug);
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog(string.Format("GetLockInfo path conversion ex:{0}, localPath={1}, customerID={2}", ex.Message, localPath,custID), true);
                return Tuple.Create(ENUM_LOCK_TYPE.defaultType, "", "", "", false, false);
            }

            if (string.IsNullOrEmpty(serverPath))
            {
                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Failed to get local path:" + localPath, false);
                }
                return Tuple.Create(ENUM_LOCK_TYPE.defaultType, "", "", "", false, false);
            }

            ENUM_LOCK_TYPE lockResult = ENUM_LOCK_TYPE.defaultType;
            string lockOwner = "";
            string lockBy = "";
            bool bGetLockInfoCorrectly = true;

            // Computed from the unconverted server path, before ConvertSqlStatementToStrValue
            // rewrites serverPath for the SQL text.
            bool bShareFolder = UtilitySQLiteCommands.IsSharePath(serverPath);

            try
            {
                serverPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);

                //数据表格查询
                string strSQL = string.Format("SELECT * FROM {0} WHERE  currentUserID={1} AND ServerPath={2};", this.tableName, custID, serverPath);
                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Sql:" + strSQL + ", path:" + strDBPath, true);
                }
                lock(safeMultipleThreadLock)
                {
                    if (this.sqliteConnection == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("sqliteConnection is null", false);
                        // Opened with the table check, so a database without the lock table yields
                        // defaultType, while the share flag is still reported.
                        OpenDB(false);
                        if(this.sqliteConnection == null)
                        {
                            return Tuple.Create(ENUM_LOCK_TYPE.defaultType, "", "", "", false, bShareFolder);
                        }
                    }
                    UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
                    IEnumerable<List<Object>> resultsDict = commandObj.ExecuteReader(strSQL, sqliteConnection);
                    if (resultsDict != null)
                    {
                        foreach (var item in resultsDict)
                        {
                            int colIndex = 0;
                            LockFileInfo lockObj = new LockFileInfo();
                            lockObj.ServerPath = item[colIndex++].ToString();
                            lockObj.LockOwner = item[colIndex++].ToString();
                            lockObj.LockBy = item[colIndex++].ToString();
                            lockObj.LockTime = StringUtil.USDateStringToDate(item[colIndex++].ToString());
                            lockObj.ExpirationTime = StringUtil.USDateStringToDate(item[colIndex++].ToString());
                            lockObj.ParentID = StringUtil.StrToLong(item[colIndex++], 0);
                            lockObj.CusID = StringUtil.StrToLong(item[colIndex++], 0);
                            lockBy = lockObj.LockBy;
                            lockOwner = lockObj.LockOwner;
                            // An expired lock is only logged; the row still decides between
                            // lockOwner and lockByOther.
                            if (DateTime.Compare(DateTime.Now, lockObj.ExpirationTime) > 0)
                            {
                                if (bDebug)
                                {
                                    LogShellWrHelper.shellLogWriter.SaveLog(string.Format("timeout:{0}, {1}", lockObj.ExpirationTime, DateTime.Now), true);
                                }
                                //continue to use "lockOwner" and "lockByOther"
                            }

                            // When no user name has been read, the row's own LockOwner is used
                            // instead, so a row whose LockBy equals its LockOwner counts as the
                            // current user's lock: LockOwner u1, LockBy U1 and an empty
                            // CurrentUseName give lockOwner.
                            string strCurrentUserName = lockObj.LockOwner; 
                            if (false == string.IsNullOrEmpty(CurrentUseName))
                            {
                                strCurrentUserName = CurrentUseName;
                            }
                            // This line logs on every matched row, unlike the bDebug-only line
                            // after it.
                            LogShellWrHelper.shellLogWriter.SaveLogEx("Compare lock user name:" + strCurrentUserName + ", " + lockObj.LockBy, true, true);
                            if (bDebug)
                            {
                                LogShellWrHelper.shellLogWriter.SaveLog("Compare lock user name:" + strCurrentUserName + ", " + lockObj.LockBy, true);
                            }
                            // The comparison ignores case, so U1 and u1 count as the same user.
                            if (0 == string.Compare(lockObj.LockBy, strCurrentUserName, true))
                            {
                                if (bDebug)
                                {
                                    LogShellWrHelper.shellLogWriter.SaveLog("lockOwner", true);
                                }
                                

                                lockResult = ENUM_LOCK_TYPE.lockOwner;
                            }
                            else
                            {
                                if (bDebug)
                                {
                                    LogShellWrHelper.shellLogWriter.SaveLog("lockByOther", true);
                                }
                                lockResult = ENUM_LOCK_TYPE.lockByOther;
                            }
                            // Only the first row is used; the primary key allows at most one per
                            // customer and path.
                            break;
                        }
                    }
                    else if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("no data in DB", true);
                    }

                    if (commandObj.IsDBCorrupted)
                    {
                        if (bDebug)
                        {
                            LogShellWrHelper.shellLogWriter.SaveLog("DB is Corrupted", false);
                        }
                        CloseDB();
                    }
                }
            }
            catch (Exception ex)
            {
                string info = ex.Message + " " + ex.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog(info, false);
                LogUtil.LogError(info);
                // A failed query keeps the state at defaultType but clears the success flag, so
                // callers can tell a failure from an unlocked file.
                bGetLockInfoCorrectly = false;
            }
            return Tuple.Create(lockResult, lockOwner, lockBy, CurrentUseName, bGetLockInfoCorrectly, bShareFolder);
        }

        /// <summary>
        /// Changes the passed object: ConvertSqlStatementToStr rewrites its ServerPath, LockBy and
        /// LockOwner in place, so afterwards the caller holds the converted strings. A null info is
        /// ignored.
        /// </summary>
        public void Insert(LockFileInfo info)
        {
            if (info != null)
            {
                try
                {
                    //try convert again, it's not hurt to convert for multiple times
                    info.ConvertSqlStatementToStr();    //SERVER PATH
                    // Times are written with DateToStringUSFormat, the counterpart of the
                    // USDateStringToDate parsing in the read methods; ParentID and CusID go in as
                    // plain numbers.
                    string lockTime = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(StringUtil.DateToStringUSFormat(info.LockTime));
                    string expTime = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(StringUtil.DateToStringUSFormat(info.ExpirationTime));
                    string strSQL = "INSERT INTO " + this.tableName + "(ServerPath, LockOwner, LockBy, LockTime,  ExpirationTime, ParentID, currentUserID) VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6})";
                    strSQL = string.Format(strSQL, info.ServerPath, info.LockOwner, info.LockBy, lockTime, expTime, info.ParentID, info.CusID);
                    ExecuteSQL(strSQL);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Deletes every row of one customer under the given ParentID, the same set GetLockList
        /// returns for those arguments.
        /// </summary>
        public void RemoveAllWithParenID(long parentID, long custID)
        {
            try
            {
                string strSQL = "Delete from " + this.tableName + " where ParentID=" + parentID.ToString() + " and  currentUserID=" + custID.ToString();
                ExecuteSQL(strSQL);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Clears the rows of every customer, not only the current one.
        /// </summary>
        public void RemoveAll()
        {
            try
            {
                string strSQL = "Delete from " + this.tableName;
                ExecuteSQL(strSQL);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Exact match only; unlike ReplacePath, it leaves the rows of paths below serverPath. A
        /// null path is turned into an empty string first.
        /// </summary>
        public void DeletePath(string serverPath, long custID)
        {
            try
            {
                string sqlPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath??"");
                string strSQL = "Delete from " + this.tableName + " where ServerPath=" + sqlPath
                    + " and  currentUserID=" + custID.ToString();
                ExecuteSQL(strSQL);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns true when a row exists; any exception is swallowed and reported as false, the
        /// same as no row.
        /// </summary>
        public bool IsExistPath(string serverPath, long custID)
        {
            try
            {
                bool bExist = false;
                string sqlPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(serverPath);

                //数据表格查询
                string strSQL = string.Format("SELECT * FROM {0} WHERE  currentUserID={1} AND ServerPath={2};", this.tableName, custID, sqlPath);
                lock (safeMultipleThreadLock)
                {
                    if(this.sqliteConnection == null)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("sqliteConnection is null", false);
                        OpenDB(false);
                    }
                    UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
                    IEnumerable<List<Object>> resultsDict = commandObj.ExecuteReader(strSQL, sqliteConnection);
                    if (resultsDict != null)
                    {
                        foreach (var item in resultsDict)
                        {
                            bExist = true;
                            break;
                        }
                    }

                    if (commandObj.IsDBCorrupted)
                    {
                        CloseDB();
                    }
                    return bExist;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Shared write path for CreateTable, ReplacePath, Insert and the delete methods. It holds
        /// safeMultipleThreadLock through opening and running the statement, closes the connection
        /// on corruption, and returns the helper's result unchanged.
        /// </summary>
        public int ExecuteSQL(string sql)        
        {
            //protect from when multiple thread calls this function at the same time
            lock (safeMultipleThreadLock)
            {
                if(this.sqliteConnection == null)
                {
                    OpenDB(true);
                }

                UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
                int nRet = commandObj.ExecuteSQL(sql, this.sqliteConnection);
                if(commandObj.IsDBCorrupted)
                {
                    this.CloseDB();
                }
                return nRet;
            }
        }

        /// <summary>
        /// Same locking, reopening and corruption handling as ExecuteSQL, but it passes the data
        /// dictionary to the helper's parameterised call on this object's connection.
        /// </summary>
        public int ExecuteSQLWithParameters(string sql, IDictionary<string, Object> data, SQLiteConnection sqlConnect)
        {
            //protect from when multiple thread calls this function at the same time
            lock (safeMultipleThreadLock)
            {
                if(this.sqliteConnection == null)
                {
                    OpenDB(true);
                }

                UtilitySQLiteCommands commandObj = new UtilitySQLiteCommands();
                int nRet = commandObj.ExecuteSQLWithParameters(sql, data, this.sqliteConnection);
                if (commandObj.IsDBCorrupted)
                {
                    this.CloseDB();
                }

                return nRet;
            }
        }

        //Check whether allowed to refresh lock info in current path
        public bool AllowToRefreshLockList(string path, bool bForceRefresh)
        {
            // The bare \\ path, or one that IsShareUserName accepts, is refused even when
            // bForceRefresh is set. Otherwise force allows the refresh at once, and a
            // case-insensitive match whose stored time is still now or later blocks it. This
            // method never adds entries; callers start the window with AddRefreshPath.
            lock (safeRefreshLockListLock)
            {
                try
                {
                    if(bDebug)
                    {
                        LogUtil.LogInfo("AllowToRefreshLockList start to " + path + ", time:" + DateTime.Now.ToString());
                    }
                    if (UtilitySQLiteCommands.IsSharePath(path))
                    {
                        if(string.Compare(@"\\", path, true) == 0 || UtilitySQLiteCommands.IsShareUserName(path))
                        {
                            if (bDebug)
                            {
                                LogUtil.LogInfo("AllowToRefreshLockList skip " + path);
                            }
                            return false;
                        }
                    }

                    if (bForceRefresh)
                    {
                        LogUtil.LogInfo("Force refresh lock list in \"" + path + "\"");
                        return true;
                    }

                    var bAllowRefresh = true;
                    var nowTime = DateTime.Now;
                    foreach (var kalpair in lockListRefreshPathDict)
                    {
                        var timePath = kalpair.Value;
                        if (bDebug)
                        {
                            LogUtil.LogInfo("AllowToRefreshLockList checking \"" + kalpair.Key + "\", time:" + timePath.ToString());
                        }
                        // After AddRefreshPath at 12:00:00, a call at 12:00:07 is refused and one
                        // at 12:00:11 is allowed; expired entries stay in the map until
                        // RemoveAllRefreshPath.
                        if (0 == string.Compare(path, kalpair.Key, true) && DateTime.Compare(nowTime, timePath) <= 0)
                        {
                            //Some path is refreshing, not allowed to refresh
                            bAllowRefresh = false;
                            break;
                        }
                    }

                    if (!bAllowRefresh)
                    {
                        LogUtil.LogInfo("AllowToRefreshLockList do not allow \"" + path + "\" to refresh, time:" + DateTime.Now.ToString());
                    }
                    return bAllowRefresh;
                }
                catch (Exception ex)
                {
                    string info = ex.Message + " " + ex.StackTrace;
                    LogShellWrHelper.shellLogWriter.SaveLog(info, false);
                    LogUtil.LogError(ex);
                    // An error refuses the refresh.
                    return false;
                }
            }
        }

        /// <summary>
        /// Empties the map, so the next AllowToRefreshLockList call for a non-share path is
        /// allowed.
        /// </summary>
        public void RemoveAllRefreshPath()
        {
            lock (safeRefreshLockListLock)
            {
                try
                {
                    this.lockListRefreshPathDict.Clear();
                }
                catch (Exception ex)
                {
                    string info = ex.Message + " " + ex.StackTrace;
                    LogUtil.LogError(ex);
                }
            }
        }
        /// <summary>
        /// Starts or restarts a path's window at now plus allowRefreshTimeSpan seconds; null or
        /// empty paths are ignored. The dictionary key lookup is case-sensitive, so paths differing
        /// only in case get separate entries, though AllowToRefreshLockList matches either.
        /// </summary>
        public void AddRefreshPath(string addPath)
        {
            lock (safeRefreshLockListLock)
            {
                try
                {
                    if (bDebug)
                    {
                        LogUtil.LogInfo("AllowToRefreshLockList add \"" + addPath + "\", time:" + DateTime.Now.ToString());
                    }
                    if (false == string.IsNullOrEmpty(addPath))
                    {
                        var updateTime = DateTime.Now.AddSeconds(this.allowRefreshTimeSpan);
                        if (false == this.lockListRefreshPathDict.ContainsKey(addPath))
                        {
                            this.lockListRefreshPathDict.Add(addPath, updateTime);
                            if (bDebug)
                            {
                                LogUtil.LogInfo("AllowToRefreshLockList allow to add \"" + addPath + "\", time:" + updateTime.ToString());
                            }
                        }
                        else
                        {
                            this.lockListRefreshPathDict[addPath] = updateTime;
                            if (bDebug)
                            {
                                LogUtil.LogInfo("AllowToRefreshLockList allow to modify \"" + addPath + "\", time:" + updateTime.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string info = ex.Message + " " + ex.StackTrace;
                    LogShellWrHelper.shellLogWriter.SaveLog(info, false);
                    LogUtil.LogError(ex);
                }
            }
        }
        //static members
        private static Object safeMultipleThreadLock = new Object();
        /// <summary>
        /// Both locks are static and shared by every instance, so queries on different instances
        /// wait on each other even though each has its own connection.
        /// </summary>
        private static Object safeRefreshLockListLock = new Object();
    }
}
