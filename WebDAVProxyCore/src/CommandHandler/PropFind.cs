/*
 * Answers a WebDAV PROPFIND request with a 207 Multi-Status XML body that describes one file, or a
 * folder plus, at Depth 1, its children. Process reads the request body into instance flags, which
 * OutputWebdavFile and OutputWebdavFolder read later, so those flags must be set before the
 * listing is built. OutputFileFolderList looks the item up through storageProvider. It can split
 * large folders into pages exposed as extra folders named VirtualPage{n}_{size}, and it collects
 * child names whose paths are too long, which SendLongPathMessage reports through NotifyManager.
 * The whole body is built in memory and then sent with an explicit Content-Length.
 */
using DataContract.Command;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.Util;
using LogUtil = WebDAVProxyCore.Util.LogUtil;
using StringUtil = WebDAVProxyCore.Util.StringUtil;

namespace WebDAVProxyCore.CommandHandler
{
    /// <summary>
    /// PROPFIND cmd, to list folder
    /// </summary>
    public class PROPFIND : CommandHandlerBase
    {
        /// <summary>
        /// Set from the request body and passed to storageProvider.GetLock for every file entry; it
        /// stays false when the body is empty.
        /// </summary>
        private bool lockdiscovery;
        /// <summary>
        /// True only when the request path resolved to a virtual page folder; it selects the paged
        /// branch in OutputFileFolderList.
        /// </summary>
        private bool bContainVirtualGroupPageFolder;
        /// <summary>
        /// Read from the per-SSID data set on each request, and switched off again in
        /// OutputFileFolderList when the folder holds too few entries.
        /// </summary>
        private bool bEnableVirtualGrouping;

        /// <summary>
        /// Sets the per-request flags first, then status and headers, and writes the body only
        /// after the whole listing has been built.
        /// </summary>
        protected override void Process()
        {
            RestoreRequestPath();
            string path = _request.RequestPath;
            // A virtual page folder is listed as its real parent path; the page number is kept in
            // virtualGroupIndex so the listing offset can be computed later.
            if (Utility.TryResolveVirtualGroupPagePath(path, out string resolvedPath, out int groupIndex))
            {
                LogUtil.LogInfo("PROPFIND - Open virtual group page folder:" + path);
                virtualGroupIndex = groupIndex;
                bContainVirtualGroupPageFolder = true;
                path = resolvedPath;
            }
            bEnableVirtualGrouping = Utility.IsSupportVirtualGroupPage(_request.GetConstructDataSet(_request.WindowsSSID));
            string queryXmlData = _request.ReadWholeBodyContent();
            if (!string.IsNullOrEmpty(queryXmlData))
            {
                XmlDocument doc = new XmlDocument();
                // With a null XmlResolver, external DTDs and entities named in the client's XML
                // are not fetched while parsing.
                doc.XmlResolver = null;
                doc.LoadXml(queryXmlData);
                XmlNodeList list;
                // Each DAV property that the body does not name turns off its element in every
                // entry. With an empty body, all ret flags stay true and every property is
                // returned. The lookups match by local name within the DAV: namespace, whatever
                // prefix the client uses.
                list = doc.GetElementsByTagName("getlastmodified", "DAV:");
                if (list == null || list.Count == 0)
                {
                    retLastmodified = false;
                }
                list = doc.GetElementsByTagName("getcontentlength", "DAV:");
                if (list == null || list.Count == 0)
                {
                    retContentLength = false;
                }
                list = doc.GetElementsByTagName("creationdate", "DAV:");
                if (list == null || list.Count == 0)
                {
                    retCreationDate = false;
                }
                list = doc.GetElementsByTagName("resourcetype", "DAV:");
                if (list == null || list.Count == 0)
                {
                    retResType = false;
                }
                list = doc.GetElementsByTagName("getetag", "DAV:");
                if (list == null || list.Count == 0)
                {
                    retEtag = false;
                }
                list = doc.GetElementsByTagName("lockdiscovery", "DAV:");
                if (list == null || list.Count == 0)
                {
                    lockdiscovery = false;
                }
                else
                {
                    lockdiscovery = true;
                }
            }

            LogUtil.LogInfo("PROPFIND check path: " + path);
            _response.HttpStatusCode = 207;
            _response.HttpStatusDescription = "Multi-Status";
            _response.AddHeader("Content-Type", "text/xml");
            string fullPath = GetFullPath(path);
            _response.AddHeader("Content-Location", fullPath);

            // A 404 is returned only when the cache check for the host fails and the data set also
            // forbids offline mode.
            if (!CheckRemoteServer.IfWorkwithCache(WellaNoSystem.Instance.Host)
                && !_request.GetConstructDataSet(_request.WindowsSSID).configHelper.AllowOfflineMode)
            {
                LogUtil.LogInfo("PROPFIND:" + path + " 404, because network error.");
                _response.Output404();
                return;
            }
            string srchost = _request.SrcHost;
            string windowsSSID = _request.WindowsSSID;
            StringBuilder sbFileFolderlist = OutputFileFolderList(path, srchost, windowsSSID);
            // A null result means the item could not be found in storage.
            if (sbFileFolderlist == null)
            {
                LogUtil.LogInfo("PropFIND:" + path + " 404");
                _response.Output404();
                return;
            }
            DateTime timePropfind = DateTime.Now;
            string strXMLResp = sbFileFolderlist.ToString();
            // Content-Length counts UTF-8 bytes, not characters, so a name containing "é" adds 2
            // to the length instead of 1.
            byte[] bytes = Encoding.UTF8.GetBytes(strXMLResp);
            _response.AddHeader("Content-Length", bytes.Length.ToString());
            // The headers are written before the body bytes are sent.
            _response.OutputHeader();
            _response.Send(bytes, 0, bytes.Length);
            var timeSentPROPFIND = DateTime.Now.Subtract(timePropfind);
            LogUtil.LogInfo($"Propfind, path={path}; send to client, cost={timeSentPROPFIND.TotalMilliseconds}ms");
        }

