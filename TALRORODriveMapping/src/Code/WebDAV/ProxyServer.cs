/*
 * Talks to a local WebDAV proxy that runs either as a Windows service or as a separate process,
 * chosen through GetService by comparing the configured port with defaultPort. Mapping a drive
 * registers a pass-token string with the proxy by sending a one-line request over TCP and
 * expecting the reply line "100". A per-mapping counter kept in config as MappedTimes is turned
 * into the last two dotted parts of the proxy address used in mapping URLs. Other methods start or
 * restart the proxy, send PROPFIND or CLIENTSEARCH requests, and run remote EXECUTE commands. All
 * state is static, and most reads go to WebDAVConfigHelper on each call.
 */
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using TALRORO.DriveMapping.Code.WebDAV.Service;
using H.NotifyIcon;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;

namespace TALRORO.DriveMapping.Code.WebDAV
{
    public class ProxyServer
    {

        /// <summary>
        /// First dotted part of every proxy address built here, followed by the Windows SSID and a
        /// two-part suffix.
        /// </summary>
        const string host = "127";

        const string SEPARATOR = "_";

        /// <summary>
        /// In non-service mode this getter re-reads or creates the ServiceProxyPort setting on
        /// every access and caches it in _port; otherwise it returns _port, which starts at
        /// defaultPort.
        /// </summary>
        public static int port
        {
            get
            {
                if (StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("ProxyRunningNonSvcModel")))
                {
                    _port = GetCustomPortBySSID();
                }
                return _port;
            }
        }

        /// <summary>
        /// A stored ServiceProxyPort above zero wins; otherwise a port is derived from the SSID and
        /// written back, so later calls reuse it even if the SSID changes.
        /// </summary>
        public static int GetCustomPortBySSID()
        {
            int port = 0;
            int myport = StringUtil.StrToInt(WebDAVConfigHelper.Singleleton.GetValue("ServiceProxyPort"));
            if (myport > 0)
            {
                port = myport;
            }
            else
            {
                port = GenerateCustomPortBySSID();
                WebDAVConfigHelper.Singleleton.SetValue("ServiceProxyPort", port.ToString());
            }
            return port;
        }

        public static int GenerateCustomPortBySSID()
        {
            string ssid = SSIDManager.WindowSSID;
            // Example: an SSID of "2" gives 40960 + 1 + 2 = 40963, so this port never equals
            // defaultPort as long as the SSID converts to zero or more.
            return defaultPort + 1 + StringUtil.StrToInt(ssid);
        }

        /// <summary>
        /// Reads MappedTimes from config on each access and keeps it within 1..508: a missing or
        /// zero value becomes 1, and 509 or more wraps back to 1.
        /// </summary>
        private static int _securityCode
        {
            get
            {
                int securityCode = StringUtil.StrToInt(WebDAVConfigHelper.Singleleton.GetValue("MappedTimes"));
                if (securityCode == 0)
                {
                    securityCode = 1; //初始值
                }
                if (securityCode >= 509)
                {
                    securityCode = 1;
                }
                return securityCode;
            }
        }

        public static string SecurityToken
        {
            get
            {
                return "SecurityToken_" + Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID;
            }
        }

        /// <summary>
        /// The counter value is written to securityCode before any check, so the caller receives it
        /// even when registration fails.
        /// </summary>
        public static bool RegistryMappingToken(string url, ref string securityCode)
        {
            string token = GetAutoGenerateTokenFromHostInsteadOfOldToken(url);
            int mappedTimes = _securityCode;
            securityCode = mappedTimes.ToString();

            // Splits the counter into two dotted parts: 5 gives "0.5", 254 gives "0.254", 300
            // gives "46.254", and the largest value, 508, gives "254.254". GetLocalMappingURL and
            // GetProxyServerURL use the same split.
            string prefix = _securityCode > 254 ? string.Format("{0}.254", _securityCode - 254) : string.Format("0.{0}", _securityCode);
            // Example with counter 5: "PASSTOKEN_127.<SSID>.0.5_auto<8 chars>_<customerID>_<url>",
            // sent as the path of a REGISTER request.
            string secure = "PASSTOKEN" + SEPARATOR + host + "." + APIUtil.WindowSSID + "." + prefix + SEPARATOR + token + SEPARATOR + Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID + SEPARATOR + url;

            if (CheckProxyService())
            {
                LogUtil.LogInfo("Proxy is running and begin to register.");
                if (CheckService(secure, Action.REGISTER))
                {
                    LogUtil.LogInfo("===> Register to proxy service success.");
                    // MappedTimes advances only after a successful registration, so the next
                    // mapping gets the next address suffix, and a failed attempt reuses the same
                    // one.
                    mappedTimes++;
                    WebDAVConfigHelper.Singleleton.SetValue("MappedTimes", mappedTimes.ToString());
                    return true;
                }
                else
                {
                    LogUtil.LogError("===> Register to proxy service failed.");
                    return false;
                }
            }
            else
            {
                LogUtil.LogError("Check Proxy is not running.");
                return false;
            }
        }

