/*
 * Handles WebDAV PROPPATCH by applying the Win32 creation time, modify time and hidden attribute
 * from the request XML to a cloud file, then answers with a 207 multistatus. Only the first
 * DAV:set and the first DAV:remove element are examined. Each set property is echoed as 200 OK and
 * each remove property as 403. When a file was updated and its type allows locking, the new modify
 * time is also sent as the LastModified cookie that PUT later checks.
 */
using System;
using System.Text;
using System.Xml;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    public class PROPPATCH : CommandHandlerBase
    {
        protected override void Process()
        {
            this.RestoreRequestPath();
            string path = this._request.RequestPath;

            string targetPagePath;
            int targetGroupIndex;
            // Virtual group page paths resolve to their page folder. The resolved path is used for
            // logging and the lock-type check, while the storage calls below use the request path.
            if (Utility.TryResolveVirtualGroupPagePath(path, out targetPagePath, out targetGroupIndex))
            {
                path = targetPagePath;
                LogUtil.LogInfo("PROPPATCH - Source virtual group page folder:" + path);
            }

            StringBuilder strShareItem = new StringBuilder();
            XmlDocument doc = new XmlDocument();
            // An empty body skips all property handling and yields a multistatus with only the
            // href.
            string strReq = this._request.ReadWholeBodyContent();

            bool updated = false;
            DateTime cloudFileTimeAfterUpdate = DateTime.Now;
            if (!string.IsNullOrEmpty(strReq))
            {
                doc.LoadXml(strReq);
                XmlNodeList nodeListSet = doc.GetElementsByTagName("set", "DAV:");
                if (nodeListSet != null && nodeListSet.Count > 0)
                {
                    // Expects prop to be the first child of set; anything else leaves the set part
                    // unanswered.
                    XmlNode node = nodeListSet.Item(0).FirstChild;
                    if (string.Compare(node.LocalName, "prop", true) == 0)
                    {
                        XmlNode subnode = node.FirstChild;

                        DateTime createDate = DateTime.MinValue;
                        DateTime lastModifyDate = DateTime.MinValue;
                        strShareItem.Append("<a:propstat>");
                        strShareItem.Append("<a:status>HTTP/1.1 200 OK</a:status>");
                        strShareItem.Append("<a:prop>");

                        bool isHidden = false;

                        while (subnode != null)
                        {

                            try
                            {

                                if (string.Compare("Win32CreationTime", subnode.LocalName, true) == 0)
                                {
                                    // A parse failure is logged by the catch below and leaves the
                                    // value at DateTime.MinValue.
                                    createDate = DateTime.Parse(subnode.InnerXml.Trim());
                                }
                                else if (string.Compare("Win32LastModifiedTime", subnode.LocalName, true) == 0)
                                {
                                    lastModifyDate = DateTime.Parse(subnode.InnerXml.Trim());
                                }
                                else if (string.Compare("Win32FileAttributes", subnode.LocalName, true) == 0)
                                {
                                    string attrString = subnode.InnerXml.Trim();
                                    // Attributes are read as hex with an optional 0x prefix, and
                                    // bit 0x2 is the hidden flag. Example: "00000022" becomes 0x22
                                    // = 34, and 34 & 2 = 2, so the file is marked hidden.
                                    if (!attrString.StartsWith("0x"))
                                    {
                                        attrString = "0x" + attrString;
                                    }

                                    isHidden = (Convert.ToInt32(attrString, 16) & 2) == 2;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogUtil.LogError("WebDAV--PROPPATCH--" + ex.Message + " " + ex.StackTrace);
                            }
                            finally
                            {
                                // This runs in finally, so every property is acknowledged and the
                                // loop advances even when its value failed to parse.
                                strShareItem.Append("<b:" + subnode.LocalName + "/>");
                                subnode = subnode.NextSibling;
                            }
                        }

                        TALRORO.WindowsPhoneDataEntities.MOD.ObjItem objInfo = this.storageProvider.GetInfo(_request.RequestPath, false);
                        // Only existing files are updated; folders and unknown paths still get the
                        // 200 OK propstat, but no change is stored.
                        if (objInfo != null && objInfo.ObjType == TALRORO.WindowsPhoneDataEntities.MOD.ObjType.File)
                        {
                            this.storageProvider.UpdateFile(_request.RequestPath, createDate, lastModifyDate, isHidden);
                            DateTime lastModifyDateWithoutMillisec = lastModifyDate;
                            // Milliseconds are dropped so the cookie carries a second-precision
                            // time.
                            cloudFileTimeAfterUpdate = new DateTime(lastModifyDateWithoutMillisec.Year, lastModifyDateWithoutMillisec.Month, lastModifyDateWithoutMillisec.Day, lastModifyDateWithoutMillisec.Hour, lastModifyDateWithoutMillisec.Minute, lastModifyDateWithoutMillisec.Second);
                            updated = true;
                        }
                        strShareItem.Append("</a:prop></a:propstat>");
                    }
                }

                XmlNodeList nodeListRemove = doc.GetElementsByTagName("remove", "DAV:");
                if (nodeListRemove != null && nodeListRemove.Count > 0)
                {
                    XmlNode node = nodeListRemove.Item(0).FirstChild;
                    if (string.Compare(node.LocalName, "prop", true) == 0)
                    {
                        XmlNode subnode = node.FirstChild;
                        while (subnode != null)
                        {
                            // Removing properties is refused: each one gets its own 403 propstat.
                            strShareItem.Append("<a:propstat><a:prop><b:" + subnode.LocalName + "/></a:prop><a:status>HTTP/1.1 403 Not Allowed</a:status></a:propstat>");
                            subnode = subnode.NextSibling;
                        }
                    }
                }
            }
            _response.HttpStatusCode = 207;
            _response.HttpStatusDescription = "Multi-Status";
            _response.AddHeader("Content-Type", "text/xml");

            if (updated && Utility.AllowToLockFile(TALRORO.Common.Util.FileSystemUtil.GetFileExtension(path), this._request.GetConstructDataSet(this._request.WindowsSSID)))
            {
                this.AddLastModifiedHeader(cloudFileTimeAfterUpdate, this._request.RequestPath);
                LogUtil.LogInfo("PROPPATCH " + path + " set cookie: last modified.");
            }

            StringBuilder content = new StringBuilder();

            // The href reports the full storage path, URL-encoded.
            string realPath = Utility.EncodingURLPath(this.GetFullPath(_request.RequestPath));

            content.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            content.Append("<a:multistatus xmlns:a=\"DAV:\" xmlns:b=\"urn:schemas-microsoft-com:\"><a:response><a:href>");
            content.Append(realPath);
            content.Append("</a:href>");
            content.Append(strShareItem);
            content.Append("</a:response></a:multistatus>");
            string strRes = content.ToString();

            // Content-Length is set from the string's length before the header and body are sent
            // together.
            _response.AddHeader("Content-Length", strRes.Length.ToString());
            _response.Send(_response.OutputHeaderString(string.Empty) + strRes);
        }
    }
}
