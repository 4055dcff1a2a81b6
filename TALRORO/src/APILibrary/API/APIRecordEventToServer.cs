/*
 * Sends one event string to the server on a session-scoped URL and turns the reply's RETURN_STATUS
 * into a boolean result with a localized description. SendRequestToServer starts the request, and
 * EndRequestToServer reads base.mapResults and passes a new FuncResult to ActionCallback.
 */
namespace TALRORO.APILibrary.API
{
    using TALRORO.Common.Util;
    using TALRORO.WindowsPhoneDataEntities.MOD;

    public class APIRecordEventToServer : APIBase<bool>
    {
        private string Aevent;

        public APIRecordEventToServer(string aevent)
        {
            this.Aevent = aevent;
        }

        public override void SendRequestToServer()
        {
            string str = base.GetBaseUrlWithSessionID(TALRORO.APILibrary.API.APIURLsPool.API_RecordEventToWellaNo, false);
            // Formatting with no arguments only unescapes doubled braces, so a placeholder such as
            // {0} in the event text throws FormatException.
            string str2 = string.Format(this.Aevent, new object[0]);
            // The event text is appended verbatim after "&" to the session URL.
            base.BeginSendRequest(str + "&" + str2, "", null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> result = new FuncResult<bool>();
            if (fRet.Result)
            {
                string str;
                if (base.mapResults.TryGetValue("RETURN_STATUS", out str))
                {
                    // int.Parse throws on a non-numeric status before the callback runs; the
                    // parsed status is also written back onto fRet.
                    result.status = int.Parse(str);
                    fRet.status = int.Parse(str);
                    // The check compares strings, so "00" parses to status 0 but still counts as a
                    // failure with the generic error text.
                    if (str != "0")
                    {
                        result.Result = false;
                        if (str == "1")
                        {
                            result.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (str == "60")
                        {
                            result.Description = DictUtil.GetResource("API.UnknowError");
                        }
                        else if (str == "61")
                        {
                            result.Description = DictUtil.GetResource("API.OperationFailed");
                        }
                        else
                        {
                            result.Description = DictUtil.GetResource("API.Error");
                        }
                    }
                    else
                    {
                        result.Result = true;
                        result.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    // A reply without RETURN_STATUS leaves status at its default and reports the
                    // generic error.
                    result.Result = false;
                    result.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                // A failed transport keeps its own description.
                result.Description = fRet.Description;
                result.Result = false;
            }
            if (base.ActionCallback != null)
            {
                base.ActionCallback(result);
            }
        }
    }
}
