/*
 * Base class for WebDAV command handlers. Start binds the request and response, reads the header
 * and normalises the request path. It then dispatches to ProcessSystemFile or the subclass's
 * Process, and turns failures into a false result. Handlers that forward to the remote server call
 * RelayRequest, which buffers small bodies and retries RelayRequestWithRetry with growing waits
 * when the server disconnects. RelayRequestWithRetry streams the request out and the reply back,
 * and can write a 2xx reply into the request cache. A status above 300 recorded there colours
 * later SendNotification messages, and the cookie helpers let PUT and PROPPATCH track the cloud
 * file's modify time.
 */
using System;
using System.Text;
using WebDAVProxyCore.Http;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using WebDAVProxyCore.Exceptions;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Data;

namespace WebDAVProxyCore.Command
{
    public abstract class CommandBase
    {
        /// <summary>
        /// Set to a fresh GUID string at each Start and used as the TransferItemID of
        /// notifications, so every notification from one request shares it.
        /// </summary>
        protected string reqId = "";
        protected HttpRequest _request;
        protected HttpResponse _response;
        /// <summary>
        /// Created in Start only when enableCache is true; CheckAndSendLocalCache and the caching
        /// branch of RelayRequestWithRetry rely on it being set.
        /// </summary>
        protected ReqCache _reqCache;

        protected bool enableCache = true;
        /// <summary>
        /// When true, Start routes paths that Utility.IsSystemFile matches to ProcessSystemFile
        /// instead of Process.
        /// </summary>
        protected bool processSystemFile = true;

        protected CommandBase()
        {
        }

        /// <summary>
        /// Holds an error built from a server status above 300 during a relay; SendNotification
        /// prefers its message over the caller's text.
        /// </summary>
        private Exception exception;

        protected bool allowConcurrentReq = false;
        /// <summary>
        /// When true, Start skips the security-token lookup that prefixes the request path with the
        /// token's root path.
        /// </summary>
        protected bool newEngine = false;

        /// <summary>
        /// Static, so one queue instance is shared by every command object.
        /// </summary>
        protected static MacUploadQueue uploadQueue = new MacUploadQueue();

        /// <summary>
        /// Wait handles keyed by command and path joined with an underscore. Start's finally
        /// removes and signals the entry for its own key, so anything waiting on the same command
        /// and path can continue.
        /// </summary>
        private static ConcurrentDictionary<string, ManualResetEvent> conDict = new ConcurrentDictionary<string, ManualResetEvent>();
        private static object mConcurrentReqLock = new object();
        // Template method pattern. Subclass must implment Process method
        protected abstract void Process();

