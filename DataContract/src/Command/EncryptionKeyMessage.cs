/*
 * Command carrying a file name, a new key, a result string and an integer action code, as protobuf
 * subtype 100.
 */
using System;
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class EncryptionKeyMessage : CommandBase
    {
        [ProtoMember(1)]
        public string FileName {get; set;}

        [ProtoMember(2)]
        public string NewKey {get; set;}

        [ProtoMember(3)]
        public string Result {get; set;}

        [ProtoMember(4)]
        public int Action { get; set; }
    }
}
