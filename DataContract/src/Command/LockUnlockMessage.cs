/*
 * Lock or unlock notice with label names and details, UNC and server paths, file owner and lock
 * holder. It also carries three timestamps that start at the construction time. Its Action reuses
 * the TransferAction enum.
 */
using System;
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class LockUnlockMessage : CommandBase
    {
        [ProtoMember(1)]
        public string Message { get; set; }

        [ProtoMember(2)]
        public TransferAction Action { get; set; }

        [ProtoMember(3)]
        public string LableNames { get; set; }

        [ProtoMember(4)]
        public string LabelDetails { get; set; }

        [ProtoMember(5)]
        public string UNCPath { get; set; }

        [ProtoMember(6)]
        public string ServerPath { get; set; }

        [ProtoMember(7)]
        public string FileOwner { get; set; }

        [ProtoMember(8)]
        public string LockedBy { get; set; }

        /// <summary>
        /// Tags 9 and 10 sit on the private backing fields, while tag 11 sits on the TimeStamp
        /// property. The getters return those same fields, so moving an attribute between field and
        /// property must keep its number.
        /// </summary>
        [ProtoMember(9)]
        DateTime _lockTime = DateTime.Now;
        public DateTime LockTime
        {
            get { return _lockTime; }
            set { _lockTime = value; }
        }

        [ProtoMember(10)]
        DateTime _expirationTime = DateTime.Now;
        public DateTime ExpirationTime
        {
            get { return _expirationTime; }
            set { _expirationTime = value; }
        }

        DateTime _timeStamp = DateTime.Now;
        [ProtoMember(11)]
        public DateTime TimeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }
    }
}
