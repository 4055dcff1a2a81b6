/*
 * Holds a singleton that wraps a login call and a file-permission helper. The constructor reads a
 * machine device ID and gives it to the shared API library instance, so login requests carry it.
 * APILogin turns the library's callback-based request into a blocking call by waiting on an event.
 * AddFileSecurity adds one access rule to an existing file and logs any failure instead of
 * throwing.
 */
using System;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using TALRORO.Common.Util;
using TALRORO.APILibrary;
using TALRORO.APILibrary.API; 
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Util
{
    public class ApiUtil : Singleton<ApiUtil>
    {
        public static string LOCALSERVICEACCOUNT
        {
            get
            {
                if (!string.IsNullOrEmpty(System.Environment.UserDomainName))
                {
                    return System.Environment.UserDomainName + "\\" + System.Environment.UserName;
                }
                else
                {
                    return System.Environment.MachineName + "\\" + System.Environment.UserName;
                }
            }
        }       
        public static readonly string USERACCOUNT = @"BUILTIN\Users";

        private string deviceID = "";

        public ApiUtil()
        {
            Initilize();
        }

        protected override void Initilize()
        {
            // If this ID is empty, APILogin never sends a request.
            deviceID = TALRORO.Common.Util.UACCheckUtil.GetMachineDeviceID("WIN_OBRAZO_");
            TALRORO.APILibrary.APIUtil.Instance._deviceID = this.deviceID;
        }

        public FuncResult<Customers> APILogin(string userName, string password)
        {
            FuncResult<Customers> resultValue = null;
            try
            {
                if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(deviceID))
                {
                    ManualResetEvent mre = new ManualResetEvent(false);
                    APILogon_WebDAV api = new APILogon_WebDAV(userName, password, deviceID, true, true);
                    api.ActionCallback += delegate(FuncResult<Customers> exeResult)
                    {
                        resultValue = exeResult;
                        mre.Set();
                    };
                    api.SendRequestToServer();
                    // Waits at most 10 seconds. On timeout, resultValue stays null unless the
                    // callback fires later, so callers must handle null.
                    mre.WaitOne(10 * 1000);
                }
                else if (!string.IsNullOrEmpty(userName) || !string.IsNullOrEmpty(password))
                {
                    // Reached when at least one credential is given but the request was not sent.
                    // A status-70 failure is returned only if the device ID is missing; otherwise
                    // the result stays null.
                    if (string.IsNullOrEmpty(deviceID))
                    {
                        resultValue = new FuncResult<Customers>();
                        resultValue.Result = false;
                        resultValue.status = 70;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
            }
            return resultValue;

        }
        public void AddFileSecurity(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            try
            {
                FileInfo dInfo = new FileInfo(FileName);
                // A missing file is skipped without a log entry.
                if (!dInfo.Exists)
                {
                    return;
                }
                FileSecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(Account, Rights, ControlType));
                dInfo.SetAccessControl(dSecurity);
               
            }
            catch (Exception ex)
            { 
                TALRORO.Common.Util.LogUtil.LogError("file=" + FileName + ", Account=" + Account + " exception:" + ex.Message + " --- " + ex.StackTrace);
            }

        }
    }
}
