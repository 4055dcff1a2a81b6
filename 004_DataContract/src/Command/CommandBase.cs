using System;
using System.Linq;
using ProtoBuf;

namespace DataContract.Command
{
    /// <summary>
    /// ProtoInclude tags 100 to 105 mark which subclass is on the wire; changing or reusing one
    /// breaks messages already exchanged with the other side.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(EncryptionKeyMessage))]
    [ProtoInclude(101, typeof(StopTransfer))]
    [ProtoInclude(102, typeof(TransferItem))]
    [ProtoInclude(103, typeof(LockUnlockMessage))]
    [ProtoInclude(104, typeof(RefreshExplorerMessage))]
    [ProtoInclude(105, typeof(ServiceMonitoringMessage))]
    public class CommandBase
    {
        /// <summary>
        /// SesID has no ProtoMember, so it is not serialized; the receiver fills it through Setup.
        /// </summary>
        public string SesID { get; set; }

        /// <summary>
        /// Takes the session id from a binary message
        /// and assigns a NotifyClient as the operation's callback.
        /// </summary>
        /// <param name="_binBaseMessage"></param>
        /// <param name="_notifyClient"></param>
        public void Setup(BinaryMessage _binBaseMessage, NotifyClient _notifyClient)
        {
            this.SesID = _binBaseMessage.SesID;
            this.NotifyClient = _notifyClient;
        }

        /// <summary>
        /// Client to notify
        /// </summary>
        public NotifyClient NotifyClient;
    }

    /// <summary>
    /// To send progress from server to client
    /// </summary>
    [ProtoContract]
    public class TransferItem : CommandBase
    {
        /// <summary>
        /// Transfer item id
        /// </summary>
        [ProtoMember(2)]
        public string TransferItemID { get; set; }

        /// <summary>
        /// Object name
        /// </summary>
        [ProtoMember(3)]
        public string ObjName { get; set; }

        /// <summary>
        /// Object Path
        /// </summary>
        [ProtoMember(4)]
        public string ObjPath { get; set; }

        /// <summary>
        /// Object size
        /// </summary>
        [ProtoMember(5)]
        public long ObjSize { get; set; }

        /// <summary>
        /// Transferred size
        /// </summary>
        [ProtoMember(6)]
        public long ObjDoneSize { get; set; }

        /// <summary>
        /// Action name
        /// </summary>
        [ProtoMember(7)]
        public TransferAction Action { get; set; }

        /// <summary>
        /// Action progress
        /// </summary>
        [ProtoMember(8)]
        public double Precentage { get; set; }

        /// <summary>
        /// Action speed
        /// </summary>
        [ProtoMember(9)]
        public string Speed { get; set; }

        /// <summary>
        /// Transfer status
        /// </summary>
        [ProtoMember(10)]
        public int Status { get; set; }

        /// <summary>
        /// Transfer message
        /// </summary>
        [ProtoMember(11)]
        public string Message { get; set; }

        /// <summary>
        /// TransferTime 
        /// </summary>
        [ProtoMember(12)]
        public DateTime TransferTime
        {
            get { return this._transferTime; }
            set { this._transferTime = value; }
        }

        /// <summary>
        /// TransferTime 
        /// </summary>
        DateTime _transferTime = DateTime.Now;

        /// <summary>
        /// Remaining time 
        /// </summary>
        [ProtoMember(13)]
        public long RemainingTime { get; set; }


    }

    [ProtoContract]
    public class EncryptionKeyMessage : CommandBase
    {
        [ProtoMember(1)]
        public string FileName { get; set; }

        [ProtoMember(2)]
        public string NewKey { get; set; }

        [ProtoMember(3)]
        public string Result { get; set; }

        [ProtoMember(4)]
        public int Action { get; set; }
    }

    [ProtoContract]
    public class RefreshExplorerMessage : CommandBase
    {
        [ProtoMember(1)]
        public string Message { get; set; }

        [ProtoMember(2)]
        public string ServerPath { get; set; }

        [ProtoMember(3)]
        public string Host { get; set; }

        [ProtoMember(4)]
        public bool IsRefreshPathList { get; set; }
    }

    [ProtoContract]
    public class ServiceMonitoringMessage : CommandBase
    {
        [ProtoMember(1)]
        public string processIDs { get; set; }

        [ProtoMember(2)]
        public string ServerPaths { get; set; }

    }

    /// <summary>
    /// Stop action defination
    /// </summary>
    [ProtoContract]
    public enum StopAction
    {
        Stop = 0,
        Pause = 1,
        Resume = 2
    }

    /// <summary>
    /// Transfer action
    /// </summary>
    [ProtoContract]
    public enum TransferAction
    {
        Upload = 0,
        Download = 1,
        Delete = 2,
        Copy = 3,
        Move = 4,
        Lock = 5,
        Unlock = 6,
        /// <summary>
        /// Values without an explicit number follow on from Unlock, so PROPFIND is 7 and
        /// CheckIfLockedFileIsClosed is 17; inserting a member shifts every later value sent over
        /// the wire.
        /// </summary>
        PROPFIND,
        Error,
        Warning,
        LockByOther,
        UnlockByOther,
        LockOwner,
        UnlockOwner,
        NeedReopenFile,
        ShowOverwriteMessage,
        ErrorPasswordMessage,
        CheckIfLockedFileIsClosed
    }
}
