/*
 * Registers a camera against a license key on the server, sending the camera's name, live-view
 * host, hardware ID and four streaming URLs as query parameters on the session URL. The
 * constructor only stores the eight values. SendRequestToServer builds and starts the request.
 * EndRequestToServer maps the returned RETURN_STATUS to Result and a localized description, then
 * hands the FuncResult to ActionCallback if one is set. Status 0 succeeds, and codes 1 to 4 select
 * specific failure messages.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;

namespace TALRORO.APILibrary.API
{
    public class APIAllocateLicense : APIBase<bool>
    {
        string _CameraLicenseKey;
        string _CameraName;
        string _liveviewHost;
        string _hardWareID;
        string _LiveStreamingURL1;
        string _LiveStreamingURL2;
        string _LiveStreamingURL3;
        string _LiveStreamingURL4;

        public APIAllocateLicense(string CameraLicenseKey, 
            string CameraName,string liveviewHost,string HardWareID,
            string LiveStreamingURL1,
            string LiveStreamingURL2,
            string LiveStreamingURL3,
            string LiveStreamingURL4
            ) 
        {
            _CameraLicenseKey = CameraLicenseKey;
            _CameraName = CameraName;
            _liveviewHost = liveviewHost;
            _hardWareID = HardWareID;
            _LiveStreamingURL1 = LiveStreamingURL1;
            _LiveStreamingURL2 = LiveStreamingURL2;
            _LiveStreamingURL3 = LiveStreamingURL3;
            _LiveStreamingURL4 = LiveStreamingURL4;
        }
        public override void SendRequestToServer()
        {
            try
            {
                string url = GetBaseUrlWithSessionID(APIURLsPool.API_AllocateLicense, false);
                // The key and the name go through Uri.EscapeDataString, so a name such as "Front
                // Door" is sent as Front%20Door; the host, hardware ID and four URLs are
                // concatenated as passed.
                string bodyStr = "CameraLicenseKey=" + Uri.EscapeDataString(_CameraLicenseKey) + 
                    "&CameraName=" + Uri.EscapeDataString(_CameraName) + 
                    "&liveviewHost=" + _liveviewHost + "&HardwareID=" + _hardWareID +
                    "&LiveStreamingURL1=" + _LiveStreamingURL1 +
                    "&LiveStreamingURL2=" + _LiveStreamingURL2 +
                    "&LiveStreamingURL3=" + _LiveStreamingURL3 +
                    "&LiveStreamingURL4=" + _LiveStreamingURL4;

                BeginSendRequest(url +"&"+bodyStr, "");
            }
            catch (Exception)
            {
            }
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // A false Result on entry is treated as a network failure, so the network-error text
            // is used and status parsing is skipped.
            if (fRet.Result)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // status keeps the raw text and is also stored as an int; a non-integer value
                    // makes int.Parse throw.
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        // Any nonzero code fails the call, and a code above 4 keeps whatever
                        // Description was already set.
                        fRet.Result = false;
                        if (status == "1")
                        {
                            fRet.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (status == "2")
                        {
                            fRet.Description = DictUtil.GetResource("API.NoCameraName");
                        }
                        else if (status == "3")
                        {
                            fRet.Description = DictUtil.GetResource("API.CameraNotExist");
                        }
                        else if (status == "4")
                        {
                            fRet.Description = DictUtil.GetResource("API.FailAssociateCamera");
                        }
                    }
                    else
                    {
                        fRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    // A reply without RETURN_STATUS counts as a failure even though the request
                    // itself completed.
                    fRet.Result = false;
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
