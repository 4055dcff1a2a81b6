using System;
using Microsoft.Win32;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Command
{
    /// <summary>
    /// EXECUTE /&lt;method&gt; from the desktop app: runs one task in the service and answers with one
    /// raw line (no HTTP status line). A body, when sent, is encrypted with
    /// StringUtil.EncryptCustomString.
    /// </summary>
    public class EXECUTE : CommandBase
    {
        /// <summary>
        /// Set by the auto-locking monitor; LogoffCleaner calls it with the customer ID.
        /// </summary>
        public static Action<long> LogoffCleanupHandler;

        /// <summary>
        /// Set by the auto-locking monitor; LOCKEDFILEISCLOSED hands it "&lt;pid&gt;|&lt;serverPath&gt;|..." so
        /// it unlocks what that process held.
        /// </summary>
        public static Action<string> LockedFileIsClosedHandler;

        public EXECUTE()
        {
            this.enableCache = false;
            this.processSystemFile = false;
            this.newEngine = true;
        }

        /// <summary>
        /// An exception ends in CommandBase.Start, which drops the connection: the app then reads
        /// an empty answer.
        /// </summary>
        protected override void Process()
        {
            string method = _request.RequestPath.TrimStart('/');
            string body = _request.ContentLength > 0 ? StringUtil.DecryptCustomString(_request.ReadWholeBodyContent()) : "";
            string result;
            long size = 0;
            switch (method)
            {
                case "CheckIfInstalled":
                    result = WindowsWebDAVBugFix.CheckIfWebClientInstalled() ? "Installed" : "NotInstalled";
                    break;
                case "CheckIfDisabled":
                    // Start = 4 is SERVICE_DISABLED.
                    uint start = new TALRORO.Common.Util.RegistryHelper().GetDWORDValue(Registry.LocalMachine, @"System\CurrentControlSet\services\WebClient", "Start");
                    result = start == 4 ? "Disabled" : "Enabled";
                    break;
                case "FixWindowsBug":
                    result = WindowsWebDAVBugFix.MoreOptimization().ToString();
                    break;
                case "RestartWebClient":
                    result = WindowsWebDAVBugFix.RestartWebClient();
                    break;
                case "RunCMDAsAdmin":
                    result = WindowsWebDAVBugFix.RunCMDAsAdmin(body) ? "Success" : "Failed";
                    break;
                case "CLEARCACHE":
                    // "<cache folder>|<customerID>"; the answer is the size of the files looked at.
                    int pos = body.LastIndexOf('|');
                    CacheMaintenance.ClearAllCache(body.Substring(0, pos), StringUtil.StrToLong(body.Substring(pos + 1)), ref size);
                    result = size.ToString();
                    break;
                case "CLEARDB":
                    new DBUtil(_request.ReqUserID).ClearDB();
                    result = "Success";
                    break;
                case "LOCKEDFILEISCLOSED":
                    if (LockedFileIsClosedHandler != null)
                        LockedFileIsClosedHandler(body);
                    result = "Success";
                    break;
                default:
                    result = "NotSupported";
                    break;
            }
            LogUtil.LogInfo("EXECUTE " + method + ": " + result);
            _response.Send(result + "\r\n");
        }
    }
}
