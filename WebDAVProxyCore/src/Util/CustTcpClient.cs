/*
 * Wraps a TcpClient with two lazily built, cached streams. GetSslStream runs a client TLS
 * handshake against SystemUtil.Host once and keeps that stream. GetNetworkStream returns the TLS
 * stream if one already exists, otherwise the raw socket stream, and sets 30-second read and write
 * timeouts on first use. Because GetNetworkStream caches its choice, GetSslStream must be called
 * before it for the connection to be encrypted.
 */
using System.Net.Sockets;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace WebDAVProxyCore.Util
{
    public class CustTcpClient : TcpClient
    {
        private SslStream sslStream = null;
        private Stream networkStream = null;

        public SslStream GetSslStream()
        {
            if (sslStream != null)
                return sslStream;

            NetworkStream ns = GetStream();
            sslStream = new SslStream(ns, false, new RemoteCertificateValidationCallback(CertificateValidationCallback));
            try
            {
                // The final true turns on certificate revocation checking; TLS 1.0, 1.1 and 1.2
                // are the only protocols offered.
                sslStream.AuthenticateAsClient(SystemUtil.Host, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, true);
            }
            catch
            {
                return null;
            }
            return sslStream;
        }

        public Stream GetNetworkStream()
        {
            if (networkStream == null)
            {
                if (sslStream != null)
                    networkStream = sslStream;
                else
                    networkStream = GetStream();
                networkStream.ReadTimeout = 30000;
                networkStream.WriteTimeout = 30000;
            }
            return networkStream;
        }

        private static bool CertificateValidationCallback(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
        {
            // A server certificate is accepted only when the platform reports no policy errors at
            // all.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            else
                return false;
        }

    }
}