        /// <summary>
        /// These default to true and are only ever cleared by Process, so each one controls whether
        /// its DAV element is emitted.
        /// </summary>
        private bool retLastmodified = true;
        private bool retContentLength = true;
        private bool retCreationDate = true;
        private bool retResType = true;
        private bool retEtag = true;
        /// <summary>
        /// Notify PATH excceed length limit
        /// </summary>
        private List<string> namesExceedingLimit = new List<string>();
        /// <summary>
        /// Sent together with namesExceedingLimit by SendLongPathMessage; both lists live for as
        /// long as this handler instance does.
        /// </summary>
        private List<string> pathsExceedingLimit = new List<string>();
        /// <summary>
        /// Returns null when the item is missing; otherwise returns a complete multistatus
        /// document, including its closing tag.
        /// </summary>
        private StringBuilder OutputFileFolderList(string path, string srchost = "", string windowsSSID = "")
        {
            StringBuilder sb = new StringBuilder();
            string utfhead = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            string strXMLResp = utfhead + "<D:multistatus xmlns:D=\"DAV:\" xmlns:b=\"urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/\">";
            sb.Append(strXMLResp + "\r\n");

            string queryXmlData = _request.ReadWholeBodyContent();
            if (!string.IsNullOrEmpty(queryXmlData))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(queryXmlData);
                XmlNode prop = doc.GetElementsByTagName("propfind", "DAV:").Item(0).ChildNodes.Item(0).FirstChild;
            }

