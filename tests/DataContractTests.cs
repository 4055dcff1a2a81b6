/*
 * Runs a two-way NotifyClient exchange over loopback TCP inside one process. A background thread
 * accepts the connection and reads the text header up to the blank line. It checks that the header
 * is a NOTIFY request, and only then gives the socket's stream to the service-side NotifyClient
 * and starts its reader. The test thread waits on serviceReady before the service writes anything.
 * Three frames follow in order: two from service to client, then one from client to service, each
 * confirmed by a ManualResetEvent within ten seconds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataContract;
using DataContract.Command;
using Xunit;

namespace Tests
{
    public class DataContractTests
    {
        /// <summary>
        /// The client dials a loopback listener that, like the service, reads the NOTIFY line and
        /// wraps the accepted socket in a NotifyClient; frames then flow both ways.
        /// </summary>
        [Fact]
        public void NotifyRoundTrip_TransferItemAndLongPathToClient_StopTransferToService()
        {
            // Port 0 asks the OS for any free port; the chosen port is read back two lines down
            // for the client to dial.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            var gotStop = new ManualResetEvent(false);
            StopTransfer stop = null;
            var service = new NotifyClient();
            service.StopTransferHandler += s => { stop = s; gotStop.Set(); };
            var serviceReady = new ManualResetEvent(false);
            new Thread(() =>
            {
                var tcp = listener.AcceptTcpClient();
                var ns = tcp.GetStream();
                var head = new StringBuilder();
                // Reading single bytes consumes nothing past the header, so the BinaryReader
                // created below starts exactly at the first frame.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                    head.Append((char)ns.ReadByte());
                Assert.StartsWith("NOTIFY / HTTP/1.1", head.ToString());
                service.RemoteReader = new System.IO.BinaryReader(ns);
                service.RemoteWriter = new System.IO.BinaryWriter(ns);
                serviceReady.Set();
                service.StartReadMessage();
            }) { IsBackground = true }.Start();

            var gotItem = new ManualResetEvent(false);
            TransferItem received = null;
            var client = new NotifyClient();
            client.NewTransferItemHandler += t => { received = t; gotItem.Set(); };
            var gotLongPath = new ManualResetEvent(false);
            LongPathMessage longPath = null;
            client.LongPathMessageHandler += m => { longPath = m; gotLongPath.Set(); };
            Assert.True(client.ConnectToProxy("127.0.0.1", port));

            // RemoteWriter is assigned on the accept thread, so a send before this signal could
            // reach a service that has no writer yet.
            Assert.True(serviceReady.WaitOne(10000));
            service.SendMessage(new TransferItem { TransferItemID = "id1", ObjPath = "\\a\\b.txt", Action = TransferAction.Download, Precentage = 50 });
            Assert.True(gotItem.WaitOne(10000));
            Assert.Equal("id1", received.TransferItemID);
            Assert.Equal(TransferAction.Download, received.Action);
            Assert.Same(client, received.NotifyClient);

            var lpm = new LongPathMessage { MapPath = "\\a", HostWithPort = "127.0.0.1:40960" };
            lpm.NameList.Add("very long name.txt");
            // The message is typed as CommandBase here, yet the client raises
            // LongPathMessageHandler, so the frame keeps the concrete message type.
            service.SendMessage<CommandBase>(lpm);
            Assert.True(gotLongPath.WaitOne(10000));
            Assert.Equal(new[] { "very long name.txt" }, longPath.NameList);

            client.SendMessage(new StopTransfer { TransferItemID = "id1", TransStopAct = StopAction.Pause });
            Assert.True(gotStop.WaitOne(10000));
            Assert.Equal("id1", stop.TransferItemID);
            Assert.Equal(StopAction.Pause, stop.TransStopAct);

            client.Close();
            listener.Stop();
        }
    }
}
