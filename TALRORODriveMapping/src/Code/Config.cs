using System;
using System.Reflection;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Build and host settings of the tray app. The cloud host comes from Settings.ini
    /// (CloudHost, CloudUseSSL) when set, else the product host; tests may set SecureUrlBase
    /// before APIUtil is first used.
    /// </summary>
    public static class Config
    {
        private const string DefaultHost = "www.wellano.com";
        private static string _secureUrlBase;

        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>
        /// Set at start from Settings.ini "IsReseller".
        /// </summary>
        public static bool IsResellerVersion { get; set; }

        /// <summary>
        /// Scheme and host of the cloud API, e.g. "https://www.wellano.com".
        /// </summary>
        public static string SecureUrlBase
        {
            get
            {
                if (_secureUrlBase == null)
                {
                    string host = DictUtil.GetValue(WellaNoSystem.SETTING_KEY_CLOUDHOST);
                    bool useSSL = TALRORO.Common.Util.StringUtil.StrToBool(DictUtil.GetValue(WellaNoSystem.SETTING_KEY_CLOUDUSESSL), true);
                    _secureUrlBase = (useSSL ? "https://" : "http://") + (string.IsNullOrEmpty(host) ? DefaultHost : host);
                }
                return _secureUrlBase;
            }
            set { _secureUrlBase = value; }
        }

        /// <summary>
        /// Host (no scheme) that answers getresellerinfo: the API host.
        /// </summary>
        public static string BasicHostVosibiz
        {
            get { return new Uri(SecureUrlBase).Authority; }
        }

        /// <summary>
        /// A host without SSL is a test host: its URLs keep http.
        /// </summary>
        public static bool IsTestHost
        {
            get { return SecureUrlBase.StartsWith("http://", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
