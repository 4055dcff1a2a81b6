/*
 * Helpers used around the proxy's sockets and streams. GetState and SocketConnected find this
 * client in the machine-wide TCP table by both endpoints. HashCode gives a case-insensitive string
 * key. ReadLine pulls one CR LF terminated line out of a BinaryReader, two characters at a time,
 * and stops early when the program reports it is shutting down.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;

namespace WebDAVProxyCore.Util
{
    public static class Extension
    {
        public static void StandardAppendLine(this StringBuilder sb, string newline)
        {
            sb.Append(newline + "\r\n");
        }

        /// <summary>
        /// Return the TCP client state.
        /// </summary>
        public static TcpState GetState(this TcpClient tcpClient)
        {
            // Looks the socket up in the machine-wide TCP table by local and remote endpoint; Unknown means
            // the connection is no longer listed.
            var foo = IPGlobalProperties.GetIPGlobalProperties()
              .GetActiveTcpConnections()
              .FirstOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint) && x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));

            if (foo == null)
                return TcpState.Unknown;

            return foo.State;
        }

        public static bool SocketConnected(this TcpClient tcpClient)
        {
            // This is the same lookup as GetState, but it returns true only for an Established
            // entry; a missing entry counts as disconnected.
            var foo = IPGlobalProperties.GetIPGlobalProperties()
              .GetActiveTcpConnections()
              .FirstOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint) && x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));

            if (foo == null)
                return false;

            return foo.State == TcpState.Established;
        }

        public static string HashCode(this string str)
        {
            // The string is lowercased first, so "A.txt" and "a.txt" give the same key.
            return (str.ToLower().GetHashCode().ToString() ?? "");
        }

        /// <summary>
        /// Read one CR LF terminated line from the binary reader.
        /// </summary>
        public static string ReadLine(this BinaryReader bReader)
        {
            int bufSize = 1024;
            char[] buffer = new char[bufSize];
            int count = 0;
            char[] pair = new char[2];
            StringBuilder sb = null;
            bool lineEnd = false;
            // The loop also stops when the shutdown flag is raised, and any text read so far is
            // then returned.
            while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
            {
                if (bReader.Read(pair, 0, 2) <= 0)
                    break;
                // Here the first character is content and the second is CR. The LF after it is
                // consumed so the next line starts clean. For "abc\r\n", "ab" is stored on one
                // pass, and then "c\r" stores 'c' and eats the '\n'.
                if (pair[1] == '\r')
                {
                    buffer[count++] = pair[0];
                    bReader.ReadChar();
                    lineEnd = true;
                }
                else if (pair[0] == '\r')
                {
                    // The pair is taken to be CR LF, and both characters are dropped. For
                    // "ab\r\n", the second pass ends the line as "ab".
                    lineEnd = true;
                }
                else
                {
                    buffer[count] = pair[0];
                    buffer[count + 1] = pair[1];
                    count += 2;
                    // Count grows by two from an even start, so it reaches exactly 1024. The full
                    // buffer is then moved to the StringBuilder so lines longer than 1024
                    // characters are kept.
                    if (count >= bufSize)
                    {
                        if (sb == null)
                            sb = new StringBuilder(bufSize + 80);
                        sb.Append(buffer, 0, bufSize);
                        count = 0;
                    }
                }
                if (lineEnd)
                {
                    if (sb == null)
                    {
                        if (count > 0)
                            return new string(buffer, 0, count);
                        return string.Empty;
                    }
                    if (count > 0)
                        sb.Append(buffer, 0, count);
                    return sb.ToString();
                }
            }
            // Input that ends without CR LF still returns the partial text; null is returned only
            // when nothing was read.
            if (sb != null)
            {
                if (count > 0)
                    sb.Append(buffer, 0, count);
                return sb.ToString();
            }
            if (count > 0)
                return new string(buffer, 0, count);
            return null;
        }
    }
}
