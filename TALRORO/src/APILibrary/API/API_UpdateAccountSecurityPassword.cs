/*
 * Changes one of the account's passwords, chosen by EnumPasswordType. The new and old values are
 * passed as the second BeginSendRequest argument rather than in the URL query.
 */
using TALRORO.Common.Enums;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Sets a password of the account; oldPassword is empty when none was set before. Status 2 =
    /// oldPassword is wrong.
    /// </summary>
    public class API_UpdateAccountSecurityPassword : APIBase<bool>
    {
        string newPassword;
        string oldPassword;
        EnumPasswordType type;

        public API_UpdateAccountSecurityPassword(string newPassword, string oldPassword, EnumPasswordType type)
        {
            this.newPassword = newPassword;
            this.oldPassword = oldPassword;
            this.type = type;
        }

        public override void SendRequestToServer()
        {
            // Null passwords are sent as empty values. The type goes as its integer value, so a
            // member equal to 1 sends passwordType=1.
            string form = string.Format("newPassword={0}&oldPassword={1}&passwordType={2}", UriUtil.EscapeDataString(newPassword ?? ""),
                UriUtil.EscapeDataString(oldPassword ?? ""), (int)type);
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_UpdateAccountSecurityPassword), form);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            // Set after the base call; this only marks that the reply was parsed.
            fres.ObjValue = true;
        }
    }
}
