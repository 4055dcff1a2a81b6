/*
 * Runs SQL text through the SQLitePCL raw API on the handle of a sqlite-net connection. Execute
 * drives the work: it prepares one statement at a time with Prepare, binds named values with Bind,
 * steps with Step, and converts each result row with ReadRow. Every non-OK code from prepare, bind
 * or step is turned into a SQLiteException carrying the connection's error message. ExecuteQuery
 * and ExecuteNonQuery are thin instance wrappers over Execute that use the connection given to the
 * constructor.
 */
using SQLite;
using SQLitePCL;
using System;
using System.Collections.Generic;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Runs raw SQL text on a sqlite-net connection. A text holding several statements runs them
    /// all, one after the other. Every SQLite error is thrown as SQLiteException.
    /// </summary>
    public class BaseSQLiteCommand : IDisposable
    {
        private SQLiteConnection sqlConnect;

        public string CommandText { get; set; }

        public BaseSQLiteCommand(SQLiteConnection _sqlConnect)
        {
            this.sqlConnect = _sqlConnect;
        }

        /// <summary>
        /// Row index -> column values in SELECT order (long, double, string, byte[] or null).
        /// </summary>
        public Dictionary<int, List<object>> ExecuteQuery()
        {
            Dictionary<int, List<object>> result = new Dictionary<int, List<object>>();
            foreach (List<object> row in Execute(this.sqlConnect.Handle, this.CommandText, null))
            {
                // The key is the row count before the add, so keys run 0, 1, 2 in row order; rows
                // from every statement in the text land in the same dictionary.
                result.Add(result.Count, row);
            }
            return result;
        }

        /// <summary>
        /// Returns the number of rows inserted, updated or deleted.
        /// </summary>
        public int ExecuteNonQuery()
        {
            // The change count is for the whole connection, so the difference also includes any
            // change made on this connection by others between the two reads. For example, 10
            // before and 13 after gives 3.
            int before = raw.sqlite3_total_changes(this.sqlConnect.Handle);
            Execute(this.sqlConnect.Handle, this.CommandText, null);
            return raw.sqlite3_total_changes(this.sqlConnect.Handle) - before;
        }

        public int Sqlite3Threadsafe()
        {
            return raw.sqlite3_threadsafe();
        }

        public void Dispose()
        {
            // Only the reference is dropped; the connection is not closed and stays with whoever
            // created it.
            this.sqlConnect = null;
        }

        /// <summary>
        /// Runs each statement of sql, binding "@Name" parameters from data (names a statement
        /// does not use are skipped), and returns the rows of all of them.
        /// </summary>
        internal static List<List<object>> Execute(sqlite3 db, string sql, IDictionary<string, object> data)
        {
            List<List<object>> rows = new List<List<object>>();
            string tail = sql;
            while (!string.IsNullOrWhiteSpace(tail))
            {
                // sqlite3_prepare_v2 compiles only the first statement and hands back the rest in
                // tail. For "DELETE FROM a; SELECT 1;" the tail is " SELECT 1;", and after that it
                // is empty, which ends the loop.
                sqlite3_stmt stmt = Prepare(db, tail, out tail);
                if (stmt == null)
                {
                    // The tail has already moved past the whitespace or comment, so continuing
                    // cannot loop on the same text.
                    continue;
                }
                try
                {
                    // The same dictionary is offered to each statement; Bind skips names that a
                    // statement lacks.
                    Bind(db, stmt, data);
                    while (Step(db, stmt))
                    {
                        rows.Add(ReadRow(stmt));
                    }
                }
                finally
                {
                    // The statement is finalized even when binding or stepping throws.
                    stmt.Dispose();
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns null for a text holding only whitespace or comments.
        /// </summary>
        internal static sqlite3_stmt Prepare(sqlite3 db, string sql, out string tail)
        {
            sqlite3_stmt stmt;
            int rc = raw.sqlite3_prepare_v2(db, sql, out stmt, out tail);
            if (rc != raw.SQLITE_OK)
            {
                throw SQLiteException.New((SQLite3.Result)rc, raw.sqlite3_errmsg(db).utf8_to_string());
            }
            // SQLite returns rc OK with no statement when the text holds only whitespace or
            // comments.
            if (stmt.IsInvalid)
            {
                stmt.Dispose();
                return null;
            }
            return stmt;
        }

        /// <summary>
        /// True while a row is ready, false when the statement is done.
        /// </summary>
        internal static bool Step(sqlite3 db, sqlite3_stmt stmt)
        {
            int rc = raw.sqlite3_step(stmt);
            if (rc == raw.SQLITE_ROW)
            {
                return true;
            }
            // Any other code, such as busy or a constraint failure, is an error.
            if (rc != raw.SQLITE_DONE)
            {
                throw SQLiteException.New((SQLite3.Result)rc, raw.sqlite3_errmsg(db).utf8_to_string());
            }
            return false;
        }

        internal static void Bind(sqlite3 db, sqlite3_stmt stmt, IDictionary<string, object> data)
        {
            if (data == null)
            {
                return;
            }

            foreach (KeyValuePair<string, object> item in data)
            {
                // The lookup uses the full name including its prefix, so keys must be written like
                // "@name"; 0 means the statement has no such parameter.
                int index = raw.sqlite3_bind_parameter_index(stmt, item.Key);
                if (index <= 0)
                {
                    continue;
                }

                object value = item.Value;
                int rc;
                if (value == null)
                {
                    rc = raw.sqlite3_bind_null(stmt, index);
                }
                else if (value is double || value is float || value is decimal)
                {
                    // Decimal goes through double and can lose precision.
                    rc = raw.sqlite3_bind_double(stmt, index, Convert.ToDouble(value));
                }
                else if (value is long || value is int || value is short || value is byte || value is bool || value is Enum)
                {
                    // Bool binds as 0 or 1, and an enum binds as its numeric value.
                    rc = raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(value));
                }
                else if (value is byte[])
                {
                    rc = raw.sqlite3_bind_blob(stmt, index, (byte[])value);
                }
                else if (value is DateTime)
                {
                    rc = raw.sqlite3_bind_text(stmt, index, TALRORO.Common.Util.StringUtil.DateToStringUSFormat((DateTime)value));
                }
                else
                {
                    // Any type not matched above, for example ulong or char, is stored as its
                    // ToString text.
                    rc = raw.sqlite3_bind_text(stmt, index, value.ToString());
                }

                if (rc != raw.SQLITE_OK)
                {
                    throw SQLiteException.New((SQLite3.Result)rc, raw.sqlite3_errmsg(db).utf8_to_string());
                }
            }
        }

        private static List<object> ReadRow(sqlite3_stmt stmt)
        {
            int count = raw.sqlite3_column_count(stmt);
            List<object> row = new List<object>(count);
            for (int i = 0; i < count; i++)
            {
                switch (raw.sqlite3_column_type(stmt, i))
                {
                    case raw.SQLITE_INTEGER:
                        row.Add(raw.sqlite3_column_int64(stmt, i));
                        break;
                    case raw.SQLITE_FLOAT:
                        row.Add(raw.sqlite3_column_double(stmt, i));
                        break;
                    case raw.SQLITE_TEXT:
                        row.Add(raw.sqlite3_column_text(stmt, i).utf8_to_string());
                        break;
                    case raw.SQLITE_BLOB:
                        // The blob span points into statement memory that SQLite may reuse on the
                        // next step, so it is copied into an array.
                        row.Add(raw.sqlite3_column_blob(stmt, i).ToArray());
                        break;
                    default:
                        // Reached for SQLITE_NULL columns.
                        row.Add(null);
                        break;
                }
            }
            return row;
        }
    }
}
