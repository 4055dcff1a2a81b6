using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Logs on with user name, password and device ID. Status 0 gives the customer with its
    /// session (SesID); 69 two-factor pending, 70 device ID missing, 71, 21 not activated.
    /// </summary>
    public class APILogon_WebDAV : APIBase<Customers>
    {
        string userName;
        string password;
        string deviceID;
        bool bRelogon;
        bool bKeepSession;

        /// <summary>
        /// bRelogon marks a repeated logon of a stored account; bKeepSession makes the new session
        /// the one every later call sends (WellaNoSystem.SessionID).
        /// </summary>
        public APILogon_WebDAV(string userName, string password, string deviceID, bool bRelogon, bool bKeepSession)
        {
            this.userName = userName;
            this.password = password;
            this.deviceID = deviceID;
            this.bRelogon = bRelogon;
            this.bKeepSession = bKeepSession;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithoutSessionID(APIURLsPool.API_Logon);
            url += string.Format("username={0}&password={1}&DeviceID={2}&client=webdav",
                UriUtil.EscapeDataString(userName), UriUtil.EscapeDataString(password), UriUtil.EscapeDataString(deviceID));
            if (bRelogon)
            {
                url += "&relogon=true";
            }
            BeginSendRequest(url, "");
        }

        protected override void GetValueFromServer(FuncResult<Customers> fres)
        {
            base.GetValueFromServer(fres);
            Customers c = new Customers();
            c.CustomerID = StringUtil.StrToLong(mapResults["RETURN_CUSTOMERID"], 0);
            c.SesID = mapResults["RETURN_SESSIONID"];
            c.Username = GetMapValue("RETURN_USERNAME");
            if (string.IsNullOrEmpty(c.Username))
            {
                c.Username = userName;
            }
            c.Password = password;
            c.UserType = GetMapValue("RETURN_USERTYPE");
            c.ParentID = StringUtil.StrToLong(GetMapValue("RETURN_PARENTID"), 0);
            c.SubGroupID = GetMapValue("RETURN_SUBGROUPID");
            c.FirstName = GetMapValue("RETURN_FIRSTNAME");
            c.LastName = GetMapValue("RETURN_LASTNAME");
            c.EmailAddress = GetMapValue("RETURN_EMAIL");
            c.DeviceID = deviceID;
            if (bKeepSession)
            {
                WellaNoSystem.Instance.SessionID = c.SesID;
            }
            fres.ObjValue = c;
        }
    }
}
