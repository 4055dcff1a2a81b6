/*
 * Converts text to and from a compact form made of UTF-8 bytes, then gzip, then Base64, with
 * UnzipStringFromBase64 reversing ZipStringToBase64.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace WebDAVProxyCore.Command.ClientCommandHelper
{
    /// <summary>
    /// 支持客户端使用压缩字符串，减少传送的字符串大小
    /// </summary>
    public class CompressionHelper
    {

        public static string ZipStringToBase64(string str)
        {
            byte[] data = Encoding.UTF8.GetBytes(str);//第一步：将字符串转成byte[]
            using (var ms = new MemoryStream())
            {
                using (var gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                // The gzip stream is disposed first so its final block reaches the buffer;
                // MemoryStream.ToArray still works after the stream is closed.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

      

        public static string UnzipStringFromBase64(string base64CompressedData)
        {
            // Input that is not valid Base64 throws FormatException, and data that is not gzip
            // throws InvalidDataException.
            using (var ms = new MemoryStream(Convert.FromBase64String(base64CompressedData)))
            {
                using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    using (var reader = new StreamReader(gzip, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
       
    }
}
