using System;
using System.Security.Cryptography;
using System.Text;

namespace TALRORO.Common.Encryption
{
    /// <summary>
    /// Layout of an encrypted file: a 128-byte header (iSize = 128, dwVersion = 61568710,
    /// dwCRCPSW = CRC32 of the key, 116 reserved zero bytes; little-endian), the content in
    /// 16-byte Rijndael blocks (AES-128, ECB, no padding; the key's Encoding.Default bytes cut or
    /// zero-padded to 16), and the last length % 16 bytes stored as 255 - b.
    /// </summary>
    internal static class EncFileFormat
    {
        public const int HEADER_SIZE = 128;
        public const uint VERSION = 61568710;
        public const int BLOCK_SIZE = 16;

        private static uint[] crcTable;

        public static byte[] BuildHeader(string key)
        {
            byte[] header = new byte[HEADER_SIZE];
            PutUInt(header, 0, HEADER_SIZE);
            PutUInt(header, 4, VERSION);
            PutUInt(header, 8, GetCheckSum(key));
            return header;
        }

        private static void PutUInt(byte[] buffer, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
                buffer[offset + i] = (byte)(value >> (8 * i));
        }

        /// <summary>
        /// dwCRCPSW of a header.
        /// </summary>
        public static uint ReadKeyCheckSum(byte[] header)
        {
            return (uint)(header[8] | header[9] << 8 | header[10] << 16 | header[11] << 24);
        }

        /// <summary>
        /// CRC32 (polynomial 0xEDB88320) of the key's Encoding.Default bytes.
        /// </summary>
        public static uint GetCheckSum(string key)
        {
            if (crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int j = 0; j < 8; j++)
                        c = (c & 1) == 1 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
                    table[i] = c;
                }
                crcTable = table;
            }
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.Default.GetBytes(key))
                crc = (crc >> 8) ^ crcTable[(crc ^ b) & 0xFF];
            return ~crc;
        }

        /// <summary>
        /// Asks requireKey for the key; keyCheckSum is the file's dwCRCPSW, or 0 when a new file is
        /// encrypted (then any key is taken). No key means the prompt was cancelled.
        /// </summary>
        public static string RequireKey(Func<uint, string> requireKey, uint keyCheckSum, bool check)
        {
            string key = requireKey(keyCheckSum);
            if (string.IsNullOrEmpty(key))
                throw new EnterEncKeyCancelException();
            if (check && GetCheckSum(key) != keyCheckSum)
                throw new EncKeyIncorrectException();
            return key;
        }

        public static ICryptoTransform CreateTransform(string key, bool encrypt)
        {
            byte[] keyBytes = new byte[BLOCK_SIZE];
            byte[] raw = Encoding.Default.GetBytes(key);
            Array.Copy(raw, keyBytes, Math.Min(raw.Length, BLOCK_SIZE));
            using (RijndaelManaged rijndael = new RijndaelManaged())
            {
                rijndael.BlockSize = 128;
                rijndael.Mode = CipherMode.ECB;
                rijndael.Padding = PaddingMode.None;
                return encrypt ? rijndael.CreateEncryptor(keyBytes, null) : rijndael.CreateDecryptor(keyBytes, null);
            }
        }

        /// <summary>
        /// Stores or restores tail bytes (the transform is its own inverse).
        /// </summary>
        public static void FlipTail(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
                buffer[i] = (byte)(255 - buffer[i]);
        }
    }
}
