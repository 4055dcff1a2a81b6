/*
 * Handles WebDAV PUT by writing the request body to storage. It first refuses the upload if the
 * cloud copy of a lockable file appears to have changed since the client last saw it. That check
 * compares the LastModified cookie from earlier PUT or PROPPATCH replies with the stored modify
 * time, unless the current user holds the lock. Bodies bound for the encrypted folder are wrapped
 * in an encrypting stream. On success the new modify time is returned as Last-Modified, ETag and a
 * refreshed cookie; failures send a transfer notification and map to 403, 404 or a closed
 * connection.
 */
using System;
using WebDAVProxyCore.Http;
using System.IO;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Notify;
using WebDAV.SQLiteClient;
using TALRORO.Common.Encryption;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.CommandHandler
{
    public class PUT : CommandHandlerBase
    {
        protected override void Process()
        {
            this.RestoreRequestPath();
            string path = this._request.RequestPath;
            string ifText = "";
            if (_request.Headers.ContainsKey("If"))
                ifText = _request.Headers["If"];
            string strLockToken = "opaquelocktoken:";
            // Extracts the 36 characters after "opaquelocktoken:" from the If header, requiring at
            // least one more character after them. For example, "(<opaquelocktoken:" followed by a
            // 36-character token and ">)" yields just the token. Otherwise ifText becomes empty.
            int nLockTokenPos = ifText.IndexOf(strLockToken);
            if (nLockTokenPos >= 0 && ifText.Length > nLockTokenPos + strLockToken.Length + 36)
            {
                ifText = ifText.Substring(nLockTokenPos + strLockToken.Length, 36);
            }
            else
                ifText = "";

            Util.LogUtil.LogInfo("PUT " + path);

            string targetPagePath;
            int targetGroupIndex;
            if (Utility.TryResolveVirtualGroupPagePath(path, out targetPagePath, out targetGroupIndex))
            {
                path = targetPagePath;
                LogUtil.LogInfo("PUT - Source virtual group page folder:" + path);
            }

            try
            {
                ObjItem currentFileInfo = this.storageProvider.GetInfo(path, false);

                // Check file modification
                if (currentFileInfo != null && Utility.AllowToLockFile(TALRORO.Common.Util.FileSystemUtil.GetFileExtension(path), this._request.GetConstructDataSet(this._request.WindowsSSID)))
                {
                    bool isLockByMe = false;
                    bool isLockBySameUserName = false;

                    string realPath = this.storageProvider.GetFullPath(path);
                    long userID = _request.ReqUserID;
                    // A lock record whose owner matches the current customer's username
                    // (case-insensitively) counts as this user's lock; any other owner sets
                    // isLockBySameUserName.
                    LockFileInfo lockInfo = LockCloudFileDBHelper.Instance.GetLockListWithPath(realPath, userID);
                    if (lockInfo != null)
                    {
                        
                        ConstructDataSet dataset = ConstructDataSet.GetDataSetByWinSSID(_request.WindowsSSID);
                        string lockByUserName = "";
                        if (dataset != null && dataset.Customer != null)
                            lockByUserName = dataset.Customer.Username;
                        if(string.Compare(lockByUserName , lockInfo.LockBy, true) == 0)
                            isLockByMe = true;
                        else
                            isLockBySameUserName = true;
                    }


                    // A lock held by an open I/O operation on the path also counts as this user's
                    // lock, which skips the cookie check.
                    if (LockManager.FindLockOpeningIO(realPath))
                    {
                        isLockByMe = true;
                    }

                    if (!isLockByMe)
                    {
                        Util.LogUtil.LogInfo("PUT " + path + ", check cookie: last modified");
                        // Without a cookie there is nothing to compare, so the upload proceeds.
                        string serverFileTime = _request.GetCookieValue("LastModified");
                        if (!string.IsNullOrEmpty(serverFileTime))
                        {
                            DateTime lastModifyDate = StringUtil.UTCStringFullToDate(serverFileTime);
                            Util.LogUtil.LogInfo("PUT " + path + ", check cookie: last modified, cloud time:" + currentFileInfo.ModifyTime);
                            // Cookie times not after the fixed cutoff are treated as unusable and
                            // only logged.
                            if (lastModifyDate > new DateTime(2003, 1, 1))
                            {
                                Util.LogUtil.LogInfo("PUT " + path + ", check cookie: last modified, cloud time:" + currentFileInfo.ModifyTime + ", local time:" + lastModifyDate);
                                TimeSpan ts = lastModifyDate - currentFileInfo.ModifyTime;
                                // With another owner's lock, any difference at whole-second
                                // precision rejects the upload; without a lock, a gap of 10
                                // seconds or more does. Example: a cookie of 12:00:00 against a
                                // cloud time of 12:00:12 is 12 seconds apart, so the upload is
                                // refused.
                                if( 
                                    ( isLockBySameUserName && Utility.CompareTimeIgnoreMilliseconds(lastModifyDate, currentFileInfo.ModifyTime) != 0)
                                    ||
                                    ( !isLockBySameUserName && Math.Abs(ts.TotalSeconds) >= 10)
                                    )
                                {
                                    Util.LogUtil.LogInfo(string.Format("The cloud file \"{0}\" has been modified. The cloud file modify time: {1}. The local file modify time: {2}", currentFileInfo.ObjName, currentFileInfo.ModifyTime, lastModifyDate));


                                    // Send Notification
                                    string filePath = path + "|" + this._request.SrcHost;
                                    string relateCommand = currentFileInfo.ModifyTime.ToString() + "|" + lastModifyDate.ToString();
                                    // Tells the client which path and host conflicted, with the
                                    // cloud and local times joined by '|'. The exception below
                                    // then aborts the upload through the general catch, which
                                    // answers 404.
                                    Notify.NotifyManager.Instance.SendNotification(DataContract.Command.TransferAction.DETECT_CLOUD_FILE_MODIFIED, 100, Utility.GetGUIDString(), filePath, relateCommand, this._request.WindowsSSID);

                                    throw new Exception("The file has been modified by someone else, please get latest file and re-upload. file modify time is " + currentFileInfo.ModifyTime);
                                }
                            }
                            else
                            {
                                Util.LogUtil.LogInfo("PUT " + path + ", check cookie: last modified, local time:" + lastModifyDate);
                            }
                        }
                    }
                }

                // Set information
                System.IO.Stream inputStream = new CustStream(this._request);
                string tmpRealPath = storageProvider.GetFullPath(path);
                // Uploads under the encrypted data folder pass through EncStream, which is given
                // the body length and whether a new key is needed.
                if (tmpRealPath.StartsWith("\\My Documents\\My Encrypted Data\\"))
                {
                    EncryptionKeyExchange exchange = new EncryptionKeyExchange(_request.WindowsSSID, tmpRealPath, 0);
                    inputStream = new EncStream(inputStream, inputStream.Length, exchange.RequireNewKey);
                }
                // Put consumes the stream; a false result is answered with 404.
                if (this.storageProvider.Put(path, inputStream, null))
                {
                    ObjItemBase newObjInfo = (ObjItemBase)this.storageProvider.GetInfo(path, false);
                    DateTime lastModifyDate = newObjInfo.ModifyTime;
                    // Milliseconds are dropped so Last-Modified, the ETag (UTC ticks of that time)
                    // and the cookie all carry the same second-precision value.
                    DateTime lastModifyDateWithoutMilliSec = new DateTime(lastModifyDate.Year, lastModifyDate.Month, lastModifyDate.Day, lastModifyDate.Hour, lastModifyDate.Minute, lastModifyDate.Second);

                    this._response.AddHeader("Last-Modified", Utility.GetGMTDateString(lastModifyDateWithoutMilliSec));
                    this._response.AddHeader("ETag", "\"" + lastModifyDateWithoutMilliSec.ToUniversalTime().Ticks.ToString() + "\"");
                    if (Utility.AllowToLockFile(TALRORO.Common.Util.FileSystemUtil.GetFileExtension(path), this._request.GetConstructDataSet(this._request.WindowsSSID)))
                    {
                        this.AddLastModifiedHeader(lastModifyDateWithoutMilliSec, this._request.RequestPath);
                        LogUtil.LogInfo("PUT " + path + " set cookie: last modified.");
                    }
                    // A stream reporting length 0 gets 201 Created; any other length gets 204.
                    if (inputStream.Length == 0)
                    {
                        this._response.Output201();
                    }
                    else
                    {
                        this._response.Output204("No Content");
                    }
                }
                else
                {
                    this._response.Output404();
                }
            }
            catch (System.IO.IOException ex)
            {
                // Storage I/O and permission errors are both reported as 403 after a failed-upload
                // notification.
                SendNotification(DataContract.Command.TransferAction.Upload, 100, "Failed to save file, " + ex.Message);
                _response.Output403("Forbidden");
            }
            catch (System.Security.SecurityException ex)
            {
                SendNotification(DataContract.Command.TransferAction.Upload, 100, "Failed to save file, " + ex.Message);
                _response.Output403("Forbidden");
            }
            catch (TALRORO.Common.Encryption.EnterEncKeyCancelException ex)
            {
                LogUtil.LogError(ex);
                // When the encryption key step is cancelled or the key is wrong, the connection is
                // closed without an HTTP reply and an Error notification at 0% is sent.
                _response.CloseRequeset();
                string controlMessage = "Failed to encrypt the file, user did not enter encryption key.";
                SendNotification(DataContract.Command.TransferAction.Error, 0, controlMessage);
            }
            catch (TALRORO.Common.Encryption.EncKeyIncorrectException ex)
            {
                LogUtil.LogError(ex);
                _response.CloseRequeset();
                string controlMessage = "Failed to encrypt the file, the encryption key is incorrect.";
                SendNotification(DataContract.Command.TransferAction.Error, 0, controlMessage);
            }
            catch (Exception ex)
            {
                // Any other failure, including the modification conflict above, is answered with
                // 404.
                SendNotification(DataContract.Command.TransferAction.Upload, 100, "Failed to save file, " + ex.Message);
                this._response.Output404();
            }
        }
    }
}
