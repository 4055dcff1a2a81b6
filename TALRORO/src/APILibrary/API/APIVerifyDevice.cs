using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Asks the server why a session keeps failing for this device: status 0 fine; 1, 2, 3 with
    /// the server's text in Description.
    /// </summary>
    public class APIVerifyDevice : APIBase<bool>
    {
        string sesID;
        string deviceID;

        public APIVerifyDevice(string sesID, string deviceID)
        {
            this.sesID = sesID;
            this.deviceID = deviceID;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithoutSessionID(APIURLsPool.API_VerifyDevice);
            url += "sesID=" + UriUtil.EscapeDataString(sesID ?? "") + "&DeviceID=" + UriUtil.EscapeDataString(deviceID ?? "");
            BeginSendRequest(url, "");
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
