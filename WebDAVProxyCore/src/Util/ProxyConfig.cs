/*
 * Supplies the web host name and base URLs derived from the current UI culture, plus the running
 * assembly's version.
 */
using System;
using System.Reflection;
using System.Globalization;

namespace WebDAVProxyCore.Util
{
    public class ProxyConfig
    {
        public static bool IsResellerVersion = false;
        public static string BasicHostSelviria = "selviria.example";
        public static string BasicHost = "wellano.example";
        public static string Version
        {
            get
            {
                // The executing assembly's four-part version, as text.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public static string Host
        {
            get
            {
                string host = "www.";
                switch (System.Globalization.CultureInfo.CurrentUICulture.Name.ToLower())
                {
                    case "zh-cn":
                        //CHS
                        break;
                    case "es-es":
                        //ESP
                        host = "spanish.";
                        break;
                }
                return host + BasicHost;
            }
        }

        /// <summary>
        /// A static field computed once when the class is first used, relying on BasicHost being
        /// declared above it because static fields initialise in textual order. Later culture
        /// changes do not reach it, while SecureUrlBase reads Host on each call.
        /// </summary>
        public static string UrlBase = "http://" + Host;

        public static string SecureUrlBase
        {
            get
            {
                if (IsTestHost)
                {
                    return UrlBase;
                }
                return "https://" + Host;
            }
        }

        public static bool IsTestHost
        {
            get
            {
                if (Host.StartsWith("192.168."))
                {
                    return true;
                }
                return false;
            }
        }
    }
}
