/*
 * Envelope for one command, with an optional session ID for matching replies and a fresh GUID as
 * message ID.
 */
using System;
using ProtoBuf;

namespace DataContract
{
    [ProtoContract]
    public class BinaryMessage
    {
        [ProtoMember(1)]
        public Command.CommandBase Command;

        [ProtoMember(3)]
        public string MessageID { get; set; }

        [ProtoMember(4)]
        public string SesID;

        public BinaryMessage()
        {
            MessageID = Guid.NewGuid().ToString();
        }
    }
}
