using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    /// <summary>
    /// Connects and disconnects a network drive as "net use" does (WNetAddConnection2 /
    /// WNetCancelConnection2). An empty LocalDrive connects the share without a letter.
    /// </summary>
    public class NetworkDriveHelper
    {
        private const int RESOURCETYPE_DISK = 0x1;
        private const int CONNECT_UPDATE_PROFILE = 0x1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        /// <summary>
        /// The letter ("Z" or "Z:"), or "" for none.
        /// </summary>
        public string LocalDrive { get; set; }
        /// <summary>
        /// The share, e.g. "http://127.1.0.3:40961/path".
        /// </summary>
        public string ShareName { get; set; }
        /// <summary>
        /// Mapping: drop a connection that holds the letter first. Unmapping: close open files.
        /// </summary>
        public bool Force { get; set; }
        /// <summary>
        /// Restore the drive at next logon.
        /// </summary>
        public bool Persistent { get; set; }

        private string LocalName
        {
            get { return string.IsNullOrEmpty(LocalDrive) ? null : LocalDrive.Substring(0, 1) + ":"; }
        }

        /// <summary>
        /// Throws Win32Exception with the system's error on failure.
        /// </summary>
        public void MapDrive()
        {
            if (Force && LocalName != null)
                WNetCancelConnection2(LocalName, CONNECT_UPDATE_PROFILE, true);
            var resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpLocalName = LocalName, lpRemoteName = ShareName };
            int result = WNetAddConnection2(resource, null, null, Persistent ? CONNECT_UPDATE_PROFILE : 0);
            if (result != 0)
                throw new Win32Exception(result);
        }

        public void UnMapDrive()
        {
            int result = WNetCancelConnection2(LocalName ?? ShareName, Persistent ? CONNECT_UPDATE_PROFILE : 0, Force);
            if (result != 0)
                throw new Win32Exception(result);
        }
    }
}