            ObjItem objItem = null;
            // The drive-testing file name is answered without a storage lookup, using a made-up
            // File item with the current times and a RefTime five seconds ahead.
            if (path.EndsWith(MappedDrives.FilenameForDriveTesting, StringComparison.OrdinalIgnoreCase))
            {
                objItem = new ObjItem { ObjType = ObjItemType.File, ObjName = MappedDrives.FilenameForDriveTesting, ObjPath = path, ModifyTime = DateTime.Now, CreateTime = DateTime.Now, RefTime = DateTime.Now.AddSeconds(5) };
            }
            else
            {
                objItem = storageProvider.GetInfo(path, false);
            }
            if (objItem == null)
            {
                LogUtil.LogInfo("PropFind: could not find " + path);
                return null;
            }
            string fullPath = GetFullPath(path);
            if (objItem.ObjType == ObjItemType.File)
            {
                List<ObjItem> list = new List<ObjItem>();
                list.Add(objItem);

                // The short-form cloud path provides the parent directory that ShortenObjItemList
                // uses when names need shortening.
                string cloudFullPath = storageProvider.GetCloudFullPath(path);
                cloudFullPath = Utility.ConvertWellaNoSharePathToShortPath(cloudFullPath);
                if (ShortNamePathUtil.NeedShortenFiles(path, list))
                {
                    var parentDir = Utility.GetParentPathNormalized(cloudFullPath);
                    ShortNamePathUtil.ShortenObjItemList(list, path, parentDir);
                }
                foreach (var file in list)
                {
                    // The href of the entry is the full path of the request itself.
                    sb.Append(OutputWebdavFile(objItem, fullPath, true));
                }

                // The extension is compared case-insensitively, and RemoveLastModifiedHeader runs
                // after the entry has been written.
                if (string.Compare(System.IO.Path.GetExtension(path), ".3dm", true) == 0)
                {
                    RemoveLastModifiedHeader(path);
                }
            }
            else
            {
                // Any Depth value other than 1 returns only the folder's own entry, with no
                // children.
                int depth = StringUtil.StrToInt(_request.Headers["Depth"]);
                sb.Append(OutputWebdavFolder(objItem, fullPath));
                if (depth == 1)
                {
                    DateTime timeGetSubFileFolderList = DateTime.Now;
                    int page_size = Utility.GetVirtualGroupPageSize(_request.GetConstructDataSet(_request.WindowsSSID));
                    int virtual_group_file_count = Utility.GetVirtualGroupMinFileCount(_request.GetConstructDataSet(_request.WindowsSSID));
                    int fileCount = storageProvider.GetFileFolderCount(path);
                    // Paging stays off unless the folder has more entries than the configured
                    // minimum; for example, with a minimum of 1000 and 800 entries, grouping is
                    // disabled.
                    if (virtual_group_file_count >= fileCount)
                    {
                        bEnableVirtualGrouping = false;
                    }

                    int offset = 0;
                    if (bEnableVirtualGrouping)
                    {
                        // A page_size of 0 tells GetSubFileFolderList to return the whole folder
                        // unpaged.
                        if (fileCount <= page_size)
                        {
                            page_size = 0;
                        }
                        else if (bContainVirtualGroupPageFolder)
                        {
                            // Page n starts at (n-1)*page_size: with page_size 500, page 3 starts
                            // at offset 1000. An index below 2 or an offset past the last entry
                            // yields an empty listing, because page 1 is the parent folder itself.
                            offset = (virtualGroupIndex - 1) * page_size;
                            if (virtualGroupIndex < 2 || offset >= fileCount)
                            {
                                // This early return closes the document without running the
                                // long-path notification.
                                strXMLResp = "</D:multistatus>";
                                sb.Append(strXMLResp);
                                return sb;
                            }
                        }
                    }
                    else
                    {
                        page_size = 0;
                    }

                    // At the top level with grouping on, the offset stays 0, so only the first
                    // page_size entries are listed and the rest are reached through the virtual
                    // folders.
                    List<ObjItem> subFileFolderList = storageProvider.GetSubFileFolderList(path, bEnableVirtualGrouping, page_size, offset);
                    string cloudFullPath = Utility.ConvertWellaNoSharePathToShortPath(storageProvider.GetCloudFullPath(path));
                    if (ShortNamePathUtil.NeedShortenFiles(path, subFileFolderList))
                    {
                        ShortNamePathUtil.ShortenObjItemList(subFileFolderList, path, cloudFullPath);
                    }

                    TimeSpan timeSpan1 = DateTime.Now.Subtract(timeGetSubFileFolderList);
                    // Slow storage listings are logged only when they take longer than 2 seconds.
                    if (timeSpan1.TotalMilliseconds > 2000) // notice if performance is slow
                    {
                        LogUtil.LogPerf($"Path={path}, GetSubFileFolderList, Cost={timeSpan1.TotalMilliseconds}ms");
                    }

                    DateTime timeOutputWebdavFile = DateTime.Now;
                    // The page-folder branch neither checks path lengths nor adds virtual folders;
                    // only the top-level branch below does both.
                    if (bEnableVirtualGrouping && bContainVirtualGroupPageFolder)
                    {
                        LogUtil.LogInfo($"PROPFIND - Get sub virtual group files. Offset:{offset}, limit:{page_size}, virtualGroupIndex:{virtualGroupIndex}");
                        string objPath = "";
                        foreach (var subFile in subFileFolderList)
                        {
                            // At the root the child name is appended directly, which avoids a
                            // double slash such as "//name".
                            if (path == "/")
                            {
                                objPath = path + subFile.ObjName;
                            }
                            else
                            {
                                objPath = path + "/" + subFile.ObjName;
                            }
                            if (subFile.ObjType == ObjItemType.Folder)
                            {
                                // Folder hrefs get a trailing slash, while file hrefs do not.
                                sb.Append(OutputWebdavFolder(subFile, GetFullPath(objPath) + "/"));
                            }
                            else
                            {
                                sb.Append(OutputWebdavFile(subFile, GetFullPath(objPath), false));
                            }
                        }
                        timeSpan1 = DateTime.Now.Subtract(timeOutputWebdavFile);
                        LogUtil.LogPerf($"PROPFIND - Get sub virtual group files from {path}, Cost={timeSpan1.TotalMilliseconds}ms");
                    }
                    else
                    {
                        foreach (var subFile in subFileFolderList)
                        {
                            string objPath = "";
                            if (path == "/")
                            {
                                objPath = path + subFile.ObjName;
                            }
                            else
                            {
                                objPath = path + "/" + subFile.ObjName;
                            }
                            if (subFile.ObjType == ObjItemType.Folder)
                            {
                                sb.Append(OutputWebdavFolder(subFile, GetFullPath(objPath) + "/"));
                            }
                            else
                            {
                                sb.Append(OutputWebdavFile(subFile, GetFullPath(objPath), false));
                            }
                            // Names of children that are too long accumulate in
                            // namesExceedingLimit for SendLongPathMessage below.
                            CheckPathLengthExceedsLimit(objPath, path, subFile.ObjName, srchost, subFile.ObjType == ObjItemType.Folder);
                        }
                        // Virtual page folders are appended after the real entries, only when the
                        // folder actually spills past the first page.
                        if (bEnableVirtualGrouping && page_size > 0 && fileCount > page_size)
                        {
                            CreateVirtualGroupFolder(page_size, fileCount, path, sb);
                        }
                        timeSpan1 = DateTime.Now.Subtract(timeOutputWebdavFile);
                        LogUtil.LogPerf($"PROPFIND - Get virtual group files from {path}, Cost={timeSpan1.TotalMilliseconds}ms");
                    }

                    // Measured from the start of the output phase, so the storage listing time is
                    // not included.
                    timeSpan1 = DateTime.Now.Subtract(timeOutputWebdavFile);
                    if (timeSpan1.TotalMilliseconds > 2000) // notice if performance is slow
                    {
                        LogUtil.LogPerf($"Path={path}, StringBuilder, Cost={timeSpan1.TotalMilliseconds}ms");
                    }
                }
            }

