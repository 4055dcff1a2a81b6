/*
 * Supplies the proxy's X509 certificate, loading it from a locally kept encrypted copy or
 * downloading it from the service. DownloadCertificate fills static fields with the certificate
 * bytes and their password. GetCertificate then builds the certificate from those fields and
 * retries or forces a fresh download when loading fails or the certificate has expired.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace WebDAVProxyCore.Util
{
    public class Certificate
    {
        private static string password = "CERT_PASSWORD_PLACEHOLDER";
        private static byte[] certCacheData = null;
        private static object locker = new object();
        private const string encpwd = "KEY_PLACEHOLDER!";
        /// <summary>
        /// Makes up to 5 attempts, 500 ms apart. Each attempt tries the cached or on-disk data
        /// first and returns at once if that certificate is still valid. Otherwise it forces a
        /// download.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {
            X509Certificate2 cert = null;
            for (int i = 0; i < 5; ++i)
            {
                byte[] certData = DownloadCertificate(forceDownload: false);
                if (certData != null)
                {
                    try
                    {
                        cert = new X509Certificate2(certData, password);
                        DateTime expirationTime = StringUtil.StrToDate(cert.GetExpirationDateString());
                        // A negative difference means the current time is still before the
                        // expiration time.
                        if (DateTime.Now.Subtract(expirationTime).TotalMilliseconds < 0)
                        {
                            return cert;
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.LogError(e);
                    }
                }
                certData = DownloadCertificate(forceDownload: true);
                if (certData != null)
                {
                    try
                    {
                        // The password field read here was just replaced by the forced download's
                        // parse.
                        cert = new X509Certificate2(certData, password);
                    }
                    catch (Exception e)
                    {
                        LogUtil.LogError(e);
                    }
                }
                else
                {
                    LogUtil.LogError("Failed to download certificate.");
                }
                // cert keeps the result of either parse in this attempt, so any non-null value
                // ends the loop.
                if (cert != null)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            return cert;
        }

        /// <summary>
        /// Double-checked lock around the static cache. Reads the key file unless it is missing or
        /// forceDownload is set. Updates password and certCacheData together before returning. On
        /// any exception it logs and returns whatever was cached before.
        /// </summary>
        private static byte[] DownloadCertificate(bool forceDownload)
        {
            if (certCacheData != null && !forceDownload)
            {
                return certCacheData;
            }
            lock (locker)
            {
                if (certCacheData != null && !forceDownload)
                {
                    return certCacheData;
                }
                try
                {
                    string keyFileName = ReqCache.GetCacheRootFolder() + "/dhqdav.key";
                    if (!File.Exists(keyFileName) || forceDownload)
                    {
                        System.Net.WebClient client = new System.Net.WebClient();
                        string url = WellaNoSystem.Instance.UrlBase + "/api/secure/downloadcertificate.aspx?client=OBRAZO for Mac";
                        byte[] data = client.DownloadData(url);
                        if (File.Exists(keyFileName))
                        {
                            File.Delete(keyFileName);
                        }
                        // The downloaded bytes are stored encrypted with encpwd, while the
                        // plaintext is parsed directly.
                        byte[] encData = Cryptography.Encrypt(data, encpwd);
                        File.WriteAllBytes(keyFileName, encData);
                        Tuple<string, byte[]> _ret = parseData(data);
                        password = _ret.Item1;
                        certCacheData = _ret.Item2;
                    }
                    else if (File.Exists(keyFileName))
                    {
                        byte[] data = Cryptography.Decrypt(File.ReadAllBytes(keyFileName), encpwd);
                        Tuple<string, byte[]> _ret = parseData(data);
                        password = _ret.Item1;
                        certCacheData = _ret.Item2;
                    }
                    return certCacheData;
                }
                catch (Exception ex) { LogUtil.LogError(ex); }
            }
            return certCacheData;
        }

        /// <summary>
        /// Format: a little-endian ushort length, then that many UTF-8 bytes of encoded password
        /// text decoded by DecryptCustomString, then another ushort length and the certificate
        /// bytes. Each part is capped at 65535 bytes.
        /// </summary>
        private static Tuple<string, byte[]> parseData(byte[] data)
        {
            BinaryReader br = new BinaryReader(new MemoryStream(data));
            ushort length = br.ReadUInt16();
            byte[] buffer = new byte[length];
            br.Read(buffer, 0, buffer.Length);
            string _password = StringUtil.DecryptCustomString(Encoding.UTF8.GetString(buffer));
            length = br.ReadUInt16();
            buffer = new byte[length];
            br.Read(buffer, 0, buffer.Length);
            return new Tuple<string, byte[]>(_password, buffer);
        }
    }
}
