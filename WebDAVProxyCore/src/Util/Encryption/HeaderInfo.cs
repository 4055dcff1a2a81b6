/*
 * Holds a 128-byte binary header made of three 32-bit fields followed by 116 reserved bytes.
 * ParseHeader reads the three fields back from raw bytes in little-endian order, and
 * ConstructHeader serializes the fields plus the reserve, giving 12 + 116 = 128 bytes. ParseHeader
 * fills only the three fields; the reserved bytes stay as the constructor set them.
 */
using System;
using System.IO;

namespace WebDAVProxyCore.Util.Encryption
{
    public class HeaderInfo
    {
        public uint iSize;
        public uint dwVersion;
        public uint dwCRCPSW;
        private byte[] btReserve;

        public HeaderInfo()
        {
            iSize = 128;
            dwVersion = 61568710;
            dwCRCPSW = 0;
            btReserve = new byte[116];
        }
        /// <summary>
        /// Returns false instead of throwing when the array is shorter than 12 bytes; fields read
        /// before the failure keep their new values.
        /// </summary>
        public bool ParseHeader(byte[] headerData)
        {
            try
            {
                iSize = GetInt(headerData, 0);
                dwVersion = GetInt(headerData, 4);
                dwCRCPSW = GetInt(headerData, 8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public uint GetInt(byte[] headerData, int offset)
        {
            int b1 = 0;
            int b2 = 0;
            int b3 = 0;
            int b4 = 255 & headerData[offset + 3];
            b1 = 255 & headerData[offset + 2];
            b2 = 255 & headerData[offset + 1];
            b3 = 255 & headerData[offset];
            // Assembles the value little-endian: bytes 01 02 03 04 at the offset give 0x04030201.
            return (uint)((b4 << 24 | b1 << 16 | b2 << 8 | b3) & 0xFFFFFFFFL);
        }

        public byte[] ConstructHeader()
        {

            try
            {
                MemoryStream memStream = new MemoryStream();
                System.IO.BinaryWriter baw = new BinaryWriter(memStream);
                // BinaryWriter writes each uint little-endian, matching what GetInt reads back.
                baw.Write(iSize);
                baw.Write(dwVersion);
                baw.Write(dwCRCPSW);
                baw.Write(btReserve);
                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                byte[] buffer = new byte[memStream.Length];
                memStream.Read(buffer, 0, buffer.Length);
                return buffer;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
