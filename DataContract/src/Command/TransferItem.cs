/*
 * Progress record for one transfer: item ID, object name, path, total and done sizes, action,
 * percentage, speed text, numeric status, message, time and remaining time. TransferAction lists
 * the operations and notices that both this class and LockUnlockMessage carry. TransferStatus and
 * TransferItemStatus give named values for Status.
 */
using System;
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class TransferItem : CommandBase
    {
        /// <summary>
        /// Tags here start at 2. The tag numbers, not the property order, fix the wire layout, so
        /// an existing number must not be reused for another property.
        /// </summary>
        [ProtoMember(2)]
        public string TransferItemID { get; set; }

        [ProtoMember(3)]
        public string ObjName { get; set; }

        [ProtoMember(4)]
        public string ObjPath { get; set; }

        [ProtoMember(5)]
        public long ObjSize { get; set; }

        [ProtoMember(6)]
        public long ObjDoneSize { get; set; }

        [ProtoMember(7)]
        public TransferAction Action { get; set; }

        [ProtoMember(8)]
        public double Precentage { get; set; }

        [ProtoMember(9)]
        public string Speed { get; set; }

        [ProtoMember(10)]
        public int Status { get; set; }

        [ProtoMember(11)]
        public string Message { get; set; }

        private DateTime _transferTime = DateTime.Now;
        [ProtoMember(12)]
        public DateTime TransferTime
        {
            get { return _transferTime; }
            set { _transferTime = value; }
        }
        [ProtoMember(13)]
        public long RemainingTime { get; set; }
    }

    [ProtoContract]
    public enum TransferAction
    {
        /// <summary>
        /// Values are implicit from 0 (Upload = 0, Download = 1, PROPFIND = 7, Unknown = 35).
        /// Inserting or reordering members shifts every later number, while appending keeps
        /// existing numbers intact.
        /// </summary>
        Upload,
        Download,
        Delete,
        Copy,
        Move,
        Lock,
        Unlock,
        PROPFIND,//将Browse改为PROPFIND
        Error,
        Warning,
        LockByOther,
        UnlockByOther,
        LockOwner,
        UnlockOwner,
        NeedReopenFile,
        ShowOverwriteMessage,
        ErrorPasswordMessage,
        CheckIfLockedFileIsClosed,
        DETECT_CLOUD_FILE_MODIFIED,
        SECURITY_ENCRYPT,
        SECURITY_INFOLDER_UNLOCK,
        NEW_CLOUD_BOX,
        NEW_CLOUD_FOLDER,
        RENAME_BOX,
        RENAME_FOLDER,
        DELETE_BOX,
        DELETE_FOLDER,
        MOVE_FOLDER,
        UploadResume,
        DownloadResume,
        ClearResume,
        CopyComplete,
        MoveComplete,
        DeleteComplete,
        RetryAuthorize,
        Unknown
    }

    /// <summary>
    /// Values of TransferItem.Status.
    /// </summary>
    public enum TransferItemStatus
    {
        /// <summary>
        /// None has value 0, the default of a Status that was never set.
        /// </summary>
        None
    }

    public static class TransferStatus
    {
        /// <summary>
        /// Plain int constant compared with TransferItem.Status, separate from the
        /// TransferItemStatus enum.
        /// </summary>
        public const int PROCESSING = 1;
    }
}
