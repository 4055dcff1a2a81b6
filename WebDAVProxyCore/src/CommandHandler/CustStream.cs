/*
 * Exposes the HTTP request body as a read-only, forward-only Stream, so code that expects a
 * Stream, such as PUT's storage upload, can consume it directly.
 */
using System;
using System.IO;
using WebDAVProxyCore.Http;

namespace WebDAVProxyCore.CommandHandler
{
    public class CustStream : Stream
    {
        private HttpRequest _request;

        public CustStream(HttpRequest request)
        {
            _request = request;
        }
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }
        public override long Length
        {
            // Reports the request's declared Content-Length, not the bytes still unread.
            get { return _request.ContentLength; }
        }
        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Flush, like the seek and write members, is unsupported and throws.
        /// </summary>
        public override void Flush()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Each call pulls the next chunk straight from the request; the extra true argument is
        /// passed through to ReadBodyContent unchanged.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return _request.ReadBodyContent(buffer, offset, count, true);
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
    }
}
