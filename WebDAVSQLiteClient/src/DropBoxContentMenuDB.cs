using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using TALRORO.Common.Util;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Drop box links of cloud folders, kept in the shell database table DHQDMTDropBoxFolders
    /// (one row per customer and server path), for the drop box menus.
    /// </summary>
    public class DropBoxContentMenuDB
    {
        private string tableName = "DHQDMTDropBoxFolders";
        private string DBName = "TALROROShellExtension.sqlite";
        private SQLiteConnection sqliteConnection;
        /// <summary>
        /// Reads the user's customer ID from the settings file, as the lock menus do.
        /// </summary>
        private LockCloudFileDB userInfo = new LockCloudFileDB();

        private static Object safeMultipleThreadLock = new Object();

        /// <summary>
        /// Opens (creating if missing) the shell database and the drop box table.
        /// </summary>
        public void OpenDB()
        {
            lock (safeMultipleThreadLock)
            {
                if (this.sqliteConnection != null)
                {
                    return;
                }
                try
                {
                    this.sqliteConnection = new SQLiteConnection(UtilitySQLiteCommands.GetShellDBFilePath(DBName), false);
                    new UtilitySQLiteCommands().ExecuteSQL("create table if not exists " + this.tableName + " (ServerPath nvarchar(1024) null COLLATE NOCASE, DropBoxURL nvarchar(1024) null, currentUserID numeric, primary key (currentUserID, ServerPath));", this.sqliteConnection);
                }
                catch (Exception ex)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenuDB OpenDB:" + ex.Message, false);
                }
            }
        }

        public void CloseDB()
        {
            lock (safeMultipleThreadLock)
            {
                if (this.sqliteConnection != null)
                {
                    this.sqliteConnection.Close();
                    this.sqliteConnection.Dispose();
                    this.sqliteConnection = null;
                }
            }
        }

        public string GetDropBoxURL(string localPath)
        {
            return GetDropboxInfo(localPath).Item1;
        }

        /// <summary>
        /// Item1: the folder's drop box URL or ""; Item2: show the drop box menu (a folder of a
        /// mapped drive); Item3: the path is under the share root (\\).
        /// </summary>
        public Tuple<string, bool, bool> GetDropboxInfo(string localPath)
        {
            userInfo.InitUserNameAndCusID();
            string serverPath = Directory.Exists(localPath) ? UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, userInfo.custID) : null;
            if (string.IsNullOrEmpty(serverPath))
            {
                return Tuple.Create("", false, false);
            }

            string url = "";
            OpenDB();
            try
            {
                lock (safeMultipleThreadLock)
                {
                    IDictionary<string, object> data = new Dictionary<string, object>();
                    data.Add("@currentUserID", userInfo.custID);
                    data.Add("@ServerPath", serverPath);
                    foreach (List<object> item in BaseSQLiteCommand.Execute(this.sqliteConnection.Handle,
                        "SELECT DropBoxURL FROM " + this.tableName + " WHERE currentUserID=@currentUserID AND ServerPath=@ServerPath;", data))
                    {
                        url = item[0] == null ? "" : item[0].ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenuDB GetDropboxInfo:" + ex.Message, false);
            }
            return Tuple.Create(url, true, UtilitySQLiteCommands.IsSharePath(serverPath));
        }

        /// <summary>
        /// Keeps the folder's drop box URL (made by the tray app's Create File Drop Box Link) for
        /// the readers above; replaces an older one.
        /// </summary>
        public void SetDropBoxURL(string localPath, string url)
        {
            userInfo.InitUserNameAndCusID();
            string serverPath = UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, userInfo.custID);
            if (string.IsNullOrEmpty(serverPath))
            {
                return;
            }

            OpenDB();
            try
            {
                lock (safeMultipleThreadLock)
                {
                    IDictionary<string, object> data = new Dictionary<string, object>();
                    data.Add("@currentUserID", userInfo.custID);
                    data.Add("@ServerPath", serverPath);
                    data.Add("@DropBoxURL", url);
                    BaseSQLiteCommand.Execute(this.sqliteConnection.Handle,
                        "INSERT OR REPLACE INTO " + this.tableName + " (ServerPath, DropBoxURL, currentUserID) VALUES (@ServerPath, @DropBoxURL, @currentUserID);", data);
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenuDB SetDropBoxURL:" + ex.Message, false);
            }
        }

        public bool IsPathInMappedDrive(string localPath)
        {
            userInfo.InitUserNameAndCusID();
            return UtilitySQLiteCommands.IsPathInMappedDrive(localPath, userInfo.custID);
        }
    }
}
