using TALRORO.APILibrary;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// 存取在WinForm端经验证通过的公用方法
    /// </summary>
    public class UtilitySQLiteCommands
    {
        /// <summary>
        /// Set by ProcessSQLiteException when a statement fails with a file-level error such as
        /// Corrupt, IOError or ReadOnly. Only the constructor resets it here, so it stays true
        /// until a caller clears it through the setter.
        /// </summary>
        private bool bDBCorrupted = false;
        public bool IsDBCorrupted
        {
            get
            {
                return bDBCorrupted;
            }
            set
            {
                bDBCorrupted = value;
            }
        }

        /// <summary>
        /// Threshold in milliseconds. ExecuteReader, ExecuteSQL and ExecuteSQLWithParameters write
        /// a performance entry when a call takes longer than this, so a 150 ms statement is logged
        /// and a 90 ms one is not.
        /// </summary>
        private int logSQLPerfDuration = 100;// 100 ms

        public UtilitySQLiteCommands()
        {
            this.bDBCorrupted = false;
        }
        #region "transaction"
        /// <summary>
        /// Returns the ExecuteSQL result, so -1 means the transaction was not started.
        /// </summary>
        public int BeginTransaction(SQLiteConnection sqlConnect)
        {
            string sql = "begin transaction";
            return this.ExecuteSQL(sql, sqlConnect);
        }

        /// <summary>
        /// -1 means the commit failed and the exception was passed to ProcessSQLiteException.
        /// </summary>
        public int CommitTransaction(SQLiteConnection sqlConnect)
        {
            string sql = "commit transaction";
            return this.ExecuteSQL(sql, sqlConnect);
        }
        #endregion

        #region "version"
        /// <summary>
        /// set version
        /// </summary>
        /// <param name="version">Instead of maintaining a version number in a table, 
        ///                       SQLite has provided a pragma to configure and read the version number stored in the database files (user_version).</param>
        /// <param name="sqlConnect"></param>
        /// <returns></returns>
        public int SetDBVersion(int version, SQLiteConnection sqlConnect)
        {
            string sql = string.Format("PRAGMA user_version = {0};", version);
            return this.ExecuteSQL(sql, sqlConnect);
        }

        /// <summary>
        /// Get version
        /// </summary>
        /// <param name="sqlConnect"></param>
        /// <returns>return -1 when not pass</returns>
        public int GetDBVersion(SQLiteConnection sqlConnect)
        {
            string sql = "PRAGMA user_version;";
            // ExecuteReader is lazy, so the query runs at the first MoveNext below. The loop
            // returns the first cell of the first row, and StrToInt gives 0 if that cell can't be
            // parsed. An empty or failed query falls through to -1.
            IEnumerable<List<object>> _items = this.ExecuteReader(sql, sqlConnect);
            if (_items != null)
            {
                var e = _items.GetEnumerator();
                while (e.MoveNext())
                {
                    List<object> item = e.Current;
                    return StringUtil.StrToInt(item[0], 0);
                }
            }
            return -1;
        }
        #endregion

        /// <summary>
        /// Runs the given query and reports whether any string cell in any returned row equals
        /// columnName, ignoring case. Non-string cells are skipped, and a failed or empty query
        /// gives false.
        /// </summary>
        public bool IsColumnExisting(string sql, SQLiteConnection sqlConnect, string columnName)
        {
            IEnumerable<List<object>> _items = this.ExecuteReader(sql, sqlConnect);
            if (_items != null)
            {
                var e = _items.GetEnumerator();
                List<object> item = null;

                while (e.MoveNext())
                {
                    item = e.Current;
                    if (item != null && item.GetType().IsGenericType)
                    {
                        foreach (object o in item)
                        {
                            if (o.GetType() == typeof(string) && string.Compare(o.ToString(), columnName, true) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An iterator, so nothing runs until the caller enumerates: the start time and the query
        /// both begin at the first MoveNext. The timing ends after the last row is yielded, so it
        /// includes the caller's work between rows, and it is logged only if the caller enumerates
        /// to the end. SQLite errors are not rethrown, and the caller then sees an empty sequence.
        /// </summary>
        public IEnumerable<List<object>> ExecuteReader(string sql, SQLiteConnection sqlConnect)
        {
            DateTime dtStart = DateTime.Now;
            Dictionary<int, List<object>> result = null;

            try
            {
                BaseSQLiteCommand sqlCmd = new BaseSQLiteCommand(sqlConnect);
                sqlCmd.CommandText = sql;

                result = sqlCmd.ExecuteQuery();
            }
            catch (SQLiteException sep)
            {
                // Every SQLite failure reaches the shell log here, including unique-constraint
                // failures that ProcessSQLiteException keeps out of the error log.
                LogShellWrHelper.shellLogWriter.SaveLog(string.Format("SQLite error, error={0}, error={1} sql={2}", sep.Result, sep.Message, sql), false);

                this.ProcessSQLiteException(sep, sql);
            }

            if (result != null)
            {
                // Each row is yielded as its list of column values.
                foreach (KeyValuePair<int, List<object>> r in result)
                {
                    yield return r.Value;
                }
            }
            else
            {
                // Reached after a caught SQLiteException as well as when ExecuteQuery returns
                // null.
                LogShellWrHelper.shellLogWriter.SaveLog("sql:" + sql + " is no data", false);
            }

            TimeSpan ts = DateTime.Now.Subtract(dtStart);
            if (ts.TotalMilliseconds > this.logSQLPerfDuration)
            {
                LogUtil.LogPerf(string.Format("UtilitySQLiteCommands ExecuteReader SQL={0}, affectedRows={1} cost={2}ms",
                    sql,
                    result == null ? 0 : result.Count,
                    ts.TotalMilliseconds));
            }
        }

        #region "ExecuteSQL"
        /// <summary>
        /// Execute
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="sqlConnect"></param>
        /// <returns></returns>
        public int ExecuteSQL(string sql, SQLiteConnection sqlConnect)
        {
            // Returns the ExecuteNonQuery count parsed as an int, or -1 for a null connection or
            // any exception. SQLiteExceptions go through ProcessSQLiteException, and other
            // exceptions are logged with the SQL text. The finally block runs on every exit,
            // including the early -1 return, where iResult is still 0.
            DateTime dtStart = DateTime.Now;
            int iResult = 0;

            try
            {
                if (sqlConnect == null)
                {
                    return -1;
                }

                BaseSQLiteCommand sqlCmd = new BaseSQLiteCommand(sqlConnect);
                sqlCmd.CommandText = sql;
                // StrToInt with a default of 0 turns a result it can't parse into 0 instead of
                // throwing.
                iResult = StringUtil.StrToInt(sqlCmd.ExecuteNonQuery(), 0);
                sqlCmd.Dispose();

                return iResult;
            }
            catch (SQLiteException sep)
            {
                this.ProcessSQLiteException(sep, sql);
                return -1;
            }
            catch (System.Exception e)
            {
                LogUtil.LogError(e.Message + " " + sql + " " + e.StackTrace);
                return -1;
            }
            finally
            {
                TimeSpan ts = DateTime.Now.Subtract(dtStart);
                if (ts.TotalMilliseconds > this.logSQLPerfDuration)
                {
                    LogUtil.LogPerf(string.Format("UtilitySQLiteCommands ExecuteSQL SQL={0}, result={1} cost={2}ms",
                        sql,
                        iResult,
                        ts.TotalMilliseconds));
                }
            }
        }

        /// <summary>
        /// check sqlite3_threadsafe
        /// </summary>
        /// <param name="sqlConnect"></param>
        /// <returns></returns>
        public bool IsSqlite3Threadsafe(SQLiteConnection sqlConnect)
        {
            // Gives false only when the native check reports 0; any other value counts as
            // thread-safe.
            BaseSQLiteCommand sqlCmd = new BaseSQLiteCommand(sqlConnect);
            if (sqlCmd.Sqlite3Threadsafe() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// execute statement with params
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="data">Dictionary(paramname, paramvalue)</param>
        /// <param name="sqlConnect"></param>
        /// <returns></returns>
        public int ExecuteSQLWithParameters(string sql, IDictionary<string, object> data, SQLiteConnection sqlConnect)
        {
            // Same return contract as ExecuteSQL. Values are not bound as parameters: each key's
            // value becomes a quoted SQL literal and is spliced into the text before it runs.
            DateTime dtStart = DateTime.Now;
            int iResult = 0;
            try
            {
                if (sqlConnect == null)
                {
                    return -1;
                }

                BaseSQLiteCommand sqlCmd = new BaseSQLiteCommand(sqlConnect);
                if (data != null)
                {
                    // All keys are replaced in one pass, longest first, so an inserted value is never searched again.
                    var keys = new List<string>();
                    foreach (var item in data)
                    {
                        if (!string.IsNullOrEmpty(item.Key))
                        {
                            keys.Add(item.Key);
                        }
                    }
                    // Longest-first order matters because regex alternation takes the first
                    // alternative that matches at a position. With keys @id and @idx, the pattern
                    // @idx|@id replaces @idx with its own value instead of replacing @id and
                    // leaving a stray x.
                    keys.Sort((a, b) => b.Length.CompareTo(a.Length));
                    if (keys.Count > 0)
                    {
                        // Keys are escaped so characters such as $ or . match literally. A value
                        // of O'Neil for @name becomes 'O''Neil'. A null value becomes '', an empty
                        // string literal rather than SQL NULL, because it is turned into "" before
                        // quoting. Key matching is case-sensitive.
                        sql = Regex.Replace(sql, string.Join("|", keys.ConvertAll(k => Regex.Escape(k))),
                            m => ConvertSqlStatementToStrValue(data[m.Value]?.ToString() ?? "") ?? "");
                    }
                    sqlCmd.CommandText = sql;
                }
                else
                {
                    sqlCmd.CommandText = sql;
                }

                // The raw ExecuteNonQuery result is returned without the StrToInt step that
                // ExecuteSQL uses.
                iResult = sqlCmd.ExecuteNonQuery();
                sqlCmd.Dispose();

                return iResult;
            }
            catch (SQLiteException sep)
            {
                this.ProcessSQLiteException(sep, sql);

                return -1;
            }
            catch (System.Exception e)
            {
                LogUtil.LogError(e.Message + " " + sql + " " + e.StackTrace);
                return -1;
            }
            finally
            {
                // The logged SQL is the text after substitution, so it contains the quoted values.
                TimeSpan ts = DateTime.Now.Subtract(dtStart);
                if (ts.TotalMilliseconds > this.logSQLPerfDuration)
                {
                    LogUtil.LogPerf(string.Format("UtilitySQLiteCommands ExecuteSQLWithParameters SQL={0}, result={1} cost={2}ms",
                        sql,
                        iResult,
                        ts.TotalMilliseconds));
                }
            }
        }
        #endregion

        /// <summary>
        /// Unique-constraint failures are kept out of the error log, so duplicate inserts make no
        /// entry here. Every other failure is logged with its SQL.
        /// </summary>
        private void ProcessSQLiteException(SQLiteException sep, string sql)
        {
            if (sep == null)
            {
                return;
            }

            if ((sep.Message.IndexOf("UNIQUE constraint failed:", StringComparison.OrdinalIgnoreCase) < 0))
            {
                LogUtil.LogError(string.Format("SQLite error, error={0}, error={1} sql={2}",
                        sep.Result, sep.Message, sql));
            }

            // The corruption check runs whether or not the message was logged. Any of these six
            // result codes marks the database through IsDBCorrupted.
            if (sep.Result == SQLite.SQLite3.Result.Corrupt ||
                sep.Result == SQLite.SQLite3.Result.AccessDenied ||
                sep.Result == SQLite.SQLite3.Result.CannotOpen ||
                sep.Result == SQLite.SQLite3.Result.IOError ||
                sep.Result == SQLite.SQLite3.Result.ReadOnly ||
                sep.Result == SQLite.SQLite3.Result.NonDBFile)
            {
                LogUtil.LogError(string.Format("SQLite error, error={0}, current connect has been closed, it will check db.",
                    sep.Result));

                this.IsDBCorrupted = true;
            }
        }

        /// <summary>
        /// convert statement to value
        /// </summary>
        public static string ConvertSqlStatementToStrValue(string strValue)
        {
            // null becomes the unquoted keyword null. Anything else is wrapped in quotes with
            // inner quotes doubled, so it's becomes 'it''s' and an empty string becomes ''.
            if (strValue == null)
            {
                return "null";
            }

            return "'" + UtilitySQLiteCommands.FilterInvalidSqlChars(strValue) + "'";
        }

        /// <summary>
        /// filter invalid sql chars
        /// </summary>
        public static string FilterInvalidSqlChars(string str)
        {
            // null and empty input come back unchanged. The only change made is doubling each
            // single quote, which is how SQL writes a quote inside a string literal.
            if (str == null || str == "")
            {
                return str;
            }

            ///here prevent sql inject
            string[] strs = { "'" };//char filter
            str = str.Replace(strs[0], "''");
            return str;
        }

        /// <summary>
        /// get shell db path
        /// </summary>
        public static string GetShellDBFilePath(string filename)
        {
            // The DB folder under the cache root is created if needed, so the returned path's
            // folder exists. The file itself is not created.
            string folder = System.IO.Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "DB");

            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }

            return System.IO.Path.Combine(folder, filename);
        }

        /// <summary>
        /// compare local time and file time
        /// </summary>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <returns></returns>
        public static int CompareTimesIgnoreMilliseconds(DateTime t1, DateTime t2)
        {
            // Subtracting the tick remainder cuts each time down to the whole second. For example,
            // 10:00:00.900 and 10:00:00.100 both become 10:00:00 and compare as 0, while
            // 10:00:00.900 against 10:00:01.000 still gives -1.
            DateTime t1OfMilliSeconds = t1.AddTicks(-(t1.Ticks % TimeSpan.TicksPerSecond));
            DateTime t2OfMilliSeconds = t2.AddTicks(-(t2.Ticks % TimeSpan.TicksPerSecond));

            return DateTime.Compare(t1OfMilliSeconds, t2OfMilliSeconds);
        }

        /// <summary>
        /// check the local file or folder
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool FileOrDirectoryExists(string path)
        {
            return Directory.Exists(path) || File.Exists(path);
        }

        /// <summary>
        /// convert path
        /// </summary>
        /// <param name="serverPath"></param>
        /// <returns></returns>
        public static string ConvertWellanoShareToRealSharePath(string serverPath)
        {
            // Null or empty input gives null rather than an empty string.
            if (string.IsNullOrEmpty(serverPath))
            {
                return null;
            }

            // The whole path is lowercased before any replacement, so every non-null result is
            // lowercase, folder and file names included.
            string result = serverPath.ToLower();
            //wellanoshare
            if (result.IndexOf("/wellanoshare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A bare /wellanoshare becomes // and then \\ after the slash conversion, which is
                // the share root.
                if (string.Compare(result, "/wellanoshare", true) == 0)
                {
                    // Replace changes every occurrence, not just the leading one. For example,
                    // /wellanoshare/bob/a becomes //bob/a and then \\bob\a after the slash
                    // conversion.
                    result = result.Replace("/wellanoshare", "//");
                }
                else
                {
                    result = result.Replace("/wellanoshare/", "//");
                }

                //change to window path
                result = result.Replace("/", "\\");
            }
            //wellanoshare
            else if (result.IndexOf("\\drivehqshare", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The same mapping for a backslash prefix: a bare \drivehqshare becomes \\, and
                // \drivehqshare\bob becomes \\bob.
                if (string.Compare(result, "\\drivehqshare", true) == 0)
                {
                    result = result.Replace("\\drivehqshare", "\\\\");
                }
                else
                {
                    result = result.Replace("\\drivehqshare\\", "\\\\");
                }

                //change to window path
                result = result.Replace("/", "\\");
            }
            else
            {
                //change to window path
                result = result.Replace("/", "\\");
            }

            return result;
        }

        /// <summary>
        /// remove last '\'
        /// </summary>
        public static string RemovePathBackslash(string path)
        {
            // Removes at most one trailing backslash and keeps the roots \ and \\ as they are. For
            // example, \\bob\docs\ becomes \\bob\docs and C:\ becomes C:.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (path != "\\"
                && path != "\\\\"
                && path.EndsWith("\\"))
            {
                path = path.Remove((int)(path.Length - 1));
            }

            return path;
        }

        /// <summary>
        /// ServerPathCombine
        /// </summary>
        /// <param name="parentPath"></param>
        /// <param name="subPath"></param>
        /// <returns></returns>
        public static string ServerPathCombine(string parentPath, string subPath)
        {
            // A separator is added only when parentPath lacks one: \\ plus bob gives \\bob, and
            // \\bob plus docs\a.txt gives \\bob\docs\a.txt. RemovePathBackslash then drops one
            // trailing backslash.
            string path = "";

            if (parentPath == "\\" || parentPath == "\\\\")
            {
                path = parentPath + subPath;
            }
            else if (parentPath.EndsWith("\\"))
            {
                path = parentPath + subPath;
            }
            else
            {
                path = parentPath + "\\" + subPath;
            }

            return UtilitySQLiteCommands.RemovePathBackslash(path);
        }

        /// <summary>
        /// ConvertLocalPathtToServerPath
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="cusID"></param>
        /// <returns></returns>
        public static string ConvertLocalPathtToServerPath(string localPath, long cusID, bool bDebug = false)
        {
            // The first block checks the preconditions and gives null when cusID is not positive,
            // when the path doesn't exist, or on any exception. The second block does the mapping;
            // null from it means no mapped drive matched.
            try
            {
                // Both mapped-drive methods replace the process-wide WellaNoSystem customer
                // whenever cusID differs. This is a side effect on shared state.
                if (cusID <= 0)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", cusID is null", true);
                    return null;
                }

                if (WellaNoSystem.Instance.Customer == null)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", create customer", true);

                    ICustomers customer = new Customers();
                    customer.CustomerID = cusID;
                    WellaNoSystem.Instance.Customer = customer;
                }
                else if (WellaNoSystem.Instance.Customer.CustomerID != cusID)
                {
                    ICustomers customer = new Customers();
                    customer.CustomerID = cusID;
                    WellaNoSystem.Instance.Customer = customer;

                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog(
                            string.Format("WellaNoSystem CustomerID:{0}", WellaNoSystem.Instance.Customer.CustomerID), true);
                    }
                }

                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Check local path:" + localPath, true);
                }

                if (!UtilitySQLiteCommands.FileOrDirectoryExists(localPath))
                {
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog(localPath + " is not exists", false);
                    }

                    return null;
                }
            }
            catch (System.Exception e)
            {
                string msg = e.Message + " " + e.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", " + msg, false);
                LogUtil.LogError(msg);

                return null;
            }

            try
            {
                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Get mapped drives", true);
                }

                // The first character is taken as the drive letter, so H:\docs gives H. It is
                // compared with each mapped entry, ignoring case.
                string driveLetter = localPath.Substring(0, 1);

                foreach (DirInfo item in MappedDrives.ReadXML())
                {
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog(
                            "Drive:" + item.driveLetter + ", check:" + driveLetter, true);
                    }

                    if (String.Compare(item.driveLetter, driveLetter, true) == 0)
                    {
                        string parentServerPath = item.cloudPath;

                        //convert WellanoShare path to real share path
                        parentServerPath = UtilitySQLiteCommands.ConvertWellanoShareToRealSharePath(parentServerPath);
                        if (bDebug)
                        {
                            LogShellWrHelper.shellLogWriter.SaveLog("Get parent sever path:" + parentServerPath, true);
                        }

                        // Skips the "X:\" prefix. For example, H:\docs\a.txt with cloudPath
                        // /wellanoshare/bob gives \\bob plus docs\a.txt, which is
                        // \\bob\docs\a.txt. A path shorter than three characters throws here, and
                        // the catch turns that into null.
                        string subLocalPath = localPath.Substring(3);
                        string cloudServerPath = UtilitySQLiteCommands.ServerPathCombine(parentServerPath, subLocalPath);
                        // This second conversion also lowercases the joined local part and turns
                        // any forward slashes left in it into backslashes.
                        cloudServerPath = UtilitySQLiteCommands.ConvertWellanoShareToRealSharePath(cloudServerPath);
                        cloudServerPath = UtilitySQLiteCommands.RemovePathBackslash(cloudServerPath);

                        if (bDebug)
                        {
                            LogShellWrHelper.shellLogWriter.SaveLog("Get sever path:" + cloudServerPath, true);
                        }

                        // The first matching drive entry wins, and later entries are not checked.
                        return cloudServerPath;
                    }
                }
            }
            catch (System.Exception e)
            {
                string msg = e.Message + " " + e.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", " + msg, false);

                LogUtil.LogError(msg);
            }

            return null;
        }

        /// <summary>
        /// convert drive letter to path, "H", convert to "H:\"
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public static string GetDrivePathFromDriveLetter(string driveLetter)
        {
            // A letter without :\ gets it appended, so H becomes H:\ and H:\ stays as it is.
            string result = driveLetter;

            if (!driveLetter.Contains(":\\"))
            {
                result += ":\\";
            }

            return result;
        }

        /// <summary>
        /// IsPathInMappedDrive
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="cusID"></param>
        /// <returns></returns>
        public static bool IsPathInMappedDrive(string localPath, long cusID, bool bDebug = false)
        {
            // Same precondition block as ConvertLocalPathtToServerPath, including the replacement
            // of the shared customer. false here means the check could not run or the path doesn't
            // exist.
            try
            {
                if (cusID <= 0)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", cusID is null", true);
                    return false;
                }

                if (WellaNoSystem.Instance.Customer == null)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", create customer", true);

                    ICustomers customer = new Customers();
                    customer.CustomerID = cusID;
                    WellaNoSystem.Instance.Customer = customer;
                }
                else if (WellaNoSystem.Instance.Customer.CustomerID != cusID)
                {
                    ICustomers customer = new Customers();
                    customer.CustomerID = cusID;
                    WellaNoSystem.Instance.Customer = customer;

                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog(
                            string.Format("WellaNoSystem CustomerID:{0}", WellaNoSystem.Instance.Customer.CustomerID), true);
                    }
                }

                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Check local path:" + localPath, true);
                }

                if (!UtilitySQLiteCommands.FileOrDirectoryExists(localPath))
                {
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog(localPath + " is not exists", false);
                    }

                    return false;
                }
            }
            catch (System.Exception e)
            {
                string msg = e.Message + " " + e.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", " + msg, false);
                LogUtil.LogError(msg);

                return false;
            }

            try
            {
                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("Get mapped drives", true);
                }

                foreach (DirInfo item in MappedDrives.ReadXML())
                {
                    if (bDebug)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog(
                            "Drive:" + item.driveLetter + ", check:" + item.driveName, true);
                    }

                    // The drive path may appear anywhere in localPath, not only at its start. The
                    // first entry that matches gives true, and an exception while reading the
                    // drives gives false.
                    if (localPath.IndexOf(UtilitySQLiteCommands.GetDrivePathFromDriveLetter(item.driveLetter),
                        StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                string msg = e.Message + " " + e.StackTrace;
                LogShellWrHelper.shellLogWriter.SaveLog("Path:" + localPath + ", " + msg, false);

                LogUtil.LogError(msg);
            }

            return false;
        }

        /// <summary>
        /// IsSharePath
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsSharePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            string UrlTail = "\\\\";
            // True exactly when path starts with two backslashes. In that case the first
            // occurrence is at index 0, so the index test never rejects it. For example,
            // \\bob\docs is a share path and C:\docs is not.
            if (path.IndexOf(UrlTail, 0) != 1 && path.StartsWith("\\\\"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// IsShareUserName
        /// </summary>
        /// <param name="path"></param>
        public static bool IsShareUserName(string path)
        {
            if (!UtilitySQLiteCommands.IsSharePath(path))
            {
                return false;
            }
            else if (path.Equals("\\\\"))
            {
                return false;
            }

            // After one trailing backslash is dropped, the path names a user only if its last
            // backslash is the second leading one. So \\bob and \\bob\ give true, while \\bob\docs
            // gives false because its last backslash is at index 5.
            if (path != "\\"
                && path != "\\\\"
                && path.EndsWith("\\"))
            {
                path = path.Remove((int)(path.Length - 1));
            }

            int rightLen = 1;
            int lastIndex = path.LastIndexOf("\\");
            if (rightLen == lastIndex)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// IsShareName
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsShareName(string path)
        {
            // A share name is exactly one segment below a user. \\bob\docs is true because \\bob
            // is a user path; \\bob\docs\a is false because \\bob\docs is not.
            if (!UtilitySQLiteCommands.IsSharePath(path) || UtilitySQLiteCommands.IsShareUserName(path))
            {
                return false;
            }

            if (path != "\\"
                && path != "\\\\"
                && path.EndsWith("\\"))
            {
                path = path.Remove((int)(path.Length - 1));
            }

            int lastIndex = path.LastIndexOf("\\");
            if (lastIndex == -1)
            {
                return false;
            }

            return UtilitySQLiteCommands.IsShareUserName(path.Substring(0, lastIndex));
        }

        public static string GetShareNamePath(string path)
        {
            string namePath = path;
            // Cuts off the last segment until IsShareName holds, so \\bob\docs\a\b.txt gives
            // \\bob\docs. If no prefix qualifies, the loop cuts until nothing is left: \\bob goes
            // to \, then to an empty string, where LastIndexOf gives -1 and the loop stops,
            // returning an empty string.
            while (!UtilitySQLiteCommands.IsShareName(namePath))
            {
                int lastIndex = namePath.LastIndexOf("\\");
                if (lastIndex != -1)
                {
                    namePath = namePath.Substring(0, lastIndex);
                }
                else
                {
                    break;
                }
            }

            return namePath;
        }

        /// <summary>
        /// GetShareUserName
        /// </summary>
        public static string GetShareUserName(string path, bool containPath)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // Takes the first two characters to be the leading backslashes and skips them. A
            // two-character path leaves nothing and gives an empty string.
            string nameStr = path.Substring(2);
            if (string.IsNullOrEmpty(nameStr))
            {
                return string.Empty;
            }

            int index = nameStr.IndexOf('\\');
            if (index == -1)
            {
                // With no backslash after the user part, the input comes back unchanged, so \\bob
                // returns \\bob whatever containPath is.
                return path;
            }

            // For \\bob\docs, name is bob, and with containPath the result is \\bob instead.
            string name = nameStr.Substring(0, index);
            if (containPath)
            {
                return "\\\\" + name;
            }

            return name;
        }
    }
}
