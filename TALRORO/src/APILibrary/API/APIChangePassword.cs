using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Changes the logon password of customer from customer.Password to newPassword. Status 2 =
    /// the old password is wrong; STATUSDESCR explains a refused new one.
    /// </summary>
    public class APIChangePassword : APIBase<bool>
    {
        string newPassword;
        ICustomers customer;

        public APIChangePassword(string newPassword, ICustomers customer)
        {
            this.newPassword = newPassword;
            this.customer = customer;
        }

        public override void SendRequestToServer()
        {
            string form = string.Format("custID={0}&oldPassword={1}&newPassword={2}", customer.CustomerID,
                UriUtil.EscapeDataString(customer.Password ?? ""), UriUtil.EscapeDataString(newPassword ?? ""));
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_ChangePassword), form);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
