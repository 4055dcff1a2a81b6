using System;

namespace TALRORO.APILibrary
{
    /// <summary>
    /// Values every API request sends as headers (User-Agent, x-os, x-dotnetversion). The app
    /// sets XOS and XDotNetVersion at start.
    /// </summary>
    public class APIConfig
    {
        public static string UserAgent = "WebDAV Drive Client";
        public static string XOS = Environment.OSVersion.ToString();
        public static string XDotNetVersion = Environment.Version.ToString();
    }
}
