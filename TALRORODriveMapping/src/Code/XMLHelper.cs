/*
 * Stores the current customer's list of mapped drives as an XML file named after the customer ID
 * in the cache's Data folder, and keeps a .bak copy beside it as a fallback. WriteXML writes every
 * named drive and grants access to three accounts. It refreshes the copy only when the written
 * file holds as many Drive nodes as the list it was given. ReadXML turns Drive nodes back into
 * DirInfo objects and falls back to the copy when the file is missing or has no drives; reading
 * from the copy also restores it over the main file.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Security.AccessControl;
using System.Security.Principal;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code.WebDAV;
using System.Xml;
using System.Linq;
using System.Text;

namespace TALRORO.DriveMapping.Code
{

    public class XMLHelper
    {

        /// <summary>
        /// Creates the Data folder if needed and returns &lt;cache
        /// root&gt;\Data\&lt;CustomerID&gt;DriveRecord.xml, e.g. customer 42 gives
        /// 42DriveRecord.xml. WebDAVSystem's current customer must be set.
        /// </summary>
        public static string XMLDataPath()
        {
            var customerId = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString();

            string webDAVCacheDir = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Data");
            if (!Directory.Exists(webDAVCacheDir))
            {
                Directory.CreateDirectory(webDAVCacheDir);
            }
            webDAVCacheDir = Path.Combine(webDAVCacheDir, $"{customerId}DriveRecord.xml");
            return webDAVCacheDir;
        }

        /// <summary>
        /// Returns every .xml file under the Data folder and its subfolders, or null when the
        /// folder is missing or the listing throws, so callers must check for null.
        /// </summary>
        public static string[] XMLDataPathList()
        {
            string webDAVCacheDir = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Data");
            if (!Directory.Exists(webDAVCacheDir))
            {
                return null;
            }

            string[] Files = null;
            try
            {
                Files = Directory.GetFiles(webDAVCacheDir, "*.xml", SearchOption.AllDirectories);

            }
            catch (Exception)
            {

            }

            return Files;
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <returns></returns>
        public static List<DirInfo> ReadXML(string readingPath = "")
        {
            string path = "";
            List<DirInfo> driveList = new List<DirInfo>();
            // An empty argument selects the current customer's file.
            if (string.IsNullOrEmpty(readingPath))
            {
                path = XMLDataPath();
            }
            else
            {
                path = readingPath;
            }
            if (!System.IO.File.Exists(path))
            {
                LogUtil.LogError("ReadXML(), config file does not exist; config file path=" + path);
                // When the file is missing, the copy at path + ".bak" is read instead.
                return ReadBakXML(path);
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(path);

            }
            catch (Exception e)
            {
                LogUtil.LogError(e.Message + " " + e.StackTrace + ",  config file path=" + path);
                // A file that exists but fails to load gives an empty list, and the backup is not
                // tried in that case.
                return new List<DirInfo>();
            }

            var nodes = doc.SelectNodes("/Drives/Drive");


            foreach (XmlNode node in nodes)
            {
                string driveLetter = node.SelectSingleNode("DriveLetter")?.InnerText;
                string driveName = node.SelectSingleNode("DriveName")?.InnerText;
                string cloudPath = node.SelectSingleNode("CloudPath")?.InnerText;
                string driveURL = node.SelectSingleNode("DriveURL")?.InnerText;
                string driveType = node.SelectSingleNode("DriveType")?.InnerText;
                var dirInfo = new DirInfo();
                // Missing child elements become empty strings, so none of these DirInfo fields is
                // set to null here.
                dirInfo.driveLetter = driveLetter == null ? "" : driveLetter;
                dirInfo.driveName = driveName == null ? "" : driveName;
                dirInfo.cloudPath = cloudPath == null ? "" : cloudPath;
                dirInfo.driveURL = driveURL == null ? "" : driveURL;
                // Any DriveType other than exactly "WebDAV", including a missing one, is read as
                // Subst.
                dirInfo.driveType = driveType == "WebDAV"
                    ? DirInfo.DirType.WebDAV
                    : DirInfo.DirType.Subst;
                // The customer ID comes from the current customer and not from the file, so
                // reading another customer's file found by XMLDataPathList still stamps the
                // current ID.
                dirInfo.customerID = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString();
                driveList.Add(dirInfo);
            }

            // A file that loads but has no Drive nodes is handled like a missing one, and the
            // backup is tried.
            if (driveList.Count == 0)
            {
                return ReadBakXML(path);
            }

            return driveList;
        }

        /// <summary>
        /// 写入配置文件
        /// </summary>
        /// <param name="driveList"></param>
        /// <returns></returns>
        public static bool WriteXML(List<DirInfo> driveList)
        {
            try
            {
                string path = XMLDataPath();
                // XmlTextWriter overwrites the file. Any exception in this method makes it return
                // false; otherwise it returns true.
                XmlTextWriter t = new XmlTextWriter(path, Encoding.UTF8);
                t.WriteStartDocument();
                t.WriteStartElement("Drives");

                foreach (var drive in driveList)
                {
                    // Drives with an empty name are left out of the file but still count in
                    // driveList.Count passed to SaveXMBak, so any such drive makes the counts
                    // differ and the backup is not refreshed on that write.
                    if (!string.IsNullOrEmpty(drive.driveName))
                    {

                        t.WriteStartElement("Drive");
                        t.WriteElementString("DriveLetter", drive.driveLetter);
                        t.WriteElementString("DriveName", drive.driveName);
                        t.WriteElementString("CloudPath", drive.cloudPath);
                        t.WriteElementString("DriveURL", drive.driveURL);
                        // The enum name is written, and ReadXML maps it back: "WebDAV" to WebDAV,
                        // anything else to Subst.
                        t.WriteElementString("DriveType", drive.driveType.ToString());


                        t.WriteEndElement();
                    }
                }

                t.Flush();
                t.Close();
                // These steps run after the writer is closed because SaveXMBak reloads the file
                // from disk.
                SetPriviligeForXML(path);
                SaveXMBak(path, driveList.Count);
            }
            catch (Exception e)
            {
                LogUtil.LogError(e.Message + " --- " + e.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reloads the file just written and copies it to path + ".bak" only when its Drive node
        /// count equals count; e.g. count 3 with 3 nodes replaces the backup, while 2 nodes leaves
        /// the old one. Every error is logged and swallowed.
        /// </summary>
        private static void SaveXMBak(string path, int count)
        {
            try
            {
                var bakPath = path + ".bak";
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.Load(path);

                }
                catch (Exception e)
                {
                    LogUtil.LogError(e.Message + " " + e.StackTrace + ",  config file path=" + path);
                    return;
                }

                var nodes = doc.SelectNodes("/Drives/Drive");

                if (nodes.Count == count)
                {

                    try
                    {
                        if (System.IO.File.Exists(bakPath))
                        {
                            // The old backup is removed first because File.Copy without the
                            // overwrite flag fails when the destination already exists.
                            FileSystemUtil.DeleteFile(bakPath);
                        }
                        if (System.IO.File.Exists(path))
                        {
                            System.IO.File.Copy(path, bakPath);
                        }
                        LogUtil.LogInfo(string.Format("Successfully saved a copy of {0}. Drive count={1}",
                            path,
                            count));
                    }
                    catch (Exception e)
                    {
                        LogUtil.LogError(e.Message + " --- " + e.StackTrace);
                    }

                }
            }
            catch (Exception e)
            {
                LogUtil.LogError(e.Message + " --- " + e.StackTrace);
            }
        }

        /// <summary>
        /// Reads path + ".bak" with the same field rules as ReadXML. If it holds at least one
        /// drive, the main file is replaced by a copy of it; an unreadable backup gives an empty
        /// list.
        /// </summary>
        private static List<DirInfo> ReadBakXML(string path)
        {
            List<DirInfo> driveList = new List<DirInfo>();
            var bakPath = path + ".bak";
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(bakPath);

            }
            catch (Exception e)
            {
                LogUtil.LogError(e.Message + " " + e.StackTrace + ",  config file path=" + bakPath);
                return new List<DirInfo>();
            }

            var nodes = doc.SelectNodes("/Drives/Drive");

            if (nodes.Count > 0)
            {
                foreach (XmlNode node in nodes)
                {
                    string driveLetter = node.SelectSingleNode("DriveLetter")?.InnerText;
                    string driveName = node.SelectSingleNode("DriveName")?.InnerText;
                    string cloudPath = node.SelectSingleNode("CloudPath")?.InnerText;
                    string driveURL = node.SelectSingleNode("DriveURL")?.InnerText;
                    string driveType = node.SelectSingleNode("DriveType")?.InnerText;
                    var dirInfo = new DirInfo();
                    dirInfo.driveLetter = driveLetter == null ? "" : driveLetter;
                    dirInfo.driveName = driveName == null ? "" : driveName;
                    dirInfo.cloudPath = cloudPath == null ? "" : cloudPath;
                    dirInfo.driveURL = driveURL == null ? "" : driveURL;
                    dirInfo.driveType = driveType == "WebDAV"
                        ? DirInfo.DirType.WebDAV
                        : DirInfo.DirType.Subst;
                    dirInfo.customerID = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString();
                    driveList.Add(dirInfo);
                }

                // The delete and copy are not inside a try here, so a failure in File.Copy
                // propagates to the caller of ReadXML.
                FileSystemUtil.DeleteFile(path);
                System.IO.File.Copy(bakPath, path);
                LogUtil.LogInfo(string.Format("Successfully read data from the copy of {0}. Drive count={1}",
                    path,
                    nodes.Count));
                return driveList;
            }
            return driveList;
        }

        /// <summary>
        /// Adds a FullControl allow rule on the file for each of the three APIUtil accounts; a
        /// failure is logged and does not make WriteXML return false.
        /// </summary>
        private static void SetPriviligeForXML(string xmlPath)
        {
            try
            {
                Singleton<APIUtil>.Instance.AddFileSecurity(xmlPath,
                    APIUtil.LOCALSERVICEACCOUNT,
                          FileSystemRights.FullControl,
                          AccessControlType.Allow);

                Singleton<APIUtil>.Instance.AddFileSecurity(xmlPath,
                    APIUtil.USERACCOUNT,
                          FileSystemRights.FullControl,
                          AccessControlType.Allow);

                Singleton<APIUtil>.Instance.AddFileSecurity(xmlPath,
               APIUtil.BUILDINUSERACCOUNT,
                     FileSystemRights.FullControl,
                     AccessControlType.Allow);
            }
            catch (Exception e)
            {
                LogUtil.LogError(e.Message + " --- " + e.StackTrace);
            }
        }
    }
}
