using System;

namespace WebDAVProxyCore.Util.Encryption
{
    /// <summary>
    /// Single-block Rijndael (AES) in ECB form, as the encrypted-folder format uses it: makeKey
    /// prepares a key schedule, blockEncrypt turns one 16-byte block into cipher bytes and
    /// blockDecrypt turns it back into plain bytes.
    /// </summary>
    public class Rijndael
    {
        /// <summary>
        /// The key bytes are cut or zero-padded to keyLen bytes; blockLen is the block size in
        /// bytes (16).
        /// </summary>
        public static object makeKey(byte[] key, int keyLen, int blockLen)
        {
            byte[] k = new byte[keyLen];
            Array.Copy(key, k, Math.Min(key.Length, keyLen));
            System.Security.Cryptography.RijndaelManaged alg = new System.Security.Cryptography.RijndaelManaged();
            alg.Mode = System.Security.Cryptography.CipherMode.ECB;
            alg.Padding = System.Security.Cryptography.PaddingMode.None;
            alg.BlockSize = blockLen * 8;
            alg.KeySize = keyLen * 8;
            alg.Key = k;
            return new System.Security.Cryptography.ICryptoTransform[] { alg.CreateEncryptor(), alg.CreateDecryptor() };
        }

        public static byte[] blockEncrypt(byte[] buf, int offset, object keySchedule)
        {
            byte[] output = new byte[16];
            ((System.Security.Cryptography.ICryptoTransform[])keySchedule)[0].TransformBlock(buf, offset, 16, output, 0);
            return output;
        }

        public static byte[] blockDecrypt(byte[] buf, int offset, object keySchedule)
        {
            byte[] output = new byte[16];
            ((System.Security.Cryptography.ICryptoTransform[])keySchedule)[1].TransformBlock(buf, offset, 16, output, 0);
            return output;
        }
    }
}
