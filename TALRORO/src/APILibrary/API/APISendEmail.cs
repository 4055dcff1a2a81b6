/*
 * Has the server send a mail by posting to, subject, body and source as an escaped form body, with
 * the session ID in the URL. When the reply comes in, the base handling runs first and the value
 * is then set to true.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Has the server send a mail (support requests of the client). Sent as a form: the body can
    /// be long.
    /// </summary>
    public class APISendEmail : APIBase<bool>
    {
        string to;
        string subject;
        string body;
        string source;

        public APISendEmail(string to, string subject, string body, string source = "webdav")
        {
            this.to = to;
            this.subject = subject;
            this.body = body;
            this.source = source;
        }

        public override void SendRequestToServer()
        {
            // Escaping keeps a '&' or '=' inside the body from splitting the form into extra
            // fields; a null field is sent as an empty value.
            string form = string.Format("to={0}&subject={1}&body={2}&source={3}", UriUtil.EscapeDataString(to ?? ""),
                UriUtil.EscapeDataString(subject ?? ""), UriUtil.EscapeDataString(body ?? ""), UriUtil.EscapeDataString(source ?? ""));
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_SendEmail), form);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
