/*
 * Client side of a length-prefixed protobuf link to a local proxy that both receives commands and
 * sends them. ConnectToProxy starts one pool thread that calls TryToConnect every two seconds
 * until shutdown. Each call opens a socket, sends a NOTIFY request line, then stays in
 * StartReadMessage, which hands each incoming BinaryMessage to the delegate for its command type.
 * Replies whose session ID a SyncAwaiter is waiting on go to that waiter instead. Outgoing
 * commands are written straight to RemoteWriter, queued for a pool thread, or sent with a session
 * ID and a blocking wait for the answer.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataContract.Command;
using TALRORO.Common;
using TALRORO.Common.Util;
using ProtoBuf;

namespace DataContract
{
    public class NotifyClient
    {
        /// <summary>
        /// Each delegate receives commands of one type from the reading thread; a null delegate
        /// means that type is dropped.
        /// </summary>
        public Action<TransferItem> NewTransferItemHandler;
        public Action<StopTransfer> StopTransferHandler;
        public Action<EncryptionKeyMessage> EnterEncKeyHandler;
        public Action<LockUnlockMessage> LockUnlockMessageHandler;
        public Action<RefreshExplorerMessage> RefreshExplorerMessageHandler;
        public Action<ServiceMonitoringMessage> ServiceMonitoringMessageHandler;
        public Action<LongPathMessage> LongPathMessageHandler;
        /// <summary>
        /// Called when writing a message throws, from SendMessage, SendMessageWithSession and the
        /// queued sender.
        /// </summary>
        public Action RemoteClosedHandler;
        public string RemoteClient { get; set; }

        /// <summary>
        /// Reader and writer wrap the same network stream and are replaced on each new connection.
        /// </summary>
        public BinaryReader RemoteReader { get; set; }

        public BinaryWriter RemoteWriter { get; set; }

        private int port = 40960;
        private TcpClient tcpClient;
        /// <summary>
        /// Only ever set to true here, so a second ConnectToProxy call returns true without
        /// starting another loop or changing the host.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Always returns true, whether or not a connection has been made; the actual connecting
        /// happens later on the pool thread.
        /// </summary>
        public bool ConnectToProxy(string host = "127.0.0.1", int _port = 40960)
        {
            if (initialized)
            {
                return true;
            }
            port = _port;

            lock (this)
            {
                // Checked again under the lock so that two concurrent first calls start only one
                // reconnect loop.
                if (initialized)
                {
                    return true;
                }

                initialized = true;
                // Each pass is one whole connection lifetime, because TryToConnect blocks in
                // StartReadMessage until the link ends. The two-second sleep then spaces out
                // reconnect attempts.
                ThreadPool.QueueUserWorkItem(new WaitCallback((obj) =>
                {
                    while (!WellaNoSystem.Instance.IsShuttingDown)
                    {
                        TryToConnect(host);
                        Thread.Sleep(2000);
                    }
                }));
            }

            return true;
        }

        /// <summary>
        /// A new TcpClient is made on every attempt; the finally block closes it whether the
        /// connection failed at once or ended after a long read.
        /// </summary>
        private void TryToConnect(string host)
        {
            tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect(host, port);
                // Request line plus blank line, sent before any protobuf framing so the proxy can
                // tell what kind of connection this is.
                var sendMsg = "NOTIFY / HTTP/1.1\r\n\r\n";
                var sendData = Encoding.UTF8.GetBytes(sendMsg);

                var ns = tcpClient.GetStream();
                // The 5000 ms limit also applies to later SendMessage writes, since RemoteWriter
                // wraps this stream.
                ns.WriteTimeout = 5000;
                ns.Write(sendData, 0, sendData.Length);
                RemoteReader = new BinaryReader(ns);
                RemoteWriter = new BinaryWriter(ns);
                // Blocks on this thread until the read loop exits.
                StartReadMessage();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            finally
            {
                CloseTCPCient();
            }
        }

        /// <summary>
        /// Errors while closing are ignored, and the field ends up null either way. A null
        /// tcpClient is what lets the read loop's catch block exit.
        /// </summary>
        private void CloseTCPCient()
        {
            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                tcpClient = null;
            }
        }

        /// <summary>
        /// Holds a ConcurrentQueue of CommandBase shared by SendMessageAsync calls of any command
        /// type.
        /// </summary>
        object connMessageQueue = null;
        /// <summary>
        /// True while a pool worker is draining the send queue; the worker clears it once it finds
        /// the queue empty.
        /// </summary>
        bool startSendingThread = false;

        /// <summary>
        /// Sends without a session ID, so any answer goes to the handlers rather than to a waiter.
        /// A call before the first connection sets RemoteWriter fails into the same catch and calls
        /// RemoteClosedHandler.
        /// </summary>
        public void SendMessage<T>(T t) where T : CommandBase
        {
            var binMessage = new BinaryMessage();
            binMessage.Command = t;
            var sendData = SerializeToArr<BinaryMessage>(binMessage);
            try
            {
                RemoteWriter.Write(sendData);
                RemoteWriter.Flush();
            }
            catch (Exception)
            {
                if (RemoteClosedHandler != null)
                {
                    RemoteClosedHandler();
                }
            }
        }

        /// <summary>
        /// Wait sends the message once the waiter holds sesID, so even a quick reply is matched.
        /// </summary>
        public CommandBase SendMessageWithAnswer(CommandBase t, string sesID, int timeout)
        {
            var awaiter = new SyncAwaiter();
            // Wait registers the session ID before the lambda sends, and throws TimeoutException
            // if a positive timeout passes without a reply. With a timeout of 0 or less it does
            // not block, so the result is normally null.
            var result = awaiter.Wait(sesID, timeout, () => SendMessageWithSession(t, sesID, timeout));
            if (result == null)
            {
                return null;
            }
            else
            {
                // A session ID that is already being waited on gives an empty BinaryMessage, whose
                // Command is null, so the caller gets null here as well.
                return result.Command;
            }
        }

        /// <summary>
        /// Same as SendMessage but stamps the session ID. StartReadMessage passes the matching
        /// reply to SyncAwaiter.Reply by that ID.
        /// </summary>
        public void SendMessageWithSession(CommandBase t, string sesID, int timeout)
        {
            var binMessage = new BinaryMessage();
            binMessage.Command = t;
            binMessage.SesID = sesID;
            var sendData = SerializeToArr<BinaryMessage>(binMessage);
            try
            {
                RemoteWriter.Write(sendData);
                RemoteWriter.Flush();
            }
            catch (Exception)
            {
                if (RemoteClosedHandler != null)
                {
                    RemoteClosedHandler();
                }
            }
        }

        /// <summary>
        /// Not guarantee the message was sent successfully.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        public void SendMessageAsync<T>(T t) where T : CommandBase
        {
            if (connMessageQueue == null)
            {
                // Created on first use; every later call of any command type shares this queue.
                connMessageQueue = new System.Collections.Concurrent.ConcurrentQueue<CommandBase>();
            }

            var msgQueue = (System.Collections.Concurrent.ConcurrentQueue<CommandBase>)connMessageQueue;
            msgQueue.Enqueue(t);

            // Checked once without the lock and again with it, so that only one worker drains the
            // queue at a time.
            if (!startSendingThread)
            {
                lock (this)
                {
                    if (!startSendingThread)
                    {
                        startSendingThread = true;
                        // Messages leave in the order they were queued. A message whose write
                        // fails is not queued again; SendMessage only reports the failure through
                        // RemoteClosedHandler.
                        ThreadPool.QueueUserWorkItem(new WaitCallback((obj) =>
                        {
                            var queue = (System.Collections.Concurrent.ConcurrentQueue<CommandBase>)connMessageQueue;
                            while (!queue.IsEmpty)
                            {
                                CommandBase t1;
                                if (queue.TryDequeue(out t1))
                                {
                                    SendMessage<CommandBase>(t1);
                                }
                            }

                            startSendingThread = false;
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Produces a 4-byte big-endian length followed by the protobuf body. For example, a
        /// 300-byte body gives 304 bytes starting 00 00 01 2C. StartReadMessage reads with the same
        /// prefix style, so both sides must stay in step.
        /// </summary>
        private byte[] SerializeToArr<T>(T t)
        {
            byte[] ret = null;
            using (var ms = new MemoryStream())
            {
                Serializer.SerializeWithLengthPrefix<T>(ms, t, PrefixStyle.Fixed32BigEndian);
                ms.Seek(0, SeekOrigin.Begin);
                ret = new Byte[ms.Length];
                ms.Read(ret, 0, ret.Length);
            }
            return ret;
        }

        public bool isConnected()
        {
            // Short-circuits on null first. Connected reflects only the last socket operation, so
            // the operating system's TCP table is checked as well.
            return tcpClient != null && tcpClient.Connected && tcpClient.SocketConnected();
        }

        /// <summary>
        /// Clearing tcpClient and closing the stream makes a blocked read throw, and the read loop
        /// then exits. The reconnect loop in ConnectToProxy keeps running, so a new connection
        /// follows after two seconds unless shutdown has begun.
        /// </summary>
        public void Close()
        {
            CloseTCPCient();

            try
            {
                if (RemoteReader != null)
                {
                    RemoteReader.BaseStream.Close();
                    RemoteReader = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects data that starts with the same 4-byte big-endian length prefix that
        /// SerializeToArr writes, and returns the single CommandBase that follows it.
        /// </summary>
        private CommandBase ParseResult(string msgType, byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(data, 0, data.Length);
                ms.Seek(0, SeekOrigin.Begin);
                return Serializer.DeserializeWithLengthPrefix<CommandBase>(ms, PrefixStyle.Fixed32BigEndian);
            }
        }

        public void StartReadMessage()
        {
            RemoteReader.BaseStream.ReadTimeout = 36000000; //10 hours.
            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                try
                {
                    // Blocks until one whole length-prefixed message arrives, the read timeout
                    // passes, or the stream fails.
                    var binMessage = Serializer.DeserializeWithLengthPrefix<BinaryMessage>(RemoteReader.BaseStream, PrefixStyle.Fixed32BigEndian);
                    // A null result means no message could be read. The loop leaves only if the
                    // link is also down, otherwise it logs and reads again.
                    if (binMessage == null)
                    {
                        try
                        {
                            if (!isConnected())
                            {
                                tcpClient.Close();
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError("NotifyClient ===> StartReadMessage/binMessage is null, " + ex.Message);
                            break;
                        }

                        LogUtil.LogError("NotifyClient ===> StartReadMessage/binMessage is null.");
                        continue;
                    }

                    // Reply returns false when no waiter holds this session ID, so the message
                    // then falls through to the normal handlers.
                    if (!string.IsNullOrEmpty(binMessage.SesID) && SyncAwaiter.Reply(binMessage))
                    {
                        //Check it it's the message that SessionWatiter is waitting for, if yes, it will be verified and excluded.
                        continue;
                    }

                    if (binMessage.Command != null)
                    {
                        CommandBase cmd = binMessage.Command;
                        // Attaches the envelope's session ID and this client to the command before
                        // any handler sees it.
                        cmd.Setup(binMessage, this);
                        try
                        {
                            // Handlers run on this reading thread, so a slow handler delays every
                            // later message. Their exceptions are swallowed so that one failure
                            // does not end the loop.
                            if (cmd is TransferItem)
                            {
                                if (NewTransferItemHandler != null)
                                {
                                    NewTransferItemHandler(cmd as TransferItem);
                                }
                            }
                            else if (cmd is StopTransfer)
                            {
                                if (StopTransferHandler != null)
                                {
                                    StopTransferHandler(cmd as StopTransfer);
                                }
                            }
                            else if (cmd is EncryptionKeyMessage)
                            {
                                if (EnterEncKeyHandler != null)
                                {
                                    EnterEncKeyHandler(cmd as EncryptionKeyMessage);
                                }
                            }
                            else if (cmd is LockUnlockMessage)
                            {
                                if (LockUnlockMessageHandler != null)
                                {
                                    LockUnlockMessageHandler(cmd as LockUnlockMessage);
                                }
                            }
                            else if (cmd is RefreshExplorerMessage)
                            {
                                if (RefreshExplorerMessageHandler != null)
                                {
                                    RefreshExplorerMessageHandler(cmd as RefreshExplorerMessage);
                                }
                            }
                            else if (cmd is ServiceMonitoringMessage)
                            {
                                if (ServiceMonitoringMessageHandler != null)
                                {
                                    ServiceMonitoringMessageHandler(cmd as ServiceMonitoringMessage);
                                }
                            }
                            else if (cmd is LongPathMessage)
                            {
                                if (LongPathMessageHandler != null)
                                {
                                    LongPathMessageHandler(cmd as LongPathMessage);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    // A null tcpClient means Close or CloseTCPCient ran, so the loop stops. If the
                    // socket is still up, for example after the long read timeout, reading
                    // resumes.
                    if (tcpClient == null)
                    {
                        break;
                    }

                    try
                    {
                        if (!isConnected() && tcpClient != null)
                        {
                            tcpClient.Close();
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
        }
    }
}
