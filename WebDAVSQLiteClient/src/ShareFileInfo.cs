/*
 * Holds one share record and hands out two shared database objects, one for reading and one for
 * writing. ShareFileInfo carries the record's fields, and ConvertSqlStatementToStr rewrites its
 * text fields in place through UtilitySQLiteCommands. DBShareFileReaderHelper and
 * DBShareFileWriterHelper each build one DBShareFileWithOthers on first access and return that
 * same object afterwards. The reader and the writer are separate instances.
 */
using System;
using WebDAV;
using System.Security.AccessControl;

namespace WebDAV.SQLiteClient
{
    /// <summary>Share file.</summary>
    public class ShareFileInfo
    {
        public long ShareID { get; set; }
        public string ShareName { get; set; }
        public string ShareDescr { get; set; }
        public string SharePassword { get; set; }
        public long VisitNum { get; set; }
        public string CreateTime { get; set; }
        public string ModifyTime { get; set; }
        public string Users { get; set; }
        public long CatID { get; set; }
        public long SubCatID { get; set; }
        public string PricePerFile { get; set; }
        public string Searchable { get; set; }
        public long ObjID { get; set; }
        public long ObjTypeID { get; set; }
        public double PermissionID { get; set; }
        public long AccessTimes { get; set; }
        public string ShareStatus { get; set; }
        public long ShareChgNotification { get; set; }
        public string ObjPath { get; set; }
        public string Filters { get; set; }
        public long ReShare { get; set; }
        public long CreatorID { get; set; }
        public long CustomerID { get; set; }
        public string DisableComment { get; set; }
        public string ExpirationDate { get; set; }
        public long CurrentUserID { get; set; }
       
        /// <summary>
        /// Numeric properties are set to zero, which is also their default; the string properties
        /// are left null until assigned.
        /// </summary>
        public ShareFileInfo()
        {
            this.ShareID = 0;
            this.VisitNum = 0;
            this.CatID = 0;
            this.SubCatID = 0;
            this.ObjID = 0;
            this.ObjTypeID = 0;
            this.PermissionID = 0;
            this.AccessTimes = 0;
            this.ShareChgNotification = 0;
            this.ReShare = 0;
            this.CreatorID = 0;
            this.CustomerID = 0;
            this.CurrentUserID = 0;
        }

        /// <summary>
        /// Every string property goes through the helper and is reassigned in place, while numeric
        /// properties are untouched, so calling this twice applies the conversion twice.
        /// </summary>
        public void ConvertSqlStatementToStr()
        {
            ShareName = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(ShareName);
            ShareDescr = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(ShareDescr);
            SharePassword = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(SharePassword);
        
            CreateTime = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.CreateTime);
            ModifyTime = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.ModifyTime);
            Users = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.Users);
            PricePerFile = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.PricePerFile);
            Searchable = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.Searchable);
            ShareStatus = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.ShareStatus);
            ObjPath = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.ObjPath);
            Filters = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.Filters);
            DisableComment = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.DisableComment);
            ExpirationDate = UtilitySQLiteCommands.ConvertSqlStatementToStrValue(this.ExpirationDate);
        }
    }
    
    public class DBShareFileReaderHelper
    {
        /// <summary>
        /// Marked volatile because it is read outside the lock, and a thread must not see a stale
        /// null or a reference published too early.
        /// </summary>
        private static volatile DBShareFileWithOthers shareFileReader;

        private static object shareFileReaderLock = new Object();

        private DBShareFileReaderHelper()
        {
        }

        public static DBShareFileWithOthers InstanceShareFileReader
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the reader exists,
                // and the inner check stops two threads that both saw null from each building a
                // reader.
                if (shareFileReader == null)
                {
                    lock (shareFileReaderLock)
                    {
                        if (shareFileReader == null)
                        {
                            // The reader is built in a local and published only after OpenDB
                            // returns, so no caller sees an unopened reader; if OpenDB throws, the
                            // field stays null and the next access tries again.
                            DBShareFileWithOthers reader = new DBShareFileWithOthers();
                            reader.OpenDB();
                            shareFileReader = reader;
                        }
                    }
                }

                return shareFileReader;
            }

        }
    }

    public class DBShareFileWriterHelper
    {
        /// <summary>
        /// Follows the same lazy, double-checked pattern as the reader field above.
        /// </summary>
        private static volatile DBShareFileWithOthers shareFileWriter;

        private static object shareFileWriterLock = new Object();

        private DBShareFileWriterHelper()
        {
        }

        public static DBShareFileWithOthers InstanceShareFileWriter
        {
            get
            {
                if (shareFileWriter == null)
                {
                    lock (shareFileWriterLock)
                    {
                        if (shareFileWriter == null)
                        {
                            // Setup runs in this order on first access only: OpenDB, then
                            // CreateTable, then RemoveAll, and only then is the writer published.
                            // If any step throws, the field stays null and the whole sequence
                            // repeats on the next access.
                            DBShareFileWithOthers writer = new DBShareFileWithOthers();
                            writer.OpenDB();
                            writer.CreateTable();
                            writer.RemoveAll();
                            shareFileWriter = writer;
                        }
                    }
                }

                return shareFileWriter;
            }

        }
    }
}