            // After closing the document, any long names collected are reported with an empty name
            // argument.
            strXMLResp = "</D:multistatus>";
            sb.Append(strXMLResp);

            //Notify PATH excceed length limit
            SendLongPathMessage(path, "", srchost, windowsSSID);
            return sb;
        }

        /// <summary>
        /// WebDAV - Notify on application level for long path file sync
        /// </summary>
        public void SendLongPathMessage(string path, string name, string srchost, string windowsSSID, bool bFolder = false)
        {
            // Nothing is sent when both lists are empty. The lists are not cleared here, so a
            // later call on the same instance would include names gathered earlier.
            if (namesExceedingLimit.Count > 0 || pathsExceedingLimit.Count > 0)
            {
                var lpm = new LongPathMessage();
                lpm.MapPath = path;
                lpm.Name = name;
                lpm.IsFolder = bFolder;
                lpm.HostWithPort = srchost;
                lpm.NameList.AddRange(namesExceedingLimit);
                lpm.PathList.AddRange(pathsExceedingLimit);
                LogUtil.LogInfo($"Long path message: {path}, {srchost}, {name}, {bFolder}");
                // The message is sent asynchronously and addressed by the Windows SSID of the
                // request.
                NotifyManager.Instance.SendAsyncWithSSID(windowsSSID, lpm);
            }
        }

