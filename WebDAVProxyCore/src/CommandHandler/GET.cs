/*
 * Serves a WebDAV GET by streaming an object from the storage provider into the HTTP response. The
 * path is restored and a virtual group page path is mapped to its folder; then the object's
 * metadata is looked up and conditional headers may end the request with 304. A Range header turns
 * the reply into 206 with Content-Range. Bytes are copied in 128 KB chunks, through DecStream when
 * the object is encrypted, and progress goes to NotifyManager under a per-request downloadID. A
 * stop-transfer handler registered for that ID sets toStop and closes the source stream, and the
 * finally block releases both.
 */
using System;
using System.Linq;
using TALRORO.Common.Util;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Exceptions;
using WebDAVProxyCore.Http;
using LogUtil = WebDAVProxyCore.Util.LogUtil;
using System.IO;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Notify;
using DataContract.Command;
using TALRORO.Common.Encryption;
using System.Net;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.StorageProvider;
using TALRORO.Common;
using System.Text.RegularExpressions;

namespace WebDAVProxyCore.CommandHandler
{
    public class GET : CommandHandlerBase
    {
        /// <summary>
        /// A fresh GUID per request. It keys the stop-transfer handler and every TransferItem sent
        /// by UpdateProgress and UpdateProgressWith404.
        /// </summary>
        string downloadID;

