/*
 * Keeps a per-user SQLite cache of a remote file and folder tree in one table. Each row is keyed
 * by user ID and backslash path, and is linked to its parent through a ParentID that is the hash
 * code of the lower-cased parent path. The first instance in the process creates the table and its
 * indexes; every instance then uses its own DBHelper and filters its SQL by the customer ID given
 * at construction. Writes go through the private batch insert or through SQL strings built in
 * place, and row reads funnel into GetListByCommand, which maps columns in QUERY_FIELD order back
 * to ObjItemBase. Many public methods serialize on one static lock shared by all instances, and
 * they report outcomes through FuncResult, either returned or passed to a callback before the
 * method returns.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Collections.Generic;
using System.Linq;
using TALRORO.APILibrary.Db;
using System.Diagnostics;
using TALRORO.Common.Util;


namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Database adapter class for TALRORO_FileFolders. Supports all operations for file and folder
    /// like search, delete, insert, update, get.
    /// </summary>
    public class DBObjItem
    {

        /// <summary>
        /// Per-instance database wrapper that every statement in this class runs through; Close
        /// releases it.
        /// </summary>
        private DBHelper dbHelper;
        /// <summary>
        /// Customer ID written into currentUserID by the root-row inserts and added as a filter to
        /// the statements here, so one table can hold trees for several users side by side;
        /// SearchBySyncStatus is the one query that leaves it out.
        /// </summary>
        private long custID;

        /// <summary>
        /// Shortcut that builds the helper with autoReleasePool set to false.
        /// </summary>
        public DBObjItem(long _custID) : this(_custID, false)
        {
        }

        /// <summary>
        /// Creates this instance's DBHelper, then runs one-time schema setup guarded by the static
        /// _dbInitialized flag, so only the first instance built in the process checks for the
        /// table.
        /// </summary>
        public DBObjItem(long _custID, bool autoReleasePool)
        {
            this.dbHelper = new DBHelper(autoReleasePool);
            this.custID = _custID;

            //No need to call every time.
            if (!_dbInitialized)
            {
                // The flag is raised before the existence check, so only the first constructor in
                // the process ever reaches the statements below.
                _dbInitialized = true;

                // Indexes are only created together with a new table; if the table already exists,
                // none of the CREATE INDEX statements run here, even though each is written with
                // IF NOT EXISTS.
                if (!dbHelper.CheckTableExists(DATABASE_NAME))
                {
                    dbHelper.ExecuteSQL(DATABASE_CREATE);
                    dbHelper.ExecuteSQL(DATABASE_INDEX2);
                    dbHelper.ExecuteSQL(DATABASE_INDEX4_1);
                    dbHelper.ExecuteSQL(DATABASE_INDEX5);
                }
            }
        }

        /// <summary>
        /// Closes this instance's helper only; the static lock and the schema flag stay as they
        /// are, so an instance created later skips table setup.
        /// </summary>
        public void Close()
        {
            if (this.dbHelper != null)
            {
                this.dbHelper.Close();
            }
        }

        /// <summary>
        /// Wraps a single item in a list so that single and bulk inserts share one statement and
        /// one batch path.
        /// </summary>
        private bool InsertOneObjItem(ObjItemBase item)
        {
            return this.InsertOneObjItem(new List<ObjItemBase> { item });
        }

        /// <summary>
        /// Inserts every item of the list through DBHelper.BatchInsert with one parameterized
        /// statement. It returns true once BatchInsert returns, and any exception it raises passes
        /// to the caller, so the public Add methods wrap it in try/catch while CreateRootFile and
        /// MergeObjItems do not.
        /// </summary>
        private bool InsertOneObjItem(List<ObjItemBase> items)
        {
            // The column list, the VALUES list and the per-row dictionary below must keep the same
            // names. @ParentID feeds the parentID column, which SQLite matches regardless of case.
            // The primary key is (currentUserID, ObjPath), so a second item with the same path for
            // the same user breaks the key.
            string insertSQL = "INSERT INTO " + DBObjItem.DATABASE_NAME
                                                + "(CreateTime, CreatorID, Md5Code, ModifyTime, ObjID, ObjName, ObjPath,"
                                                + "ObjSize, ObjType, Permission, ShareID,"
                                                + "SubFilesCount, SubFoldersCount, RefreshTime, parentID, currentUserID, ObjCaption, ObjDescr, SyncStatus) "
                                                + "VALUES"
                                                + "(@CreateTime, @CreatorID, @Md5Code, @ModifyTime, @ObjID, @ObjName, @ObjPath,"
                                                + "@ObjSize, @ObjType, @Permission, @ShareID,"
                                                + "@SubFilesCount, @SubFoldersCount, @RefreshTime, @ParentID, @currentUserID, @ObjCaption, @ObjDescr, @SyncStatus);";

            // Seed set holding every parameter name with a placeholder value; BatchInsert receives
            // it along with the per-row producer, and each row's dictionary fills the same keys.
            IDictionary<string, object> paramaters = new Dictionary<string, object>();
            paramaters.Add("@CreateTime", "");
            paramaters.Add("@CreatorID", "");
            paramaters.Add("@Md5Code", "");
            paramaters.Add("@ModifyTime", "");
            paramaters.Add("@ObjID", 0);
            paramaters.Add("@ObjName", "");
            paramaters.Add("@ObjPath", "");
            paramaters.Add("@ObjSize", 0);
            paramaters.Add("@ObjType", 0);
            paramaters.Add("@Permission", 0);
            paramaters.Add("@ShareID", 0);
            paramaters.Add("@SubFilesCount", 0);
            paramaters.Add("@SubFoldersCount", 0);
            paramaters.Add("@ParentID", 0);
            paramaters.Add("@RefreshTime", "");
            paramaters.Add("@currentUserID", 0);
            paramaters.Add("@ObjCaption", "");
            paramaters.Add("@ObjDescr", "");
            paramaters.Add("@SyncStatus", 0);

            // Cursor into items, captured by the producer lambda; each call advances it by one.
            int seq = 0;
            this.dbHelper.BatchInsert(insertSQL, paramaters, () =>
                {
                    // A null return marks the end of the batch, and with an empty list the first
                    // call already returns null. Example: for two items the producer returns the
                    // dictionaries for items[0] and items[1], then null on the third call.
                    if (seq >= items.Count)
                        return null;

                    ObjItemBase item = items[seq++];

                    IDictionary<string, object> dic = new Dictionary<string, object>();

                    // Dates are stored as text in the US format produced by StringUtil.
                    // GetListByCommand reads them back with the matching parser, and
                    // GetObjItmesByConditions slices that text by character position, so the
                    // layout has to stay fixed-width.
                    dic["@CreateTime"] = StringUtil.DateToStringUSFormat(item.CreateTime);
                    dic["@CreatorID"] = item.CreatorID;
                    dic["@Md5Code"] = item.Md5Code;
                    dic["@ModifyTime"] = StringUtil.DateToStringUSFormat(item.ModifyTime);
                    dic["@ObjID"] = item.ObjID;
                    dic["@ObjName"] = item.ObjName;
                    dic["@ObjPath"] = item.ObjPath;
                    dic["@ObjSize"] = item.ObjSize;
                    dic["@ObjType"] = item.ObjType;
                    dic["@Permission"] = item.Permission;
                    dic["@ShareID"] = item.ShareID;
                    dic["@SubFilesCount"] = item.SubFilesCount;
                    dic["@SubFoldersCount"] = item.SubFolderCount;
                    dic["@ParentID"] = item.ParentID;
                    dic["@RefreshTime"] = StringUtil.DateToStringUSFormat(item.RefTime);
                    // Uid becomes currentUserID, which the user-scoped queries compare with
                    // custID; an item whose Uid differs from this instance's customer ID is stored
                    // but not returned by those reads.
                    dic["@currentUserID"] = item.Uid;
                    dic["@ObjCaption"] = item.ObjCaption;
                    dic["@ObjDescr"] = item.ObjDescr;
                    // The SyncStatus enum is stored as its integer value and cast back on read.
                    dic["@SyncStatus"] = (int)item.SyncStatus;

                    return dic;
                });

            return true;
        }

        /// <summary>
        /// Ensures this user has a root folder row: it looks up name My Storage at path \ and
        /// inserts one only when the lookup returns null. SearchFolderByNamePath also returns null
        /// when the query fails, and in that case an insert is attempted too.
        /// </summary>
        public void CreateRootFile()
        {
            var root = this.SearchFolderByNamePath("My Storage", "\\"); //Only My Storage
            if (null != root)
                return;

            // The root row gets ObjID 1, ParentID 0 and a RefTime set to the Unix epoch, so its
            // refresh stamp is earlier than any stamp taken from DateTime.Now.
            ObjItemBase rootFile = new ObjItemBase()
            {
                CreateTime = DateTime.Now,
                CreatorID = this.custID,
                ModifyTime = DateTime.Now,
                ObjID = 1,
                ObjPath = "\\",
                ObjName = "My Storage",
                ParentID = 0,
                RefTime = new DateTime(1970, 1, 1),
                ObjSize = 0,
                Uid = this.custID
            };
            // There is no try/catch in this method, so an exception from the insert leaves
            // CreateRootFile and reaches its caller.
            this.InsertOneObjItem(rootFile);
        }

        /// <summary>
        /// Ensures the share root row exists; the C# literal "\\\\" is the two-character path \\,
        /// which is looked up together with the row's name before any insert.
        /// </summary>
        public void CreateShareRootFile()
        {
            var root = this.SearchFolderByNamePath("WellaNoShare", "\\\\"); //Only the share root
            if (null != root)
                return;

            // The share root gets ObjID 2 and a ParentID equal to the hash code of \. That is the
            // same child-key rule MergeObjItems and UpdateParentPath use (hash of the lower-cased
            // parent path), so the row sits under the root row whose path is \.
            ObjItemBase shareFile = new ObjItemBase()
            {
                CreateTime = DateTime.Now,
                CreatorID = this.custID,
                ModifyTime = DateTime.Now,
                ObjID = 2,
                ObjName = "WellaNoShare",
                ObjPath = "\\\\",
                ParentID = ("\\".GetHashCode()),
                RefTime = new DateTime(1970, 1, 1),
                ObjSize = 0,
                Uid = this.custID,
            };
            this.InsertOneObjItem(shareFile);
        }

        /// <summary>
        /// Add one ObjItem to database.
        /// </summary>
        /// <param name="item">ObjItem item to be inserted into database.</param>
        /// <param name="callback">Callback function returns result of ObjItem insertion.</param>
        public void AddDBObjItem(ObjItemBase item, Action<FuncResult<int>> callback)
        {
            // The static lock is held for both the insert and the callback, so the callback runs
            // before another thread can enter any locked method on any instance.
            lock (locker)
            {
                FuncResult<int> result = new FuncResult<int>();
                try
                {
                    result.Result = this.InsertOneObjItem(item);
                    // ObjValue counts the single inserted item: 1 on success and 0 on failure.
                    result.ObjValue = 1;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    // On failure the full exception text goes into Description and is logged;
                    // nothing is rethrown to the caller.
                    result.Description = e.ToString();
                    result.ObjValue = 0;
                    LogUtil.LogError(e);
                }

                if (callback != null)
                {
                    callback(result);
                }   
            }                        
        }

        /// <summary>
        /// merge items using item list
        /// </summary>
        /// <param name="list">items to be merged</param>
        /// <param name="parentPath">parent path of list</param>
        /// <returns></returns>
        public bool MergeObjItems(List<ObjItemBase> list, string parentPath)
        {
            // Reconciles the cached children of each folder in list with a fresh listing, in
            // passes per folder. First every current child of that folder is marked with ObjID
            // -101. Then each listed child is updated, or inserted if no row matched. Finally the
            // rows still marked are deleted. The whole merge runs under the static lock.
            lock (locker)
            {
                // Only entries with ObjType 0 act as folders to reconcile, and files in the list
                // are reached only as children of such a folder. The list therefore has to contain
                // the folder items themselves, or their children are never merged.
                foreach (ObjItemBase obj in list.FindAll(delegate(ObjItemBase folder) { 
                    return folder.ObjType == 0; }).ToList())
                {
                    // Child-key rule: a child's ParentID is the hash code of the parent's
                    // lower-cased ObjPath, so \Docs and \DOCS give the same key. Listed children
                    // need a ParentID computed the same way to be picked up by the inner loop.
                    long pID = obj.ObjPath.ToLower().GetHashCode();
                    // Marker pass: rows the update pass touches get their real ObjID back, so
                    // afterwards -101 flags exactly the rows missing from the fresh listing. A
                    // listed item whose own ObjID is -101 would therefore be deleted as well.
                    string sql = "Update " + DBObjItem.DATABASE_NAME + " set ObjID=-101 where "
                        + "ParentID=" + pID.ToString() + " and currentUserID=" + this.custID.ToString();
                    int result = dbHelper.ExecuteSQL(sql);

                    // Listed children are selected by equality of their ParentID with pID, not by
                    // their path.
                    foreach(ObjItemBase item in list.FindAll(delegate (ObjItemBase child) { 
                        return child.ParentID == pID; }).ToList())
                    {
                        // update every items.
                        sql = "Update " + DBObjItem.DATABASE_NAME + " set " +
                            " ObjID= " + item.ObjID.ToString() +
                            ", Md5Code= " + DBHelper.ToSqlStrValue(item.Md5Code) +
                            ", ModifyTime= " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(item.ModifyTime)) +
                            ", ObjName= " + DBHelper.ToSqlStrValue(item.ObjName) +
                            ", ObjSize= " + item.ObjSize.ToString() +
                            ", SubFilesCount= " + item.SubFilesCount.ToString() +
                            ", SubFoldersCount= " + item.SubFolderCount.ToString() +
                            ", ParentID= " + item.ParentID.ToString() +
                            ", RefreshTime= " + (item.ObjType == 1 ? DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now)) : "RefreshTime") +
                            ", ObjCaption= " + DBHelper.ToSqlStrValue(item.ObjCaption) +
                            ", ObjDescr= " + DBHelper.ToSqlStrValue(item.ObjDescr) +
                        " Where ParentID=" + pID.ToString() + " and ObjName=" + DBHelper.ToSqlStrValue(item.ObjName) + 
                        " and currentUserID=" + this.custID.ToString();

                        // Rows are matched by ParentID plus ObjName, and ObjName is COLLATE
                        // NOCASE, so a rename that only changes letter case still updates the
                        // existing row. RefreshTime is set to now for files (ObjType 1) and kept
                        // for folders, so a parent's listing does not move a folder's own refresh
                        // stamp. A row count of zero means the child is new.
                        result = dbHelper.ExecuteSQL(sql);
                        // New child: inserted with every field from the list item, including its
                        // Uid as currentUserID; an exception from this insert is not caught and
                        // leaves MergeObjItems, with the marker and update statements already run.
                        if (result == 0)
                        {
                            //insert
                            this.InsertOneObjItem(item);
                            LogUtil.LogInfo("Merge items with db, insert a new file or folder name=" + item.ObjName + ", parentpath=" + obj.ObjPath);
                        }
                        else
                        {
                            LogUtil.LogInfo("Merge items with db, updated name=" + item.ObjName + ", parentpath=" + obj.ObjPath);
                        }
                    }

                    //Delete not updated.
                    sql = "Delete from " + DBObjItem.DATABASE_NAME + " where ObjID=-101 and "
                        + "ParentID=" + pID.ToString() + " and currentUserID=" + this.custID.ToString();

                    // Sweep pass: rows that still hold -101 under this parent were absent from the
                    // fresh listing and are removed; the deleted count only goes into the log
                    // line.
                    result = dbHelper.ExecuteSQL(sql);
                    LogUtil.LogInfo(string.Format("Merge items with db, deleted total={0}, parentpath={1}", result, obj.ObjPath));

                    //Need update the parent itself for refreshtime.
                    sql = "Update " + DBObjItem.DATABASE_NAME + " set " +
                            " RefreshTime= " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now)) +
                        " Where ParentID=" + pID.ToString() + " and ObjName=" + DBHelper.ToSqlStrValue(obj.ObjName) +
                        " and currentUserID=" + this.custID.ToString();
                    // This statement selects rows by ParentID equal to the folder's own child key
                    // and by the folder's name, and sets their RefreshTime to the current time.
                    result = dbHelper.ExecuteSQL(sql);
                }
            }

            // Returns true whenever no exception escapes; the row counts of individual statements
            // are only logged, never checked.
            return true;
        }

        /// <summary>
        /// Add a list of ObjItems to database.
        /// </summary>
        /// <param name="list">List of ojbItems to be inserted into database.</param>
        /// <param name="callback">Callback function returns result of ObjItem insertion.</param>
        public void AddDBObjItems(List<ObjItemBase> list, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            // Bulk insert under the static lock. On success ObjValue is the same list instance
            // that was passed in; on failure it is null and the exception text is in Description.
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    this.InsertOneObjItem(list);
                    result.Result = true;
                    result.ObjValue = list;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.Description = e.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(e);
                }

                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        ///Delete  by ParentID param
        /// </summary>
        /// <param name="PId"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public void DeleteByParentid(long PId, Action<FuncResult<int>> callback)
        {
            // Removes the direct children of the folder whose child key is PId, for this user
            // only; rows further down keep their place. It runs without the static lock. Result is
            // true only when at least one row was deleted, so an empty folder reports false with
            // no Description.
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string sql = "Delete from " + DBObjItem.DATABASE_NAME + " where ParentID=" + PId.ToString() 
                    + " and currentUserID=" + this.custID.ToString();
                int count = dbHelper.ExecuteSQL(sql);
                result.Result = count > 0;
                result.ObjValue = count;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// Delete by path
        /// </summary>
        /// <param name="path">Path of DB Items to be deleted.</param>
        /// <param name="callBack">Callback function return delete result</param>
        public void DeleteByPath(string path, Action<FuncResult<int>> callBack)
        {
            // Deletes the row at this exact path; ObjPath is COLLATE NOCASE, so the match ignores
            // case. Rows below it are kept; DeleteByHasKeyWordsPath is the method here that
            // removes a whole subtree.
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string sql = "Delete from " + DBObjItem.DATABASE_NAME + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + this.custID.ToString();
                int count = dbHelper.ExecuteSQL(sql);
                result.Result = count > 0;
                result.ObjValue = count;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(e);
            }
            if (callBack != null)
            {
                callBack(result);
            }
         }

        /// <summary>
        /// The same exact-path delete, limited to rows whose SyncStatus is above 0 and returning
        /// the result instead of calling back; a row with status 0 at that path stays.
        /// </summary>
        public FuncResult<int> DeleteByPathWithStrict(string path)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string sql = "Delete from " + DBObjItem.DATABASE_NAME + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + this.custID.ToString() + " and SyncStatus > 0";
                int count = dbHelper.ExecuteSQL(sql);
                result.Result = count > 0;
                result.ObjValue = count;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(e);
            }

            return result;
        }

        /// <summary>
        /// Variant that deletes only when the row's SyncStatus equals the given enum value,
        /// compared as its integer.
        /// </summary>
        public FuncResult<int> DeleteByPathWithStrict(string path, SyncStatus syncStatus)
        {
            FuncResult<int> result = new FuncResult<int>();
            try
            {
                string sql = "Delete from " + DBObjItem.DATABASE_NAME + " where ObjPath=" + DBHelper.ToSqlStrValue(path) + " and currentUserID=" + this.custID.ToString() + " and SyncStatus=" + ((int)syncStatus).ToString();
                int count = dbHelper.ExecuteSQL(sql);
                result.Result = count > 0;
                result.ObjValue = count;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                result.ObjValue = 0;
                LogUtil.LogError(e);
            }

            return result;
        }

        /// <summary>
        /// Delete by path with subfile and subfolders.
        /// </summary>
        /// <param name="keyWords">Path of all files and folders to be deleted.</param>
        /// <param name="callback">Callback function returns result of path deletion.</param>
        public void DeleteByHasKeyWordsPath(string keyWords, Action<FuncResult<bool>> callback)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            try
            {
                // Deletes the row at keyWords and every row below it, doubling single quotes by
                // hand instead of calling ToSqlStrValue. A separator is added only when missing,
                // so \A removes \A and \A\... but not \AB. With \ as input the pattern becomes \%,
                // which removes every row of this user, share root included. Result is true even
                // when nothing matched.
                string sql = "Delete from " + DBObjItem.DATABASE_NAME + " where (ObjPath = '" + keyWords.Replace("'", "''") + "' or ObjPath like '" + keyWords.Replace("'", "''") + (keyWords.EndsWith(@"\") ? "" : @"\") + "%') and currentUserID=" + this.custID.ToString();
                this.dbHelper.ExecuteSQL(sql);
                result.Result = true;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        public void DeleteAllFileFolders(Action<FuncResult<bool>> callback)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            try
            {
                // Clears every row of this user, including the root and share-root rows; other
                // users' rows stay. Result is true whenever the statement does not throw.
                string sql = "Delete from " + DBObjItem.DATABASE_NAME + " where currentUserID=" + this.custID.ToString();
                this.dbHelper.ExecuteSQL(sql);
                result.Result = true;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        public void DeleteAllFileFoldersBySyncStatus(int status, Action<FuncResult<bool>> callback)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            try
            {
                // Clears this user's rows whose SyncStatus equals status, whatever their path.
                string sql = "Delete from " + DBObjItem.DATABASE_NAME + " where currentUserID=" + this.custID.ToString()
                    + " and SyncStatus=" + status.ToString();
                this.dbHelper.ExecuteSQL(sql);
                result.Result = true;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// get objitems with the specified parent id.
        /// </summary>
        /// <param name="PId">Specified parent id.</param>
        /// <param name="callback">Callback function return result of DB Items for specified parent id.</param>
        public void GetObjItemsByParentId(long PId, Action<FuncResult<List<ObjItemBase>>> callback)
           {
               FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
               try
               {
                   // Direct children by parent key; PId has to follow the
                   // hash-of-lower-cased-parent-path rule used elsewhere here to find rows written
                   // by the merge and insert paths.
                   string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where ParentID = " + PId.ToString() + " and currentUserID=" + this.custID.ToString();

                   List<ObjItemBase> listValues = this.GetListByCommand(sql);
                   result.ObjValue = listValues;
                   result.Result = true;
               }
               catch (Exception e)
               {
                   result.Result = false;
                   result.Description = e.ToString();
                   result.ObjValue = null;
                   LogUtil.LogError(e);
               }
               if (callback != null)
               {
                   callback(result);
               }
         }

        /// <summary>
        /// Searches under a path with optional name, size and modify-time filters, each appended
        /// only when its inputs are usable. The path filter is a plain prefix match, so it covers
        /// the path itself and everything below it.
        /// </summary>
        public void GetObjItmesByConditions(string path, string searchName, int minSize, int maxSize,
                                                        string modifyTimeStart, string ModifyTimeEnd,
                                                        Action<FuncResult<List<ObjItemBase>>> callback)
        {
            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                string conditionObjSize = "";
                // The size filter applies only when both bounds are non-negative and max is
                // strictly greater than min, and BETWEEN includes both ends. Example: min 10 and
                // max 100 keep sizes 10 to 100, while min 0 and max 0, or max -1, drop the filter.
                if (maxSize >= 0 && minSize >= 0 && maxSize > minSize)
                    conditionObjSize = string.Format(" AND ObjSize BETWEEN {0} AND {1}", minSize, maxSize);

                string conditionModifyTime = "";
                // The filter needs both bounds. The expression rebuilds ModifyTime from characters
                // 1-2 (month), 4-5 (day), 7-10 (year), 12-19 (time) and 21-23 (milliseconds) into
                // year-month-day order so that a text BETWEEN sorts by time. The bounds must
                // therefore be passed in a yyyy-MM-dd HH:mm:ss.fff shape.
                if (!(string.IsNullOrEmpty(modifyTimeStart) || string.IsNullOrEmpty(ModifyTimeEnd)))
                    conditionModifyTime = " AND TRIM(SUBSTR(Modifytime, 7, 4) || '-' || SUBSTR(Modifytime, 1, 2) || '-' " +
                                          "||SUBSTR(Modifytime, 4, 2) || ' ' " +
                                          "||SUBSTR(Modifytime, 12, 8) || '.' " +
                                          "||SUBSTR(Modifytime, 21, 3)) BETWEEN " + DBHelper.ToSqlStrValue(modifyTimeStart) + " AND " + DBHelper.ToSqlStrValue(ModifyTimeEnd);

                string patternPath = path + "%";    //ObjPath只匹配以指定路径开头的
                string pathCondition = "ObjPath LIKE " + DBHelper.ToSqlStrValue(patternPath);

                // The default single space keeps the WHERE clause valid when no name filter is
                // added; the name filter carries its own trailing AND.
                string searchCondition = " ";
                if (!string.IsNullOrEmpty(searchName))
                {
                    // Asterisks in the name become SQL % wildcards, and the name is wrapped in %
                    // on both sides, so a*b matches any name containing a followed later by b;
                    // SQLite LIKE ignores ASCII case by default.
                    string patternName = "%" + searchName.Replace("*", "%") + "%";
                    searchCondition = "ObjName LIKE " + DBHelper.ToSqlStrValue(patternName) + " AND ";
                }

                string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME +
                             " where " + searchCondition + pathCondition + conditionModifyTime + conditionObjSize +
                             " and currentUserID=" + this.custID.ToString();

                // Logs the full statement on every call, not only on slow ones.
                LogUtil.LogInfo("[DBSQL] - GetObjItmesByConditions:" + sql);

                List<ObjItemBase> listValues = this.GetListByCommand(sql);
                result.ObjValue = listValues;
                result.Result = true;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                result.ObjValue = null;
                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// Lists the direct children of parentPath by the shape of their path rather than by
        /// ParentID, capped at topX rows when topX is positive.
        /// </summary>
        public void GetObjItemsByParentPath(string parentPath, Action<FuncResult<List<ObjItemBase>>> callback, int topX)
        {
            //Full path check for ? and * when no folder there.
            string fix = parentPath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "%" : @"\%";

            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                // Three conditions keep exactly one level: the path starts with the parent plus a
                // separator, is not the parent itself, and has no further separator. Example:
                // parent \Docs gives fix \%, so \Docs\a.txt passes while \Docs\Sub\b.txt fails NOT
                // LIKE \Docs\%\%. Parent \ gives fix %, so \Docs passes, but the share root \\
                // matches \%\% and is left out.
                string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where "
                    + "ObjPath like " + DBHelper.ToSqlStrValue(parentPath + fix) + 
                    " and ObjPath != " + DBHelper.ToSqlStrValue(parentPath) +
                    " and ObjPath not like " + DBHelper.ToSqlStrValue(parentPath + fix + @"\%") +
                    " and currentUserID=" + this.custID.ToString();

                if (topX > 0)
                {
                    sql += " limit " + topX.ToString();
                }

                List<ObjItemBase> listValues = this.GetListByCommand(sql);
                result.ObjValue = listValues;
                result.Result = true;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                result.ObjValue = null;
                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(result);
            }


        }

        /// <summary>
        /// Prefix match with no separator added, so the result holds the row at path, all rows
        /// below it and any sibling whose name starts with the same text; \Doc also returns \Docs.
        /// There is no ORDER BY, and topX of 0 or below means no limit.
        /// </summary>
        public void GetObjItemsByPath(string path, int topX, Action<FuncResult<List<ObjItemBase>>> callback)
        {
            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            try
            {
                string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where "
                    + "ObjPath like " + DBHelper.ToSqlStrValue(path + "%") + " and currentUserID=" + this.custID.ToString() + " "
                    + (topX > 0 ? "limit " + topX.ToString() : "");
                List<ObjItemBase> listValues = this.GetListByCommand(sql);
                result.ObjValue = listValues;
                result.Result = true;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                result.ObjValue = null;
                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// Search for specified objItem by ObjId.
        /// </summary>
        /// <param name="ObjID">ObjID which will be used for search.</param>
        /// <param name="callback">Callback function returns result of corresponding ObjItem.</param>
        public void SearchByObjId(long ObjID, Action<FuncResult<ObjItemBase>> callback)
        {
            // Parameterized lookup. ObjID is indexed but not unique in the schema, so only the
            // first returned row is used. When nothing matches, ObjValue stays null while Result
            // is true, which is how a miss differs from an error (Result false).
            FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
            try
            {
                string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where "
                             + "ObjID = @ObjID and currentUserID=@currentUserID";

                IDictionary<string, object> data = new Dictionary<string, object>();
                data["@ObjID"] = ObjID;
                data["@currentUserID"] = this.custID;
                List<ObjItemBase> listValues = this.GetListByCommand(sql, data);
                
                if (null != listValues && listValues.Count > 0)
                    result.ObjValue = listValues[0];
                
                result.Result = true;
            }
            catch (Exception e)
            {
                result.Result = false;
                result.Description = e.ToString();
                result.ObjValue = null;
                LogUtil.LogError(e);
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// Common method for get list of items from DataBase
        /// </summary>
        /// <param name="commandText">SQL statement.</param>
        /// <returns>List of ojbitmes that match sql statement.</returns>
        private List<ObjItemBase> GetListByCommand(string commandText)
        {
            // Passes no parameters, for statements whose values are already written into the text.
            return GetListByCommand(commandText, null);
        }


        /// <summary>
        /// Runs the query through DBHelper.ExecuteReader and builds one ObjItemBase per row,
        /// reading columns by position in QUERY_FIELD order, so any statement passed here must
        /// select exactly those columns in that order. A null reader gives an empty list, and calls
        /// slower than 200 ms are logged with their SQL and row count.
        /// </summary>
        private List<ObjItemBase> GetListByCommand(string commandText, IDictionary<string, object> data)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            
            List<ObjItemBase> mList = new List<ObjItemBase>();

            IEnumerable<List<object>> reader = dbHelper.ExecuteReader(commandText, data);
            if (null != reader)
            {
                IEnumerator<List<object>> _itr = reader.GetEnumerator();
                List<object> value = null;
                while (_itr.MoveNext())
                {
                        value = _itr.Current;

                        ObjItemBase obItem = new ObjItemBase();
                        // Date columns are parsed with the US-format reader that matches
                        // DateToStringUSFormat on the write side.
                        obItem.CreateTime = StringUtil.USDateStringToDate(value[0].ToString());
                        obItem.CreatorID = StringUtil.StrToLong(value[1], 0);
                        // Text columns that come back null become empty strings, and numeric
                        // columns go through StringUtil converters with 0 as the fallback.
                        obItem.Md5Code = (value[2] == null) ? "" : value[2].ToString();
                        obItem.ModifyTime = StringUtil.USDateStringToDate(value[3].ToString());
                        obItem.ObjID = StringUtil.StrToLong(value[4], 0);
                        obItem.ObjName = (value[5] == null) ? "" : value[5].ToString();
                        obItem.ObjPath = (value[6] == null) ? "" : value[6].ToString();
                        obItem.ObjSize = StringUtil.StrToLong(value[7], 0);
                        obItem.ObjType = StringUtil.StrToInt(value[8], 0);

                        // Permission is stored in an integer column but read as a double. A row at
                        // the root path \ with a value below 5 is raised to 7 in the returned
                        // object only; the stored value is unchanged.
                        obItem.Permission = StringUtil.StrToDouble(value[9], 0);
                        //Just protection
                        if (obItem.Permission < 5 && obItem.ObjPath == "\\")
                            obItem.Permission = 7;

                        obItem.ShareID = StringUtil.StrToLong(value[10], 0);
                        obItem.SubFilesCount = StringUtil.StrToInt(value[11], 0);
                        obItem.SubFolderCount = StringUtil.StrToInt(value[12], 0);
                        obItem.RefTime = StringUtil.USDateStringToDate(value[13].ToString());
                        obItem.ParentID = StringUtil.StrToLong(value[14], 0);
                        obItem.Uid = StringUtil.StrToLong(value[15], 0);

                        obItem.ObjCaption = (value[16] == null) ? "" : value[16].ToString();
                        obItem.ObjDescr = (value[17] == null) ? "" : value[17].ToString();
                    // The integer is cast to the enum without checking that it names a defined
                    // member.
                    obItem.SyncStatus = (SyncStatus)StringUtil.StrToInt(value[18], 0);

                        mList.Add(obItem);
                }
                
            }

            sw.Stop();
            if (sw.ElapsedMilliseconds > 200)
            {
                LogUtil.LogPerf(string.Format("return list cost {0}. count:{1}; sql={2} \r", sw.Elapsed, mList.Count, commandText));
            }

            return mList;
        }

        /// <summary>
        /// Search file of folder by name and path.
        /// </summary>
        /// <param name="name">Name which will be used for search.</param>
        /// <param name="path">Path which will be used for search.</param>
        /// <returns>Result od the folder.</returns>
        public ObjItemBase SearchFolderByNamePath(string name, string path)
        {
            // Exact lookup by path and name for this user, both compared without regard to case
            // because of the column collations. Errors are logged and turned into null, so null
            // means either no row or a failed query.
            try
            {
                string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where "
                             + "ObjPath = @ObjPath and ObjName = @ObjName and currentUserID=@currentUserID";

                IDictionary<string, object> data = new Dictionary<string, object>();
                data["@ObjPath"] = path;
                data["@ObjName"] = name;
                data["@currentUserID"] = this.custID;
                List<ObjItemBase> items = GetListByCommand(sql, data);

                if (null != items && items.Count > 0)
                {
                    return items[0];
                }
            }
            catch (Exception e)
            {
                LogUtil.LogError(e);
            }
            return null;
        }

        /// <summary>
        /// Search file or folder by path.
        /// </summary>
        /// <param name="path">Path is atain whichh is used for search.</param>
        /// <param name="callback">Callback function returns search result.</param>
        public void SearchByPath(string path, Action<FuncResult<ObjItemBase>> callback)
        {
            // Exact path lookup under the static lock. ObjPath is NOCASE and part of the primary
            // key with currentUserID, so at most one row per user can match regardless of case.
            // Lookups over 50 ms are logged, and status 99 marks a failure.
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    DateTime start = DateTime.Now;
                    string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where "
                             + "ObjPath = @ObjPath and currentUserID=@currentUserID";
                    IDictionary<string, object> data = new Dictionary<string, object>();
                    data["@ObjPath"] = path;
                    data["@currentUserID"] = this.custID;
                    List<ObjItemBase> items = GetListByCommand(sql, data);

                    result.ObjValue = (null != items && items.Count > 0) ? items[0] : null;
                    result.Result = true;

                    TimeSpan ts = DateTime.Now.Subtract(start);
                    if (ts.TotalMilliseconds > 50)
                        LogUtil.LogInfo("SearchByPath Path=" + path + "; cost=" + ts.TotalMilliseconds + "ms");
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.status = 99;
                    result.Description = e.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(e);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Get item list by parent path.
        /// </summary>
        /// <param name="parentPath">Parent path used for search.</param>
        /// <param name="limit">Limit is how many item is returned, 0 is unlimited.</param>
        /// <param name="offset">Offset is offset search.</param>
        /// <returns></returns>
        public FuncResult<List<ObjItemBase>> GetVirtulGroupItemByPathSync(string parentPath, int limit, int offset)
        {
            // Synchronous page of direct children, built with the same one-level pattern as
            // GetObjItemsByParentPath. With limit above 0, limit 50 and offset 100 give rows 101
            // to 150 in SQLite's unordered result. With limit 0 or below, the offset is ignored
            // and all children return.
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    DateTime start = DateTime.Now;

                    //Full path check for ? and * when no folder there.
                    string fix = parentPath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "%" : @"\%";

                    string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where "
                        + "ObjPath like " + DBHelper.ToSqlStrValue(parentPath + fix) +
                        " and ObjPath != " + DBHelper.ToSqlStrValue(parentPath) +
                        " and ObjPath not like " + DBHelper.ToSqlStrValue(parentPath + fix + @"\%") +
                        " and currentUserID=" + this.custID.ToString();

                    if (limit > 0)
                    {
                        sql += " LIMIT " + limit.ToString() + " OFFSET " + offset.ToString();
                    }

                    List<ObjItemBase> listValues = this.GetListByCommand(sql);
                    result.ObjValue = listValues;
                    result.Result = true;

                    TimeSpan ts = DateTime.Now.Subtract(start);
                    if (ts.TotalMilliseconds > 50)
                        LogUtil.LogPerf("GetVirtulGroupItemByPathSync Path=" + parentPath + "; cost=" + ts.TotalMilliseconds + "ms");

                    return result;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.status = 99;
                    result.Description = e.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(e);
                }

                return result;
            }
        }

        /// <summary>
        /// Counts the same one-level children that GetVirtulGroupItemByPathSync pages through,
        /// without loading them; a failed query or a scalar that does not convert yields 0.
        /// </summary>
        public int GetItemsCountByPath(string parentPath)
        {            
            lock (locker)
            {
                try
                {
                    //Full path check for ? and * when no folder there.
                    string fix = parentPath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "%" : @"\%";

                    string sql = "select COUNT(*) from " + DBObjItem.DATABASE_NAME + " where "
                        + "ObjPath like " + DBHelper.ToSqlStrValue(parentPath + fix) +
                        " and ObjPath != " + DBHelper.ToSqlStrValue(parentPath) +
                        " and ObjPath not like " + DBHelper.ToSqlStrValue(parentPath + fix + @"\%") +
                        " and currentUserID=" + this.custID.ToString();

                    object obj = dbHelper.ExecuteScalar(sql);
                    return StringUtil.StrToInt(obj, 0);
                }
                catch (Exception e)
                {
                    LogUtil.LogError(e);
                }

                return 0;
            }
        }

        /// <summary>
        /// Returns every row with SyncStatus above 0 for every user in the table, since no
        /// currentUserID filter is applied; the empty parameter dictionary adds nothing.
        /// </summary>
        public FuncResult<List<ObjItemBase>> SearchBySyncStatus()
        {
            lock (locker)
            {
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where "
                             + "SyncStatus > 0";

                    IDictionary<string, object> data = new Dictionary<string, object>();
                    List<ObjItemBase> items = GetListByCommand(sql, data);

                    result.ObjValue = items;
                    result.Result = true;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.status = 99;
                    result.Description = e.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(e);
                }

                return result;
            }
        }

        /// <summary>
        /// Rows of this user with SyncStatus exactly 100 whose path starts with parentPath. No
        /// separator is added, so siblings that share the prefix are included, and the path text is
        /// written into the SQL rather than bound.
        /// </summary>
        public FuncResult<List<ObjItemBase>> SearchPendingFiles(string parentPath)
        {
            lock (locker)
            {
                //Only one status, status == 100.
                FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
                try
                {
                    string sql = "select " + DBObjItem.QUERY_FIELD + " from " + DBObjItem.DATABASE_NAME + " where "
                             + "SyncStatus == 100 and currentUserID=@currentUserID and " + "ObjPath like " + DBHelper.ToSqlStrValue(parentPath + "%");

                    IDictionary<string, object> data = new Dictionary<string, object>();
                    data["@currentUserID"] = this.custID;
                    data["@ObjPath"] = parentPath;

                    List<ObjItemBase> items = GetListByCommand(sql, data);

                    result.ObjValue = items;
                    result.Result = true;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.status = 99;
                    result.Description = e.ToString();
                    result.ObjValue = null;
                    LogUtil.LogError(e);
                }

                return result;
            }
        }

        /// <summary>
        /// Update DBObjItem by ObjId.
        /// </summary>
        /// <param name="ObjId">ObjId to refer.</param>
        /// <param name="updateTarget">ObjItem model used for update.</param>
        /// <param name="callback">Callback function returns update result.</param>
        public void UpdateObjItemById(long ObjId, ObjItemBase updateTarget, Action<FuncResult<ObjItemBase>> callback)
        {
            // Overwrites this user's rows with this ObjID from updateTarget and stamps RefreshTime
            // with the current time; ObjID and CreatorID are left unchanged. Every matching row is
            // rewritten, and Result is true even when none matched. Changing ObjPath changes the
            // primary key, so a path already held by another row of this user makes the statement
            // fail.
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    string sql = "Update " + DBObjItem.DATABASE_NAME + " set RefreshTime="
                        + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now))
                        + ",CreateTime = " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.CreateTime))
                        + ",ModifyTime = " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.ModifyTime))
                        + ",ObjCaption = " + DBHelper.ToSqlStrValue(updateTarget.ObjCaption)
                        + ",ObjDescr = " + DBHelper.ToSqlStrValue(updateTarget.ObjDescr)
                        + ",ObjName = " + DBHelper.ToSqlStrValue(updateTarget.ObjName)
                        + ",ObjPath = " + DBHelper.ToSqlStrValue(updateTarget.ObjPath)
                        + ",ObjSize = " + updateTarget.ObjSize.ToString()
                        + ",ObjType = " + updateTarget.ObjType.ToString()
                        + ",ParentID = " + updateTarget.ParentID.ToString()
                        + ",Permission = " + updateTarget.Permission.ToString()
                        + ",ShareID = " + updateTarget.ShareID.ToString()
                        + ",SubFilesCount = " + updateTarget.SubFilesCount.ToString()
                        + ",SubFoldersCount = " + updateTarget.SubFolderCount.ToString()
                        + ",ObjCaption = " + DBHelper.ToSqlStrValue(updateTarget.ObjCaption)
                        + ",ObjDescr = " + DBHelper.ToSqlStrValue(updateTarget.ObjDescr)
                        + ",SyncStatus = " + ((int)updateTarget.SyncStatus).ToString()
                        + ",Md5Code = " + DBHelper.ToSqlStrValue(updateTarget.Md5Code)
                        + " where ObjID=" + ObjId.ToString()
                        + " and currentUserID=" + this.custID.ToString();

                    dbHelper.ExecuteSQL(sql);

                    result.Result = true;
                    result.ObjValue = updateTarget;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.Description = e.ToString();
                    result.ObjValue = updateTarget;
                    LogUtil.LogError(e);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }


        /// <summary>
        /// Update specified ObjItem by path.
        /// </summary>
        /// <param name="path">Path used for search.</param>
        /// <param name="updateTarget">ObjItem model used for update.</param>
        /// <param name="callback">Callback function returns update result.</param>
        public void UpdateObjItemByPath(string path, ObjItemBase updateTarget, bool updateCreateTime, 
            Action<FuncResult<ObjItemBase>> callback)
        {
            // Rewrites this user's row at path from updateTarget, including ObjID, CreatorID and
            // ObjPath. RefreshTime comes from updateTarget.RefTime rather than the clock, and
            // CreateTime is written only when updateCreateTime is true. ParentID is written as
            // given, so moving an item needs the new parent key. Result is true only if a row
            // changed.
            lock (locker)
            {
                FuncResult<ObjItemBase> result = new FuncResult<ObjItemBase>();
                try
                {
                    string sql = "Update " + DBObjItem.DATABASE_NAME + " set "
                        + "RefreshTime=" + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.RefTime)) + ","
                        + (updateCreateTime ? 
                        " CreateTime = " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.CreateTime)) + "," :"")
                        + " ModifyTime = " + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(updateTarget.ModifyTime))
                        + ",ObjCaption = " + DBHelper.ToSqlStrValue(updateTarget.ObjCaption)
                        + ",ObjDescr = " + DBHelper.ToSqlStrValue(updateTarget.ObjDescr)
                        + ",ObjName = " + DBHelper.ToSqlStrValue(updateTarget.ObjName)
                        + ",ObjID = " + updateTarget.ObjID.ToString()
                        + ",ObjSize = " + updateTarget.ObjSize.ToString()
                        + ",ObjType = " + updateTarget.ObjType.ToString()
                        + ",ParentID = " + updateTarget.ParentID.ToString()
                        + ",Permission = " + updateTarget.Permission.ToString()
                        + ",ShareID = " + updateTarget.ShareID.ToString()
                        + ",SubFilesCount = " + updateTarget.SubFilesCount.ToString()
                        + ",SubFoldersCount = " + updateTarget.SubFolderCount.ToString()
                        + ",ObjCaption = " + DBHelper.ToSqlStrValue(updateTarget.ObjCaption)
                        + ",ObjDescr = " + DBHelper.ToSqlStrValue(updateTarget.ObjDescr)
                        + ",SyncStatus = " + ((int)updateTarget.SyncStatus).ToString()
                        + ",ObjPath = " + DBHelper.ToSqlStrValue(updateTarget.ObjPath)
                        + ",CreatorID = " + updateTarget.CreatorID.ToString()
                        + ",Md5Code = " + DBHelper.ToSqlStrValue(updateTarget.Md5Code)
                        + " where ObjPath=" + DBHelper.ToSqlStrValue(path)
                        + " and currentUserID=" + this.custID.ToString();

                    int count = dbHelper.ExecuteSQL(sql);

                    result.Result = count > 0;
                    result.ObjValue = updateTarget;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.Description = e.ToString();
                    result.ObjValue = updateTarget;
                    LogUtil.LogError(e);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Stamps RefreshTime with the current time under the static lock; a null item is ignored.
        /// </summary>
        public void UpdateRefTime(ObjItemBase obj)
        {
            lock (locker)
            {
                if (obj == null)
                {
                    return;
                }

                string sql = "";
                // ObjID 0 does not single out an item, so those rows are matched by path and ID
                // together. Any other ObjID is matched by ID alone and updates every row of this
                // user that carries it.
                if (obj.ObjID == 0)
                {
                    sql = "Update " + DBObjItem.DATABASE_NAME + " set RefreshTime="
                        + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now))
                        + " where ObjPath=" + DBHelper.ToSqlStrValue(obj.ObjPath) + " and ObjID=" + obj.ObjID.ToString()
                        + " and currentUserID=" + this.custID.ToString();
                }
                else
                {
                    sql = "Update " + DBObjItem.DATABASE_NAME + " set RefreshTime="
                        + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now))
                        + " where ObjID=" + obj.ObjID.ToString()
                        + " and currentUserID=" + this.custID.ToString();
                }

                dbHelper.ExecuteSQL(sql);
            }
        }

        /// <summary>
        /// Make all File and folder is need fresh when we are in offline mode
        /// </summary>
        public void UpdateRefTimeToNeedRefresh(string strPath)
        {
            if (string.IsNullOrWhiteSpace(strPath)) return;
            
            // Dates the single row at exactly strPath two hours into the past; rows below that
            // path keep their refresh stamps.
            string sql  = "Update " + DBObjItem.DATABASE_NAME + " set RefreshTime="
                        + DBHelper.ToSqlStrValue(StringUtil.DateToStringUSFormat(DateTime.Now.AddHours(-2)))
                        + " where ObjPath = " + DBHelper.ToSqlStrValue(strPath) + " and currentUserID=" + this.custID.ToString();
            dbHelper.ExecuteSQL(sql);
        }

        /// <summary>
        /// Sets Permission on every row of this user that has shareID; perm enters the SQL through
        /// its default string conversion. The root-path override in GetListByCommand still applies
        /// on read.
        /// </summary>
        public void UpdatePermissionIdByShareID(long shareID, double perm)
        {
            string sql = "Update " + DBObjItem.DATABASE_NAME + " set Permission=" + perm +
                         " where ShareID = " + shareID + " and currentUserID=" + custID;
            dbHelper.ExecuteSQL(sql);
        }

        /// <summary>
        /// Applies a rename: obj.ObjPath is the current path and obj.ObjName the new name, so the
        /// new path is the parent folder from FileSystemUtil plus ObjName. The row and all rows
        /// below it are loaded, their paths and parent keys rewritten in memory, then saved back by
        /// ObjID.
        /// </summary>
        public void UpdateParentPath(ObjItemBase obj)
        {
            string oldPath = obj.ObjPath;
            string newPath = FileSystemUtil.GetParnetFolderPath(obj.ObjPath);
            // A parent of \ or \\ already ends with a separator, so ObjName is appended directly.
            // Example: \Old renamed to New becomes \New, while with parent \Docs, \Docs\Old
            // becomes \Docs\New.
            if (newPath.Equals(@"\") || newPath.Equals(@"\\"))
            {
                newPath += obj.ObjName;
            }
            else
            {
                newPath = newPath + @"\" + obj.ObjName;
            }

            // Loads the renamed row by exact path and its descendants by the prefix plus a
            // separator, so \Old does not pull in \Older.
            string sql = string.Format(@"Select {0} from {1} where (ObjPath = {4} or ObjPath like {2}) and currentUserID = {3}", 
                QUERY_FIELD, DATABASE_NAME, DBHelper.ToSqlStrValue(oldPath + (oldPath.EndsWith(@"\") ? "" : @"\") + @"%"), custID, DBHelper.ToSqlStrValue(oldPath));
            List<ObjItemBase> items = GetListByCommand(sql);

            foreach (ObjItemBase item in items)
            {
                // Rows already at the new path keep their values in memory, but the private
                // overload still writes them back.
                if (item.ObjPath == newPath) continue;

                // The old prefix is cut by length, which relies on each loaded path starting with
                // oldPath. Example: \Docs\Old\a.txt becomes \Docs\New\a.txt, and its ParentID
                // becomes the hash of \docs\new.
                item.ObjPath = newPath + item.ObjPath.Substring(oldPath.Length);
                item.ParentID = (FileSystemUtil.GetParnetFolderPath(item.ObjPath).ToLower().GetHashCode());
            }
            UpdateParentPath(items);
        }

        /// <summary>
        /// Writes each item's path and parent key back by ObjID and user, one statement per item
        /// and without the static lock; rows of this user that share an ObjID all receive the same
        /// values.
        /// </summary>
        private void UpdateParentPath(List<ObjItemBase> items)
        {
            foreach (ObjItemBase item in items)
            {
                string sql = string.Format(@"update {0} set ObjPath = {1} , ParentID = {2} where ObjID = {3} and currentUserID = {4}",
                    DATABASE_NAME, DBHelper.ToSqlStrValue(item.ObjPath), item.ParentID, item.ObjID, custID);
                dbHelper.ExecuteSQL(sql);
            }
        }

        /// <summary>
        /// Moves or renames a path under the static lock. The first row returned by a prefix search
        /// on oriParenPath decides the mode: ObjType 1 means file, and any other type or no row at
        /// all means folder.
        /// </summary>
        public void UpdatePathByPath(string oriParenPath, string destParentPath, Action<FuncResult<bool>> callback)
        {
            lock (locker)
            {
                ObjItemBase origiItemInDB = null;
                // GetObjItemsByPath calls its callback before returning and takes no lock itself,
                // so origiItemInDB is already set when it is tested below.
                GetObjItemsByPath(oriParenPath, -1, (FuncResult<List<ObjItemBase>> obj) =>
                    {
                        if (obj.Result && obj.ObjValue != null && obj.ObjValue.Count > 0)
                        {
                            origiItemInDB = obj.ObjValue[0];
                        }
                    });

                bool isFile = false;
                // A separator is appended to both the old and the new prefix unless oriParenPath
                // already ends with one, so \A matches \A\... but not \AB.
                string suffix = oriParenPath.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "" : @"\";
                if (null != origiItemInDB && origiItemInDB.ObjType == 1)
                {
                    isFile = true;
                }

                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    string sql = "";
                    if (!isFile)
                    {
                        // Folder mode rewrites the path text of every row below the folder with
                        // SQLite replace; \A to \B turns \A\x\y into \B\x\y. The folder's own row,
                        // exactly \A, does not match the LIKE and is not renamed by this
                        // statement, and ParentID values stay as they were.
                        sql += "Update " + DBObjItem.DATABASE_NAME + " set ObjPath=replace(ObjPath," 
                        + DBHelper.ToSqlStrValue(oriParenPath + suffix) + "," 
                        + DBHelper.ToSqlStrValue(destParentPath + suffix) + ") where "
                        + "ObjPath like" + DBHelper.ToSqlStrValue(oriParenPath + suffix + "%")
                        + " and currentUserID=" + this.custID.ToString();
                    }
                    else
                    {
                        // File mode moves only the row at exactly oriParenPath to destParentPath;
                        // ObjName and ParentID stay as stored.
                        sql += "Update " + DBObjItem.DATABASE_NAME + " set ObjPath=" 
                        + DBHelper.ToSqlStrValue(destParentPath) + " where "
                        + "ObjPath=" + DBHelper.ToSqlStrValue(oriParenPath)
                        + " and currentUserID=" + this.custID.ToString();     
                    }
                    
                    dbHelper.ExecuteSQL(sql);

                    result.Result = true;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.Description = e.ToString();
                    LogUtil.LogError(e);
                }
                if (callback != null)
                {
                    callback(result);
                }
            }
        }

        /// <summary>
        /// Appends strictSuffix to both the path and the name of every file (ObjType 1) below path
        /// for this user, while folders keep their paths. Example with suffix S: \A\f.txt becomes
        /// \A\f.txtS and its name f.txt becomes f.txtS.
        /// </summary>
        public FuncResult<bool> UpdatePathToUndonePath(string path, string strictSuffix)
        {
            lock (locker)
            {
                string suffix = path.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "" : @"\";
                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    string sql = "Update " + DBObjItem.DATABASE_NAME + " set ObjPath=ObjPath || "
                    + DBHelper.ToSqlStrValue(strictSuffix) + ", ObjName=ObjName || "
                    + DBHelper.ToSqlStrValue(strictSuffix) + "where "
                    + "ObjPath like" + DBHelper.ToSqlStrValue(path + suffix + "%")
                    + " and currentUserID=" + this.custID.ToString()
                    + " and ObjType = 1";

                    dbHelper.ExecuteSQL(sql);

                    result.Result = true;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.Description = e.ToString();
                    LogUtil.LogError(e);
                }

                return result;
            }
        }

        /// <summary>
        /// Reverses UpdatePathToUndonePath for files below path by removing strictSuffix from path
        /// and name with replace. replace removes every occurrence, not only a trailing one, so the
        /// suffix must not appear elsewhere in those paths or names. Example: \A\f.txtS goes back
        /// to \A\f.txt.
        /// </summary>
        public FuncResult<bool> UpdateUndonePathToNormal(string path, string strictSuffix)
        {
            lock (locker)
            {
                string suffix = path.EndsWith(@"\", StringComparison.OrdinalIgnoreCase) ? "" : @"\";
                FuncResult<bool> result = new FuncResult<bool>();
                try
                {
                    string sql = "Update " + DBObjItem.DATABASE_NAME + " set ObjPath=replace(ObjPath,"
                    + DBHelper.ToSqlStrValue(strictSuffix) + ",''),"
                    + "ObjName=replace(ObjName," + DBHelper.ToSqlStrValue(strictSuffix) + ",'')"
                    + "where "
                    + "ObjPath like" + DBHelper.ToSqlStrValue(path + suffix + "%")
                    + " and currentUserID=" + this.custID.ToString()
                    + " and ObjType = 1";

                    dbHelper.ExecuteSQL(sql);

                    result.Result = true;
                }
                catch (Exception e)
                {
                    result.Result = false;
                    result.Description = e.ToString();
                    LogUtil.LogError(e);
                }

                return result;
            }
       }

       
        /// <summary>
        /// Static, so every instance shares one lock; Monitor locks are re-entrant, which lets a
        /// locked method call another locked method on the same thread.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Table name, used in every statement and in the existence check run by the first
        /// constructor.
        /// </summary>
        private static string DATABASE_NAME = "TALRORO_FileFolders";
        /// <summary>
        /// Dates and refresh time are stored as text, text columns compare without case, and the
        /// primary key (currentUserID, ObjPath) allows one row per path and user. SQLite applies
        /// type affinity, so the declared lengths do not limit stored text.
        /// </summary>
        private static string DATABASE_CREATE = "create table if not exists " + DATABASE_NAME + 
                                                " (CreateTime nvarchar(20) null, CreatorID NUMERIC, "
                                                + "Md5Code nvarchar(50) null COLLATE NOCASE, "
                                                + "ModifyTime  nvarchar(20) null, "
                                                + "ObjID NUMERIC, ObjName nvarchar(256) null COLLATE NOCASE, "
                                                + "ObjPath nvarchar(1024) null COLLATE NOCASE,"
                                                + "ObjCaption nvarchar(256) null COLLATE NOCASE, "
                                                + "ObjDescr nvar(512) null COLLATE NOCASE, "
                                                + "ObjSize NUMERIC, ObjType integer, Permission integer, "
                                                + "ShareID NUMERIC,"
                                                + "SubFilesCount integer, SubFoldersCount integer, "
                                                + "RefreshTime nvarchar(20), "
                                                + "ParentID NUMERIC, currentUserID numeric, SyncStatus integer, "
                                                + "primary key (currentUserID, ObjPath));";
        /// <summary>
        /// Matches the ParentID plus currentUserID filters used by the merge, DeleteByParentid and
        /// GetObjItemsByParentId.
        /// </summary>
        private static string DATABASE_INDEX2 = "CREATE INDEX If NOT EXISTS ParentIDAndCurrentUserID_INDEX ON " + DATABASE_NAME +
                                                      "(parentID, currentUserID);";
        /// <summary>
        /// Indexes ObjPath with the same NOCASE collation as the column, so case-insensitive path
        /// comparisons can use it.
        /// </summary>
        private static string DATABASE_INDEX4_1 = "CREATE INDEX If not exists PathAndCurrentUserID_INDEX2 ON " + DATABASE_NAME +
                                                          " (ObjPath COLLATE NOCASE, currentUserID asc)";
        /// <summary>
        /// Plain, non-unique index on ObjID for the lookups and updates that match by ID.
        /// </summary>
        private static string DATABASE_INDEX5 = "CREATE INDEX If not exists ObjIDNew_INDEX ON " + DATABASE_NAME + " (ObjID asc)";


        /// <summary>
        /// This column order is what GetListByCommand relies on when it reads value[0] to value[18]
        /// by position, so the two must change together.
        /// </summary>
        private static string QUERY_FIELD = "CreateTime, CreatorID, Md5Code, ModifyTime, ObjID, ObjName, ObjPath,"
                                                + "ObjSize, ObjType, Permission, ShareID,"
                                                + "SubFilesCount, SubFoldersCount, RefreshTime, parentID, currentUserID, ObjCaption, ObjDescr, SyncStatus";

        /// <summary>
        /// Process-wide flag set by the first constructor; Close does not reset it.
        /// </summary>
        private static bool _dbInitialized = false;
    }
}
