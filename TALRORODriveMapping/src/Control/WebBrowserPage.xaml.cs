/*
 * Hosts a web page in a window and reports a boolean outcome to a caller-supplied delegate when
 * the window closes. On load it records the starting address as the allowed origin and navigates
 * there. Page script can call notify on the scripting helper, which acts only while the current
 * page has the same scheme and server as that origin. A matching message sets the result to true
 * and closes the window. Closing disposes the browser, then passes _result to transferResult.
 */
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.Delegate;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;

namespace TALRORO.DriveMapping.Control {
    /// <summary>
    /// WebBrowserPage.xaml 的互動邏輯
    /// </summary>

    public partial class WebBrowserPage : BrowserWindowBase {
        /// <summary>
        /// 執行結果回傳委派物件
        /// </summary>
        public TransferDelegate transferResult = null;
        /// <summary>
        /// 執行結果回傳
        /// </summary>
        public FuncResult<bool> _result = new FuncResult<bool>();
        /// <summary>
        /// 允許回傳結果的頁面來源
        /// </summary>
        internal Uri _origin = null;

        /// <summary>
        /// 建構
        /// </summary>
        public WebBrowserPage() {
            InitializeComponent();
            lo = wbr;
            PageScriptingHelper hlper = new PageScriptingHelper(this);
            wbr.ObjectForScripting = hlper;
        }

        /// <summary>
        /// 載入頁面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BrowserWindowBase_Loaded(object sender, RoutedEventArgs e) {
            // Sizes the browser to the window minus fixed allowances of 38 in height and 2 in
            // width.
            wbr.Height = this.Height - 38;
            wbr.Width = this.Width - 2;
            SetEventHandler();
            // The origin is taken before navigating, so later redirects cannot change which server
            // notify accepts.
            Uri.TryCreate(Convert.ToString(_url), UriKind.Absolute, out _origin);
            RedirectTo(_url);
        }

        /// <summary>
        /// 關閉視窗處理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WindowBase_Closed(object sender, EventArgs e) {
            // The browser is disposed and cleared before the delegate runs, so a late notify from
            // script finds wbr null and returns.
            CloseBrowser();
            wbr.Dispose();
            wbr = null;
            if (string.IsNullOrEmpty(_result.Description)) {
                // OnReadyStateHandler is called with null only when no Description was recorded,
                // before _result is handed on.
                OnReadyStateHandler(null);
            }
            if (transferResult != null) {
                transferResult.Invoke(_result);
            }
        }
    }

    /// <summary>
    /// Made COM-visible so the hosted page's script can reach notify through ObjectForScripting.
    /// </summary>
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class PageScriptingHelper {
        WebBrowserPage win;
        public PageScriptingHelper(WebBrowserPage w) {
            win = w;
        }

        /// <summary>
        /// 接受JS傳遞回來訊息的處理
        /// </summary>
        /// <param name="jsscript">網頁JS送出來的內容</param>
        public void notify(string jsscript) {
            Uri src = win.wbr != null ? win.wbr.Source : null;
            // Compares only scheme, host and port, ignoring case: another path on the same server
            // passes, while the same host over a different scheme or port is rejected.
            if (src == null || win._origin == null || !src.IsAbsoluteUri ||
                Uri.Compare(src, win._origin, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0) {
                return;
            }
            string[] strAry = TALRORO.Common.Util.StringUtil.StrToStrArray(jsscript, '|');
            // Requires exactly two '|'-separated parts with a case-insensitive match on the first;
            // the second part is not inspected.
            if (strAry.Length == 2 && string.Compare(strAry[0], "PassedTFactAuthentication", true) == 0) {
                win._result.Result = true;
                // Closing raises the Closed handler, which passes the true result to
                // transferResult.
                win.Close();
            }
        }
    }
}
