using System.Collections.Generic;
using ProtoBuf;

namespace DataContract.Command
{
    /// <summary>
    /// Tells the client which names and paths under MapPath on HostWithPort exceed the path length
    /// limit.
    /// </summary>
    [ProtoContract]
    public class LongPathMessage : CommandBase
    {
        [ProtoMember(1)]
        public string MapPath { get; set; }

        [ProtoMember(2)]
        public string Name { get; set; }

        [ProtoMember(3)]
        public bool IsFolder { get; set; }

        [ProtoMember(4)]
        public string HostWithPort { get; set; }

        [ProtoMember(5)]
        public List<string> NameList { get; set; } = new List<string>();

        [ProtoMember(6)]
        public List<string> PathList { get; set; } = new List<string>();
    }
}
