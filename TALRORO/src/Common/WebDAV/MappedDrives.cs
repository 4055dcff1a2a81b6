using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TALRORO.Common.Util;

namespace TALRORO.Common.WebDAV
{
    /// <summary>
    /// Read side of the mapped-drive records the desktop app writes:
    /// {cache root}\Data\{customerID}DriveRecord.xml (with a ".bak" copy), format
    /// /Drives/Drive/{DriveLetter, DriveName, CloudPath, DriveURL, DriveType}.
    /// </summary>
    public class MappedDrives
    {
        /// <summary>
        /// Name of the file the desktop app probes to test a freshly mapped drive; the proxy
        /// answers it without a cloud lookup.
        /// </summary>
        public const string FilenameForDriveTesting = "WellaNoMappedDriveTest.txt";

        /// <summary>
        /// Record file of the customer in WellaNoSystem.Instance.Customer; null without one.
        /// </summary>
        public static string GetRecordFilePath()
        {
            ICustomers customer = WellaNoSystem.Instance.Customer;
            if (customer == null)
                return null;
            return Path.Combine(Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Data"), customer.CustomerID + "DriveRecord.xml");
        }

        /// <summary>
        /// Drives of the current customer. A missing, unreadable or empty record falls back to
        /// its ".bak" copy; with neither the list is empty.
        /// </summary>
        public static IEnumerable<DirInfo> ReadXML()
        {
            string path = GetRecordFilePath();
            if (path == null)
                return new List<DirInfo>();
            List<DirInfo> drives = ReadFile(path);
            if (drives.Count == 0)
                drives = ReadFile(path + ".bak");
            return drives;
        }

        private static List<DirInfo> ReadFile(string path)
        {
            List<DirInfo> driveList = new List<DirInfo>();
            if (!File.Exists(path))
                return driveList;
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(path);
            }
            catch (Exception e)
            {
                LogUtil.LogError(e.Message + ", drive record=" + path);
                return driveList;
            }

            foreach (XmlNode node in doc.SelectNodes("/Drives/Drive"))
            {
                driveList.Add(new DirInfo
                {
                    driveLetter = node.SelectSingleNode("DriveLetter")?.InnerText ?? "",
                    driveName = node.SelectSingleNode("DriveName")?.InnerText ?? "",
                    cloudPath = node.SelectSingleNode("CloudPath")?.InnerText ?? ""
                });
            }
            return driveList;
        }
    }
}
