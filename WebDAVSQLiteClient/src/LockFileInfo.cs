/*
 * Holds one lock row. LockCloudFileDB fills it by column position when reading and writes it in
 * Insert. ConvertSqlStatementToStr rewrites its three string fields in place so they can be
 * embedded in SQL text.
 */
using TALRORO.APILibrary;
using TALRORO.Common;
using TALRORO.Common.Util;
using SQLite;
using System;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Save lock info
    /// </summary>
    public class LockFileInfo
    {
        private string lockOwner;  //lock operator name
        public string LockOwner
        {
            get { return lockOwner; }
            set { lockOwner = value; }
        }

        private string lockBy;     //Who locks the file
        public string LockBy
        {
            get { return lockBy; }
            set { lockBy = value; }
        }

        private string serverPath;  //server path on client
        public string ServerPath
        {
            get { return serverPath; }
            set { serverPath = value; }
        }

        private DateTime lockTime;  //lock time
        public DateTime LockTime
        {
            get { return lockTime; }
            set { lockTime = value; }
        }

        private DateTime expirationTime; //Expire time
        public DateTime ExpirationTime
        {
            get { return expirationTime; }
            set { expirationTime = value; }
        }

        public long ParentID{ get; set; }
        public long CusID { get; set; }
        public LockFileInfo() 
        {
            CusID = 0;
        }

        /// <summary>
        /// Overwrites the fields rather than returning copies, so after Insert the caller's object
        /// holds the converted strings; the times and IDs are left unchanged.
        /// </summary>
        public void ConvertSqlStatementToStr()
        {
            ServerPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(ServerPath);
            LockBy = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(LockBy);
            LockOwner = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(LockOwner);
            return;
        }
    }
}
