using System;
using System.IO;
using System.Security.Cryptography;

namespace TALRORO.Common.Encryption
{
    /// <summary>
    /// Readable stream giving the encrypted form (see EncFileFormat) of length bytes read from
    /// source. The key is asked for at construction through requireKey (called with 0, as there is
    /// no header to check it against); a cancelled prompt throws EnterEncKeyCancelException.
    /// Length is the encrypted length, 128 bytes more than the content.
    /// </summary>
    public class EncStream : Stream
    {
        private const int CHUNK_SIZE = 64 * 1024;

        private Stream source;
        private long contentLength;
        private long contentRead = 0;
        private bool sourceEnded = false;
        private long position = 0;
        private ICryptoTransform transform;
        private byte[] chunk = new byte[CHUNK_SIZE];
        private byte[] pending = new byte[CHUNK_SIZE];
        private int pendingOffset = 0;
        private int pendingCount = 0;

        public EncStream(Stream source, long length, Func<uint, string> requireKey)
        {
            this.source = source;
            contentLength = length;
            string key = EncFileFormat.RequireKey(requireKey, 0, false);
            transform = EncFileFormat.CreateTransform(key, true);
            byte[] header = EncFileFormat.BuildHeader(key);
            Buffer.BlockCopy(header, 0, pending, 0, header.Length);
            pendingCount = header.Length;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return contentLength + EncFileFormat.HEADER_SIZE; } }

        public override long Position
        {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                if (pendingCount == 0 && !EncryptNextChunk())
                    break;
                int n = Math.Min(count - total, pendingCount);
                Buffer.BlockCopy(pending, pendingOffset, buffer, offset + total, n);
                pendingOffset += n;
                pendingCount -= n;
                total += n;
            }
            position += total;
            return total;
        }

        /// <summary>
        /// Reads up to one chunk of content and encrypts it into pending. Chunks are whole blocks
        /// except the last, whose bytes past the last whole block are the tail.
        /// </summary>
        private bool EncryptNextChunk()
        {
            if (sourceEnded || contentRead >= contentLength)
                return false;
            int want = (int)Math.Min(CHUNK_SIZE, contentLength - contentRead);
            int got = 0;
            while (got < want)
            {
                int read = source.Read(chunk, got, want - got);
                if (read <= 0)
                {
                    sourceEnded = true;
                    break;
                }
                got += read;
            }
            if (got == 0)
                return false;
            contentRead += got;
            int blocks = got / EncFileFormat.BLOCK_SIZE * EncFileFormat.BLOCK_SIZE;
            if (blocks > 0)
                transform.TransformBlock(chunk, 0, blocks, pending, 0);
            Buffer.BlockCopy(chunk, blocks, pending, blocks, got - blocks);
            EncFileFormat.FlipTail(pending, blocks, got - blocks);
            pendingOffset = 0;
            pendingCount = got;
            return true;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && source != null)
            {
                source.Close();
                transform.Dispose();
                source = null;
            }
            base.Dispose(disposing);
        }
    }
}
