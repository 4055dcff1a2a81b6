using System;
using System.IO;
using System.Net;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Opens the content of a file, or of the byte range start .. start + length - 1 (length 0 =
    /// to the end). ObjValue is the open reply stream: the caller reads and disposes it. A failed
    /// call answers with the usual RETURN_ lines (status 3 = not found).
    /// </summary>
    public class APIDownload : APIBase<Stream>
    {
        string path;
        long start;
        long length;

        public APIDownload(string path, long start, long length)
        {
            this.path = path;
            this.start = start;
            this.length = length;
        }

        public override void SendRequestToServer()
        {
            FuncResult<Stream> fres = new FuncResult<Stream>();
            HttpWebRequest req = CreateRequest(GetBaseUrlWithSessionID(APIURLsPool.API_Download) + "&path=" + UriUtil.EscapeDataString(path));
            req.ReadWriteTimeout = 300000;
            if (length > 0)
            {
                req.AddRange(start, start + length - 1);
            }
            else if (start > 0)
            {
                req.AddRange(start);
            }
            try
            {
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                if (resp.ContentType != null && resp.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                {
                    // An error reply rather than file content.
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                    {
                        ParseResults(reader.ReadToEnd());
                    }
                    resp.Close();
                    fres.Result = false;
                    fres.status = StringUtil.StrToInt(GetMapValue("RETURN_STATUS"), -1);
                    fres.Description = GetMapValue("RETURN_STATUSDESCR");
                }
                else
                {
                    fres.Result = true;
                    fres.ObjValue = resp.GetResponseStream();
                }
            }
            catch (WebException ex)
            {
                LogUtil.LogError("API APIDownload failed: " + ex.Message);
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                fres.Result = false;
                fres.status = resp != null && resp.StatusCode == HttpStatusCode.NotFound ? 3 : -1;
                fres.Description = DictUtil.GetResource("API.Network.Error");
                resp?.Close();
            }
            ActionCallback?.Invoke(fres);
        }
    }
}
