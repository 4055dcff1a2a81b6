/*
 * Command carrying process IDs and server paths, each as one string; protobuf subtype 105.
 */
using ProtoBuf;

namespace DataContract.Command
{
    [ProtoContract]
    public class ServiceMonitoringMessage : CommandBase
    {
        [ProtoMember(1)]
        public string processIDs { get; set; }

        [ProtoMember(2)]
        public string ServerPaths { get; set; }
    }
}
