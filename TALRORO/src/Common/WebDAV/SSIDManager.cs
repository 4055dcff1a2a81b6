using System;
using System.Diagnostics;

namespace TALRORO.Common.WebDAV
{
    /// <summary>
    /// Windows session id of this process as text ("0".."255" in practice); the desktop app, the
    /// shell extensions and the proxy key per-session settings and addresses (127.&lt;ssid&gt;.x.y)
    /// on it. Where the platform has no sessions (Mono on Linux gives 0) it is "0".
    /// </summary>
    public class SSIDManager
    {
        private static string windowSSID;

        public static string WindowSSID
        {
            get
            {
                if (windowSSID == null)
                {
                    int id = 0;
                    try
                    {
                        using (Process p = Process.GetCurrentProcess())
                        {
                            id = p.SessionId;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    windowSSID = id.ToString();
                }
                return windowSSID;
            }
        }
    }
}