        /// <summary>
        /// Returns true when the command finished, including after handling a system file. Returns
        /// false when the client disconnected or any other exception escaped; in the second case
        /// the error and its inner chain are logged and the response is closed.
        /// </summary>
        public bool Start(HttpRequest request, HttpResponse response)
        {
            this._request = request;
            this._response = response;

            // The header must be read before RequestPath, Headers or ReqUserID are used below.
            this._request.ReadHeader();

            // Paths still containing '%' may have been encoded twice. Example: "/a%2520b"
            // unescapes to "/a%20b". The decoded form is kept only if it already exists in the
            // user's database (with '/' turned into '\') or the client identifies as
            // Microsoft-WebDAV-MiniRedir/6; otherwise the path stays as sent and is only logged.
            if (this._request.RequestPath.IndexOf("%") >= 0)
            {
                var args = this._request.Headers["User-Agent"];
                var decodePath = Uri.UnescapeDataString(this._request.RequestPath);
                if (string.Compare(decodePath, this._request.RequestPath, true) != 0)
                {
                    var getResult = Data.DBUtil.GetInstance(_request.ReqUserID).GetObjItemByPathSync(decodePath.Replace("/", "\\"));
                    if ((getResult.Result && getResult.ObjValue != null) || (!string.IsNullOrEmpty(args) && args.IndexOf("Microsoft-WebDAV-MiniRedir/6", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        TALRORO.Common.Util.LogUtil.LogInfo(string.Format("Decode the URL twice, custID={0}, origi-Path={1}, decodedPath={2}", this._request.ReqUserID, this._request.RequestPath, decodePath));
                        this._request.RequestPath = decodePath;
                    }
                    else
                    {
                        TALRORO.Common.Util.LogUtil.LogInfo(string.Format("URL with encoded chars, custID={0}, origi-Path={1}, decodedPath={2}", this._request.ReqUserID, this._request.RequestPath, decodePath));
                    }
                }
            }

            reqId = Utility.GetGUIDString();
            // Computed after the decoding step but before any token root is prepended, so the key
            // reflects the path as the client addressed it.
            string reqKey = request.HttpCmd + "_" + request.RequestPath;
            ManualResetEvent mr = null;
            try{
                if (enableCache){
                    _reqCache = new ReqCache(request);
                }

                if (!newEngine)
                {
                    SecurityToken token = null;
                    SecurityToken.CheckSecureCode(_request.SrcHost, ref token);

                    // A token whose root is not just "/" or "\" maps the client's path under that
                    // root: root "/share/" plus "x" gives "/share/x", and a root without a
                    // trailing slash gets one inserted.
                    if (token != null)
                    {
                        string rootPath = token.RootPath;
                        if (token != null && !string.IsNullOrEmpty(rootPath) && rootPath != "/" && rootPath != "\\")
                        {
                            if (rootPath.EndsWith("/"))
                            {
                                _request.RequestPath = rootPath + _request.RequestPath;
                            }
                            else
                            {
                                _request.RequestPath = rootPath + "/" + _request.RequestPath;
                            }
                        }
                    }
                }

                if (processSystemFile && IsSystemFile(_request.RequestPath))
                {

                    LogUtil.LogInfo("Start New request: System File:" + request.HttpCmd + " " + request.RequestPath + "\r\n");
                    LogUtil.LogInfo(_request.HeaderContent);
                    ProcessSystemFile();
                }
                else
                {
                    LogUtil.LogInfo("Start New request:" + request.HttpCmd + " " + request.RequestPath + "\r\n");
                    Process();
                }

                return true;
            }
            catch (ClientDisconnectException) {
                return false;
            }
            catch (Exception ex)
            {
                Exception ex1 = ex;
                // Logs each inner exception from outermost to innermost, then the outer one; the
                // walk stops early if the system is shutting down.
                while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                {
                    Exception exInner = ex1.InnerException;
                    if (exInner == null)
                    {
                        break;
                    }
                    LogUtil.LogError("Error in CommandBase.cs Start() Inner Exception " + exInner.Message + " -- " + exInner.StackTrace);
                    ex1 = exInner;
                }
                LogUtil.LogError("Error in CommandBase.cs Start() " + ex.Message + " -- " + ex.StackTrace);
                _response.CloseRequeset();
                return false;
            }
            finally
            {
                // Runs on every exit path, success or failure, so the wait handle for this command
                // and path is released once Start ends.
                try{
                    if (conDict.Count > 0)
                        conDict.TryRemove(reqKey, out mr);
                }
                catch (Exception)
                {
                }
                if(mr != null)
                    mr.Set();
            }
            
        }

        /// <summary>
        /// Hook for commands that answer system-file requests themselves; the base version sends
        /// nothing.
        /// </summary>
        protected virtual void ProcessSystemFile()
        {
            // Do Nothing
        }

        /// <summary>
        /// Validates the request's SecureCode; the token produced by the check is discarded here.
        /// </summary>
        protected virtual bool CheckSecurity()
        {
           
            SecurityToken token = null;
            return SecurityToken.CheckSecureCode(_request.SecureCode , ref token);
        }

        /// <summary>
        /// Answers with 404 and reports the command as handled.
        /// </summary>
        public virtual bool ReturnEmpty()
        {
            _response.Output404();
            return true;
        }

        /// <summary>
        /// Only binds the request and response; unlike Start it reads no header and runs no
        /// processing.
        /// </summary>
        public virtual bool GetStart(HttpRequest request, HttpResponse response)
        {
            this._request = request;
            this._response = response;
            return true;
        }

        /// <summary>
        /// 检查文件的本地缓存命中
        /// </summary>
        protected bool CheckAndSendLocalCache()
        {
            // Requires _reqCache, so it is valid only when enableCache was true during Start. On a
            // hit the request body is read to its end before the cached file is sent; on a miss
            // nothing is read or sent.
            CacheFile file = _reqCache.GetCachedFile();
            if (file.Status == CacheStatus.Cached)
            {
                LogUtil.LogInfo("--hit cache!--");
                _request.ReadWholeBodyContent();
                _response.SendCacheData(file.File);
                return true;
            }
            return false;
        }

        public virtual bool IsSystemFile(string requestPath)
        {
            return Utility.IsSystemFile(requestPath);
        }

        /// <summary>
        /// Subclasses override this to change the header text forwarded to the server.
        /// </summary>
        protected virtual string RequestHeader()
        {
            return this._request.ConstructCommadBaseReqHeader(_request);
        }

        protected void RelayRequest(bool enableCache)
        {
            // Reads and relays the response body as well as the header.
            RelayRequest(enableCache, true);
        }

        protected void RelayRequest(bool enableCache, bool readBody)
        {
            // Bodies of 10 MiB (10,485,760 bytes) or more are streamed straight from the client
            // and cannot be resent, so they get no retries. Smaller non-empty bodies are buffered
            // below and retried. A request with no body keeps five retries and an empty buffer.
            int maxRetry = this._request.ContentLength >= 10 * 1024 * 1024 ? 0 : 5;
            //For upload file, buffer the body in memory so it can be resent.
            System.IO.MemoryStream msBody = new System.IO.MemoryStream();
            if (this._request.ContentLength > 0 && this._request.ContentLength < 10 * 1024 * 1024) //If file is bigger than 10M, we won't offload it.
            {
                byte[] buff = new byte[128 * 1024];
                while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                {
                    int num = _request.ReadBodyContent(buff, 0, buff.Length);
                    if (num <= 0)
                    {
                        break;
                    }
                    msBody.Write(buff, 0, num);
                }
                maxRetry = 5;
            }
            // Up to 6 attempts with waits of 1, 2, 4, 8 and 16 seconds after each server
            // disconnect; the last failure is passed on to the caller.
            for (int j = 0; j <= maxRetry; j++)
            {
                try
                {
                    // Rewinds the buffer so each attempt sends the full body from the start.
                    msBody.Seek(0, System.IO.SeekOrigin.Begin);
                    RelayRequestWithRetry(enableCache, readBody, msBody);
                }
                catch (ServerDisconnectException)
                {
                    if (j >= maxRetry)
                        throw;
                    // The wait doubles per failed attempt, starting at 1000 ms for j = 0.
                    int delayMs = StringUtil.StrToInt(1000 * Math.Pow(2, j));
                    LogUtil.LogInfo("Relay failed, Request=" + this._request.httpFirstLine + "; will be delayed:" + delayMs + "ms; tried:" + j);
                    System.Threading.Thread.Sleep(delayMs);
                    continue;
                }
                catch (ClientDisconnectException)
                {
                    //Client disconnected. Stop retry.
                    break;
                }
                // Reached after a successful attempt. Both this and a client disconnect end the
                // loop; a client disconnect is swallowed here and not passed to the caller.
                break;
                
            }

        }

        /// <summary>
        /// One relay attempt: connect, send the header from RequestHeader and then the body, read
        /// the reply header, then forward the header and (when readBody) the body to the client.
        /// Server I/O failures surface as ServerDisconnectException for RelayRequest to retry only
        /// while no reply header has been read. A partly written cache file is deleted on any
        /// failure.
        /// </summary>
        protected void RelayRequestWithRetry(bool enableCache, bool readBody,
           System.IO.MemoryStream msBody)

        {
            Relay serverReply = null;
            // Set only once a cache file exists for this reply; non-null means that file must be
            // deleted on failure, and it is closed in finally.
            ReqCache _reqCacheToDelete = null;
            string responseHeader = null;
            long responseContentBytes = 0;
            try
            {
                int num = 0;
                serverReply = new Relay();

                serverReply.ConnectTo();

                string strReq = this.RequestHeader();
                 
                serverReply.SendDataToRemote(strReq);

                if (_request.ContentLength > 0)
                {
                    byte[] buff = new byte[128 * 1024];
                    while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                    {
                        // Uses the buffered copy when RelayRequest filled one, otherwise reads the
                        // still-unread body from the client.
                        if (msBody.Length > 0)
                            num = msBody.Read(buff, 0, buff.Length);
                        else
                            num = _request.ReadBodyContent(buff, 0, buff.Length);
                        if (num <= 0)
                        {
                            break;
                        }
                        serverReply.SendDataToRemote(buff, 0, num);
                    }
                }
                byte[] bytes = null;

                responseHeader = serverReply.ReadHeader();
                bytes = System.Text.Encoding.UTF8.GetBytes(responseHeader);

                // A header of only two UTF-8 bytes is treated as no usable reply: the client gets
                // a 404 and the server connection is closed.
                if (bytes.Length == 2)
                {
                    _response.Output404();
                    if (_reqCacheToDelete != null)
                    {
                        _reqCacheToDelete.Delete();
                        _reqCacheToDelete = null;
                    }
                    serverReply.Close();
                    return;
                }
                // Only 2xx replies are cached; a failure to create the cache file is logged and
                // the relay continues uncached.
                if (enableCache && serverReply.httpParser.HttpCode >= 200 && serverReply.httpParser.HttpCode < 300)
                {
                    try
                    {
                        _reqCache.CreateCacheFile();
                        _reqCacheToDelete = _reqCache;
                        _response.EnableCache(_reqCacheToDelete);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex.Message + " " + ex.StackTrace);
                    }
                }
                // Statuses above 300 are remembered in exception for SendNotification. When the
                // server gives no description, a text with the request path and status code is
                // used instead.
                if (serverReply.httpParser.HttpCode > 300)
                {
                    HttpResponse resParser = serverReply.httpParser;
                    string statusDesc = resParser.HttpStatusDescription;

                    if (string.IsNullOrEmpty(statusDesc))
                    {
                        statusDesc = "\rTechnical information:\rRequest path:{0}\rHttp status:{1}\rHttp status description:{2}";
                        statusDesc = string.Format(statusDesc, _request.RequestPath, resParser.HttpCode, resParser.HttpStatusDescription);
                    }

                    exception = new Exception(statusDesc);
                }
                if (serverReply.httpParser.HttpCode == 401)
                {
                    LogUtil.LogError("Server return 401 in CommandBase! --- " + this._request.httpFirstLine);
                }
                // The server's header goes to the client unchanged; a write failure here means the
                // client left, which is not retried.
                try
                {
                    _response.Send(bytes, 0, bytes.Length);
                }
                catch (System.IO.IOException)
                {
                    throw new ClientDisconnectException("Client has disconnected the connection while sending header");
                }

                if (readBody)
                {
                    bytes = new byte[128 * 1024];


                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
                    {
                        try
                        {
                            // A server read error deletes the partial cache file before the
                            // exception reaches the outer handlers.
                            num = serverReply.ReadData(bytes);
                            if (num <= 0)
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (_reqCacheToDelete != null)
                            {
                                _reqCacheToDelete.Delete();
                            }
                            _reqCacheToDelete = null;
                            throw ex;
                        }
                        try
                        {
                            _response.Send(bytes, 0, num);

                        }
                        catch (System.IO.IOException)
                        {
                            throw new ClientDisconnectException("Client has disconnected the connection");
                        }
                        responseContentBytes += num;
                    }

                    sw.Stop();
                    // Transfers longer than 5 seconds are logged; num there is the final read
                    // result, while the total is kept in responseContentBytes.
                    if(sw.ElapsedMilliseconds > 5000)
                        LogUtil.LogInfo("Requst: " + this._request.httpFirstLine + "; server returned: " + num + "; cost=" + sw.ElapsedMilliseconds + "ms");

                }
                return;
            }
            catch (System.IO.IOException ex)
            {
                // A server I/O failure before the response header is read becomes
                // ServerDisconnectException, which RelayRequest retries.
                serverReply.Close();
                if (_reqCacheToDelete != null)
                {
                    _reqCacheToDelete.Delete();
                }
                // Once the reply header has been read it may already have been forwarded, so this
                // failure becomes a plain Exception that RelayRequest does not retry.
                if (responseHeader != null)
                    throw new Exception("Server disconnected while relaying response, path:" + _request.RequestPath + " " + ex.Message, ex);
                throw new ServerDisconnectException(ex.Message);
            }
            catch (ClientDisconnectException ex)
            {
                //This would happen when client closed the connection.
                serverReply.Close();
                if (_reqCacheToDelete != null)
                {
                    _reqCacheToDelete.Delete();
                }

                throw ex;
            }
            catch (Exception ex)
            {
                // Wraps other failures with the request header, the reply header and the byte
                // count already sent to the client.
                serverReply.Close();
                if (_reqCacheToDelete != null)
                {
                    _reqCacheToDelete.Delete();
                }

                throw new Exception("Relay data exception, path:" + _request.RequestPath
                    + "\r\nReq Header:\r\n" + _request.HeaderContent
                    + "\r\nRes Header:\r\n" + responseHeader
                    + "\r\nSent to client:\r\n" + responseContentBytes
                    + "\r\n" + ex.Message + " \r\n" + ex.StackTrace);
            }
            finally
            {
                // On success the cache file is kept and closed; after a failure it was already
                // deleted in a catch block.
                if (_reqCacheToDelete != null)
                    _reqCacheToDelete.Close();
                _reqCacheToDelete = null;
                serverReply.Finish();
            }
        }

        /// <summary>
        /// Builds a PROCESSING transfer item for the request path under this request's reqId, with
        /// zero sizes and no speed. It is sent asynchronously to the client's Windows SSID. A relay
        /// error recorded in exception takes priority over errorMsg.
        /// </summary>
        protected void SendNotification(DataContract.Command.TransferAction action, double precentage, string errorMsg = "")
        {
            DataContract.Command.TransferItem ti = new DataContract.Command.TransferItem();
            ti.Action = action;
            ti.Status = DataContract.Command.TransferStatus.PROCESSING;
            ti.TransferItemID = reqId;
            ti.ObjSize = 0;
            ti.ObjDoneSize = 0;
            ti.ObjPath = _request.RequestPath;
            ti.Precentage = precentage;
            ti.Speed = "";
            if (exception != null)
            {
                string msg = "";
                msg = string.Format("{0} {1} failed, \r\r{2}", action, _request.RequestPath, exception.Message);
                ti.Message = msg;
            }
            else if (!string.IsNullOrEmpty(errorMsg))
                ti.Message = errorMsg;

            Notify.NotifyManager.Instance.SendAsyncWithSSID(this._request.WindowsSSID,ti);

        }
        /// <summary>
        /// Sets a LastModified cookie scoped to the request path that expires five days from now;
        /// PUT compares it with the cloud file's modify time to detect changes made elsewhere.
        /// </summary>
        public void AddLastModifiedHeader(DateTime dateWithoutMillisec, string requestPath)
        {
            this._response.AddHeader("Set-Cookie", "LastModified=" + Utility.GetGMTDateString(dateWithoutMillisec) + "; expires=" + Utility.GetGMTDateString(DateTime.Now.AddDays(5)) + "; path=" + requestPath);
        }
        /// <summary>
        /// Clears the cookie by sending an empty value with an expiry five days in the past.
        /// </summary>
        public void RemoveLastModifiedHeader(string requestPath)
        {
            this._response.AddHeader("Set-Cookie", "LastModified=; expires=" + Utility.GetGMTDateString(DateTime.Now.AddDays(-5)) + "; path=" + requestPath);
        }
    }
}
