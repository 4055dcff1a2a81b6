using System;

namespace WebDAVProxyCore.Command
{
    /// <summary>
    /// Messages from the proxy to its host app; "Terminate" asks the Mac app to quit and restart.
    /// </summary>
    public class COMMANDHUB
    {
        public static Action<string> GetMsgFromProxyDelegate;
    }
}
