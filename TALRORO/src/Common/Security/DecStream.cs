/*
 * Decrypts an encrypted file that arrives in writes of any size and sends the plain bytes to
 * another stream. The first 128 bytes are collected as the header. Only then is the key obtained
 * and the decrypting transform built, once per stream. Content goes through in whole 16-byte
 * blocks, taken either straight from the caller's buffer or gathered in rest when a write does not
 * start or end on a block boundary. Bytes still in rest at dispose are the tail, which is restored
 * by flipping rather than decrypted.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TALRORO.Common.Encryption
{
    /// <summary>
    /// Writable stream that takes an encrypted file (see EncFileFormat) and writes its plain
    /// content to dest. Once the 128-byte header is in, requireKey is called with the header's key
    /// checksum: no key throws EnterEncKeyCancelException, a key that does not match it
    /// EncKeyIncorrectException. The tail is known only at the end, so Close() writes it; dest is
    /// flushed but left open.
    /// </summary>
    public class DecStream : Stream
    {
        private Stream dest;
        private Func<uint, string> requireKey;
        private byte[] header = new byte[EncFileFormat.HEADER_SIZE];
        /// <summary>
        /// Counts the header bytes received so far; no content is handled until this reaches 128.
        /// </summary>
        private int headerCount = 0;
        private ICryptoTransform transform;
        // Content bytes short of a whole block, kept until the next write or Close.
        private byte[] rest = new byte[EncFileFormat.BLOCK_SIZE];
        private int restCount = 0;
        private byte[] output = new byte[64 * 1024];

        public DecStream(Stream dest, Func<uint, string> requireKey)
        {
            this.dest = dest;
            this.requireKey = requireKey;
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (headerCount < header.Length)
            {
                int n = Math.Min(count, header.Length - headerCount);
                Buffer.BlockCopy(buffer, offset, header, headerCount, n);
                headerCount += n;
                offset += n;
                count -= n;
            }
            // Returns while the header is incomplete; a write that completes the header carries on
            // with its remaining bytes in the same call.
            if (headerCount < header.Length)
                return;
            // A null transform means the key has not been asked for yet; a wrong or cancelled key
            // throws here, before anything is written to dest.
            if (transform == null)
            {
                uint keyCheckSum = EncFileFormat.ReadKeyCheckSum(header);
                string key = EncFileFormat.RequireKey(requireKey, keyCheckSum, true);
                transform = EncFileFormat.CreateTransform(key, false);
            }
            while (count > 0)
            {
                // Once rest holds bytes, it must be filled to a whole block first so blocks stay
                // aligned. For example, with restCount 10 and count 40, 6 bytes complete rest and
                // it is decrypted. The loop then passes 32 bytes straight through and keeps the
                // last 2 in rest.
                if (restCount > 0 || count < EncFileFormat.BLOCK_SIZE)
                {
                    int n = Math.Min(EncFileFormat.BLOCK_SIZE - restCount, count);
                    Buffer.BlockCopy(buffer, offset, rest, restCount, n);
                    restCount += n;
                    offset += n;
                    count -= n;
                    if (restCount == EncFileFormat.BLOCK_SIZE)
                    {
                        transform.TransformBlock(rest, 0, restCount, output, 0);
                        dest.Write(output, 0, restCount);
                        restCount = 0;
                    }
                    continue;
                }
                // Capped at the 64 KB output buffer, so a larger write takes several passes of the
                // loop.
                int blocks = Math.Min(count / EncFileFormat.BLOCK_SIZE * EncFileFormat.BLOCK_SIZE, output.Length);
                transform.TransformBlock(buffer, offset, blocks, output, 0);
                dest.Write(output, 0, blocks);
                offset += blocks;
                count -= blocks;
            }
        }

        public override void Flush()
        {
            dest.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && dest != null)
            {
                // These are the last length % 16 bytes, which never fill a block; flipping them
                // again gives back the plain bytes.
                if (restCount > 0)
                {
                    EncFileFormat.FlipTail(rest, 0, restCount);
                    dest.Write(rest, 0, restCount);
                }
                dest.Flush();
                if (transform != null)
                    transform.Dispose();
                // Clearing dest makes a second Dispose skip the tail write and the flush.
                dest = null;
            }
            base.Dispose(disposing);
        }
    }
}