        /// <summary>
        /// Set to "Cache" when the provider returns a CustFileStream, otherwise left null, and
        /// passed to Progress.GetSpeed on each progress report.
        /// </summary>
        string Cached;
        protected override void Process()
        {
            this.RestoreRequestPath();

            String path = _request.RequestPath;
            string virtualGroupPageFolder;
            int virtualPageNumber;
            // A virtual group page is served from its source folder; the page number is not used
            // here.
            if (Utility.TryResolveVirtualGroupPagePath(path, out virtualGroupPageFolder, out virtualPageNumber))
            {
                path = virtualGroupPageFolder;
                LogUtil.LogInfo("Get - Source virtual group page folder:" + path);
            }
            long startRange = 0;
            long length = 0;
            Boolean checkParent = false;
            if (SystemUtil.isMacOS)
                checkParent = false;//为了提升MAC上的体验，这里不做检查
            // A null result ends the request with 404 before any stop handler is registered.
            ObjItem obj = storageProvider.GetInfo(path, checkParent);
            if (obj == null)
            {
                _response.Output404();
                return;
            }
            string lastmodify = "If-Modified-Since";
            string ifNonematch = "If-None-Match";

            DateTime dtModifySince = DateTime.MinValue;

            // If-Modified-Since takes precedence. Only when it is absent is If-None-Match read, as
            // a tick count (the unit this handler writes into its ETag), converted to local time.
            if (_request.Headers.ContainsKey(lastmodify))
            {
                dtModifySince = _request.Headers[lastmodify].StrToDate();
            }
            else if (_request.Headers.ContainsKey(ifNonematch))
            {
                long ticksModifySince = _request.Headers[ifNonematch].StrToLong();
                DateTime tempTime = new DateTime(ticksModifySince);
                dtModifySince = tempTime.ToLocalTime();
            }
            LogUtil.LogInfo(string.Format("GET add command:{0}, {1}", obj.ObjPath, obj.ModifyTime));


            // A 304 is sent only when both the object's modify time and the local cache file's
            // time match the client's date by Utility.CompareWith. A missing cache file falls
            // through to a full download.
            if (dtModifySince > DateTime.MinValue && Utility.CompareWith(obj.ModifyTime, dtModifySince))
            {
                CustFileInfo cacheFile = storageProvider.GetCacheFileInfo(obj);
                if (cacheFile.Exists && Utility.CompareWith(cacheFile.LastModifyTime, dtModifySince))
                {
                    _response.Output304(dtModifySince);
                    return;
                }
            }

            long startRangeReq = -1;
            long endRangeReq = -1;
            // Both values stay -1 when there is no matching Range header.
            this.GetRequestRange(out startRangeReq, out endRangeReq);

            // An open-ended range is closed at the last byte. With ObjSize 1000 and "bytes=200-",
            // endRangeReq becomes 999, so length is 999 - 200 + 1 = 800.
            if (startRangeReq > 0 && endRangeReq <= 0)
            {
                endRangeReq = obj.ObjSize - 1;
            }

            // Without a positive start, startRange and length stay 0, and the reply below takes
            // the 200 path because length is 0.
            if (startRangeReq > 0)
            {
                startRange = startRangeReq;
                length = endRangeReq - startRange + 1;
            }
            downloadID = Utility.GetGUIDString();
            Boolean toStop = false;
            Stream fileStream = null;
            // Closing the source stream makes a pending or later read fail. The catch blocks check
            // toStop and treat that failure as a cancellation. Exceptions from Close are
            // swallowed.
            NotifyManager.Instance.RegisterStopTransferHandler(downloadID,
                (DataContract.Command.StopTransfer objT) =>
            {
                toStop = true;
                try
                {
                    if (fileStream != null)
                        fileStream.Close();
                }
                catch (Exception)
                {
                    //ignore
                }
            });
            try
            {
                fileStream = storageProvider.Get(obj, startRange, length);

                // The finally block still unregisters the stop handler on this early 404.
                if (fileStream == null)
                {
                    _response.Output404();
                    return;
                }
                else
                {
                    // This is only a warning. The path, with the token's root path removed, is
                    // measured, and at 260 characters or more a notification goes to the user's
                    // session while the download continues.
                    int MaxPathLengthCanTolerate = 260;
                    string fullPath = _request.RequestPath;
                    SecurityToken securityToken = null;
                    SecurityToken.CheckSecureCode(_request.SecureCode, ref securityToken);
                    if (securityToken != null && !string.IsNullOrEmpty(securityToken.RootPath))
                    {
                        fullPath = fullPath.Replace(securityToken.RootPath, "");
                    }
                    string verify = fullPath;
                    if (verify.Length >= MaxPathLengthCanTolerate)
                    {
                        string warningMessage =
                            string.Format("The file path length of \"{0}\" is {1}, ", verify, verify.Length) +
                            string.Format("Windows Explorer (and MS Office) limit the maximum path length to {0} characters. ",
                            MaxPathLengthCanTolerate) +
                            "Please shorten your file/folder names. Otherwise, you cannot open or edit the file."
                            ;
                        NotifyManager.Instance.SendNotification(TransferAction.Warning, 0, "", "", warningMessage, _request.WindowsSSID);
                    }
                    if (fileStream is CustFileStream)
                    {
                        Cached = "Cache";
                    }
                    // Content-Length comes from the provider stream, not ObjSize, so for a range
                    // request it is the length of the returned part.
                    long lengthToReturn = fileStream.Length;

                    Stream responseStream = _response.OutputStream;

                    // Encrypted objects are written through DecStream wrapped around the response
                    // stream and given keyExchange.RequireNewKey. The advertised length is 128
                    // bytes less than the stream, so a 10,128-byte stream announces 10,000.
                    if (obj.IsEncrypted)
                    {
                        EncryptionKeyExchange keyExchange = new EncryptionKeyExchange(_request.WindowsSSID, obj.ObjPath, 1);
                        responseStream = new DecStream(responseStream, keyExchange.RequireNewKey);
                        lengthToReturn = lengthToReturn - 128;
                    }

                    // A positive length gives 206 with "bytes start-end/ObjSize", for example
                    // "bytes 200-999/1000". Otherwise the reply is 200 with Last-Modified and an
                    // ETag of the UTC modify ticks in quotes.
                    if (length > 0)
                    {
                        _response.HttpStatusCode = (int)HttpStatusCode.PartialContent;
                        _response.HttpStatusDescription = "Partial Content";
                        _response.AddHeader("Content-Range",
                            "bytes " + startRange.ToString() + "-" + endRangeReq.ToString() + "/" + obj.ObjSize.ToString());
                    }
                    else
                    {
                        _response.HttpStatusCode = (int)HttpStatusCode.OK;
                        _response.HttpStatusDescription = "OK";
                        _response.AddHeader("Last-Modified", Utility.GetGMTDateString(obj.ModifyTime));
                        _response.AddHeader("ETag", "\"" + obj.ModifyTime.ToUniversalTime().Ticks + "\"");
                    }

                    _response.AddHeader("Content-Length", lengthToReturn.ToString());

                    // For extensions the session's data set allows to lock, an extra last-modified
                    // header is added for the request path.
                    if (Utility.AllowToLockFile(FileSystemUtil.GetFileExtension(path), _request.GetConstructDataSet(_request.WindowsSSID)))
                    {
                        AddLastModifiedHeader(obj.ModifyTime, _request.RequestPath);
                        LogUtil.LogInfo("Get " + path + " set cookie: last modified.");
                    }

                    LogUtil.LogInfo(
                        string.Format("GET {0} original startRange:{1} endRange:{2} ",
                        path, startRangeReq, endRangeReq) +
                        string.Format("obj.size:{0} this time download size:{1};",
                        obj.ObjSize,
                        lengthToReturn) +
                        string.Format("endRange-startRange={0}", endRangeReq - startRangeReq));

                    // Headers must go out before any body bytes. A failure here means the client
                    // is gone and is rethrown as ClientDisconnectException.
                    try
                    {
                        _response.OutputHeader("");
                    }
                    catch (Exception)
                    {
                        throw new ClientDisconnectException("Remote client has been disconnected");
                    }
                    // Replaces the zero-size instance from the field initializer with the real
                    // total; the catch blocks use whichever instance is current.
                    downloadProgress = new Progress(lengthToReturn);
                    byte[] byteArray = new byte[128 * 1024]; //128k
                    int totalReadSize = 0;

                    // Copies until end of stream, system shutdown or a stop request.
                    while (!WellaNoSystem.Instance.IsShuttingDown && toStop == false)
                    {
                        int readSize = fileStream.Read(byteArray, 0, byteArray.Length);
                        // At end of stream, a DFintermediaStream may still report a downloaded
                        // block size, which is sent as final progress; either way the loop ends.
                        if (readSize <= 0)
                        {
                            if (fileStream is DFintermediaStream)
                            {
                                readSize = ((DFintermediaStream)fileStream).GetCurrentDownloadedBlockSize();
                            }
                            if (readSize <= 0)
                            {
                                break;
                            }
                            else
                            {
                                SendProgress(readSize);
                            }
                            break;
                        }
                        try
                        {
                            responseStream.Write(byteArray, 0, readSize);
                            totalReadSize += readSize;
                            // For a DFintermediaStream, progress counts its current downloaded
                            // block size rather than the bytes just written.
                            if (fileStream is DFintermediaStream)
                            {
                                readSize = ((DFintermediaStream)fileStream).GetCurrentDownloadedBlockSize();
                            }
                            SendProgress(readSize);
                        }
                        catch (Exception exp) when (!(exp is EnterEncKeyCancelException || exp is EncKeyIncorrectException))
                        {
                            // Every other write failure is reported as a client disconnect, keeping
                            // the inner message; the key errors DecStream raises go to their own catches.
                            throw new ClientDisconnectException("The data was successfully downloaded from WellaNo, but WebClient service refused to write data to your local disk. \r\n\r\n" + exp.Message + "\r\n");
                        }

                    }
                    // On cancellation the connection is cut instead of completing the response,
                    // and the method returns early.
                    if (toStop)
                    {
                        LogUtil.LogInfo(string.Format("GET {0} download was cancelled; downloaded={1}/{2}.", path, totalReadSize, lengthToReturn));
                        _response.CloseRequeset();    // this will break the connection, the client will know read end
                        return;
                    }
                    // Only a DecStream wrapper is closed here; an unwrapped response stream is
                    // left open.
                    if (responseStream is DecStream)
                    {
                        responseStream.Close();
                    }
                    LogUtil.LogInfo(string.Format("file={0}, obj.ObjSize={1}, readsize={2}; rangeCount={3}", obj.ObjName, obj.ObjSize, totalReadSize, length));
                }
            }
            catch (ClientDisconnectException ex)
            {
                // A disconnect that follows a stop request is logged as a cancellation and nothing
                // else.
                if (toStop)
                {
                    LogUtil.LogInfo("GET " + path + " download was cancelled. " + ex.Message);
                    _response.CloseRequeset();    // this will break the connection, the client will know read end
                    return;
                }
                LogUtil.LogError("file=" + obj.ObjName + ", message=" + ex.Message);
                downloadProgress.GetMessage(ex.Message);
                downloadProgress.LastSendTime = DateTime.Now;

                // Any other disconnect sends a TransferItem whose Precentage is 404, then drops
                // the connection and clears the WebClient service cache entry for the object name.
                UpdateProgressWith404(downloadProgress);
                _response.CloseRequeset();
                WindowsWebDAVBugFix.ClearWebClientServiceCacheByFullName(obj.ObjName, -60);
            }
            catch (EnterEncKeyCancelException ex)
            {
                // Key errors (cancelled entry or wrong key) close the connection, clear the cache
                // entry and send an error notification instead of a progress update.
                LogUtil.LogError(ex);
                _response.CloseRequeset();
                WindowsWebDAVBugFix.ClearWebClientServiceCacheByFullName(obj.ObjName, -60);
                string errorMessage = "Failed to decrypt the file, user did not enter decryption key.";
                SendNotification(TransferAction.Error, 0, errorMessage);
            }
            catch (EncKeyIncorrectException ex)
            {
                LogUtil.LogError(ex);
                _response.CloseRequeset();
                WindowsWebDAVBugFix.ClearWebClientServiceCacheByFullName(obj.ObjName, -60);
                string errorMessage = "Failed to decrypt the file, the decryption key is incorrect.";
                SendNotification(TransferAction.Error, 0, errorMessage);
            }
            catch (Exception ex)
            {
                // For any other failure, progress is set to Done = TotalSize, which UpdateProgress
                // reports as 100 percent, with the exception message attached.
                if (toStop)
                {
                    LogUtil.LogInfo("GET " + path + " download was cancelled. " + ex.Message);
                    _response.CloseRequeset();    // this will break the connection, the client will know read end
                    return;
                }
                LogUtil.LogError(ex);
                _response.CloseRequeset();
                downloadProgress.GetMessage(ex.Message);
                downloadProgress.Done = downloadProgress.TotalSize;
                downloadProgress.LastSendTime = DateTime.Now;
                UpdateProgress(downloadProgress);
                // File-system and permission errors also trigger a notification naming the cache
                // folder and the service executable to allow-list, followed by an attempt to
                // repair the cache folder.
                if (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    string cacheFolder = ReqCache.GetCacheRootFolderWithConfig(null);
                    string mapperApp = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) +
                        "\\WellaNo\\WebDAV Drive Mapping\\WebDAVCoreSvc.exe";
                    string errorMessage = "WebDAV Drive Mapping Tool failed to write a file in the {0}. It is usually caused by 3rd party anti-virus software. " +
                        "Please add \"{1}\" to your anti-virus software's white list. You can also change (or uninstall) your anti-virus software. " +
                        "Windows 10 already includes Windows Defender anti-virus software.";
                    errorMessage = string.Format(errorMessage, cacheFolder, mapperApp);
                    SendNotification(TransferAction.Error, 0, errorMessage);

                    ReqCache.TrytoFixCacheFolder();
                }
                WindowsWebDAVBugFix.ClearWebClientServiceCacheByFullName(obj.ObjName, -60);
            }
            finally
            {
                // This runs on every exit from the try, including the early 404 and the
                // cancellation returns.
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
                NotifyManager.Instance.UnregisterStopTransferHandler(downloadID);
            }
        }

