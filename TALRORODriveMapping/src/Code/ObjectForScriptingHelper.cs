using System.Runtime.InteropServices;
using System.Security.Permissions;
using TALRORO.Common;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// window.external of the sign-in page: the page calls notify("SessionID|&lt;id&gt;") once
    /// the user has signed in, and the session is kept and the window closed.
    /// </summary>
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class ObjectForScriptingHelper
    {
        private readonly BrowserWindowBase _window;

        public ObjectForScriptingHelper(BrowserWindowBase window)
        {
            _window = window;
        }

        public void notify(string jsscript)
        {
            string[] parts = TALRORO.Common.Util.StringUtil.StrToStrArray(jsscript, '|');
            if (parts.Length == 2 && string.Compare(parts[0], "SessionID", true) == 0)
            {
                WebDAVSystem.Instance.SessionID = parts[1];
                WellaNoSystem.Instance.SessionID = parts[1];
                _window.Close();
            }
        }
    }
}
