using SQLite;
using SQLitePCL;
using System;
using System.Collections.Generic;
using TALRORO.Common.Util;
using WebDAV.SQLiteClient;

namespace TALRORO.APILibrary.Db
{
    /// <summary>
    /// Raw SQL access to the local data cache database ({cache root}\DB\TALRORODataCache.sqlite),
    /// which holds the cloud metadata cache and the action queue. By default all instances share
    /// one connection; with autoReleasePool an instance has its own, closed by Close().
    /// </summary>
    public class DBHelper
    {
        private const string DBName = "TALRORODataCache.sqlite";

        private static SQLiteConnection sharedConnection;
        private static object sharedLock = new object();

        private SQLiteConnection sqliteConnection;
        private bool autoReleasePool;

        public DBHelper() : this(false)
        {
        }

        public DBHelper(bool _autoReleasePool)
        {
            this.autoReleasePool = _autoReleasePool;
            if (_autoReleasePool)
            {
                this.sqliteConnection = new SQLiteConnection(UtilitySQLiteCommands.GetShellDBFilePath(DBName), false);
            }
            else
            {
                lock (sharedLock)
                {
                    if (sharedConnection == null)
                    {
                        sharedConnection = new SQLiteConnection(UtilitySQLiteCommands.GetShellDBFilePath(DBName), false);
                    }
                    this.sqliteConnection = sharedConnection;
                }
            }
        }

        /// <summary>
        /// Quoted SQL literal with quotes doubled; null gives null.
        /// </summary>
        public static string ToSqlStrValue(string value)
        {
            return UtilitySQLiteCommands.ConvertSqlStatementToStrValue(value);
        }

        public static string ToSqlDateValue(DateTime value)
        {
            return ToSqlStrValue(StringUtil.DateToStringUSFormat(value));
        }

        public bool CheckTableExists(string tableName)
        {
            IDictionary<string, object> data = new Dictionary<string, object>();
            data.Add("@name", tableName);
            foreach (List<object> row in ExecuteReader("SELECT name FROM sqlite_master WHERE type='table' AND name=@name", data))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs every statement of sql and returns the number of rows they changed.
        /// </summary>
        public int ExecuteSQL(string sql)
        {
            lock (this.sqliteConnection)
            {
                return new BaseSQLiteCommand(this.sqliteConnection) { CommandText = sql }.ExecuteNonQuery();
            }
        }

        public IEnumerable<List<object>> ExecuteReader(string sql, IDictionary<string, object> data)
        {
            lock (this.sqliteConnection)
            {
                return BaseSQLiteCommand.Execute(this.sqliteConnection.Handle, sql, data);
            }
        }

        public object ExecuteScalar(string sql)
        {
            foreach (List<object> row in ExecuteReader(sql, null))
            {
                return row.Count > 0 ? row[0] : null;
            }
            return null;
        }

        /// <summary>
        /// Prepares sql once and runs it for each parameter set nextRow returns, until it returns
        /// null, in one transaction. templateParams only names the parameters.
        /// </summary>
        public void BatchInsert(string sql, IDictionary<string, object> templateParams, Func<IDictionary<string, object>> nextRow)
        {
            lock (this.sqliteConnection)
            {
                sqlite3 db = this.sqliteConnection.Handle;
                BaseSQLiteCommand.Execute(db, "BEGIN TRANSACTION", null);
                try
                {
                    string tail;
                    using (sqlite3_stmt stmt = BaseSQLiteCommand.Prepare(db, sql, out tail))
                    {
                        IDictionary<string, object> row;
                        while ((row = nextRow()) != null)
                        {
                            raw.sqlite3_reset(stmt);
                            raw.sqlite3_clear_bindings(stmt);
                            BaseSQLiteCommand.Bind(db, stmt, row);
                            BaseSQLiteCommand.Step(db, stmt);
                        }
                    }
                    BaseSQLiteCommand.Execute(db, "COMMIT TRANSACTION", null);
                }
                catch
                {
                    BaseSQLiteCommand.Execute(db, "ROLLBACK TRANSACTION", null);
                    throw;
                }
            }
        }

        public void Close()
        {
            if (this.autoReleasePool && this.sqliteConnection != null)
            {
                this.sqliteConnection.Close();
                this.sqliteConnection.Dispose();
                this.sqliteConnection = null;
            }
        }
    }
}
