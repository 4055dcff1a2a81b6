using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Http
{
    /// <summary>
    /// Header table: names ignore case, and a name that is not there reads as null.
    /// </summary>
    public class HttpHeaders : Dictionary<string, string>
    {
        public HttpHeaders() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new string this[string name]
        {
            get
            {
                string value;
                return TryGetValue(name, out value) ? value : null;
            }
            set { base[name] = value; }
        }
    }

    /// <summary>
    /// Reading side shared by HttpRequest (from the local client) and HttpResponse (upstream reply
    /// in Relay): first line, header block, then a body of Content-Length bytes, chunked, or (a
    /// reply without length) up to the end of the stream.
    /// </summary>
    public abstract class HttpMessage
    {
        protected BinaryReader reader;
        protected string httpVersion = "";
        private bool headerRead = false;
        private bool chunked = false;
        private bool bodyDone = false;
        /// <summary>
        /// Bytes left in the body, or in the current chunk when chunked.
        /// </summary>
        private long bodyLeft = 0;

        public HttpHeaders Headers { get; } = new HttpHeaders();

        public string httpFirstLine { get; protected set; }

        /// <summary>
        /// The raw first line and header lines, each ending in CR LF, plus the closing blank line.
        /// </summary>
        public string HeaderContent { get; protected set; }

        /// <summary>
        /// -1 when the body is chunked or runs to the end of the stream.
        /// </summary>
        public long ContentLength { get; protected set; }

        protected abstract bool ParseFirstLine(string line);

        /// <summary>
        /// True when a message without Content-Length still has a body up to the end of the stream.
        /// </summary>
        protected virtual bool BodyRunsToEnd
        {
            get { return false; }
        }

        protected bool BodyIsToEnd
        {
            get { return !chunked && ContentLength < 0; }
        }

        public bool KeepAlive
        {
            get
            {
                string connection = Headers["Connection"] ?? "";
                if (httpVersion == "HTTP/1.1")
                    return connection.IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0;
                return connection.IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Reads the first line, skipping blank lines left between requests; false at the end of
        /// the stream or for a line that does not parse.
        /// </summary>
        public bool ParseHttpCommand()
        {
            string line;
            do
            {
                line = reader.ReadLine();
            } while (line == "");
            if (line == null)
                return false;
            httpFirstLine = line;
            HeaderContent = line + "\r\n";
            return ParseFirstLine(line);
        }

        /// <summary>
        /// Reads the header block once; later calls do nothing.
        /// </summary>
        public void ReadHeader()
        {
            if (headerRead)
                return;
            headerRead = true;
            StringBuilder sb = new StringBuilder(HeaderContent);
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                sb.StandardAppendLine(line);
                int pos = line.IndexOf(':');
                if (pos <= 0)
                    continue;
                string name = line.Substring(0, pos).Trim();
                string value = line.Substring(pos + 1).Trim();
                // A repeated header is joined as one list; cookies are joined the way one Cookie
                // header lists them.
                if (Headers.ContainsKey(name))
                    value = Headers[name] + (string.Compare(name, "Cookie", true) == 0 ? "; " : ", ") + value;
                Headers[name] = value;
            }
            HeaderContent = sb.Append("\r\n").ToString();

            long length;
            chunked = (Headers["Transfer-Encoding"] ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
            if (chunked)
                ContentLength = -1;
            else if (long.TryParse(Headers["Content-Length"], out length))
                ContentLength = length;
            else
                ContentLength = BodyRunsToEnd ? -1 : 0;
            bodyLeft = chunked ? 0 : (ContentLength < 0 ? long.MaxValue : ContentLength);
        }

        /// <summary>
        /// Reads up to count body bytes; 0 once the body has been read.
        /// </summary>
        public int ReadBodyContent(byte[] buffer, int offset, int count)
        {
            if (bodyDone || !headerRead)
                return 0;
            if (chunked && bodyLeft == 0)
            {
                string sizeLine = reader.ReadLine();
                bodyLeft = string.IsNullOrEmpty(sizeLine) ? 0 : Convert.ToInt64(sizeLine.Split(';')[0].Trim(), 16);
                if (bodyLeft == 0)
                {
                    // The last chunk: skip the trailer up to its blank line.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    bodyDone = true;
                    return 0;
                }
            }
            if (bodyLeft <= 0)
            {
                bodyDone = true;
                return 0;
            }
            int num = reader.Read(buffer, offset, (int)Math.Min(count, bodyLeft));
            if (num <= 0)
            {
                bodyDone = true;
                return 0;
            }
            bodyLeft -= num;
            if (chunked && bodyLeft == 0)
                reader.ReadLine();
            return num;
        }

        /// <summary>
        /// With fill set, reads until the buffer is full or the body ends, so a reader that works
        /// in whole blocks (encryption) gets full blocks.
        /// </summary>
        public int ReadBodyContent(byte[] buffer, int offset, int count, bool fill)
        {
            int total = 0;
            int num;
            do
            {
                num = ReadBodyContent(buffer, offset + total, count - total);
                total += num;
            } while (fill && num > 0 && total < count);
            return total;
        }

        /// <summary>
        /// Reads and drops what is left of the body, so the next message on the connection can be
        /// read; false when the stream ended first.
        /// </summary>
        public bool FinishBody()
        {
            byte[] buffer = new byte[64 * 1024];
            while (ReadBodyContent(buffer, 0, buffer.Length) > 0)
            {
            }
            return bodyLeft == 0;
        }
    }
}
