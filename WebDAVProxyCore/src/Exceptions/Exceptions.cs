using System;

namespace WebDAVProxyCore.Exceptions
{
    /// <summary>
    /// The local client (Explorer, Finder) dropped the connection while data was sent to it.
    /// </summary>
    public class ClientDisconnectException : Exception
    {
        public ClientDisconnectException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The upstream server dropped the connection during a relay; RelayRequest retries.
    /// </summary>
    public class ServerDisconnectException : Exception
    {
        public ServerDisconnectException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// No connection to the upstream server could be had.
    /// </summary>
    public class NetworkDisconnectExceptions : Exception
    {
        public NetworkDisconnectExceptions(string message) : base(message)
        {
        }
    }
}
