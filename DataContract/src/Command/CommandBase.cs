using ProtoBuf;

namespace DataContract.Command
{
    /// <summary>
    /// Subtype tags 100 to 106 identify the concrete command on the wire; changing one breaks
    /// compatibility with the service.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(EncryptionKeyMessage))]
    [ProtoInclude(101, typeof(StopTransfer))]
    [ProtoInclude(102, typeof(TransferItem))]
    [ProtoInclude(103, typeof(LockUnlockMessage))]
    [ProtoInclude(104, typeof(RefreshExplorerMessage))]
    [ProtoInclude(105, typeof(ServiceMonitoringMessage))]
    [ProtoInclude(106, typeof(LongPathMessage))]
    public class CommandBase
    {
        /// <summary>
        /// Not a ProtoMember; it is filled from the envelope by Setup.
        /// </summary>
        public string SesID { get; set; }

        public NotifyClient NotifyClient;

        public void Setup(BinaryMessage _binBaseMessage, NotifyClient _notifyClient)
        {
            this.SesID = _binBaseMessage.SesID;
            this.NotifyClient = _notifyClient;
        }
    }
}
