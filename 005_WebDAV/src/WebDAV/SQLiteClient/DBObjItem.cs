/*
 * Stores file and folder records for the current customer in a local SQL table, one row per
 * backslash-separated path, and provides insert, lookup, update and delete operations on them. The
 * constructor creates the table and its indexes when they are missing. Every query, update and
 * delete then filters on the current customer's ID, read from a shared singleton on each call. All
 * reads go through GetListByCommand, which maps columns by their position in QUERY_FIELD into
 * ObjItemBase objects. Most public methods catch exceptions, log them and report through a
 * FuncResult that is either returned or handed to an optional callback, while some of them
 * serialize on a static lock shared by every instance.
 */
using TALRORO.APILibrary;
using TALRORO.APILibrary.AppService;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.WindowsPhoneDataEntities.SVC;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TALRORO.WindowsPhoneDataEntities.EntifyExtension;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Instances share the static lock and the table name, so any number of them work on the same
    /// rows. Each call reads the customer ID again, so a change of the current customer changes
    /// which rows every instance sees.
    /// </summary>
    public class DBObjItem
    {
        /// <summary>
        /// Creates the table and its four indexes only when the table check reports the table
        /// absent. Because every statement uses IF NOT EXISTS, running them against an existing
        /// table would leave it unchanged.
        /// </summary>
        public DBObjItem() {
            dbHelper = new DBHelper();
            if (!dbHelper.CheckTableExists(DATABASE_NAME))
            {
                // The create-table statement comes first so the indexes have a table to attach to;
                // all five statements are sent as one concatenated string in a single ExecuteSQL
                // call.
                dbHelper.ExecuteSQL(DATABASE_CREATE + DATABASE_INDEX1 + DATABASE_INDEX2+ DATABASE_INDEX3 + DATABASE_INDEX4);
            }
        }

        /// <summary>
        /// Static, so the methods that lock on it are serialized across every instance in the
        /// process, not per object. Callbacks in those methods run while the lock is still held.
        /// </summary>
        private static object locker = new object();
        private static string DATABASE_NAME = "TALRORO_FileFolders";
        /// <summary>
        /// The primary key (currentUserID, ObjPath) allows one row per path per user, and because
        /// ObjPath is COLLATE NOCASE, '\A' and '\a' count as the same key. ObjID is not part of the
        /// key, so several rows can carry the same ObjID.
        /// </summary>
        private static string DATABASE_CREATE = "create table if not exists " + DATABASE_NAME + " (CreateTime nvarchar(20) null, "
                                                + "CreatorID NUMERIC, Md5Code nvarchar(50) null COLLATE NOCASE, ModifyTime  nvarchar(20) null, "
                                                + "ObjID NUMERIC, ObjName nvarchar(256) null COLLATE NOCASE, ObjPath nvarchar(1024) null COLLATE NOCASE,"
                                                + "ObjCaption nvarchar(256) null COLLATE NOCASE, ObjDescr nvar(512) null COLLATE NOCASE, ObjSize NUMERIC, ObjType integer, "
                                                + "Permission integer, ShareID NUMERIC,SubFilesCount integer, SubFoldersCount integer, RefreshTime nvarchar(20), "
                                                + "ParentID NUMERIC, currentUserID numeric, SyncStatus integer"
                                                + ", primary key (currentUserID, ObjPath));";

        /// <summary>
        /// The indexes cover the lookups made below: by path, by parent ID and user, by user alone,
        /// and by path and user.
        /// </summary>
        private static string DATABASE_INDEX1 = "CREATE INDEX If not exists "
                                                   + "PATH_INDEX ON "
                                                   + DATABASE_NAME + "(ObjPath);";
        private static string DATABASE_INDEX2 = "CREATE INDEX If NOT EXISTS "
                                                  + "ParentIDAndCurrentUserID_INDEX ON "
                                                  + DATABASE_NAME
                                                  + "(parentID, currentUserID);";

        private static string DATABASE_INDEX3 = "CREATE INDEX IF NOT EXISTS "
                                                 + "CurrentUserID_INDEX ON "
                                                 + DATABASE_NAME + " (currentUserID);";
        private static string DATABASE_INDEX4 = "CREATE INDEX If not exists "
                                                 + "PathAndCurrentUserID_INDEX ON "
                                                 + DATABASE_NAME + " (ObjPath, currentUserID)";


        /// <summary>
        /// This order fixes the positions GetListByCommand reads, for example 0 CreateTime, 3
        /// ModifyTime, 6 ObjPath, 9 Permission, 13 RefreshTime and 18 SyncStatus. It differs from
        /// the table's own column order, so any change here must be mirrored in GetListByCommand.
        /// </summary>
        private static string QUERY_FIELD = "CreateTime, CreatorID, Md5Code, ModifyTime, ObjID, ObjName, ObjPath,ObjSize, ObjType, Permission, ShareID,"
                                             + "SubFilesCount, SubFoldersCount, RefreshTime, parentID, currentUserID, ObjCaption, ObjDescr, SyncStatus";
        
        /// <summary>
        /// Created in the constructor; every statement in this class is executed through it.
        /// </summary>
        private DBHelper dbHelper;


        #region private method
        /// <summary>
        /// Wraps the single item in a one-element list so both overloads share the same batch
        /// insert.
        /// </summary>
        private bool InsertOneObjItem(ObjItemBase item)
        {
            return InsertOneObjItem(new List<ObjItemBase>() { item });
        }

        /// <summary>
        /// Returns true whenever BatchInsert does not throw, so a failure is not reported through
        /// the return value. Callers such as AddDBObjItem rely on catching the exception instead.
        /// </summary>
        private bool InsertOneObjItem(List<ObjItemBase> items)
        {
            String sql = "INSERT INTO " + DATABASE_NAME + "(CreateTime, CreatorID, Md5Code, ModifyTime, ObjID, ObjName, ObjPath,"
                                + "ObjSize, ObjType, Permission, ShareID,"
                                 + "SubFilesCount, SubFoldersCount, RefreshTime, parentID, currentUserID, ObjCaption, ObjDescr, SyncStatus)"
                                 + " VALUES"
                                 + "(@CreateTime, @CreatorID, @Md5Code, @ModifyTime, @ObjID, @ObjName, @ObjPath,"
                                 + "@ObjSize, @ObjType, @Permission, @ShareID,"
                                 + "@SubFilesCount, @SubFoldersCount, @RefreshTime, @ParentID, @currentUserID, @ObjCaption, @ObjDescr, @SyncStatus);";
            // Default values for every parameter in the statement; the generator below supplies
            // the real values for each row under the same keys.
            IDictionary<string, object> data = new Dictionary<string, object>();
            data.Add("@CreateTime", "");
            data.Add("@CreatorID", "");
            data.Add("@Md5Code", "");
            data.Add("@ModifyTime", "");
            data.Add("@ObjID", 0);
            data.Add("@ObjName", "");
            data.Add("@ObjPath", "");
            data.Add("@ObjSize", 0);
            data.Add("@ObjType", 0);
            data.Add("@Permission", 0);
            data.Add("@ShareID", 0);
            data.Add("@SubFilesCount", 0);
            data.Add("@SubFoldersCount", 0);
            data.Add("@ParentID", 0);
            data.Add("@RefreshTime", "");
            data.Add("@currentUserID", 0);
            data.Add("@ObjCaption", "");
            data.Add("@ObjDescr", "");
            data.Add("@SyncStatus", 0);
            // seq is captured by the closure and advanced on each call, so the generator hands out
            // items in list order. With an empty list the very first call already returns null and
            // no row is built.
            int seq = 0;
            dbHelper.BatchInsert(sql, data, () =>
            {
                if (seq < items.Count)
                {
                    ObjItemBase item = items[seq++];
                    Console.WriteLine("Insert " + item.ObjPath + " into DB");
                    // Each key maps one ObjItemBase property to its column. SubFoldersCount comes
                    // from SubFolderCount, RefreshTime from RefTime and currentUserID from Uid, so
                    // the owning user is taken from the item, not from the current customer.
                    return new Dictionary<string, object>()
                        {
                            {"@CreateTime", item.CreateTime},
                            {"@CreatorID", item.CreatorID},
                            {"@Md5Code", item.Md5Code},
                            {"@ModifyTime", item.ModifyTime},
                            {"@ObjID", item.ObjID},
                            {"@ObjName", item.ObjName},
                            {"@ObjPath", item.ObjPath},
                            {"@ObjSize", item.ObjSize},
                            {"@ObjType", item.ObjType},
                            {"@Permission", item.Permission},
                            {"@ShareID", item.ShareID},
                            {"@SubFilesCount", item.SubFilesCount},
                            {"@SubFoldersCount", item.SubFolderCount},
                            {"@ParentID", item.ParentID},
                            {"@RefreshTime", item.RefTime},
                            {"@currentUserID", item.Uid},
                            {"@ObjCaption", item.ObjCaption},
                            {"@ObjDescr", item.ObjDescr},
                            {"@SyncStatus", item.SyncStatus}
                        };
                }
                // Returning null once every item has been handed out marks the end of the rows for
                // BatchInsert.
                return null;
            });
            return true;
        }


        /// <summary>
        /// Seeds the storage root at path '\' with ObjID 1 and ParentID 0, owned by the current
        /// customer. It returns early when the lookup finds the row, because a second insert with
        /// the same user and path would collide with the primary key.
        /// </summary>
        public void CreatRootFile() {
            ObjItemBase folder = SearchFolderByNamePath("My Storage", "\\");
            if (folder != null) {
                return;
            }
                // Md5Code, ObjCaption, ObjDescr and SyncStatus are not set here. The current
                // customer is recorded as both creator and owner (Uid), and that owner becomes
                // currentUserID in the insert.
                folder = new ObjItemBase()
                {
                    CreateTime = new DateTime(1970, 1, 1),
                    CreatorID = WellaNoSystem.Instance.Customer.CustomerID,
                    ModifyTime = new DateTime(1970, 1, 1),
                    ObjID = 1,
                    ObjPath = "\\",
                    ObjName = "My Storage",
                    ParentID = 0,
                    RefTime = new DateTime(1970, 1, 1),
                    ObjSize = 0,
                    Uid = WellaNoSystem.Instance.Customer.CustomerID
                };
            InsertOneObjItem(folder);
        }

        /// <summary>
        /// Seeds the share root at the two-character path '\\' (the C# literal with four
        /// backslashes) with ObjID 2. The same existence check by name and path keeps it from being
        /// inserted twice.
        /// </summary>
        public void CreatShareRootFile() {
            ObjItemBase folder = SearchFolderByNamePath("WellaNoShare", "\\\\");
            if (folder != null) {
                return;
            }
                // ParentID is the hash of the one-character string '\', the storage root's path.
                // This follows the convention in UpdateParentPath, where a row's ParentID is the
                // string hash of its parent folder path, while the storage root itself keeps
                // ParentID 0.
                folder = new ObjItemBase()
                {
                    CreateTime = new DateTime(1970, 1, 1),
                    CreatorID = WellaNoSystem.Instance.Customer.CustomerID,
                    ModifyTime = new DateTime(1970, 1, 1),
                    ObjID = 2,
                    ObjName = "WellaNoShare",
                    ObjPath = "\\\\",
                    ParentID = "\\".GetHashCode(),
                    RefTime = new DateTime(1970, 1, 1),
                    ObjSize = 0,
                    Uid = WellaNoSystem.Instance.Customer.CustomerID
                };
            InsertOneObjItem(folder);

        }

        #endregion

        #region 操作方法

        /// <summary>
        /// Runs under the shared lock and reports through the callback, which is invoked before the
        /// lock is released. On success ObjValue is 1; on an exception it is 0 and Description
        /// holds the exception text.
        /// </summary>
        public void AddDBObjItem(ObjItemBase item, Action<FuncResult<int>> callback)
        {
            lock (locker)
            {
                FuncResult<int> result = new FuncResult<int>();
                try
                {
                    result.Result = InsertOneObjItem(item);
                    result.ObjValue = 1;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    result.ObjValue = 0;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }


        /// <summary>
        /// Inserts the whole list in one batch under the shared lock. On success ObjValue is the
        /// same list object that was passed in, on failure null.
        /// </summary>
        public void AddDBObjItems(List<ObjItemBase> list, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    InsertOneObjItem(list);
                    result.Result = true;
                    result.ObjValue = list;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Deletes the current customer's rows whose ParentID equals PId. PId is a long, so it is
        /// concatenated into the SQL as a plain number. Unlike the add methods, this one does not
        /// take the lock.
        /// </summary>
        public void DeleteByParentid(long PId, Action<FuncResult<int>> callback)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string queryStr = "Delete from " + DATABASE_NAME + " where ParentID="+PId+ " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                int count = dbHelper.ExecuteSQL(queryStr);
                // Result is true only when at least one row was removed, so an empty folder
                // reports false with ObjValue 0, the same values an exception gives. Description
                // is filled only in the exception case.
                result.Result = count > 0;
                result.ObjValue = count;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(ex);
            }
            if (callback != null)
            {
                callback(result);
            }
        }
        /// <summary>
        /// Removes only the single row whose path equals path; rows below it stay in the table. The
        /// value is quoted through ToSqlStrValue before it is placed in the statement.
        /// </summary>
        public void DeleteByPath(string path, Action<FuncResult<int>> callBack)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string queryStr = "Delete from " + DATABASE_NAME + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                int count = dbHelper.ExecuteSQL(queryStr);
                result.Result = count > 0;
                result.ObjValue = count;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(ex);
            }
            if (callBack != null)
            {
                callBack(result);
            }
        }

        /// <summary>
        /// Same exact-path delete as DeleteByPath, but it matches only when the row's SyncStatus is
        /// above 0, and the result is returned instead of passed to a callback. A row with
        /// SyncStatus 0 or less is kept and gives Result false with ObjValue 0.
        /// </summary>
        public FuncResult<int> DeleteByPathWithStrict(string path)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string queryStr = "Delete from " + DATABASE_NAME + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID +" and SyncStatus > 0";
                int count = dbHelper.ExecuteSQL(queryStr);
                result.Result = count > 0;
                result.ObjValue = count;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Removes the path itself and every path below it, for example "\A" also removes "\A\b"
        /// but not "\AB". Single quotes are doubled so the value stays inside the SQL literal.
        /// Result is true even when nothing matched.
        /// </summary>
        public void DeleteByHasKeyWordsPath(string keyWords, Action<FuncResult<bool>> callback)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            try
            {
                string queryStr = "Delete from " + DATABASE_NAME + " where (ObjPath = '" + keyWords.Replace("'", "''") + "' or ObjPath like '" + keyWords.Replace("'", "''") + (keyWords.EndsWith(@"\") ? "" : @"\") + "%') and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                dbHelper.ExecuteSQL(queryStr);
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                LogUtil.LogError(ex);
            }
            if (callback != null)
            {
                callback(result);
            }
        }


        /// <summary>
        /// Lists children by the numeric ParentID column rather than by path text. For rows written
        /// by UpdateParentPath, and for the share root, that ID is the string hash of the parent
        /// path.
        /// </summary>
        public void GetObjItemsByParentId(long PId, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                string queryStr = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ParentID = " + PId + " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                List<ObjItemBase> list = GetListByCommand(queryStr);
                result.ObjValue = list;
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// Lists direct children by path shape alone; ParentID is not consulted.
        /// </summary>
        public void GetObjItemsByParentPath(string parentPath, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            // Picks the LIKE tail so exactly one separator sits before the wildcard: parent '\A'
            // gives the pattern '\A\%', and parent '\' gives '\%'.
            string suffix = parentPath.EndsWith("\\", StringComparison.OrdinalIgnoreCase) ? "%" : "\\%";
            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                // Three filters work together: the prefix match, the exclusion of the parent
                // itself, and the exclusion of anything with a further separator. For '\A', '\A\b'
                // is kept and '\A\b\c' is dropped by '\A\%\%'. For '\', the share root '\\' also
                // matches '\%\%', so it is not returned. LIKE without an ESCAPE clause treats
                // backslash as an ordinary character.
                string queryStr = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjPath like " + string.Format("{0}", DBHelper.ToSqlStrValue(parentPath + suffix))
                                  + string.Format(" and ObjPath != {0}", DBHelper.ToSqlStrValue(parentPath))
                                  + string.Format(" and ObjPath not like {0}", DBHelper.ToSqlStrValue(parentPath + suffix + "\\%")) + " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                List<ObjItemBase> list = GetListByCommand(queryStr);
                result.ObjValue = list;
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// Plain prefix match with no separator added: '\A' returns '\A' itself, '\AB', and every
        /// depth below '\A\'.
        /// </summary>
        public void GetObjItemsByPath(string path, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                string queryStr = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjPath like " + string.Format("{0}", DBHelper.ToSqlStrValue(path + "%")) 
                                  +" and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                List<ObjItemBase> list = GetListByCommand(queryStr);
                result.ObjValue = list;
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// Looks up by ObjID, which is not part of the primary key. If several rows share it, the
        /// first row the reader yields is returned. A miss still gives Result true, with ObjValue
        /// not assigned.
        /// </summary>
        public void SearchByObjId(long ObjID, Action<FuncResult<ObjItemBase>> callback)
        {
            FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
            try
            {

                string queryStr = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjID = "
                + "@ObjID" + " and currentUserID=@currentUserID";

                IDictionary<String, Object> data = new Dictionary<String, Object>();
                data["@ObjID"] = ObjID;
                data["@currentUserID"] = WellaNoSystem.Instance.Customer.CustomerID;
                List<ObjItemBase> list = GetListByCommand(queryStr, data);
                if (list != null && list.Count > 0)
                {
                    result.ObjValue = list[0];
                }
                result.Result = true;
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Description = ex.ToString();
                result.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
            {
                callback(result);
            }
        }


        // common process function
        private List<ObjItemBase> GetListByCommand(string commandText)
        {
            return GetListByCommand(commandText, null);
        }

        /// <summary>
        /// Runs the command and maps each row by position into an ObjItemBase. The positions assume
        /// the SELECT lists QUERY_FIELD in that exact order, as every caller in this class does. A
        /// null reader yields an empty list, so the return value is never null.
        /// </summary>
        private List<ObjItemBase> GetListByCommand(string commandText, IDictionary<string, object> data)
        {
            System.Diagnostics.Stopwatch sw = new Stopwatch();
            sw.Start();
            List<ObjItemBase> list = new List<ObjItemBase>();
            IEnumerable<List<Object>> reader = dbHelper.ExecuteReader(commandText, data);
            if (reader != null)
            {
                IEnumerator<List<Object>> items = reader.GetEnumerator();
                List<Object> item = null;
                String createTime = null;
                String modifyTime = null;
                String refTime = null;
                while (items.MoveNext())
                {
                    item = items.Current;

                    // Text columns below are read with "" + value, which turns a null into an
                    // empty string; numbers go through StringUtil with 0 as the default.
                    createTime = item[0].ToString();
                    modifyTime = item[3].ToString();
                    refTime = item[13].ToString();

                    ObjItemBase objItem = new ObjItemBase();
                    // Dates are parsed with the pattern month/day/year, 12-hour time and AM/PM
                    // designator, and 1970-01-01 is passed as the default. Whatever writes these
                    // columns must produce text in that shape for the value to read back.
                    objItem.CreateTime = StringUtil.StrToDate(createTime, new DateTime(1970, 1, 1), "M/d/yyyy h:m:s tt");
                    objItem.CreatorID = StringUtil.StrToLong(item[1], 0);
                    objItem.Md5Code = "" + item[2];
                    objItem.ModifyTime = StringUtil.StrToDate(modifyTime, new DateTime(1970, 1, 1), "M/d/yyyy h:m:s tt");
                    objItem.ObjID = StringUtil.StrToLong(item[4], 0);
                    objItem.ObjName = "" + item[5];
                    objItem.ObjPath = "" + item[6];
                    objItem.ObjSize = StringUtil.StrToLong(item[7], 0);
                    objItem.ObjType = StringUtil.StrToInt(item[8], 0);
                    // Permission is read as a double. A row at the storage root path '\' with a
                    // stored permission below 5 is raised to 7 in the returned object only; the
                    // table keeps the stored value.
                    objItem.Permission = StringUtil.StrToDouble(item[9], 0); 
                    if (objItem.Permission < 5 && objItem.ObjPath == "\\") {
                        objItem.Permission = 7;
                    }
                    objItem.ShareID = StringUtil.StrToLong(item[10], 0);
                    objItem.SubFilesCount = StringUtil.StrToInt(item[11], 0);
                    objItem.SubFolderCount = StringUtil.StrToInt(item[12], 0);
                    objItem.RefTime = StringUtil.StrToDate(refTime, new DateTime(1970, 1, 1), "M/d/yyyy h:m:s tt");
                    objItem.ParentID = StringUtil.StrToLong(item[14], 0);
                    objItem.Uid = StringUtil.StrToLong(item[15], 0);
                    objItem.ObjCaption = "" + item[16];
                    objItem.ObjDescr = "" + item[17];
                    objItem.SyncStatus = StringUtil.StrToInt(item[18], 0);
                    list.Add(objItem);
                }

            }
            sw.Stop();
            Console.WriteLine(string.Format("return list cost {0}.\r", sw.Elapsed));
            return list;
        }


        /// <summary>
        /// Exact match on both path and name for the current customer; the two root-seeding methods
        /// use it. It returns null both when no row matches and when the query throws, so a caller
        /// cannot tell the two apart. In CreatRootFile, either case leads to an insert attempt.
        /// </summary>
        public ObjItemBase SearchFolderByNamePath(string name, string path){

            try
            {
                string queryStr = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjPath = " + "@ObjPath and ObjName = @ObjName and currentUserID=@currentUserID";
                IDictionary<String, Object> data = new Dictionary<String, Object>();
                data["@ObjPath"] = path;
                data["@ObjName"] = name;
                data["@currentUserID"] = WellaNoSystem.Instance.Customer.CustomerID;
                List<ObjItemBase> list = GetListByCommand(queryStr, data);
                return list != null && list.Count > 0 ? list[0] : null;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// Exact-path lookup under the shared lock. Since (currentUserID, ObjPath) is the primary
        /// key, at most one row can match, and the comparison ignores case. A miss gives Result
        /// true and ObjValue null; an exception also sets status to API_ERROR.
        /// </summary>
        public void SearchByPath(string path, Action<FuncResult<ObjItemBase>> callback)
        {
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    string queryStr = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where ObjPath = "
                    + "@ObjPath" + " and currentUserID=@currentUserID";
                    IDictionary<String, Object> data = new Dictionary<String, Object>();
                    data["@ObjPath"] = path;
                    data["@currentUserID"] = WellaNoSystem.Instance.Customer.CustomerID;
                    List<ObjItemBase> list = GetListByCommand(queryStr, data);
                    result.ObjValue = list != null && list.Count > 0 ? list[0] : null ;
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.status = QueryStatus.API_ERROR;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }


        /// <summary>
        /// Returns every row of the current customer with SyncStatus above 0 in one list, under the
        /// shared lock. No matches give an empty list with Result true.
        /// </summary>
        public FuncResult<List<ObjItemBase>> SearchBySyncStatus()
        {
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    string queryStr = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where SyncStatus > 0"
                    + " and currentUserID=@currentUserID";
                    IDictionary<String, Object> data = new Dictionary<String, Object>();
                    data["@currentUserID"] = WellaNoSystem.Instance.Customer.CustomerID;
                    List<ObjItemBase> list = GetListByCommand(queryStr, data);
                    result.ObjValue = list;
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.status = QueryStatus.API_ERROR;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                return result;
            }
        }

        /// <summary>
        /// Selects rows with SyncStatus exactly 100 whose path starts with parentPath as given.
        /// Passing '\A\' limits the match to rows inside '\A'.
        /// </summary>
        public FuncResult<List<ObjItemBase>> SearchPendingFiles(string parentPath)
        {
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    // SQL here accepts '==' as equality, the same as '='.
                    string queryStr = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where SyncStatus == 100"
                    + " and currentUserID=@currentUserID and ObjPath like @ObjPath";
                    IDictionary<String, Object> data = new Dictionary<String, Object>();
                    data["@currentUserID"] = WellaNoSystem.Instance.Customer.CustomerID;
                    data["@ObjPath"] = parentPath + "%";
                    List<ObjItemBase> list = GetListByCommand(queryStr, data);
                    result.ObjValue = list;
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.status = QueryStatus.API_ERROR;
                    result.Description = ex.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(ex);
                }
                return result;
            }
        }


        /// <summary>
        /// Rewrites most columns of the rows with the given ObjID from updateTarget, under the
        /// shared lock. RefreshTime is set to the current clock, not to updateTarget.RefTime.
        /// ObjPath is taken from updateTarget, so this call can move a row to a new path. ObjID,
        /// CreatorID and currentUserID are not changed.
        /// </summary>
        public void UpdateObjItemById(long ObjId, ObjItemBase updateTarget, Action<FuncResult<ObjItemBase>> callback)
        {
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    // String fields go through ToSqlStrValue and dates through ToSqlDateValue.
                    // Numeric fields are concatenated as their default ToString text.
                    string queryStr = "Update "
                                      + DATABASE_NAME
                                      + " set RefreshTime="
                                      + DBHelper.ToSqlDateValue(DateTime.Now)
                                    + ",CreateTime = "
                                      + DBHelper.ToSqlDateValue(updateTarget.CreateTime)
                                      + ",ModifyTime = "
                                      + DBHelper.ToSqlDateValue(updateTarget.ModifyTime)
                                      + ",ObjCaption = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjCaption)
                                      + ",ObjDescr = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjDescr)
                                      + ",ObjName = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjName)
                                      + ",ObjPath = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjPath)
                                      + ",ObjSize = "
                                      + updateTarget.ObjSize
                                      + ",ObjType = "
                                      + updateTarget.ObjType
                                      + ",ParentID = "
                                      + updateTarget.ParentID
                                      + ",Permission = "
                                      + updateTarget.Permission
                                      + ",ShareID = "
                                      + updateTarget.ShareID
                                      + ",SubFilesCount = "
                                      + updateTarget.SubFilesCount
                                      + ",SubFoldersCount = "
                                      + updateTarget.SubFolderCount
                                        + ",ObjCaption = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjCaption)
                                      + ",ObjDescr = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjDescr)
                                      + ",SyncStatus = "
                                      + updateTarget.SyncStatus
                                      + ",Md5Code = " + DBHelper.ToSqlStrValue(updateTarget.Md5Code)
                                      + " where ObjID="
                                      + ObjId
                                      + " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                    dbHelper.ExecuteSQL(queryStr);
                    result.Result = true;
                    // ObjValue is the input object in both outcomes; it is not read back from the
                    // table.
                    result.ObjValue = updateTarget;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    result.ObjValue = updateTarget;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Counterpart of UpdateObjItemById keyed by path. It keeps ObjPath, writes
        /// updateTarget.ObjID into the row, and takes RefreshTime from updateTarget.RefTime instead
        /// of the clock. Because path and user form the primary key, at most one row is affected.
        /// </summary>
        public void UpdateObjItemByPath(string path, ObjItemBase updateTarget, Action<FuncResult<ObjItemBase>> callback)
        {
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    string queryStr = "Update "
                                      + DATABASE_NAME
                                      + " set RefreshTime="
                                      + DBHelper.ToSqlDateValue(updateTarget.RefTime)
                                    + ",CreateTime = "
                                      + DBHelper.ToSqlDateValue(updateTarget.CreateTime)
                                      + ",ModifyTime = "
                                      + DBHelper.ToSqlDateValue(updateTarget.ModifyTime)
                                      + ",ObjCaption = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjCaption)
                                      + ",ObjDescr = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjDescr)
                                      + ",ObjName = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjName)
                                      + ",ObjID = "
                                      + updateTarget.ObjID
                                      + ",ObjSize = "
                                      + updateTarget.ObjSize
                                      + ",ObjType = "
                                      + updateTarget.ObjType
                                      + ",ParentID = "
                                      + updateTarget.ParentID
                                      + ",Permission = "
                                      + updateTarget.Permission
                                      + ",ShareID = "
                                      + updateTarget.ShareID
                                      + ",SubFilesCount = "
                                      + updateTarget.SubFilesCount
                                      + ",SubFoldersCount = "
                                      + updateTarget.SubFolderCount 
                                      + ",ObjCaption = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjCaption)
                                      + ",ObjDescr = "
                                      + DBHelper.ToSqlStrValue(updateTarget.ObjDescr)
                                    + ",SyncStatus = "
                                      + updateTarget.SyncStatus
                                      + ",Md5Code = " + DBHelper.ToSqlStrValue(updateTarget.Md5Code)
                                      + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                    dbHelper.ExecuteSQL(queryStr);
                    result.Result = true;
                    result.ObjValue = updateTarget;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    result.ObjValue = updateTarget;
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Stamps RefreshTime with the current time on every row of the current customer that
        /// carries obj's ObjID; a null obj is ignored. The time goes in as DateTime's default text,
        /// so it must fit the pattern GetListByCommand parses.
        /// </summary>
        public void UpdateRefTime(ObjItemBase obj)
        {
            lock (locker)
            {
                if (obj == null)
                {
                    return;
                }
                string queryStr = "Update " + DATABASE_NAME + " set RefreshTime='" + DateTime.Now + "' where ObjID=" + obj.ObjID + " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                dbHelper.ExecuteSQL(queryStr);
            }
        }

        /// <summary>
        /// Sets RefreshTime to two hours before now for the exact path and leaves the other columns
        /// as they are. Null, empty or whitespace-only paths are ignored, and the shared lock is
        /// not taken.
        /// </summary>
        public void UpdateRefTimeToNeedRefresh(string strPath){
            if (string.IsNullOrWhiteSpace(strPath)) {
                return;
            }
            string queryStr = "Update " + DATABASE_NAME + " set RefreshTime='" + DateTime.Now.AddHours(-2) + "' where ObjPath = "
            + DBHelper.ToSqlStrValue(strPath) + 
            " and currentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
            dbHelper.ExecuteSQL(queryStr);
        }

        /// <summary>
        /// Renames obj in place: it keeps the parent folder, swaps the last path segment for
        /// obj.ObjName, then rewrites the path and ParentID of obj and of every row below it.
        /// </summary>
        public void UpdateParentPath(ObjItemBase obj) {
            string oriPath = obj.ObjPath;

            string destPath = FileSystemUtil.GetParnetFolderPath(obj.ObjPath);
            // Example: obj.ObjPath '\A\old' with ObjName 'new'. If the parent helper returns '\A',
            // destPath becomes '\A\new'. Under one of the roots '\' or '\\', no separator is
            // added, giving '\new'.
            if (destPath.Equals("\\") || destPath.Equals("\\\\")) {
                destPath += obj.ObjName;//not need + \\
            }else{
                destPath += "\\"+ obj.ObjName;
            }

            string sqlCommand = string.Format("Select {0} from {1} where ObjPath like {2} and currentUserID = {3}"
                                        , QUERY_FIELD, DATABASE_NAME, DBHelper.ToSqlStrValue(oriPath + "%"), WellaNoSystem.Instance.Customer.CustomerID);
            // Prefix match, then narrowed to obj itself and the rows below it.
            List<ObjItemBase> list = GetListByCommand(sqlCommand);
            // With oriPath '\A\old', the rows '\A\old' and '\A\old\x' stay and '\A\older' is
            // dropped. The comparison ignores case to match the NOCASE column.
            list.RemoveAll(i => !string.Equals(i.ObjPath, oriPath, StringComparison.OrdinalIgnoreCase)
                                && !i.ObjPath.StartsWith(oriPath + "\\", StringComparison.OrdinalIgnoreCase));
            foreach (ObjItemBase item in list) {
                // A row already at destPath is left as it is; this is the case when the name did
                // not change.
                if (item.ObjPath == destPath) continue;
                // The old prefix is cut by length and replaced, so '\A\old\x\y' becomes '\A\new' +
                // '\x\y'.
                item.ObjPath = destPath + item.ObjPath.Substring(oriPath.Length);
                // ParentID is recomputed as the string hash of the new parent path, the same
                // convention used for the share root.
                item.ParentID = FileSystemUtil.GetParnetFolderPath(item.ObjPath).GetHashCode();
            }
            UpdateParentPath(list);


        }

        /// <summary>
        /// Writes the new ObjPath and ParentID back one statement per item, keyed by ObjID and
        /// customer. Since ObjID is not the primary key, every row of the customer sharing that ID
        /// receives the same values.
        /// </summary>
        private void UpdateParentPath(List<ObjItemBase> items) {
            foreach (ObjItemBase item in items) {
                string sqlCommand = string.Format("update {0} set ObjPath = {1} , ParentID = {2} where ObjID = {3} and currentUserID = {4}",
                                                  DATABASE_NAME, DBHelper.ToSqlStrValue(item.ObjPath), item.ParentID,
                                                  item.ObjID, WellaNoSystem.Instance.Customer.CustomerID);
                dbHelper.ExecuteSQL(sqlCommand);
            }
        }


        /// <summary>
        /// Moves a subtree's paths from oriParenPath to destParentPath with SQL replace on each
        /// matching row. Example: '\A' to '\B' gives '\A\x' the path '\B\x'. The row at '\A' itself
        /// does not match, because the pattern requires the trailing separator, and ParentID and
        /// ObjName stay as stored.
        /// </summary>
        public void UpdatePathByPath(string oriParenPath, string destParentPath, Action<FuncResult<bool>> callback)
        {
            lock (locker)
            {
                // The suffix is chosen from oriParenPath only and appended to both paths, so for
                // the root '\' nothing is added to destParentPath either.
                string suffix = oriParenPath.EndsWith("\\", StringComparison.OrdinalIgnoreCase) ? "" : "\\";

                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    string queryStr = "Update " + DATABASE_NAME
                        + string.Format(" set ObjPath=replace(ObjPath,{0},{1})", DBHelper.ToSqlStrValue(oriParenPath + suffix), DBHelper.ToSqlStrValue(destParentPath + suffix))
                        + "where ObjPath like"
                        + string.Format("{0}", DBHelper.ToSqlStrValue(oriParenPath + suffix + "%")) + " and currentUserID="
                        + WellaNoSystem.Instance.Customer.CustomerID;
                    dbHelper.ExecuteSQL(queryStr);
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
         }


        /// <summary>
        /// Appends strictSuffix to both ObjPath and ObjName of rows with ObjType 1 under path.
        /// Example with path '\A' and suffix 'S': '\A\f' named 'f' becomes '\A\fS' named 'fS'. A
        /// row at path itself is not matched, because the pattern ends in a separator plus the
        /// wildcard.
        /// </summary>
        public FuncResult<bool> UpdatePathToUndonePath(string path, string strictSuffix)
        {
            lock (locker)
            {
                string suffix = path.EndsWith("\\", StringComparison.OrdinalIgnoreCase) ? "" : "\\";
                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    // SQL || joins text, and the WHERE clause is evaluated on the old path, so
                    // each matching row gains the suffix once per call; a second call appends it
                    // again.
                    string queryStr = "Update " + DATABASE_NAME
                        + string.Format(" set ObjPath=ObjPath || {0}", DBHelper.ToSqlStrValue(strictSuffix)) 
                        + string.Format(", ObjName=ObjName || {0}", DBHelper.ToSqlStrValue(strictSuffix))
                        + "where ObjPath like"
                        + string.Format("{0}", DBHelper.ToSqlStrValue(path + suffix + "%")) + " and currentUserID="
                        + WellaNoSystem.Instance.Customer.CustomerID + " and ObjType = 1";
                    dbHelper.ExecuteSQL(queryStr);
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }
                return result;
            }
        }

        /// <summary>
        /// Reverses UpdatePathToUndonePath by replacing every occurrence of strictSuffix in ObjPath
        /// and ObjName with empty text, for ObjType 1 rows under path. Example: '\A\fS' named 'fS'
        /// goes back to '\A\f' named 'f'. The same strictSuffix as in the forward call must be
        /// passed.
        /// </summary>
        public FuncResult<bool> UpdateUndonePathToNormal(string path, string strictSuffix)
        {
            lock (locker)
            {
                string suffix = path.EndsWith("\\", StringComparison.OrdinalIgnoreCase) ? "" : "\\";
                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    // The LIKE prefix still matches suffixed rows, because the suffix was added at
                    // the end of the path, after the part the pattern checks.
                    string queryStr = "Update " + DATABASE_NAME
                        + string.Format(" set ObjPath=replace(ObjPath,{0},{1})", DBHelper.ToSqlStrValue(strictSuffix),"''") 
                        + string.Format(",ObjName=replace(ObjName,{0},{1})", DBHelper.ToSqlStrValue(strictSuffix), "''")
                        + "where ObjPath like"
                        + string.Format("{0}", DBHelper.ToSqlStrValue(path + suffix + "%")) + " and currentUserID="
                        + WellaNoSystem.Instance.Customer.CustomerID + " and ObjType = 1";
                    dbHelper.ExecuteSQL(queryStr);
                    result.Result = true;
                }
                catch (Exception ex)
                {
                    result.Result = false;
                    result.Description = ex.ToString();
                    LogUtil.LogError(ex);
                }
                return result;
            }
        }

        #endregion
    }
}
