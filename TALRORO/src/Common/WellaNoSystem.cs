using System;
using TALRORO.Common.Util;

namespace TALRORO.Common
{
    /// <summary>
    /// Process-wide state of the client: cloud host and scheme, the signed-in customer and
    /// session, and hooks for session and password events.
    /// </summary>
    public class WellaNoSystem
    {
        /// <summary>
        /// Settings.ini keys that, when present, replace the host and scheme given to StartApp,
        /// so a run can point every client at another cloud server without a code change.
        /// </summary>
        public const string SETTING_KEY_CLOUDHOST = "CloudHost";
        public const string SETTING_KEY_CLOUDUSESSL = "CloudUseSSL";

        private static readonly WellaNoSystem instance = new WellaNoSystem();

        public static WellaNoSystem Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Host name of the cloud web API, with an optional ":port" (no scheme).
        /// </summary>
        public string Host { get; set; }

        public bool UseSSL { get; set; }

        /// <summary>
        /// "https://Host" or "http://Host"; API paths are appended to it.
        /// </summary>
        public string UrlBase
        {
            get { return (UseSSL ? "https://" : "http://") + Host; }
        }

        public string SessionID { get; set; }

        public ICustomers Customer { get; set; }

        public bool IsShuttingDown { get; set; }

        public string username { get; set; }

        public string password { get; set; }

        /// <summary>
        /// Version or source tag of the running client.
        /// </summary>
        public string SrcID { get; set; }

        /// <summary>
        /// macOS: the shared container folder the Mac app runs in.
        /// </summary>
        public string WebDAVGoupContainerPath { get; set; }

        /// <summary>
        /// For the server rejecting the stored password: (user name, password, API status). The
        /// proxy sets it; no API call raises it.
        /// </summary>
        public Action<string, string, int> changePasswordHandler;

        /// <summary>
        /// For a logon renewing a customer's session: (customer, new session id). The proxy sets
        /// it; no API call raises it.
        /// </summary>
        public Action<ICustomers, string> UpdateCustomSessionHandler;

        /// <summary>
        /// Sets the cloud host. Settings.ini keys CloudHost and
        /// CloudUseSSL, when set, win over the values passed in.
        /// </summary>
        public void StartApp(string srcID, string host, string appID, string appKey, bool useSSL, bool startNow)
        {
            string cfgHost = DictUtil.GetValue(SETTING_KEY_CLOUDHOST);
            Host = string.IsNullOrEmpty(cfgHost) ? host : cfgHost;
            UseSSL = StringUtil.StrToBool(DictUtil.GetValue(SETTING_KEY_CLOUDUSESSL), useSSL);
            LogUtil.LogInfo(string.Format("StartApp host={0}, ssl={1}", Host, UseSSL));
        }
    }
}
