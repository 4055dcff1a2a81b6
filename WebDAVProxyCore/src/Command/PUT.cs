namespace WebDAVProxyCore.Command
{
    /// <summary>
    /// Old-engine PUT: relays the upload byte for byte to the upstream WebDAV server. The Mac
    /// hosts use it for its system-file rule (IsSystemFile).
    /// </summary>
    public class PUT : CommandBase
    {
        protected override void Process()
        {
            RelayRequest(false);
        }
    }
}
