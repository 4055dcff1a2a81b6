using System;
using System.IO;
using System.Linq;
using System.Text;
using TALRORO.Common.Encryption;
using Xunit;

namespace Tests
{
    public class CommonIOTests
    {
        private const string Key = "correct horse 42";

        private static byte[] Encrypt(byte[] plain, string key)
        {
            var enc = new EncStream(new MemoryStream(plain), plain.Length, crc => key);
            var output = new MemoryStream();
            enc.CopyTo(output, 1000);
            Assert.Equal(enc.Length, output.Length);
            return output.ToArray();
        }

        /// <summary>
        /// PUT encrypts through EncStream, GET decrypts through DecStream written in odd-sized
        /// pieces: whole blocks, the tail and the header key checksum all survive.
        /// </summary>
        [Fact]
        public void EncStream_DecStream_RoundTrip()
        {
            byte[] plain = Encoding.UTF8.GetBytes(new string('x', 5000) + "tail of 7 bytes ");
            Array.Resize(ref plain, 16 * 300 + 7);
            byte[] encrypted = Encrypt(plain, Key);
            Assert.Equal(plain.Length + 128, encrypted.Length);
            Assert.NotEqual(plain, encrypted.Skip(128).ToArray());

            uint askedWith = 0;
            var result = new MemoryStream();
            var dec = new DecStream(result, crc => { askedWith = crc; return Key; });
            for (int pos = 0; pos < encrypted.Length; pos += 77)
                dec.Write(encrypted, pos, Math.Min(77, encrypted.Length - pos));
            dec.Close();
            Assert.Equal(BitConverter.ToUInt32(encrypted, 8), askedWith);
            Assert.Equal(plain, result.ToArray());
        }

        [Fact]
        public void DecStream_WrongKey_Throws()
        {
            byte[] encrypted = Encrypt(new byte[40], Key);
            var dec = new DecStream(new MemoryStream(), crc => "another key 123");
            Assert.Throws<EncKeyIncorrectException>(() => dec.Write(encrypted, 0, encrypted.Length));
        }

        [Fact]
        public void EncStream_CancelledPrompt_Throws()
        {
            Assert.Throws<EnterEncKeyCancelException>(() => new EncStream(new MemoryStream(new byte[10]), 10, crc => null));
        }
    }
}