        /// <summary>
        /// Check the exceeds limit with different ways
        /// </summary>
        public void CheckPathLengthExceedsLimit(string path, string parentPath, string name, string srchost, bool bFolder)
        {
            // Files and folders are both recorded in namesExceedingLimit; only the log text
            // differs between the two branches.
            if (IsPathLengthExceedingLimit(path, name, srchost, bFolder))
            {
                //Can't use IO to check path becaur no sync file now
                if (bFolder)
                {
                    namesExceedingLimit.Add(name);
                    LogUtil.LogInfo($"[PROPFIND] - The folder path length has reached the operating system limit of 260: {path}, {srchost}, {name}, {bFolder}");
                }
                else
                {
                    namesExceedingLimit.Add(name);
                    LogUtil.LogInfo($"[PROPFIND] - The file path length has reached the operating system limit of 262: {path}, {srchost}, {name}, {bFolder}");
                }
            }
        }

        /// <summary>
        /// Name limit : https://www.driveworks.co.nz/knowledgebase/filenamelength/, for folder 248
        /// </summary>
        public bool IsNameLengthExceedingLimit(string name, bool bFolder = false)
        {
            // Empty or null names never exceed the limit. A folder name longer than 248 characters
            // exceeds it, as does any name longer than 260. A 250-character folder name returns
            // true, while a 250-character file name returns false.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            int file_nameLengthLimit = 260; //260 - driveName + network host name + schema length, appro.17.
            int folder_nameLengthLimit = 248;
            if (bFolder && name.Length > folder_nameLengthLimit)
            {
                return true;
            }

            if (name.Length > file_nameLengthLimit)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Path limit : Fdevice return PATH too long with more than 245 chars.
        /// DO NOT use IO to check PATH because no sync files at the time.
        /// </summary>
        public bool IsPathLengthExceedingLimit(string path, string name, string srchost, bool bFolder = false)
        {
            // Returns false when path or srchost is empty; srchost is only used for this guard and
            // takes no part in the length.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(srchost))
            {
                return false;
            }

            //PATH calculation
            try
            {
                int leadingCharsForHttpsLength = 2;
                int pathLengthLimit = 262; //262 - 16 - driveName + network host name + schema length, appro.17.  
                int folderLengthLimit = 260; //Folder length is related with file name length.
                // Two characters are added to the path length. A 259-character path gives 261:
                // over the folder limit of 260, but within the file limit of 262.
                int combinedPathLength = path.Length + leadingCharsForHttpsLength;
                if (bFolder)
                {
                    if (combinedPathLength > folderLengthLimit)
                    {
                        return true;
                    }
                }
                else
                {
                    if (combinedPathLength > pathLengthLimit)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The lockdiscovery element of a held lock; LOCK answers it too.
        /// </summary>
        public static string GetLockDiscovery(LockInfo lockInfo, string strFileURL)
        {
            // Builds an activelock element with depth 0, the timeout written as "Second-N", the
            // token prefixed with opaquelocktoken:, and the given URL as the lockroot. The lock
            // values are inserted as they are.
            return "<D:lockdiscovery><D:activelock><D:locktype><D:" + lockInfo.LockTypeFullName + "/></D:locktype><D:lockscope><D:" + lockInfo.LockScopeFullName + "/></D:lockscope><D:depth>0</D:depth><D:owner><D:href>" + lockInfo.LockOwner + "</D:href></D:owner><D:timeout>Second-" + lockInfo.ExpirationInSecond.ToString() + "</D:timeout><D:locktoken><D:href>opaquelocktoken:" + lockInfo.LockToken + "</D:href></D:locktoken><D:lockroot><D:href>" + strFileURL + "</D:href></D:lockroot></D:activelock></D:lockdiscovery>";
        }

        /// <summary>
        /// Writes one response element for a file. The lock is fetched once and used both for the
        /// read-only attribute and for the lockdiscovery element.
        /// </summary>
        public StringBuilder OutputWebdavFile(ObjItem file, string fileURL, bool returnLockInfo)
        {
            LockInfo lockInfo = null;
            lockInfo = storageProvider.GetLock(file.ObjPath, lockdiscovery);
            bool isAutoCadFile = false;
            string externtion = Utility.GetExtension(file.ObjPath);
            // For ".ai" files, the Win32CreationTime below reports ModifyTime instead of
            // CreateTime.
            if (!string.IsNullOrEmpty(externtion) && string.Compare(externtion, ".ai", true) == 0)
            {
                isAutoCadFile = true;
            }
            var strFileURL = Utility.EncodingURLPath(fileURL);
            StringBuilder sb = new StringBuilder();
            sb.Append("<D:response><D:href>");
            sb.Append(strFileURL);
            sb.Append("</D:href><D:propstat><D:status>HTTP/1.1 200 OK</D:status>" +
                                           "<D:prop>");
            // The Win32 time properties are left out on macOS; the access time is always the
            // current time.
            if (!SystemUtil.isMacOS)
            {
                sb.Append("<D:Win32CreationTime>");
                if (isAutoCadFile)
                {
                    sb.Append(Utility.GetGMTDateString(file.ModifyTime));
                }
                else
                {
                    sb.Append(Utility.GetGMTDateString(file.CreateTime));
                }
                sb.Append("</D:Win32CreationTime>");
                sb.Append("<D:Win32LastAccessTime>");
                sb.Append(Utility.GetGMTDateString(DateTime.Now));
                sb.Append("</D:Win32LastAccessTime>");
                sb.Append("<D:Win32LastModifiedTime>");
                sb.Append(Utility.GetGMTDateString(file.ModifyTime));
                sb.Append("</D:Win32LastModifiedTime>");
            }

            if (!SystemUtil.isMacOS)
            {
                string STR_RO = "<D:Win32FileAttributes>00000001</D:Win32FileAttributes>"; //Readonly
                // A Permission of 6 or less always marks the file read-only. Otherwise, an
                // unexpired lock on a .dwg file, or on a type that may be locked, marks it
                // read-only only for a known user whose name differs from the lock owner (compared
                // case-insensitively), so the lock holder still sees the file as writable.
                if (file.Permission <= 6)
                {
                    sb.Append(STR_RO);
                }
                else if (lockInfo != null && !lockInfo.IsExpired)
                {
                    string extension = Path.GetExtension(file.ObjName);
                    if (file.ObjName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || Utility.AllowToLockFile(extension, _request.GetConstructDataSet(_request.WindowsSSID)))
                    {
                        // The user is looked up by the request's user ID; when no user name is
                        // found, the read-only attribute is not added.
                        var constructDataSet = ConstructDataSet.GetDataSetByCustomerID(_request.ReqUserID);
                        string strUser = "";
                        if (constructDataSet != null && constructDataSet.Customer != null)
                        {
                            strUser = constructDataSet.Customer.Username;
                        }
                        if (!string.IsNullOrEmpty(strUser) && string.Compare(strUser, lockInfo.LockOwner, true) != 0)
                        {
                            LogUtil.LogInfo("PROPFIND add read only, currrent user name:" + strUser + ", lock owner:" + lockInfo.LockOwner);
                            sb.Append(STR_RO); //add read-only for other user.
                        }
                    }
                }
            }

            if (retContentLength)
            {
                sb.Append("<D:getcontentlength b:dt=\"int\">");
                sb.Append(file.ObjSize);
                sb.Append("</D:getcontentlength>");
            }

            if (retCreationDate)
            {
                sb.Append("<D:creationdate b:dt=\"dateTime.tz\">");
                sb.Append(RFCDateTime(file.CreateTime));
                sb.Append("</D:creationdate>");
            }

            if (!SystemUtil.isMacOS)
            {
                sb.Append("<D:displayname>");
                sb.Append(Utility.EncodingXMLContent(file.ObjName));
                sb.Append("</D:displayname>");
            }

            if (retEtag)
            {
                sb.Append("<D:getetag>");
                // The file ETag is the UTC tick count of ModifyTime in quotes, so it changes
                // whenever the modification time changes.
                sb.Append(string.Format("\"{0}\"", file.ModifyTime.ToUniversalTime().Ticks));
                sb.Append("</D:getetag>");
            }

            if (retLastmodified)
            {
                sb.Append("<D:getlastmodified>");
                sb.Append(Utility.GetGMTDateString(file.ModifyTime));
                sb.Append("</D:getlastmodified>");
            }

            if (retResType)
            {
                sb.Append("<D:resourcetype/>");
            }
            if (!SystemUtil.isMacOS)
            {
                sb.Append("<D:supportedlock><D:lockentry><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry><D:lockentry><D:lockscope><D:shared/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry></D:supportedlock>");
                // ishidden is 1 or 0 according to Utility.IsSystemFile, and iscollection is always
                // 0 for files.
                sb.Append("<D:ishidden b:dt=\"boolean\">" + IsSystemFile(file.ObjPath) + "</D:ishidden><D:iscollection b:dt=\"boolean\">0</D:iscollection>");
                // The lock is described whenever it is unexpired, outside macOS; whether GetLock
                // returned it depended on the lockdiscovery flag.
                if (lockInfo != null && !lockInfo.IsExpired)
                {
                    sb.Append(GetLockDiscovery(lockInfo, strFileURL));
                }
            }
            if (!SystemUtil.isMacOS)
            {
                sb.Append("<D:getcontenttype>");
                sb.Append("application/x-msdownload");
                sb.Append("</D:getcontenttype>");
            }
            sb.Append("</D:prop></D:propstat></D:response>");
            return sb;
        }

        /// <summary>
        /// Writes one response element for a folder: the content length is always 0 and the
        /// resource type is a collection.
        /// </summary>
        public StringBuilder OutputWebdavFolder(ObjItem objItem, string folderURL)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<D:response><D:href>");
            sb.Append(Utility.EncodingURLPath(folderURL));
            sb.Append("</D:href><D:propstat>" +
                "<D:status>HTTP/1.1 200 OK</D:status>" +
                "<D:prop>");
            if (retContentLength)
            {
                sb.Append("<D:getcontentlength b:dt=\"int\">");
                sb.Append("0");
                sb.Append("</D:getcontentlength>");
            }

            if (retCreationDate)
            {
                sb.Append("<D:creationdate b:dt=\"dateTime.tz\">");
                sb.Append(RFCDateTime(objItem.CreateTime));
                sb.Append("</D:creationdate>");
            }

            if (!SystemUtil.isMacOS)
            {
                sb.Append("<D:displayname>");
                sb.Append(Utility.EncodingXMLContent(objItem.ObjName));
                sb.Append("</D:displayname>");
            }

            if (retEtag)
            {
                sb.Append("<D:getetag>");
                // The base is quote + ticks + name hash + quote; its opening characters are then
                // overwritten by quote + ObjID. For ticks 1000, hash 77 and ObjID 5, the base
                // "\"100077\"" becomes "\"500077\"". string.GetHashCode is not guaranteed stable
                // across processes.
                string strTicksAndNameHash = "\"" + objItem.ModifyTime.Ticks.ToString() + objItem.ObjName.GetHashCode().ToString() + "\"";
                string str;
                if (objItem.ObjID > 0)
                {
                    str = "\"" + objItem.ObjID.ToString();
                }
                else
                {
                    // Without a positive ObjID, a random number from 0 to 99999 takes the ID's
                    // place, so the folder ETag can differ between requests.
                    Random r = new Random();
                    str = "\"" + r.Next(100000).ToString();
                }
                sb.Append(str + strTicksAndNameHash.Substring(str.Length));
                sb.Append("</D:getetag>");
            }

            if (!SystemUtil.isMacOS)
            {
                if (objItem.Permission <= 6)
                {
                    sb.Append("<D:Win32FileAttributes>00000001</D:Win32FileAttributes>"); //Readonly
                }
            }

            if (retLastmodified)
            {
                sb.Append("<D:getlastmodified b:dt=\"dateTime.rfc1123\">");
                // Folders use the RFC 1123 "r" format in UTC, with a dt attribute, whereas files
                // use GetGMTDateString.
                sb.Append(objItem.ModifyTime.ToUniversalTime().ToString("r"));
                sb.Append("</D:getlastmodified>");
            }

            if (retResType)
            {
                sb.Append("<D:resourcetype>");
                sb.Append("<D:collection/>");
                sb.Append("</D:resourcetype>");
            }
            if (!SystemUtil.isMacOS)
            {
                sb.Append("<D:supportedlock/>");
                sb.Append("<D:ishidden b:dt=\"boolean\">");
                sb.Append("0");
                sb.Append("</D:ishidden>");
                sb.Append("<D:iscollection b:dt=\"boolean\">");
                sb.Append("1");
                sb.Append("</D:iscollection>");
                sb.Append("<D:getcontenttype>");
                sb.Append("application/octet-stream");
                sb.Append("</D:getcontenttype>");
                sb.Append("<D:supportedlock><D:lockentry><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry><D:lockentry><D:lockscope><D:shared/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry></D:supportedlock>");
            }
            sb.Append("</D:prop></D:propstat>");

            sb.Append("</D:response>");
            return sb;
        }


        /// <summary>
        /// Produces the sortable UTC form yyyy-MM-ddTHH:mm:ssZ; a value with Unspecified kind is
        /// treated as local time by ToUniversalTime.
        /// </summary>
        private string RFCDateTime(DateTime dtLocal)
        {
            return dtLocal.ToUniversalTime().ToString("s") + "Z";
        }

        private string IsSystemFile(string requestPath)
        {
            return Utility.IsSystemFile(requestPath) ? "1" : "0";
        }

        /// <summary>
        /// Stays -1 until Process resolves a virtual page folder path.
        /// </summary>
        private int virtualGroupIndex = -1;

        /// <summary>
        /// Create virtual group folder for server side only
        /// </summary>
        /// <param name="page_size"></param>
        /// <param name="fileCount"></param>
        /// <param name="path"></param>
        /// <param name="sb"></param>
        public void CreateVirtualGroupFolder(int page_size, int fileCount, string path, StringBuilder sb)
        {
            // Folders cover the entries after the first page, numbered from 2. With 1200 entries
            // and a page size of 500, 700 entries remain, which gives ceil(700/500) = 2 folders:
            // VirtualPage2_500 and VirtualPage3_500. These names resolve back to pages 2 and 3 in
            // Process.
            int total = fileCount;
            int limit = page_size;
            int start = page_size;
            int groupOffset = 2;
            int remainingFiles = total - limit;
            if (remainingFiles <= 0)
            {
                LogUtil.LogInfo("PROPFIND - Skip to create virtual group folder");
                return;
            }
            LogUtil.LogInfo("PROPFIND - Create virtual group folder");

            int totalPages = (remainingFiles + start - 1) / start;

            // 创建虚拟组文件夹
            string baseFolderName = "VirtualPage";
            // One item is reused for every folder; this works because each OutputWebdavFolder call
            // turns it into text before the next change.
            ObjItem objItem = new ObjItem { ObjType = ObjItemType.Folder, ObjSize = 0, CreateTime = DateTime.UtcNow, ModifyTime = DateTime.UtcNow };
            for (int i = 0; i < totalPages; i++)
            {
                int pageNumber = groupOffset + i;
                string folderName = $"{baseFolderName}{pageNumber}_{page_size}";
                string objPath = path == "/" ? "/" + folderName : path + "/" + folderName;
                objItem.ObjName = folderName;
                objItem.ObjPath = objPath;
                sb.Append(OutputWebdavFolder(objItem, GetFullPath(objPath) + "/"));
            }
        }

        private static string ExtractParentDirectory(string cloudFullPath)
        {
            // Slashes become backslashes and trailing separators are removed: "a/b/c/" becomes
            // "a\b\c" and returns "a\b". With no separator after position 0, such as "x" or "\x",
            // the normalized string itself is returned.
            if (string.IsNullOrEmpty(cloudFullPath))
            {
                return string.Empty;
            }

            // Normalize to backslashes and drop any trailing separator.
            string normalized = cloudFullPath.Replace('/', '\\').TrimEnd('\\');
            int slashIndex = normalized.LastIndexOf('\\');
            if (slashIndex <= 0)
            {
                // No parent directory or it is the root.
                return normalized;
            }

            return normalized.Substring(0, slashIndex);
        }

        private static string EnsureDirectoryPath(string path)
        {
            // Empty input gives an empty string. Otherwise slashes become backslashes and one
            // trailing backslash is ensured: "a/b" becomes "a\b\".
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            string normalized = path.Replace('/', '\\');
            if (!normalized.EndsWith("\\"))
            {
                normalized += "\\";
            }

            return normalized;
        }
    }
}
