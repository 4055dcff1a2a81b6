/*
 * Turns a plain stream into an encrypted copy and back again, both keyed by a password string.
 * EncryBuffer writes a header from HeaderInfo carrying the password's CRC32, then each whole
 * 16-byte block encrypted by Rijndael, then any remaining tail bytes. DencryBuffer reads that
 * header, checks the password CRC and undoes the same layout. Both sides depend on the same block
 * size and tail rule, and both use ReadFully to cope with short reads.
 */
using System;
using System.Text;
using System.IO;

namespace WebDAVProxyCore.Util.Encryption
{
    public class EncryManager
    {

        public static int EncryBuffer(Stream fileStream, Stream outputStream, string password)
        {
            object keySchedule = null;
            try 
            {
                // The key is built from the password's bytes in the system default encoding, so
                // DencryBuffer must use the same encoding to get the same schedule.
                keySchedule = Rijndael.makeKey(Encoding.Default.GetBytes(password), 16, 16);
            }
            catch (Exception) 
            {   
            }
			
            HeaderInfo headerInfo = new HeaderInfo();
            // Only a CRC32 of the password is stored, so DencryBuffer can reject a wrong password
            // before it decrypts anything.
            headerInfo.dwCRCPSW = ((uint)CRC32Util.GetCheckSum(password));
            byte[] headerData = headerInfo.ConstructHeader();
            try
            {
                outputStream.Write(headerData, 0, headerData.Length);
            }
            catch (IOException err)
            {
                throw err;
            }
            long iLen = 0;
			
            try
            {
                // Length, and the Position set below, require fileStream to be seekable.
                iLen = fileStream.Length;
            }
            catch (IOException err)
            {

                throw err;
            }
            
            // This rounds down to whole 16-byte blocks; a 37-byte file gives len128 32, which is
            // two encrypted blocks followed by a 5-byte tail.
            int len128 = (int)((iLen / 16) * 16);
            int iPos = 0;
			
            byte[] btData = new byte[16];
            while (iPos < len128)
            {
				
                try
                {
                    ReadFully(fileStream, btData, 0, btData.Length);
                    outputStream.Write(Rijndael.blockEncrypt(btData, 0, keySchedule), 0, btData.Length);
                }
                catch (IOException)
                {
                    throw;
                }
                iPos += 16;
            }
			
            long iLast = iLen - len128;
            if (iLast > 0)
            {
                btData = new byte[iLast];
                fileStream.Position = len128;
                ReadFully(fileStream, btData, 0, btData.Length);
                for (iPos = len128; iPos < iLen; iPos++)
                {
                    // A tail shorter than one block is not encrypted; each byte is stored as 255
                    // minus its value, and applying the same step again restores it.
                    btData[iPos - len128] = (byte)((byte)255 - btData[iPos - len128]);
                }
                try
                {
                    outputStream.Write(btData, 0, btData.Length);
                }
                catch (IOException)
                {
                    throw;
                }
            }
            return 0;
        }


        /// <summary>
        /// Returns 0 on success, 2 when the password CRC does not match the header, and -1 on a
        /// short header, a short tail, a key failure or an IO error; iLen is the full input length
        /// including the header.
        /// </summary>
        public static int DencryBuffer(Stream inputStream, Stream fileStream, string password, int iLen)
        {

            HeaderInfo headerInfo = new HeaderInfo();
            byte[] headerData = new byte[128];
            try
            {
                if (ReadFully(inputStream, headerData, 0, headerData.Length) < headerData.Length)
                {
                    return -1;
                }
                headerInfo.ParseHeader(headerData);
                long crc = CRC32Util.GetCheckSum(password);
                if ((long)headerInfo.dwCRCPSW != crc)
                {
                    return 2;
                }
            }
            catch (IOException)
            {
                return -1;
            }
            // Subtracting the header's iSize leaves the body length; for example iLen 1000 with
            // iSize 128 leaves 872, which is 864 block bytes and an 8-byte tail.
            iLen -= (int)headerInfo.iSize;
            var keyBytes = Encoding.Default.GetBytes(password);
            object keySchedule = null;
            try
            {
                keySchedule = Rijndael.makeKey(keyBytes, 16, 16);
            }
            catch (Exception)
            {
                return -1;
            }
            int len128 = (int)(iLen / 16 * 16);
            int iPos = 0;

			
            // A body of at most 1600 block bytes is read in one buffer and decrypted 16 bytes at a
            // time, while larger bodies go through a single 16-byte buffer; when len128 is 0 the
            // buffer is empty and the loop is skipped.
            byte[] btData = len128 > 1600 ? new byte[16] : new byte[len128];
            byte[] btTemp = new byte[16];
            while (iPos < len128)
            {
                try
                {
                    var total = 0;
                    while (total < btData.Length)
                    {
                        var read = inputStream.Read(btData, total, btData.Length - total);
                        if (read <= 0)
                            break;
                        total += read;
                    }
                    int j = 0;
                    while (j < btData.Length)
                    {
                        btTemp = Rijndael.blockDecrypt(btData, j, keySchedule);
                        fileStream.Write(btTemp, 0, btTemp.Length);
                        j += 16;
                    }			
                }
                catch (IOException)
                {
                    return -1;
                }
                iPos += btData.Length;
            }
			

            if (iLen - len128 > 0)
            {
                btTemp = new byte[iLen - len128];
                try
                {
                    if (ReadFully(inputStream, btTemp, 0, btTemp.Length) < btTemp.Length)
                    {
                        return -1;
                    }
                }
                catch (IOException)
                {
                    return -1;
                }
				
                for (iPos = len128; iPos < iLen; iPos++)
                {
                    btTemp[iPos - len128] = (byte)((byte)255 - btTemp[iPos - len128]);
                }
                try
                {
                    fileStream.Write(btTemp, 0, btTemp.Length);
                }
                catch (IOException)
                {
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this keeps reading until count is
        /// reached or the stream ends, and returns the number actually read.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, offset + total, count - total);
                if (read <= 0)
                    break;
                total += read;
            }
            return total;
        }
    }
}
