namespace WebDAVProxyCore.Util.Encryption
{
    /// <summary>
    /// Do inline data encryption/decryption 
    /// </summary>
    public interface IEncryptor
    {
        /// <summary>
        /// encrypt data
        /// </summary>
        /// <param name="buffer">data buffer to be encrypted</param>
        /// <param name="offset">encryption start offset inside the buffer</param>
        /// <param name="len">length to be encrypted</param>
        void Encrypt(byte[] buffer, int offset, int len);

        /// <summary>
        /// on close the encryptor
        /// </summary>
        void Close();
    }
}
