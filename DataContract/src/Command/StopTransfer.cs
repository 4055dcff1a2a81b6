/*
 * Command naming a transfer by ID, with a stop, pause or resume action and a time that defaults to
 * creation.
 */
using System;
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class StopTransfer : CommandBase
    {
        [ProtoMember(1)]
        public string TransferItemID { get; set; }

        [ProtoMember(2)]
        public StopAction TransStopAct { get; set; }
        
        private DateTime _transferTime = DateTime.Now;
        [ProtoMember(3)]
        public DateTime TransferTime
        {
            get { return _transferTime; }
            set { _transferTime = value; }
        }
    }

    [ProtoContract]
    public enum StopAction
    {
        /// <summary>
        /// Values are Stop = 0, Pause = 1, Resume = 2, so reordering changes the numbers.
        /// </summary>
        Stop,
        Pause,
        Resume
    }
}
