using System;
using TALRORO.Common;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Facts about the running host: operating system, shutdown state, the upstream host of the
    /// old engine and the settings hook the service sets.
    /// </summary>
    public class SystemUtil
    {
        public static bool isWindowsOS = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Mono reports macOS as Unix; the system folder tells the two apart.
        /// </summary>
        public static bool isMacOS = Environment.OSVersion.Platform == PlatformID.MacOSX
            || (Environment.OSVersion.Platform == PlatformID.Unix && System.IO.Directory.Exists("/System/Library/CoreServices"));

        public static bool IsShuttingDown
        {
            get { return WellaNoSystem.Instance.IsShuttingDown; }
        }

        /// <summary>
        /// Host of the upstream WebDAV server (old engine): the cloud host.
        /// </summary>
        public static string Host
        {
            get { return WellaNoSystem.Instance.Host; }
        }

        /// <summary>
        /// Settings source set by the host process; DictUtil reads through it.
        /// </summary>
        public static IDictUtil DictUtil { get; set; }
    }
}
