/*
 * Sends a camera license key to the server as a query parameter on the session URL, then turns the
 * server's RETURN_STATUS reply into a FuncResult<bool> with a localized description.
 * SendRequestToServer starts the request. EndRequestToServer later receives the outcome, sets
 * Result and Description, and passes it to ActionCallback when one is set. Status 0 means success,
 * and codes 1 to 5 each select a specific failure message.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    public class APIAddLicense : APIBase<bool>
    {
        string _CameraLicenseKey;
        public APIAddLicense(string CameraLicenseKey) 
        {
            _CameraLicenseKey = CameraLicenseKey;
        }
        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_AddLicense, false);
            string bodyStr = "CameraLicenseKey =" + _CameraLicenseKey;

            // The key travels in the query string after the session URL, and the second argument
            // is passed empty.
            BeginSendRequest(url + "&" + bodyStr, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // A false Result on entry is treated as a network failure: only the description is
            // replaced, and Result stays false.
            if (fRet.Result)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // A non-numeric status makes int.Parse throw, so ActionCallback is not reached
                    // in that case.
                    fRet.status = int.Parse(status);
                    // Any nonzero status fails the call, and a code outside 1 to 5 leaves
                    // Description as it came in.
                    if (status != "0")
                    {
                        fRet.Result = false;
                        if (status == "1")
                        {
                            fRet.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (status == "2")
                        {
                            fRet.Description = DictUtil.GetResource("API.LicenseInvalid");
                        }
                        else if (status == "3")
                        {
                            fRet.Description = DictUtil.GetResource("API.LicenseUsedByOther");
                        }
                        else if (status == "4")
                        {
                            fRet.Description = DictUtil.GetResource("API.LicenseUsedByCamera");
                        }
                        else if (status == "5")
                        {
                            fRet.Description = DictUtil.GetResource("API.FailAddLicense");
                        }

                    }
                    else
                    {
                        fRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    fRet.Result   = false;
                    fRet.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            if (ActionCallback != null)
            {
                ActionCallback(fRet);
            }
        }
    }
}
