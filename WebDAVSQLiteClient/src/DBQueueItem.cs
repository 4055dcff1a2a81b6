/*
 * Stores queue items in a single SQLite table, with each row scoped to a user ID. The constructor
 * creates the table and its indexes on first use, so every other method can assume the table
 * exists. Inserts go through a parameterized batch insert that pulls rows from a delegate. Reads,
 * deletes and updates build SQL text that filters by PathID and the current customer's ID. Each
 * public method wraps its outcome in a FuncResult and logs any exception, then either passes the
 * result to an optional callback before returning or returns it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRORO.Common;
using TALRORO.APILibrary.Db;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAV.SQLiteClient
{
    public class DBQueueItem
    {
        private static string DATABASE_NAME = "TALRORO_ActionQueue";
        /// <summary>
        /// Time values are stored as nvarchar(20) text and parsed back into DateTime when read. The
        /// numeric columns hold the size, the user ID, the path ID, the status and the object type.
        /// </summary>
        private static string DATABASE_CREATE = "create table if not exists " + DATABASE_NAME +
           " (Command nvarchar(20) null, CreateTime  nvarchar(20) null, ModifyTime  nvarchar(20) null, CloudPath nvarchar(1024) null, LocalPath nvarchar(1024) null, Size NUMERIC, CurrentUserID numeric, PathID numeric, Status integer, ObjType integer);";
        private static string DATABASE_INDEX1 = "CREATE INDEX If NOT EXISTS CLOUDPATH_INDEX ON " + DATABASE_NAME + "(CloudPath);";
        private static string DATABASE_INDEX2 = "CREATE INDEX If NOT EXISTS CLOUDPATHID_INDEX ON " + DATABASE_NAME + "(PathID);";
        private static string DATABASE_INDEX3 = "CREATE INDEX IF NOT EXISTS CurrentUserID_INDEX " + "ON " + DATABASE_NAME + " (CurrentUserID)";
        /// <summary>
        /// The column order here fixes the positions 0 to 9 that GetListByCommand reads by index,
        /// so the two must change together.
        /// </summary>
        private static string QUERY_FIELD = "Command, CreateTime, ModifyTime, CloudPath, LocalPath, Size, CurrentUserID, PathID, Status, ObjType";


        private DBHelper dbHelper;

        /// <summary>
        /// The create statement and the three index statements are joined into one string and sent
        /// in a single ExecuteSQL call. They run only when the table is missing, so for an existing
        /// table the index statements are not issued again.
        /// </summary>
        public DBQueueItem()
        {
            dbHelper = new DBHelper();
            if (!dbHelper.CheckTableExists(DATABASE_NAME))
                dbHelper.ExecuteSQL(DATABASE_CREATE + DATABASE_INDEX1 + DATABASE_INDEX2 + DATABASE_INDEX3);
        }


        /// <summary>
        /// Wraps the single item in a one-element list so both overloads share the same batch path.
        /// </summary>
        private bool InsertOneObjItem(QueueItem item)
        {
            return InsertOneObjItem(new List<QueueItem>() { item });
        }

        /// <summary>
        /// Returns true whenever BatchInsert returns. Any exception it throws reaches the public
        /// callers, which turn it into a failed FuncResult.
        /// </summary>
        private bool InsertOneObjItem(List<QueueItem> items)
        {
            string insertSql = "INSERT INTO " + DATABASE_NAME + "(Command, CreateTime, ModifyTime,CloudPath, LocalPath, Size, CurrentUserID, PathID, Status, ObjType)" +
                 " VALUES " + "(@Command, @CreateTime, @ModifyTime,@CloudPath, @LocalPath, @Size, @CurrentUserID, @PathID, @Status, @ObjType);";
            // Declares all ten parameter names used in insertSql with placeholder values. The
            // delegate below supplies the values for each row.
            IDictionary<string, object> data = new Dictionary<string, object>();
            data.Add("@Command", "");
            data.Add("@CreateTime", "");
            data.Add("@ModifyTime", "");
            data.Add("@CloudPath", "");
            data.Add("@LocalPath", "");
            data.Add("@Size", "");
            data.Add("@CurrentUserID", 0);
            data.Add("@PathID", 0);
            data.Add("@Status", "");
            data.Add("@ObjType","0");


            // The lambda captures seq, so each call advances it by one and returns the next item's
            // values. For a two-item list the calls yield item 0, then item 1, then null. An empty
            // list yields null on the first call.
            int seq = 0;
            dbHelper.BatchInsert(insertSql, data, () =>
            {
                if (seq >= items.Count)
                {
                    return null;
                }

                var item = items[seq++];
                return new Dictionary<string, object>()
                {
                    {"@Command",item.Command},
                    {"@CreateTime",item.CreateTime},
                    {"@ModifyTime",item.ModifyTime},
                    {"@CloudPath",item.CloudPath},
                    {"@LocalPath",item.LocalPath},
                    {"@Size",item.Size},
                    {"@CurrentUserID",item.CurrentUserID},
                    {"@PathID",item.PathID},
                    {"@Status",item.Status},
                    {"@ObjType",item.ObjType}
                };
            });
            return true;
        }

        /// <summary>
        /// ObjValue is 1 after a completed insert and 0 after an exception. The callback runs
        /// synchronously on both paths and is skipped when it is null.
        /// </summary>
        public void AddDBObjItem(QueueItem item, Action<FuncResult<int>> callback)
        {
            var funcResult = new FuncResult<int>();
            try
            {
                funcResult.Result = this.InsertOneObjItem(item);
                funcResult.ObjValue = 1;
            }
            catch (Exception ex)
            {
                funcResult.Result = false;
                funcResult.Description = ex.ToString();
                funcResult.ObjValue = 0;
                LogUtil.LogError(ex);
            }

            if (callback != null)
                callback(funcResult);
        }


        /// <summary>
        /// On success ObjValue is the same list that was passed in. On an exception it is null.
        /// </summary>
        public void AddDBObjItems(List<QueueItem> list, Action<FuncResult<List<QueueItem>>> callback)
        {
            var funcResult = new FuncResult<List<QueueItem>>();
            try
            {
                InsertOneObjItem(list);
                funcResult.Result = true;
                funcResult.ObjValue = list;
            }
            catch (Exception ex)
            {
                funcResult.Result = false;
                funcResult.Description = ex.ToString();
                funcResult.ObjValue = null;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(funcResult);
        }

        /// <summary>
        /// Result is true only when ExecuteSQL returns a positive number, and that number is also
        /// passed out as ObjValue. Only rows belonging to the current customer are touched.
        /// </summary>
        public void DeleteByPathid(long PId, Action<FuncResult<int>> callback)
        {
            var funcResult = new FuncResult<int>();
            try
            {
                // PId and CustomerID are concatenated directly into the statement as numeric
                // literals.
                var sql = "Delete from " + DATABASE_NAME + " where PathID=" + PId + " and CurrentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                var result = dbHelper.ExecuteSQL(sql);
                funcResult.Result = result > 0;
                funcResult.ObjValue = result;
            }
            catch (Exception ex)
            {
                funcResult.Result = false;
                funcResult.Description = ex.ToString();
                funcResult.ObjValue = 0;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(funcResult);
        }

        /// <summary>
        /// Unlike the other public methods, this one returns its result instead of taking a
        /// callback. When there are no rows, ObjValue is an empty list, because GetListByCommand
        /// never returns null.
        /// </summary>
        public FuncResult<List<QueueItem>> GetAllObjItems()
        {
            var funcResult = new FuncResult<List<QueueItem>>();
            try
            {
                var sql = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where CurrentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                var result = GetListByCommand(sql);
                funcResult.ObjValue = result;
                funcResult.Result = true;
            }
            catch (Exception ex)
            {
                funcResult.Result = false;
                funcResult.Description = ex.ToString();
                funcResult.ObjValue = null;
                LogUtil.LogError(ex);
            }
            return funcResult;
        }

        /// <summary>
        /// Only the first matching row is kept. When nothing matches, Result is still true and
        /// ObjValue is left null.
        /// </summary>
        public void GetObjItemsByPathtId(long PId, Action<FuncResult<QueueItem>> callback)
        {
            var funcResult = new FuncResult<QueueItem>();
            try
            {
                var sql = "select " + QUERY_FIELD + " from " + DATABASE_NAME + " where PathID = "
                    + PId + " and CurrentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                var result = GetListByCommand(sql);
                if (result != null && result.Count > 0)
                    funcResult.ObjValue = result[0];
                funcResult.Result = true;
            }
            catch (Exception ex)
            {
                funcResult.Result = false;
                funcResult.Description = ex.ToString();
                funcResult.ObjValue = null;
                LogUtil.LogError(ex);
            }

            if (callback != null)
                callback(funcResult);
        }


        private List<QueueItem> GetListByCommand(string commandText)
        {
            return this.GetListByCommand(commandText, null);
        }
        /// <summary>
        /// Maps each row returned by ExecuteReader to a QueueItem by column position, using the
        /// order of QUERY_FIELD. The string fields use "" + value, so a null column becomes an
        /// empty string. The dates and numbers go through the StringUtil conversions.
        /// </summary>
        private List<QueueItem> GetListByCommand(string commandText, IDictionary<string, object> data)
        {
            var resultList = new List<QueueItem>();
            var results = dbHelper.ExecuteReader(commandText, data);

            // A null reader result produces an empty list rather than null.
            if (results != null)
            {
                var resultlor = results.GetEnumerator();
                List<object> resultItem = null;
                while (resultlor.MoveNext())
                {
                    resultItem = resultlor.Current;
                    QueueItem item = new QueueItem();
                    item.Command = "" + resultItem[0];
                    item.CreateTime = StringUtil.StrToDate(resultItem[1]);
                    item.ModifyTime = StringUtil.StrToDate(resultItem[2]);
                    item.CloudPath = "" + resultItem[3];
                    item.LocalPath = "" + resultItem[4];
                    item.Size = StringUtil.StrToLong(resultItem[5], 0);
                    item.CurrentUserID = StringUtil.StrToLong(resultItem[6], 0);
                    item.PathID = StringUtil.StrToLong(resultItem[7], 0);
                    item.Status = StringUtil.StrToInt(resultItem[8], 0);
                    item.ObjType = StringUtil.StrToInt(resultItem[9], 0);
                    resultList.Add(item);
                }
            }
            return resultList;
        }

        /// <summary>
        /// Overwrites every column except CurrentUserID and PathID on the rows matching pId and the
        /// current customer. The return value of ExecuteSQL is ignored, so Result is true even when
        /// no row matched. String and date values are formatted through the DBHelper helpers, while
        /// the numeric values are concatenated as they are.
        /// </summary>
        public void UpdateObjItemById(long pId, QueueItem updateTarget, Action<FuncResult<QueueItem>> callback)
        {
            var funcResult = new FuncResult<QueueItem>();
            try
            {
                var sql = "Update " + DATABASE_NAME + " set Command = "+DBHelper.ToSqlStrValue( updateTarget.Command)+"," +
                    "CreateTime = " + DBHelper.ToSqlDateValue(updateTarget.CreateTime) + "," +
                    "ModifyTime = " + DBHelper.ToSqlDateValue(updateTarget.ModifyTime) + "," +
                    "CloudPath = " + DBHelper.ToSqlStrValue(updateTarget.CloudPath) + "," +
                    "LocalPath = " + DBHelper.ToSqlStrValue(updateTarget.LocalPath) + "," +
                    "Size = " + updateTarget.Size + "," +
                    "Status = " + updateTarget.Status + ","+
                    "ObjType = "+updateTarget.ObjType+" where PathID=" + pId + " and CurrentUserID=" + WellaNoSystem.Instance.Customer.CustomerID;
                dbHelper.ExecuteSQL(sql);
                funcResult.Result = true;
                funcResult.ObjValue = updateTarget;
            }
            catch (Exception ex)
            {
                funcResult.Result = false;
                funcResult.Description = ex.ToString();
                funcResult.ObjValue = updateTarget;
                LogUtil.LogError(ex);
            }
            if (callback != null)
                callback(funcResult);
        }



    }
}
