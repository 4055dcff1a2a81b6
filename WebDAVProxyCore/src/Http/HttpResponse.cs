using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Http
{
    /// <summary>
    /// Two roles: the reply written to a local client (HttpResponse(Stream)), and the parser of an
    /// upstream reply in Relay (HttpResponse(BinaryReader)).
    /// </summary>
    public class HttpResponse : HttpMessage
    {
        private Stream output;
        private ReqCache cache = null;
        private List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        public HttpResponse(Stream output)
        {
            this.output = output;
            HttpStatusCode = 200;
            HttpStatusDescription = "OK";
        }

        public HttpResponse(BinaryReader reader)
        {
            this.reader = reader;
        }

        public int HttpStatusCode { get; set; }

        public string HttpStatusDescription { get; set; }

        /// <summary>
        /// True once CloseRequeset dropped the connection to the client.
        /// </summary>
        public bool IsClosed { get; private set; }

        public Stream OutputStream
        {
            get { return output; }
        }

        #region upstream reply (parser)
        public int HttpCode
        {
            get { return HttpStatusCode; }
        }

        public long TotalFileSize
        {
            get { return ContentLength; }
        }

        public bool ToCloseConnection
        {
            get { return !KeepAlive || BodyIsToEnd; }
        }

        protected override bool BodyRunsToEnd
        {
            get { return HttpCode >= 200 && HttpCode != 204 && HttpCode != 304; }
        }

        protected override bool ParseFirstLine(string line)
        {
            string[] parts = line.Split(new char[] { ' ' }, 3);
            int code;
            if (parts.Length < 2 || !int.TryParse(parts[1], out code))
                return false;
            httpVersion = parts[0].ToUpperInvariant();
            HttpStatusCode = code;
            HttpStatusDescription = parts.Length > 2 ? parts[2] : "";
            return true;
        }
        #endregion

        /// <summary>
        /// Repeated names are kept (Set-Cookie).
        /// </summary>
        public void AddHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Status line and headers; extra holds further raw header lines, each ending in CR LF.
        /// </summary>
        public string OutputHeaderString(string extra)
        {
            StringBuilder sb = new StringBuilder();
            sb.StandardAppendLine("HTTP/1.1 " + HttpStatusCode + " " + HttpStatusDescription);
            foreach (var header in headers)
            {
                sb.StandardAppendLine(header.Key + ": " + header.Value);
            }
            sb.Append(extra);
            sb.StandardAppendLine("");
            return sb.ToString();
        }

        public void OutputHeader(string extra = "")
        {
            Send(OutputHeaderString(extra));
        }

        public void Send(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Send(bytes, 0, bytes.Length);
        }

        public void Send(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
            if (cache != null)
                cache.Write(buffer, offset, count);
        }

        /// <summary>
        /// From now on every byte sent (the whole raw reply) is also written to the cache file.
        /// </summary>
        public void EnableCache(ReqCache reqCache)
        {
            cache = reqCache;
        }

        /// <summary>
        /// Sends a reply cached by EnableCache as it was stored.
        /// </summary>
        public void SendCacheData(FileInfo file)
        {
            using (FileStream fs = file.OpenRead())
            {
                fs.CopyTo(output);
            }
        }

        public void Output201()
        {
            OutputStatus(201, "Created", true);
        }

        public void Output204(string description)
        {
            OutputStatus(204, description, false);
        }

        public void Output304(DateTime lastModified)
        {
            AddHeader("Last-Modified", Utility.GetGMTDateString(lastModified));
            OutputStatus(304, "Not Modified", false);
        }

        public void Output403(string description)
        {
            OutputStatus(403, description, true);
        }

        public void Output404()
        {
            OutputStatus(404, "Not Found", true);
        }

        /// <summary>
        /// Headers of a file reply without its body (HEAD); etag is the bare value.
        /// </summary>
        public void OutputFileHeader(long size, DateTime lastModifiedUtc, string etag)
        {
            AddHeader("Content-Length", size.ToString());
            AddHeader("Last-Modified", lastModifiedUtc.ToString("r"));
            AddHeader("ETag", "\"" + etag + "\"");
            OutputHeader("");
        }

        private void OutputStatus(int code, string description, bool emptyBody)
        {
            HttpStatusCode = code;
            HttpStatusDescription = description;
            if (emptyBody)
                AddHeader("Content-Length", "0");
            OutputHeader("");
        }

        /// <summary>
        /// To a client: drops the connection, so a reply cut short is seen as ended. On an
        /// upstream reply: reads the rest of its body so the connection can be reused.
        /// </summary>
        public void CloseRequeset()
        {
            if (reader != null)
            {
                FinishBody();
                return;
            }
            IsClosed = true;
            try
            {
                output.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