        /// <summary>
        /// 代理服务要做的动作
        /// </summary>
        public static bool ProxyServerAction(string action)
        {
            // Here the caller's action word, not a registration, follows PASSTOKEN, and it is
            // always sent with the UNREGISTER verb.
            string pass = "PASSTOKEN" + SEPARATOR + action + SEPARATOR + Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID;
            return CheckProxyService() && CheckService(pass, Action.UNREGISTER);
        }

        /// <summary>
        /// A running controller is stopped and waited on for up to 10 seconds, then started and
        /// waited on again; exceptions from these calls are not caught here and reach the caller.
        /// Returns false only when GetService returns null.
        /// </summary>
        public static bool RestartService()
        {
            IServiceInterface controller = GetService();
            if (controller != null)
            {
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                }

                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                return true;
            }
            return false;
        }


        /// <summary>
        /// Reading port can write ServiceProxyPort in non-service mode, so calling this also has
        /// that side effect. When the port is the default, it looks up the installed Windows
        /// service by name and falls back to the process-based controller if no such service is
        /// installed.
        /// </summary>
        private static IServiceInterface GetService()
        {
            LogUtil.LogInfo(string.Format("GetService(), port={0}, defaultPort={1}", port, defaultPort));
            IServiceInterface controller;
            if (port != defaultPort)
            {
                controller = NonServiceProcess.GetInstance(port);
            }
            else
            {
                ServiceController service = ServiceController.GetServices().Where(s => s.ServiceName == ServiceCtrl.ServiceName).FirstOrDefault();
                if (service == null)
                {
                    controller = NonServiceProcess.GetInstance(port);
                    LogUtil.LogInfo(string.Format("GetService(), WellaNoWebDAVSvc is null. port={0}, defaultPort={1}", port, defaultPort));
                }
                else
                {
                    controller = new WindowsService(service);
                }
            }
            return controller;
        }

        /// <summary>
        /// A stopped controller leads to StartProxyService, which launches the elevated helper. Any
        /// other status counts as available, and a null controller yields false.
        /// </summary>
        private static bool CheckProxyService()
        {
            IServiceInterface controller = GetService();
            if (controller != null)
            {
                if (controller.Status == ServiceControllerStatus.Stopped)
                {
                    return StartProxyService();
                }
                return true;
            }
            return false;
        }



        /// <summary>
        /// On Windows major version 6 or later it runs MapDrive.exe from this assembly's folder
        /// with the runas verb and waits for it to exit. Any exception, including a refused
        /// elevation prompt or the throw below, returns false.
        /// </summary>
        private static bool StartProxyService(bool delayStart = false)
        {
            try
            {
                LogUtil.LogInfo(LogUtil.GetCallStack());
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    Process startProxyService = new Process();
                    startProxyService.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startProxyService.StartInfo.UseShellExecute = true;
                    string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    startProxyService.StartInfo.FileName = path + "\\MapDrive.exe";
                    if (delayStart)
                    {
                        startProxyService.StartInfo.Arguments = "/setDelayStartForDHQservice Z:";
                    }
                    else
                    {
                        startProxyService.StartInfo.Arguments = "/startDHQservice Z:";
                    }
                    startProxyService.StartInfo.Verb = "runas";
                    startProxyService.Start();
                    startProxyService.WaitForExit();
                    // A nonzero exit only fails when the current user is an administrator; for
                    // other users it still returns true.
                    if (startProxyService.ExitCode != 0 && AdministratorCheck.IsAdministrator()) //针对增加管理员的用户如果返回值不等于0，需要提示安装native disk mapping
                        throw new Exception(ResManager.GetResString("MapDriveNativeNoTALROROService"));
                }
                else
                {
                    // On older systems the controller is started directly, and the result of
                    // CheckService is ignored here.
                    CheckService();
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// start ProxyService silently
        /// </summary>
        /// <returns>if start success</returns>
        public static bool StartProxyServiceSilent()
        {
            try
            {
                return CheckService();
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the controller only when it is Stopped, then waits up to 10 seconds for Running.
        /// Any exception, including one from reading Status, yields false.
        /// </summary>
        public static bool CheckService(bool delayStart = false)
        {
            IServiceInterface controller = GetService();
            if (controller != null)
            {
                try
                {
                    if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        if (delayStart)
                        {
                            SetDelayStartForWellaNoSvc();
                        }
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sets DelayedAutostart = 1 (DWORD) under
        /// HKLM\System\CurrentControlSet\services\WellaNoWebDAVSvc. This needs write access to
        /// HKLM. Any failure, including a missing System key, is ignored.
        /// </summary>
        static void SetDelayStartForWellaNoSvc()
        {
            try
            {
                RegistryKey routeMonitorKey = Registry.LocalMachine
                                                        .OpenSubKey("System", true)
                                                        .CreateSubKey("CurrentControlSet")
                                                        .CreateSubKey("services")
                                                        .CreateSubKey("WellaNoWebDAVSvc");
                routeMonitorKey.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries up to three sends, each waiting as long as 30 seconds for a reply: first directly,
        /// then again if the controller reports Running, and then after calling Start. An exception
        /// from Start or its 10-second wait yields false.
        /// </summary>
        static bool CheckService(string securityCode, Action action)
        {
            int timeout = 30 * 1000;
            if (TrytoSendSecurityKey(securityCode, action, timeout))
            {
                return true;
            }
            else
            {
                IServiceInterface controller = GetService();
                if (controller != null)
                {
                    //service is in Running state, but still cannot connect or cannot send security code
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        if (TrytoSendSecurityKey(securityCode, action, timeout))
                            return true;
                    }

                    try
                    {
                        //start service
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));

                        if (TrytoSendSecurityKey(securityCode, action, timeout))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Static field initializers run in textual order, so _port below is initialized after this
        /// value and starts at 40960.
        /// </summary>
        public static int defaultPort = 40960;

        /// <param name="timeout">Tiemout in milleseconds</param>
        private static bool TrytoSendSecurityKey(string passCode, Action action, int timeout = 30000)
        {
            string response = "";
            TcpClient client = new TcpClient();
            try
            {
                client = getTcpClientToProxy(0, "");
                string httpHead = action + " /" + passCode + " HTTP/1.1\r\n\r\n";
                byte[] httpBytes = Encoding.UTF8.GetBytes(httpHead);
                NetworkStream netStream = client.GetStream();
                netStream.Write(httpBytes, 0, httpBytes.Length);
                StreamReader sr = new StreamReader(netStream);
                sr.BaseStream.ReadTimeout = timeout;
                response = sr.ReadLine();
                netStream.Close();
            }
            catch (System.Exception ex)
            {
                // Messages containing "Unable to read data from", such as a read timeout, are not
                // logged; every other error is logged, and all of them leave response empty, so
                // the result is false.
                if (ex.Message.IndexOf("Unable to read data from") < 0)
                {
                    LogUtil.LogError(ex.Message + "---" + ex.StackTrace + " -- " + LogUtil.GetCallStack());
                }
            }
            finally
            {
                // Closes whichever client is held: the one returned by getTcpClientToProxy, or the
                // initial one if connecting threw.
                if (client != null)
                {
                    client.Close();
                }
            }

            if (!string.IsNullOrEmpty(response) && response == "100")
            {
                return true;
            }
            return false;
        }

        /// <param name="timeout">Tiemout in milleseconds</param>
        private static bool TrytoSendSecurityPath(string action, string path, string host, int port, int timeout = 30000)
        {
            string response = "";
            TcpClient client = new TcpClient();

            try
            {
                client = getTcpClientToProxy(port, host);
                string httpHead = action + " " + path + " HTTP/1.1" + "\r\n";
                httpHead += "Connection: Keep-Alive" + "\r\n";
                OperatingSystem os = Environment.OSVersion;
                httpHead += string.Format("User-Agent: Microsoft-WebDAV-MiniRedir/{0}", os.Version) + "\r\n";
                httpHead += "Depth: 1" + "\r\n";
                httpHead += "translate: f" + "\r\n";
                httpHead += "Content-Length: 0" + "\r\n";
                httpHead += string.Format("Host: {0}:{1}", host, port) + "\r\n\r\n";
                byte[] httpBytes = Encoding.UTF8.GetBytes(httpHead);
                NetworkStream netStream = client.GetStream();
                netStream.Write(httpBytes, 0, httpBytes.Length);

                StreamReader sr = new StreamReader(netStream);
                sr.BaseStream.ReadTimeout = timeout;
                response = sr.ReadLine();
                netStream.Close();
            }
            catch (System.Exception ex)
            {
                if (ex.Message.IndexOf("Unable to read data from") < 0)
                {
                    LogUtil.LogError(ex.Message + "---" + ex.StackTrace + " -- " + LogUtil.GetCallStack());
                }
            }
            finally
            {
                if (client != null)
                {
                    client.Close();
                }
            }

            if (!string.IsNullOrEmpty(response) && response == "HTTP/1.1 207 Multi-Status")
            {
                return true;
            }

            return false;
        }

        public static string TryToSendMsgToProxyClientSearch(string path, string host, int port, string bodyContent)
        {
            // The path is URL-encoded before it is placed in the request line.
            string encodePath = WebDAVProxyCore.Util.Utility.EncodingURLPath(path);
            return TrytoSendSecurityWithBodyAndGetBody("CLIENTSEARCH", encodePath, host, port, bodyContent);
        }

        /// <param name="timeout">Tiemout in milleseconds</param>
        private static string TrytoSendSecurityWithBodyAndGetBody(string action, string path, string host, int port, string bodyContent, int timeout = 30000)
        {
            string response = "";
            TcpClient client = new TcpClient();

            try
            {
                var t1 = DateTime.Now;

                client = getTcpClientToProxy(port, host);
                string httpHead = action + " " + path + " HTTP/1.1" + "\r\n";
                httpHead += "Connection: Keep-Alive" + "\r\n";
                OperatingSystem os = Environment.OSVersion;
                httpHead += string.Format("User-Agent: Microsoft-WebDAV-MiniRedir/{0}", os.Version) + "\r\n";
                httpHead += "Depth: 1" + "\r\n";
                httpHead += "translate: f" + "\r\n";
                // Content-Length counts the UTF-8 bytes of the body, not its characters, so bodies
                // with multi-byte text still get the correct length.
                httpHead += string.Format("Content-Length: {0}", Encoding.UTF8.GetByteCount(bodyContent)) + "\r\n";
                httpHead += string.Format("Host: {0}:{1}", host, port) + "\r\n\r\n";
                httpHead += bodyContent;
                byte[] httpBytes = Encoding.UTF8.GetBytes(httpHead);
                NetworkStream netStream = client.GetStream();
                netStream.Write(httpBytes, 0, httpBytes.Length);

                var t2 = DateTime.Now.Subtract(t1);
                LogUtil.LogInfo($"[ProxServer] - Send \"CLIENTSEARCH\" request; cost={t2.TotalMilliseconds}ms");

                StreamReader sr = new StreamReader(netStream);
                sr.BaseStream.ReadTimeout = timeout;
                string line;
                var bodyLength = 0;
                // Reads header lines up to the first blank line and keeps the last Content-Length
                // value. A non-numeric value makes int.Parse throw, which leads to the empty
                // result.
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        break;
                    }

                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        bodyLength = int.Parse(line.Split(':')[1].Trim());
                    }
                }

                // The StreamReader counts characters, not bytes, so this loop reads bodyLength
                // characters. The two counts match for the single-byte Base64 text that is decoded
                // below. A short stream stops the loop early, and only the characters read are
                // kept.
                char[] buffer = new char[bodyLength];
                int readLength = 0;
                while (readLength < bodyLength)
                {
                    int count = sr.Read(buffer, readLength, bodyLength - readLength);
                    if (count <= 0)
                    {
                        break;
                    }
                    readLength += count;
                }
                var responseBody = new string(buffer, 0, readLength);
                if (!string.IsNullOrEmpty(responseBody))
                {
                    // The body is treated as Base64 of compressed data and is unzipped into the
                    // returned string.
                    response = WebDAVProxyCore.Command.ClientCommandHelper.CompressionHelper.UnzipStringFromBase64(responseBody);
                }
                netStream.Close();

                t2 = DateTime.Now.Subtract(t1);
                LogUtil.LogInfo($"[ProxServer] - get head; cost={t2.TotalMilliseconds}ms");
                
            }
            catch (System.Exception ex)
            {
                if (ex.Message.IndexOf("Unable to read data from") < 0)
                {
                    LogUtil.LogError(ex.Message + "---" + ex.StackTrace + " -- " + LogUtil.GetCallStack());
                }
            }
            finally
            {
                if (client != null)
                {
                    client.Close();
                }
            }

            return response;
        }

        public static string GetTokenFromHost(string url)
        {
            Uri uri = new Uri(url);
            string path = uri.PathAndQuery;
            if (path.StartsWith("/webdav"))
            {
                path = path.Substring(6);
            }
            string header = uri.Host.Split('.')[0];
            return header;
        }

        public static string GetAutoGenerateTokenFromHostInsteadOfOldToken(string url)
        {
            // Builds "auto" plus the eight characters at positions 16–23 of the hash string, so
            // the same URL always gives the same token.
            return "auto" + StringUtil.GetMd5HashString(url).Substring(16, 8);
        }

        public static string GetLocalMappingURL(string path, string securityCode)
        {
            if (path.StartsWith("/webdav"))
            {
                // Removes all seven characters of "/webdav" and leaves the following slash, which
                // the step below strips.
                path = path.Substring(7);
            }
            int code = int.Parse(securityCode);
            string prefix = code > 254 ? string.Format("{0}.254", code - 254) : string.Format("0.{0}", code);
            string ret = "http://" + host + "." + APIUtil.WindowSSID + "." + prefix + ":" + port + "/";
            if (!WebDAVConfigHelper.Singleleton.EnableNewCacheEngine)
            {
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1);
                }
                ret += path;
            }
            return ret;
        }

        /// <summary>
        /// Same address as GetLocalMappingURL but always without a path, using the current port
        /// value.
        /// </summary>
        public static string GetProxyServerURL(string securityCode)
        {
            int code = int.Parse(securityCode);
            string prefix = code > 254 ? string.Format("{0}.254", code - 254) : string.Format("0.{0}", code);
            string ret = "http://" + host + "." + APIUtil.WindowSSID + "." + prefix + ":" + port + "/";
            return ret;
        }

        /// <summary>
        /// A successful connection test, with an 8-second reply wait, settles it first. Otherwise a
        /// Stopped controller is started and waited for up to 10 seconds.
        /// </summary>
        public static bool CheckProxyServiceByOtherClass()
        {
            if (TryToSendMsgToProxy())
            {
                return true;
            }
            IServiceInterface controller = GetService();
            if (controller != null)
            {
                LogUtil.LogInfo(string.Format("CheckProxyServiceByOtherClass(), port={0}, defaultPort={1}, controller.Status ={2}", port, defaultPort, controller.Status));
                if (controller.Status == ServiceControllerStatus.Stopped) //服务不在运行
                {
                    try
                    {
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                        // A start that finishes but leaves the status at Stopped is reported as
                        // failure.
                        if (controller.Status == ServiceControllerStatus.Stopped)
                        {
                            return false;
                        }
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        LogUtil.LogError(ex.Message + " " + ex.StackTrace);
                        return false;
                    }
                }
                else
                {
                    return true;

                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Discards StartProxyService's result, so callers cannot see whether the helper succeeded.
        /// </summary>
        public static void StartProxyServiceByOtherClass(bool delayStart = false)
        {
            StartProxyService(delayStart);
        }

        public static bool TryToSendMsgToProxy()
        {
            // Sends "CONNECTTEST" as the path with the UNREGISTER verb and waits up to 8 seconds
            // for "100", so it is used as a quick liveness probe.
            return TrytoSendSecurityKey("CONNECTTEST", Action.UNREGISTER, 8000);
        }

        public static bool TryToSendMsgToProxyDeleteSesID()
        {
            return TrytoSendSecurityKey("DELETESESSIONID", Action.UNREGISTER);
        }

        public static bool TryToSendMsgToProxyProfind(string path, string host, int port)
        {
            return TrytoSendSecurityPath("PROPFIND", path, host, port);
        }

        public static string ConvertExplorerPathToProxyPath(string path)
        {
            // Drops the first two characters, the drive letter and colon, and turns backslashes
            // into slashes: "Z:\a\b" becomes "/a/b". Inputs shorter than two characters throw.
            return path.Substring(2).Replace("\\", "/");
        }

        public static string ConvertLocalPathToProxyPath(string path)
        {
            return MainUI.Search.MapPathConversionHelper.ConvertLocalPathToCloudPath(path);
        }

        public static Tuple<string, int> GetHostWithLocalPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Tuple.Create<string, int>("", 0);
            }

            try
            {
                List<DirInfo> dirs = XMLHelper.ReadXML("");
                string driver = path.Substring(0, 1);
                foreach (DirInfo dir in dirs)
                {
                    if (string.Compare(dir.driveLetter, driver, true) == 0)
                    {
                        string url = dir.driveURL;
                        string headerPostion = "http://";
                        if (url.StartsWith(headerPostion))
                        {
                            url = url.Substring(headerPostion.Length);
                        }
                        if (url.EndsWith("/"))
                        {
                            url = url.Substring(0, url.Length - 1);
                        }
                        // The URL is expected in host:port form after trimming. Without a colon,
                        // Substring throws, and the catch below turns that into the ("", 0)
                        // result.
                        int colonIndex = url.IndexOf(":");
                        string host = url.Substring(0, colonIndex);
                        string port = url.Substring(colonIndex + 1);
                        return Tuple.Create<string, int>(host, StringUtil.StrToInt(port));
                    }
                }

            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace + " -- " + LogUtil.GetCallStack());
            }

            return Tuple.Create<string, int>("", 0);
        }

        /// <summary>
        /// With a host given, it connects to exactly that host and port. Without one, it uses
        /// 127.&lt;SSID&gt;.254.254, and a port of 0 is replaced by the port property. Connect
        /// throws on failure, and the caller handles it.
        /// </summary>
        private static TcpClient getTcpClientToProxy(int _port = 0, string inputHost = "")
        {
            TcpClient client = new TcpClient();
            string address = "";
            if (!string.IsNullOrEmpty(inputHost))
            {
                address = inputHost;
            }
            else
            {
                const string tail = "254" + ".254";
                address = host + "." + APIUtil.WindowSSID + "." + tail;
                if (_port == 0)
                {
                    _port = port;
                }
            }

            client.Connect(address, _port);
            return client;
        }

        /// <summary>
        /// Always connects to defaultPort at the default address, whatever port the property would
        /// give. It returns the first reply line, or "" on any error.
        /// </summary>
        public static string ExecRemoteMethod(string methodName, string body = "")
        {
            string response = "";
            TcpClient client = null;
            try
            {
                LogUtil.LogInfo("Start executing on proxy, command=" + methodName + ", body=" + body);
                client = getTcpClientToProxy(defaultPort);
                string httpHead = "EXECUTE" + " /" + methodName + " HTTP/1.1" + "\r\n";
                if (!string.IsNullOrEmpty(body))
                {
                    string bodyEncrypt = TALRORO.Common.Util.StringUtil.EncryptCustomString(body);
                    // The length is the character count of the encrypted string, not a byte count,
                    // and the blank line that follows separates the headers from the body.
                    httpHead += "Content-Length:" + bodyEncrypt.Length + "\r\n";
                    httpHead += "\r\n";//plus this, to make sure the sussed request is legal.
                    httpHead += bodyEncrypt;
                }
                else
                {
                    httpHead += "\r\n";
                }
                byte[] httpBytes = Encoding.UTF8.GetBytes(httpHead);
                NetworkStream netStream = client.GetStream();
                netStream.Write(httpBytes, 0, httpBytes.Length);
                netStream.Flush();
                StreamReader sr = new StreamReader(netStream);
                sr.BaseStream.ReadTimeout = 30 * 1000;
                response = sr.ReadLine();
                sr.Close();
                LogUtil.LogInfo("End executing on proxy, command=" + methodName + ", body=" + body + ", result=" + response);
                return response;
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
                if (client != null)
                {
                    // Closing and clearing the client here keeps the finally block from closing it
                    // a second time.
                    client.Close();
                    client = null;
                }
            }
            finally
            {
                if (client != null)
                {
                    client.Close();
                }
            }

            return "";
        }

        /// <summary>
        /// The member name becomes the HTTP verb through string concatenation, so renaming a member
        /// changes what the proxy receives.
        /// </summary>
        private enum Action
        {
            UNREGISTER = 0,
            REGISTER,
        }

        /// <summary>
        /// Cache for the port getter. It is only updated in non-service mode, so in service mode it
        /// stays at defaultPort.
        /// </summary>
        private static int _port = defaultPort;

        private static Random random = new Random();
    }
}