        /// <summary>
        /// Adds sentSize to the running total, clears the message and stamps the send time, then
        /// publishes through UpdateProgress.
        /// </summary>
        private void SendProgress(long sentSize)
        {
            downloadProgress.Increase(sentSize);
            downloadProgress.GetMessage("");
            downloadProgress.LastSendTime = DateTime.Now;
            UpdateProgress(downloadProgress);
        }

        /// <summary>
        /// Builds a Download TransferItem for this downloadID and sends it to the request's
        /// session. The percentage is Done / TotalSize * 100, so 800 of 1000 gives 80; a zero
        /// TotalSize reports 100.
        /// </summary>
        public void UpdateProgress(Progress progress)
        {
            DataContract.Command.TransferItem item = new DataContract.Command.TransferItem();
            item.Action = TransferAction.Download;
            item.Status = 0;
            item.TransferItemID = downloadID;
            item.ObjSize = progress.TotalSize;
            item.ObjDoneSize = progress.Done;
            item.ObjPath = _request.RequestPath;
            item.Precentage = progress.TotalSize != 0 ? ((double)progress.Done / (double)progress.TotalSize).StrToDouble() * 100 : 100;
            item.Speed = progress.GetSpeed(Cached);
            item.Message = progress.Message;
            item.RemainingTime = progress.GetRemainingTime();
            item.TransferTime = progress.LastSendTime;

            NotifyManager.Instance.SendAsyncWithSSID(_request.WindowsSSID, item);
        }
        /// <summary>
        /// Builds the same item as UpdateProgress, but Precentage is fixed at 404; it is used when
        /// a client disconnect ends a download.
        /// </summary>
        public void UpdateProgressWith404(Progress progress)
        {
            DataContract.Command.TransferItem item = new DataContract.Command.TransferItem();
            item.Action = TransferAction.Download;
            item.Status = 0;
            item.TransferItemID = downloadID;

            item.ObjSize = progress.TotalSize;
            item.ObjDoneSize = progress.Done;

            item.ObjPath = _request.RequestPath;

            item.Precentage = 404;
            item.Speed = progress.GetSpeed(Cached);
            item.Message = progress.Message;
            item.RemainingTime = progress.GetRemainingTime();
            item.TransferTime = progress.LastSendTime;

            NotifyManager.Instance.SendAsyncWithSSID(_request.WindowsSSID, item);
        }
        /// <summary>
        /// 该方法修改现有方法的读取范围方法
        /// </summary>
        private void GetRequestRange(out long startRange, out long endRange)
        {
            string rangeHeader = "Range";
            startRange = -1;
            endRange = -1;
            if (_request.Headers.ContainsKey(rangeHeader))
            {
                string strRangeValue = _request.Headers[rangeHeader];
                Regex exp = new Regex("bytes=([\\d]+)-([\\d]*)");
                Match regResult = exp.Match(strRangeValue);
                if (regResult.Success)
                {
                    startRange = regResult.Groups[1].Value.StrToLong();
                    endRange = regResult.Groups[2].Value.StrToLong();
                }
            }
        }
        /// <summary>
        /// Starts as a zero-size Progress so the catch blocks have an instance even when a failure
        /// comes before the copy loop replaces it.
        /// </summary>
        private Progress downloadProgress = new Progress(0);
    }
}
