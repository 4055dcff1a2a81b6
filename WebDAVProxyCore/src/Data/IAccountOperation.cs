/*
 * Declares account operations against a remote service. Every method returns nothing and reports
 * its outcome through a FuncResult passed to a completion callback, so callers must continue their
 * work inside that callback.
 */
using System;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Data
{
    public interface IAccountOperation
    {
        void APILogon(string strUserName, string strPassWord, bool bEncrypted, Action<FuncResult<bool>> completeCallBack);
        /// <summary>
        /// The callback carries only a bool, so any customer data this call obtains is not handed
        /// back through it.
        /// </summary>
        void APIGetCustomerInfo(Action<FuncResult<bool>> completeCallBack);
        void APIGetAccountBalanceInfo(bool bQuick, Action<FuncResult<AccountBalance>> completeCallBack);
        void APILogOff(Action<FuncResult<bool>> completeCallBack);
        void APISignUpNewUser(string strUserName, string strPassWord, string strEmailAddress, string strSecurityKey, string strDeviceID, Action<FuncResult<bool>> completeCallBack);
        void APIChangePassword(string strnewpassword, ICustomers iThisCustomer, Action<FuncResult<bool>> completeCallBack);
        void APIFeedBack(string strsubjecttext, string strmsgbodytxt, Action<FuncResult<bool>> completeCallBack);
        void APIRecordEventToServer(string aevent, Action<FuncResult<bool>> completeCallBack);
    }
}
