/*
 * Runs one HTTP exchange over a pooled connection. ConnectTo takes a CustTcpClient from
 * TcpClientPool and wraps its stream in a reader, a writer and an HttpResponse parser. The
 * SendDataToRemote overloads write and flush the request, ReadHeader parses the status line and
 * headers, and ReadData then reads the body. Finish returns the connection to the pool unless the
 * response asks for it to be closed, while Close always discards it. ConnectTo must run first, and
 * ReadHeader must run before ReadData.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Exceptions;

namespace WebDAVProxyCore.Util
{
    public class Relay
    {
        private BinaryReader streamReader;
        private BinaryWriter streamWriter;
        private CustTcpClient tcpClient;
        public HttpResponse httpParser = null;

        public void ConnectTo()
        {
            try
            {
                tcpClient = TcpClientPool.Instant.Dequeue();
                // A null from the pool means no connection could be supplied, which is reported as
                // a network outage.
                if (tcpClient == null)
                    throw new NetworkDisconnectExceptions("The network to WellaNo WebDAV server is unavailable.");

                Stream netStream = tcpClient.GetNetworkStream();
                streamReader = new BinaryReader(netStream);
                streamWriter = new BinaryWriter(netStream);
                httpParser = new HttpResponse(streamReader);
            }
            catch (NetworkDisconnectExceptions ex)
            {
                // This exception type is passed on unwrapped, so callers can tell an unavailable
                // network apart from a lost server connection.
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the remote endpoint and turned into
                // ServerDisconnectException.
                LogUtil.LogError("Catch in Relay.ConnectTo: " + ex.Message + " --- " + ex.StackTrace + " --Remove: " + tcpClient.Client.RemoteEndPoint.ToString());
                throw new ServerDisconnectException("The connection to WebDAV server was lost.");
            }
        }

        public void SendDataToRemote(string data)
        {
            Byte[] buff = Encoding.UTF8.GetBytes(data);
            streamWriter.Write(buff, 0, buff.Length);
            // Flushing pushes the request onto the socket at once instead of leaving it in the
            // writer.
            streamWriter.Flush();
        }

        public void SendDataToRemote(Byte[] buffer, int offset, int count)
        {
            streamWriter.Write(buffer, offset, count);
            streamWriter.Flush();
        }

        public string ReadHeader()
        {
            // A status line that does not parse fails the whole read before any headers are
            // consumed.
            if (!httpParser.ParseHttpCommand())
            {
                throw new Exception("Failed to parse http command, read first line error");
            }
            httpParser.ReadHeader();
            return httpParser.HeaderContent;
        }

        public int GetResponseCode()
        {
            return httpParser.HttpCode;
        }

        public long GetTotalFileSize()
        {
            return httpParser.TotalFileSize;
        }

        public int ReadData(Byte[] buffer)
        {
            // The buffer is passed whole; the returned count is what the parser put into it.
            return httpParser.ReadBodyContent(buffer, 0, buffer.Length);
        }

        public void Close()
        {
            try
            {
                if (tcpClient != null)
                {
                    // Closing the underlying socket here, with no Enqueue afterwards, keeps the
                    // connection out of the pool.
                    tcpClient.Client.Close();
                    tcpClient = null;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("Catch in Relay.Close " + ex.Message + "----" + ex.StackTrace);
            }
            finally
            {
                tcpClient = null;
            }
        }

        public void Finish()
        {
            // When the response asks for the connection to be closed, the client is closed and
            // never returned to the pool.
            if (tcpClient != null && httpParser != null && httpParser.ToCloseConnection)
            {
                try
                {
                    // close the client connection
                    tcpClient.Close();
                    tcpClient = null;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("Catch in Relay.Finish " + ex.Message + "----" + ex.StackTrace);
                }
                finally
                {
                    tcpClient = null;
                }
            }

            if (tcpClient != null)
            {
                if (httpParser != null)
                    httpParser.CloseRequeset();
                TcpClientPool.Instant.Enqueue(tcpClient);
            }
        }
    }
}
