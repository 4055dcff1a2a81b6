using TALRORO.Common.Enums;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Checks a password of the account. Status 0 = it matches, 2 = it does not, 3 = no such
    /// password set yet.
    /// </summary>
    public class API_ComparePassword : APIBase<bool>
    {
        string password;
        EnumPasswordType type;

        public API_ComparePassword(string password, EnumPasswordType type)
        {
            this.password = password;
            this.type = type;
        }

        public override void SendRequestToServer()
        {
            string form = string.Format("password={0}&passwordType={1}", UriUtil.EscapeDataString(password ?? ""), (int)type);
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_ComparePassword), form);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
