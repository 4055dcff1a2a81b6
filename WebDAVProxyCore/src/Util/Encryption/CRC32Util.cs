/*
 * Returns the CRC-32 of a string's bytes in the platform default encoding, widened to long.
 */
using System.Text;

namespace WebDAVProxyCore.Util.Encryption
{
    public class CRC32Util
    {
        public static long GetCheckSum(string data)
        {
            Crc32 crc32Obj = new Crc32();
            var value = crc32Obj.ComputeChecksum(Encoding.Default.GetBytes(data));
            return value;
        }
    }
}
