/*
 * Plain data holder with one property per column of the queue table, filled by DBQueueItem when
 * reading and supplying the values when inserting or updating. Its properties have no validation
 * or logic.
 */
using System;

namespace WebDAV.SQLiteClient
{
    public class QueueItem
    {
        private string command;
        /// <summary>
        /// CreateTime and ModifyTime are DateTime here but stored as text. DBQueueItem parses them
        /// with StringUtil.StrToDate on read and formats them with DBHelper.ToSqlDateValue on
        /// update.
        /// </summary>
        private DateTime createTime;
        private DateTime modifyTime;
        private string cloudPath;
        private string localPath;
        private long size;
        private long currentUserID;
        /// <summary>
        /// This backing field is exposed through the PathID property, which maps to the PathID
        /// column.
        /// </summary>
        private long cloudPathID;
        private int status;
        private int objType;

        public string Command
        {
            get { return command; }
            set { command = value; }
        }

        public DateTime CreateTime
        {
            get { return createTime; }
            set { createTime = value; }
        }

        public DateTime ModifyTime
        {
            get { return modifyTime; }
            set { modifyTime = value; }
        }

        public string CloudPath
        {
            get { return cloudPath; }
            set { cloudPath = value; }
        }

        public string LocalPath
        {
            get { return localPath; }
            set { localPath = value; }
        }

        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        public long CurrentUserID
        {
            get { return currentUserID; }
            set { currentUserID = value; }
        }

        public long PathID
        {
            get { return cloudPathID; }
            set { cloudPathID = value; }
        }

        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        public int ObjType
        {
            get { return objType; }
            set { objType = value; }
        }
    }
}
