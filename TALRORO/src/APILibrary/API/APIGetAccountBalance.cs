/*
 * Asks the server for the signed-in account's storage and download figures and turns the reply
 * into an AccountBalance. SendRequestToServer builds a GET-style URL with the session and the
 * quick flag. The GetValueFromServer override maps four RETURN_ fields to the totals and used
 * amounts.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Storage and download quota of the signed-in account.
    /// </summary>
    public class APIGetAccountBalance : APIBase<AccountBalance>
    {
        bool quickset;

        /// <summary>
        /// quickset asks for the stored figures rather than a fresh count.
        /// </summary>
        public APIGetAccountBalance(bool quickset)
        {
            this.quickset = quickset;
        }

        public override void SendRequestToServer()
        {
            // The flag goes as the literal text true or false; bool.ToString would give
            // True/False.
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_GetAccountBalance) + "&quick=" + (quickset ? "true" : "false"), "");
        }

        protected override void GetValueFromServer(FuncResult<AccountBalance> fres)
        {
            base.GetValueFromServer(fres);
            AccountBalance balance = new AccountBalance();
            // StrToLong gets 0 as its fallback, so a missing or non-numeric field leaves that
            // figure at 0.
            balance.TotalSpace = StringUtil.StrToLong(GetMapValue("RETURN_TOTALSPACE"), 0);
            balance.UsedSpace = StringUtil.StrToLong(GetMapValue("RETURN_USEDSPACE"), 0);
            balance.TotalDownload = StringUtil.StrToLong(GetMapValue("RETURN_TOTALDOWNLOAD"), 0);
            balance.UsedDownload = StringUtil.StrToLong(GetMapValue("RETURN_USEDDOWNLOAD"), 0);
            fres.ObjValue = balance;
        }
    }
}
