/*
 * Encrypts and decrypts with a password-derived key, using the cipher given as T, or AES in the
 * non-generic overloads, in CBC mode. The string overloads wrap the byte overloads: Encrypt turns
 * UTF-8 text into Base64 ciphertext and Decrypt reverses it. Both directions derive the key from
 * the password with the same fixed salt, hash name and iteration count and use the same fixed IV.
 * Only the password varies between calls, so data decrypts only with the password it was encrypted
 * with.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace WebDAVProxyCore.Util
{
    public static class Cryptography
    {
        static int _iterations = 2; // Recommendations is better more than 1000
        static int _keySize = 256; // Can be 192 or 128

        static string _hash = "SHA1"; // Can be any one of MD5, SHA1 (Weak security Telecom industry uses it)
        static string _salt = "aselrias38490a32"; // Has to be at least 8 characters
        static string _vector = "8947az34awl34kjq"; //Has to be exactly 16 ASCII characters long

        public static string Encrypt(string value, string password)
        {
            return System.Convert.ToBase64String(Encrypt<AesManaged>(GetBytes<UTF8Encoding>(value), password));
        }

        public static byte[] Encrypt(byte[] valueBytes, string password)
        {
            return Encrypt<AesManaged>(valueBytes, password);
        }

        /// <summary>
        /// The 32-byte key (256 bits divided by 8) comes from PasswordDeriveBytes. With the
        /// cipher's default PKCS7 padding, the output is the input rounded up to the next 16-byte
        /// block: 5 bytes give 16, and 16 bytes give 32.
        /// </summary>
        public static byte[] Encrypt<T>(byte[] valueBytes, string password) where T : SymmetricAlgorithm, new()
        {
            byte[] vectorBytes = GetBytes<ASCIIEncoding>(_vector);
            byte[] saltBytes = GetBytes<ASCIIEncoding>(_salt);
            byte[] encryptedBytes = null;

            using (var cipher = new T())
            {
                PasswordDeriveBytes passwordBytes = new PasswordDeriveBytes(password, saltBytes, _hash, _iterations);
                byte[] keyBytes = passwordBytes.GetBytes(_keySize / 8);

                cipher.Mode = CipherMode.CBC;

                using (ICryptoTransform encryptor = cipher.CreateEncryptor(keyBytes, vectorBytes))
                {
                    using (MemoryStream to = new MemoryStream())
                    {
                        using (CryptoStream writer = new CryptoStream(to, encryptor, CryptoStreamMode.Write))
                        {
                            writer.Write(valueBytes, 0, valueBytes.Length);
                            // FlushFinalBlock writes the padded last block; copying the stream out
                            // before it would lose that block.
                            writer.FlushFinalBlock();
                            encryptedBytes = to.ToArray();
                        }
                    }
                }
                cipher.Clear();
            }
            return encryptedBytes;
        }


        public static string Decrypt(string value, string password)
        {
            byte[] bytes = Decrypt<AesManaged>(System.Convert.FromBase64String(value), password);
            return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        public static byte[] Decrypt(byte[] valueBytes, string password)
        {
            return Decrypt<AesManaged>(valueBytes, password);
        }

        /// <summary>
        /// Returns null instead of throwing when decryption fails. A wrong password, for example,
        /// usually shows up as a padding error.
        /// </summary>
        public static byte[] Decrypt<T>(byte[] valueBytes, string password) where T : SymmetricAlgorithm, new()
        {
            byte[] vectorBytes = GetBytes<ASCIIEncoding>(_vector);
            byte[] saltBytes = GetBytes<ASCIIEncoding>(_salt);
            Byte[] plainTextBytes;
            int decryptedByteCount = 0;

            using (T cipher = new T())
            {
                PasswordDeriveBytes passwordBytes = new PasswordDeriveBytes(password, saltBytes, _hash, _iterations);
                byte[] keyBytes = passwordBytes.GetBytes(_keySize / 8);

                cipher.Mode = CipherMode.CBC;

                try
                {
                    using (ICryptoTransform decryptor = cipher.CreateDecryptor(keyBytes, vectorBytes))
                    {
                        using (MemoryStream from = new MemoryStream(valueBytes))
                        {
                            using (CryptoStream reader = new CryptoStream(from, decryptor, CryptoStreamMode.Read))
                            {
                                // Plaintext is never longer than its ciphertext, so a buffer of
                                // that size always fits. For example, 32 bytes of ciphertext made
                                // from 20 bytes of text read back 20 bytes, and the buffer is
                                // trimmed to that length.
                                plainTextBytes = new byte[valueBytes.Length];
                                int read;
                                while ((read = reader.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                                {
                                    decryptedByteCount += read;
                                }
                                if (decryptedByteCount != valueBytes.Length)
                                {
                                    var tmpBytes = new byte[decryptedByteCount];
                                    Array.Copy(plainTextBytes, 0, tmpBytes, 0, decryptedByteCount);
                                    plainTextBytes = tmpBytes;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) //Suspect Invalid password error
                {
                    return null;
                }

                cipher.Clear();
            }
            return plainTextBytes;
        }


        /// <summary>
        /// Encodes with a new instance of the given Encoding type: ASCII for the salt and IV, UTF-8
        /// for text.
        /// </summary>
        public static byte[] GetBytes<T>(string original) where T : Encoding, new()
        {
            return new T().GetBytes(original);
        }
    }
}
