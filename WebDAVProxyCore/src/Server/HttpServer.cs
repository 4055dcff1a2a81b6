/*
 * Starts TCP listeners that accept connections, each on its own background thread, and serves
 * HTTP/WebDAV requests on each connection in a loop. Serve optionally wraps the socket in TLS and
 * keeps one reader for the whole connection. It parses each request and hands it to Dispatch.
 * Dispatch sends the verbs in the handlers table to a fresh new-engine handler and answers the
 * others itself. The clients table holds every open connection, so StopService can close them.
 * StartServer must run before StopService.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using DataContract;
using TALRORO.Common;
using WebDAVProxyCore.Command.ClientCommandHelper;
using WebDAVProxyCore.CommandHandler;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Server
{
    /// <summary>
    /// The local WebDAV server. It listens on all addresses, as drives dial 127.&lt;ssid&gt;.a.b and
    /// the desktop app 127.&lt;ssid&gt;.254.254, but serves loopback peers only. Each connection has
    /// its own thread and serves one request after another until the client closes it.
    /// </summary>
    public class HttpServer
    {
        /// <summary>
        /// Both ports are read when StartServer calls Listen, so a change must be made before that.
        /// </summary>
        public static int Port = 40960;
        public static int SslPort = 40959;

        /// <summary>
        /// Verbs served by the new engine; the class names equal the verbs.
        /// </summary>
        private static readonly Dictionary<string, Func<CommandHandlerBase>> handlers = new Dictionary<string, Func<CommandHandlerBase>>
        {
            { "GET", () => new GET() },
            { "HEAD", () => new HEAD() },
            { "PUT", () => new CommandHandler.PUT() },
            { "PROPFIND", () => new PROPFIND() },
            { "PROPPATCH", () => new PROPPATCH() },
            { "LOCK", () => new LOCK() },
            { "UNLOCK", () => new UNLOCK() },
            { "CLIENTSEARCH", () => new ClientSearch() },
        };

        private TcpListener listener;
        /// <summary>
        /// Stays null unless setting useSSL is "true", which is why StopService checks it.
        /// </summary>
        private TcpListener sslListener;
        /// <summary>
        /// Used as a concurrent set; the bool value is never read.
        /// </summary>
        private ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();

        /// <summary>
        /// Returns at once; the HTTPS listener on SslPort starts only when setting useSSL is true.
        /// </summary>
        public void StartServer()
        {
            Utility.ImproveFilterListInNewEngine(1);
            listener = Listen(Port, false);
            // The match ignores case, and a missing setting never equals "true", so HTTPS stays
            // off.
            if (string.Compare(DictUtil.GetValue("useSSL"), "true", StringComparison.OrdinalIgnoreCase) == 0)
            {
                sslListener = Listen(SslPort, true);
            }
        }

        public void StopService()
        {
            listener.Stop();
            if (sslListener != null)
                sslListener.Stop();
            // Closing a connection makes the blocked read in its Serve thread fail, which ends
            // that thread; its finally block then removes the entry.
            foreach (TcpClient client in clients.Keys)
            {
                client.Close();
            }
        }

        private TcpListener Listen(int port, bool ssl)
        {
            TcpListener tcpListener = new TcpListener(IPAddress.Any, port);
            tcpListener.Start();
            Thread thread = new Thread(() =>
            {
                // Shutdown is only seen between accepts; a waiting AcceptTcpClient returns only on
                // a new connection or when Stop makes it throw.
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    TcpClient client;
                    try
                    {
                        client = tcpListener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        // StopService stopped the listener.
                        break;
                    }
                    // client is declared inside the loop, so each worker captures its own
                    // connection.
                    Thread worker = new Thread(() => Serve(client, ssl));
                    worker.IsBackground = true;
                    worker.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            LogUtil.LogInfo("HttpServer listens on port " + port + (ssl ? " (https)" : ""));
            return tcpListener;
        }

        private void Serve(TcpClient client, bool ssl)
        {
            // The connection is registered before the loopback check, so a rejected peer also goes
            // through the finally block and is closed without any reply.
            clients[client] = true;
            try
            {
                if (!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address))
                    return;
                Stream stream = client.GetStream();
                if (ssl)
                {
                    SslStream sslStream = new SslStream(stream, false);
                    // The handshake completes before any request is read; a failed handshake
                    // throws to the catch below.
                    sslStream.AuthenticateAsServer(Certificate.GetCertificate());
                    stream = sslStream;
                }
                // The same reader is used by every request on the connection, and by NotifyClient
                // when the connection becomes the notify channel.
                BinaryReader reader = new BinaryReader(stream);
                string localAddress = ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    HttpRequest request = new HttpRequest(reader, localAddress, ssl);
                    if (!request.ParseHttpCommand())
                        break;
                    request.ReadHeader();
                    HttpResponse response = new HttpResponse(stream);
                    // The checks short-circuit in order, so FinishBody runs only when the
                    // connection will serve another request. It drops any body the handler left
                    // unread, such as the rest of an upload, so the next ParseHttpCommand starts
                    // at a request line.
                    if (!Dispatch(request, response, reader, stream) || response.IsClosed || !request.KeepAlive || !request.FinishBody())
                        break;
                }
            }
            catch (Exception ex)
            {
                // A client that goes away mid-request is normal.
                if (!(ex is IOException || ex is ObjectDisposedException))
                    LogUtil.LogError(ex);
            }
            finally
            {
                bool removed;
                // Removal happens before Close, so StopService does not see this connection again.
                clients.TryRemove(client, out removed);
                client.Close();
            }
        }

        /// <summary>
        /// False when the connection must not serve further requests (it became the notify
        /// channel).
        /// </summary>
        private bool Dispatch(HttpRequest request, HttpResponse response, BinaryReader reader, Stream stream)
        {
            Func<CommandHandlerBase> createHandler;
            // Every request for a new-engine verb gets a new handler instance and a new
            // CloudStorageProvider for the requesting customer.
            if (handlers.TryGetValue(request.HttpCmd, out createHandler))
            {
                ConstructDataSet dataSet = request.GetConstructDataSet(request.WindowsSSID);
                // A session without a session ID is logged in before the handler runs.
                if (string.IsNullOrEmpty(dataSet.sessionID))
                    dataSet.login();
                CacheMaintenance.Singleton.BeginMaintenance(ReqCache.GetCacheRootFolder(), request, request.ReqUserID);
                CommandHandlerBase handler = createHandler();
                handler.SetStorageHandler(new CloudStorageProvider(request.ReqUserID));
                handler.Start(request, response);
                return true;
            }
            switch (request.HttpCmd)
            {
                case "OPTIONS":
                    // WebDAV clients ask this first: the verbs dispatched here and below.
                    response.AddHeader("DAV", "1,2");
                    response.AddHeader("MS-Author-Via", "DAV");
                    // The Allow list is built from the handlers table, so a verb added there is
                    // advertised here too.
                    response.AddHeader("Allow", string.Join(", ", handlers.Keys) + ", OPTIONS, NOTIFY, REGISTER, UNREGISTER, EXECUTE, COMMANDHUB");
                    response.AddHeader("Content-Length", "0");
                    response.OutputHeader("");
                    return true;
                case "NOTIFY":
                    // No HTTP reply: from here on the connection carries protobuf frames.
                    NotifyClient notifyClient = new NotifyClient();
                    notifyClient.RemoteReader = reader;
                    notifyClient.RemoteWriter = new BinaryWriter(stream);
                    NotifyManager.Instance.RegisterWithSSID(request.WindowsSSID, notifyClient);
                    notifyClient.StartReadMessage();
                    // False makes Serve stop reading HTTP requests from this connection.
                    return false;
                case "REGISTER":
                case "UNREGISTER":
                    // The reply is a bare line such as "100", with no status line or headers.
                    response.Send(PassToken(request) + "\r\n");
                    return true;
                case "EXECUTE":
                    new Command.EXECUTE().Start(request, response);
                    return true;
                case "COMMANDHUB":
                    // COMMANDHUB /<message>, e.g. /Terminate: handed to the host app.
                    if (Command.COMMANDHUB.GetMsgFromProxyDelegate != null)
                        Command.COMMANDHUB.GetMsgFromProxyDelegate(request.RequestPath.TrimStart('/'));
                    // The same "100" success line that PassToken returns.
                    response.Send("100\r\n");
                    return true;
                default:
                    // Any other verb gets an empty 501 reply, and the connection stays open for
                    // the next request.
                    response.HttpStatusCode = 501;
                    response.HttpStatusDescription = "Not Implemented";
                    response.AddHeader("Content-Length", "0");
                    response.OutputHeader("");
                    return true;
            }
        }

        /// <summary>
        /// REGISTER /PASSTOKEN_127.&lt;ssid&gt;.a.b_&lt;token&gt;_&lt;customerID&gt;_&lt;url&gt; records a drive mapping
        /// (after a logon). UNREGISTER /CONNECTTEST checks the service is alive, /DELETESESSIONID
        /// logs the session off, /PASSTOKEN_&lt;action&gt;_&lt;customerID&gt; drops that customer's mappings.
        /// The app reads one line: "100" is success.
        /// </summary>
        private static string PassToken(HttpRequest request)
        {
            string[] parts = request.RequestPath.TrimStart('/').Split(new char[] { '_' }, 5);
            if (request.HttpCmd == "REGISTER")
            {
                // A REGISTER path with fewer than five parts, or with another keyword, gets "400".
                if (parts.Length < 5 || parts[0] != "PASSTOKEN")
                    return "400";
                // parts[3] is converted to the customer ID with StrToLong.
                SecurityToken.Register(new SecurityToken(parts[1], parts[2], StringUtil.StrToLong(parts[3]), parts[4]));
                LogoffGate.ExitCleanup();
                return "100";
            }
            // A path without an underscore is left whole in parts[0], so /DELETESESSIONID and
            // /CONNECTTEST match here.
            if (parts[0] == "DELETESESSIONID")
            {
                ConstructDataSet dataSet = ConstructDataSet.GetDataSetByWinSSID(request.WindowsSSID);
                if (dataSet != null)
                    LogoffCleaner.StartCleanup(dataSet, dataSet.customerID, request.WindowsSSID);
            }
            else if (parts[0] == "PASSTOKEN" && parts.Length > 2)
            {
                // The action in parts[1] is not read; only the customer ID in parts[2] is used.
                SecurityToken.Unregister(StringUtil.StrToLong(parts[2]));
            }
            else if (parts[0] != "CONNECTTEST")
            {
                // Any other UNREGISTER path, including PASSTOKEN with fewer than three parts, gets
                // "404".
                return "404";
            }
            return "100";
        }
    }
}
