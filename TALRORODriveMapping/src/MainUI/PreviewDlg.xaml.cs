/*
 * Hosts a WebView2 preview page for a cloud file in a window that is hidden rather than closed
 * when the user closes it from the title bar or system menu. The page posts JSON messages to the
 * window. Those messages can open a local copy of a file, record a local path to select in
 * Explorer, or start a re-logon that rebuilds the preview URL from a fresh session ID. The three
 * path fields (_targetUrl, _localParentPath, _cloudPath) are shared by the constructor,
 * ReloadWebView, RetryLoadURL and the navigation debounce. When the window hides, the last
 * recorded path is opened in Explorer after a short debounce. CloseAndDispose must be called to
 * really close the window, because it frees the WebView2 and sets _closeWindow so the close hook
 * stops intercepting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using TALRORO.Common.Util;
using Microsoft.Web.WebView2.Core;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;
using System.Threading;
using System.Windows.Automation.Peers;
using WebDAVProxyCore.Util;
using TALRORO.DriveMapping.Code.Delegate;
using TALRORO.Common;
using LogUtil = TALRORO.Common.Util.LogUtil;
using DictUtil = TALRORO.Common.Util.DictUtil;
using Action = System.Action;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// PreviewDlg.xaml 的交互逻辑
    /// </summary>
    public partial class PreviewDlg : WindowBase
    {
        #region 相关变量、事件、方法
        /// <summary>
        /// URL shown in the WebView. ReloadWebView and RetryLoadURL replace it, and
        /// InitializeWebViewAsync reads it only after its awaits, so a value set while
        /// initialization is still running is the one that gets loaded.
        /// </summary>
        private string _targetUrl;
        private Microsoft.Web.WebView2.Wpf.WebView2 _webView;
        /// <summary>
        /// Folder that is joined with the file name from a page message to build the local paths
        /// used by the OpenFile and Navigate actions.
        /// </summary>
        private string _localParentPath = "";    //Url local parent path
        /// <summary>
        /// Counts Relogon actions. Only a successful logon in LogonByUserNameAndPassword sets it
        /// back to zero. Once it reaches MaxRetryLogOnCount, Actions ignores every message.
        /// </summary>
        private int _retryLogOnCount = 0;
        private const int MaxRetryLogOnCount = 3;
        /// <summary>
        /// Used by RetryLoadURL to rebuild the preview URL, and by DebounceNavigate to skip
        /// Explorer navigation while downloads are active under this path.
        /// </summary>
        private string _cloudPath = "";  //cloud path for Url
        /// <summary>
        /// Set by Recieve while the WebBrowserPage dialog is open, and read once ShowDialog
        /// returns. It keeps its last value between logon attempts.
        /// </summary>
        private FuncResult<bool> _result = new FuncResult<bool>();
        /// <summary>
        /// Last local path recorded by a Navigate message. The close hook hands it to
        /// DebounceNavigate when the window is hidden.
        /// </summary>
        private string _navigateLcoalPath = "";
        /// <summary>
        /// Debounce state, read and replaced under lock(this) in DebounceNavigate. Only the task
        /// whose token is still current may clear it.
        /// </summary>
        private CancellationTokenSource _navigateDebounceCts;
        private string _pendingNavigatePath;

        /// <summary>
        /// Win32 style accessors, used once the window handle exists to remove the minimize button
        /// from the title bar.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// WM_SYSCOMMAND with SC_CLOSE is the close command sent by the title-bar button, the
        /// system menu and Alt+F4.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;

        public delegate void PreviewActionCallback(string actionName, string filePath);
        public event PreviewActionCallback OnPreviewAction;

        /// <summary>
        /// Raised only after a suspended or unknown-status logon failure, when the user confirms
        /// the message box. Subscribers decide what exiting means.
        /// </summary>
        public event EventHandler OnExitRequest;

        /// <summary>
        /// Fields that the base window reads are set before InitializeComponent. The WebView is
        /// built only after InitializeComponent, because it needs Grid_WebViewHost from the XAML.
        /// InitializeWebViewAsync is async void, so the constructor returns before the runtime is
        /// ready, and the first navigation happens later, when initialization finishes.
        /// </summary>
        public PreviewDlg(string url, string localParentPath, string cloudPath)
        {
            _closeWindow = false;
            _enableMin = false;
            _bSupportResizeWindow = true;
            _localParentPath = localParentPath;
            _cloudPath = cloudPath;
            InitializeComponent();
            _targetUrl = url ?? string.Empty;
            // Seeds the state tracking so that PreviewDlg_StateChanged compares against the
            // window's real starting state.
            _previousWindowState = WindowState;

            StateChanged += PreviewDlg_StateChanged;

            LogUtil.LogInfo("PreviewDlg created: url=" + _targetUrl + ", localParentPath=" + _localParentPath);

            CreateAndAttachWebView();
            InitializeWebViewAsync();
            if (!string.IsNullOrEmpty(localParentPath))
            {
                this.SetCurrentTitle("WellaNo File Preview - "+ _localParentPath);
            }
            else
            {
                this.SetCurrentTitle("Preview");
            }

            // The window handle does not exist until the window is shown, so the style change
            // waits for Loaded.
            this.Loaded += ModifyWindow_Loaded;
        }

        /// <summary>
        /// Clears only the minimize-box bit and keeps every other style bit. For example, a style
        /// of 0x00CF0000 becomes 0x00CD0000.
        /// </summary>
        void ModifyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            style = style & ~WS_MINIMIZEBOX;
            SetWindowLong(hwnd, GWL_STYLE, style);
        }

        /// <summary>
        /// Minimizing is still possible from code even though the title-bar button has been
        /// removed.
        /// </summary>
        public void MinimizeWindow()
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// The HwndSource first exists here, so this is the earliest point at which a message hook
        /// can be attached.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var src = PresentationSource.FromVisual(this) as HwndSource;
            if (src != null)
            {
                src.AddHook(PreviewDlgWndProc);
            }
        }

        /// <summary>
        /// While _closeWindow is false, a system close is turned into a hide. Setting handled to
        /// true stops WPF from running its default close. Every other message, and every message
        /// once _closeWindow is true, goes through untouched.
        /// </summary>
        private IntPtr PreviewDlgWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (!_closeWindow)
            {
                // The low four bits of an SC_* wParam are used internally by the system, so they
                // are masked off before comparing with SC_CLOSE.
                if (msg == WM_SYSCOMMAND && (wParam.ToInt32() & 0xFFF0) == SC_CLOSE)
                {
                    LogUtil.LogInfo("PreviewDlg Hiding window");
                    // Stopping first cancels any pending debounce and unloads the page, so nothing
                    // keeps loading or playing in the hidden window.
                    StopWebViewLoadingSync();
                    this.Hide();
                    handled = true;
                    // Runs even when no Navigate message has arrived. An empty path still cancels
                    // older pending work, and then the debounce task opens nothing.
                    DebounceNavigate(this._navigateLcoalPath);

                    LogUtil.LogInfo("PreviewDlg hidden");
                    return IntPtr.Zero;
                }
            }
            return IntPtr.Zero;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Brings the window to the front the first time its content is drawn.
            ShowWindow();
        }

        /// <summary>
        /// Turning Topmost on and then off raises the window above other windows without leaving it
        /// always on top. Dispatcher.Invoke runs inline on the UI thread, so the two steps always
        /// happen in that order.
        /// </summary>
        public void ShowWindow()
        {
            this.Dispatcher.Invoke(new Action(() => {
                this.Topmost = true;
            }));

            this.Dispatcher.Invoke(new Action(() => {
                this.Topmost = false;
                this.Activate();
            }));
        }

        /// <summary>
        /// Reuses the same window and WebView for another file. If CoreWebView2 is not ready yet,
        /// only the fields change, and InitializeWebViewAsync later navigates to the new
        /// _targetUrl.
        /// </summary>
        public async void ReloadWebView(string url, string localParentPath, string cloudPath)
        {
            ShowWindow();

            _localParentPath = localParentPath;
            _targetUrl = url ?? string.Empty;
            _cloudPath = cloudPath;

            LogUtil.LogInfo("PreviewDlg ReloadWebView: url=" + _targetUrl + ", localParentPath=" + _localParentPath);

            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }

            this.Show();
            this.Activate();
            
            if (!string.IsNullOrEmpty(localParentPath))
            {
                UpdateTitle("WellaNo File Preview - " + _localParentPath);
            }
            else
            {
                UpdateTitle("Preview");
            }

            if (_webView != null && _webView.CoreWebView2 != null)
            {
                // Blanks the old page first so the previous file is not left on screen while the
                // new URL loads.
                await _webView.CoreWebView2.ExecuteScriptAsync("document.body.innerHTML = '';");
                _webView.CoreWebView2.Navigate(_targetUrl);
            }
        }

        /// <summary>
        /// Previous WindowState, so that StateChanged can tell a restore from minimized apart from
        /// other changes.
        /// </summary>
        private WindowState _previousWindowState = WindowState.Normal;

        /// <summary>
        /// Reloads only on a Minimized to Normal change. Going from Minimized to Maximized, or from
        /// Maximized to Normal, does not reload.
        /// </summary>
        private void PreviewDlg_StateChanged(object sender, EventArgs e)
        {
            if (_previousWindowState == WindowState.Minimized && WindowState == WindowState.Normal)
            {
                LogUtil.LogInfo("PreviewDlg restored from minimized, reloading WebView");
                ReloadWebView(_targetUrl, _localParentPath, _cloudPath);
            }
            _previousWindowState = WindowState;
        }

        /// <summary>
        /// The WebView is built in code and placed in the host grid. Clearing the grid first keeps
        /// exactly one WebView there.
        /// </summary>
        private void CreateAndAttachWebView()
        {
            _webView = new Microsoft.Web.WebView2.Wpf.WebView2
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };

            if (Grid_WebViewHost != null)
            {
                Grid_WebViewHost.Children.Clear();
                Grid_WebViewHost.Children.Add(_webView);
            }

            // Handlers are attached before EnsureCoreWebView2Async runs, so
            // CoreWebView2InitializationCompleted cannot fire before it is observed.
            SubscribeWebViewEvents();
        }

        private void SubscribeWebViewEvents()
        {
            if (_webView == null) return;
            _webView.NavigationStarting += WebView_NavigationStarting;
            _webView.ContentLoading += WebView_ContentLoading;
            _webView.NavigationCompleted += WebView_NavigationCompleted;
            _webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
            _webView.WebMessageReceived += WebView_WebMessageReceived;
        }

        /// <summary>
        /// Mirror of SubscribeWebViewEvents. CloseAndDispose calls it before disposing the control.
        /// </summary>
        private void UnsubscribeWebViewEvents()
        {
            if (_webView == null) return;
            _webView.NavigationStarting -= WebView_NavigationStarting;
            _webView.ContentLoading -= WebView_ContentLoading;
            _webView.NavigationCompleted -= WebView_NavigationCompleted;
            _webView.CoreWebView2InitializationCompleted -= WebView_CoreWebView2InitializationCompleted;
            _webView.WebMessageReceived -= WebView_WebMessageReceived;
        }

        /// <summary>
        /// Expects a JSON object such as {"action":"OpenFile","filePath":"/Docs/a.txt"}.
        /// JavaScriptSerializer turns an object into a string-keyed dictionary. A missing "action"
        /// key, or a message that is not an object, throws inside the try and is only logged.
        /// </summary>
        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string json = e.WebMessageAsJson;
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var obj = serializer.DeserializeObject(json);
                var actionName = (obj as dynamic)["action"] as string;
                // "filePath" is optional. Its absence, or a value that is not a string, yields
                // null.
                var filePath = (obj as dynamic) != null && (obj as dynamic).ContainsKey("filePath") ? (obj as dynamic)["filePath"] as string : null;
                LogUtil.LogInfo("WebMessageReceived: action=" + actionName + ", filePath=" + filePath);

                if (!string.IsNullOrEmpty(actionName))
                {
                    Actions(actionName, filePath);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Matches action names case-insensitively. Unknown names are ignored.
        /// </summary>
        private void Actions(string actionName, string filePath)
        {

            if (string.IsNullOrEmpty(actionName))
            {
                return;
            }

            // This check comes before the action is dispatched, so once the retry limit is
            // reached, OpenFile and Navigate messages are dropped too, not only Relogon.
            if (_retryLogOnCount >= MaxRetryLogOnCount)
            {
                LogUtil.LogInfo(string.Format("PreviewDlg: Reached max retry count ({0}/{1}), stopping retry.", _retryLogOnCount, MaxRetryLogOnCount));
                return;
            }

            if (string.Compare("OpenFile", actionName, true) == 0)
            {
                if (!string.IsNullOrEmpty(filePath))
                {
                    // Only the name returned by Utility.GetThisName is kept. It is joined to
                    // _localParentPath, so the page's folder structure is not copied to the local
                    // path.
                    var thisName = Utility.GetThisName(filePath);
                    var localPath = Utility.CombinePath(_localParentPath, thisName);
                    OpenFile(localPath);
                }
            }
            else if (string.Compare("Navigate", actionName, true) == 0)
            {
                if (!string.IsNullOrEmpty(filePath))
                {
                    var thisName = Utility.GetThisName(filePath);
                    var localPath = Utility.CombinePath(_localParentPath, thisName);
                    // Only records the path. Explorer is opened when the window is hidden, through
                    // the close hook and DebounceNavigate.
                    _navigateLcoalPath = localPath;
                }
            }
            else if (string.Compare("Relogon", actionName, true) == 0)
            {
                // The counter is incremented before the attempt, so a logon that never finishes
                // still uses up one of the three tries.
                _retryLogOnCount++;
                LogUtil.LogInfo(string.Format("Relogon action triggered, retry count={0}", _retryLogOnCount));
                string username = WellaNoSystem.Instance.username;
                string password = WellaNoSystem.Instance.password;
                LogonByUserNameAndPassword(username, password);
            }
        }

        /// <summary>
        /// Shows a cancellable loading overlay and runs the logon on a worker. If the first call
        /// fails with status 400, it keeps retrying until it succeeds, gets another status, or is
        /// cancelled. Any other failure returns at once. The second callback handles the final
        /// result.
        /// </summary>
        private void LogonByUserNameAndPassword(string username, string password)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            ShowLoading(GetResString("LogonLogging"), true, cts, false);
            AsyncUI.AsyncRun<AsyncResult<bool>>(() =>
            {
                AsyncResult<bool> authResult = Code.Singleton<APIUtil>.Instance.Logon(username, password, false);
                if (authResult.Result == true)
                {
                    return authResult;
                }

                int count = 0;
                int maxCount = 3;
                while (true)
                {
                    // Only status 400 is retried. Success or any other status ends the loop with
                    // that result.
                    if (authResult.Result || authResult.StatusCode != 400)
                    {
                        break;
                    }

                    // count is 0 only on the first retry, because after a reset it is incremented
                    // to 1 before the next check. The text therefore changes once.
                    if (count == 0)
                    {
                        // Ensure UI code runs on UI thread
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateDispatcher(() =>
                        {
                            ChangeLoadingText(GetResString("FailedToConnectWebHost"), false, cts);
                        }));
                    }
                    // Timing: while count is 0 to 3, each retry waits 1 s. While count is 4 to 30,
                    // each retry waits up to 3 s and checks for cancellation every second. At 30
                    // the count drops to 0 and is then incremented to 1, so the cycle repeats with
                    // three 1 s waits.
                    if (count <= maxCount)
                    {
                        //Sleep for a second. Then retry
                        System.Threading.Thread.Sleep(1000);
                    }
                    else if (count > maxCount && count <= 30)
                    {
                        //Wait longer between retries. After 30 retries, restart the count
                        for (int k = 0; k < 3; k++)
                        {
                            System.Threading.Thread.Sleep(1000);
                            if (cts.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                        if (count == 30)
                        {
                            count = 0;
                        }
                    }
                    // Cancellation is seen here after any wait. The loop then returns the last
                    // failed result.
                    if (cts.IsCancellationRequested)
                    {
                        break;
                    }
                    count++;
                    authResult = Code.Singleton<APIUtil>.Instance.Logon(username, password, false);
                }
                return authResult;
            }, (AsyncResult<bool> result) =>
            {
                this.HideLoading();
                
                // If the user cancelled the overlay, the result is dropped without any message.
                if (this.IsCancle == true) return;
                // A suspended account opens a modal verification page at the URL carried in
                // Description. Recieve stores that page's outcome in _result, and the outcome
                // decides what message, if any, is shown.
                if (result.StatusCode == (int)APIStatusCodeHelper.ResultCode.Suspended)
                {
                    WebBrowserPage webPage = new WebBrowserPage();
                    webPage.Owner = this;
                    webPage.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    webPage.transferResult += new TransferDelegate(Recieve);
                    webPage.SetLoadingURL(result.Description);
                    webPage.ShowDialog();
                    // A successful verification clears the description so no message box follows,
                    // although result.Result itself stays false.
                    if (this._result.Result == true)
                    {
                        result.Description = "";
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(_result.Description))
                        {
                            result.Description = DictUtil.GetResource("API.VerifyDeviceStatusCode2");
                        }
                        else
                        {
                            result.Description = _result.Description;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(result.Description))
                {
                    LogUtil.LogInfo(string.Format("Relogon - status:{0}, description:{1}", result.StatusCode, result.Description));
                }

                // On success the retry counter resets and the preview URL is rebuilt with the new
                // session.
                if (result.Result == true)
                {
                    _retryLogOnCount = 0;
                    RetryLoadURL();
                }
                else
                {
                    // For these two statuses the message box is a yes/no style decision, and
                    // confirming it asks the owner to exit. Other failures only show the
                    // description, if there is one.
                    if (result.StatusCode == (int)APIStatusCodeHelper.ResultCode.Suspended || result.StatusCode == (int)APIStatusCodeHelper.ResultCode.UnknowMessageCode)
                    {
                        if (CustomMsgBox.Show(result.Description, this, "").Value)
                        {
                            OnExitRequest?.Invoke(this, EventArgs.Empty);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(result.Description))
                        {
                            CustomMsgBox.Show(result.Description, this, "");
                        }
                    }
                }
            });
        }

        public IntPtr GetExplorerWindowHandle(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return IntPtr.Zero;
                }

                // For a root path such as C:\, this returns null, and the comparison below then
                // throws inside the per-window catch.
                string folderPath = System.IO.Path.GetDirectoryName(filePath);

                SHDocVw.ShellWindows shellWindows = new SHDocVw.ShellWindows();

                foreach (SHDocVw.InternetExplorer window in shellWindows)
                {
                    try
                    {
                        string locationURL = window.LocationURL;
                        if (!string.IsNullOrEmpty(locationURL))
                        {
                            locationURL = new Uri(locationURL).LocalPath;
                        }

                        // A window whose LocationURL is null throws here. That is caught and
                        // logged, and the loop moves on to the next window.
                        if (string.Equals(locationURL.TrimEnd('\\'), folderPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        {
                            return (IntPtr)window.HWND;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                    }
                }

                return IntPtr.Zero;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Same folder matching as GetExplorerWindowHandle, but it only reports whether a match
        /// exists and stops at the first one.
        /// </summary>
        private bool IsExplorerOpened(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                string folderPath = System.IO.Path.GetDirectoryName(filePath);

                SHDocVw.ShellWindows shellWindows = new SHDocVw.ShellWindows();
                bool found = false;
                foreach (SHDocVw.InternetExplorer window in shellWindows)
                {
                    try
                    {
                        string locationURL = window.LocationURL;
                        if (!string.IsNullOrEmpty(locationURL))
                        {
                            locationURL = new Uri(locationURL).LocalPath;
                        }

                        if (string.Equals(locationURL.TrimEnd('\\'), folderPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                    }

                    if (found)
                    {
                        break;
                    }
                }

                return found;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Prefers to select the file inside an Explorer window that already shows its folder. Only
        /// if no such window selects it does it start explorer.exe with /select, which opens a
        /// window with the file highlighted.
        /// </summary>
        private void NavigateToFileInExplorer(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }

                string folderPath = System.IO.Path.GetDirectoryName(filePath);
                string fileName = System.IO.Path.GetFileName(filePath);

                SHDocVw.ShellWindows shellWindows = new SHDocVw.ShellWindows();
                bool found = false;
                foreach (SHDocVw.InternetExplorer window in shellWindows)
                {
                    try
                    {
                        string locationURL = window.LocationURL;
                        if (!string.IsNullOrEmpty(locationURL))
                        {
                            locationURL = new Uri(locationURL).LocalPath;
                        }

                        if (string.Equals(locationURL.TrimEnd('\\'), folderPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        {
                            // Only folder views expose their items. Other shell windows are
                            // skipped, and errors for a single window are swallowed without
                            // logging.
                            Shell32.ShellFolderView view = window.Document as Shell32.ShellFolderView;
                            if (view != null)
                            {
                                foreach (Shell32.FolderItem item in view.Folder.Items())
                                {
                                    if (string.Equals(item.Name, fileName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        object selectedItem = item;
                                        view.SelectItem(ref selectedItem, 29);
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    if (found)
                    {
                        break;
                    }
                }

                if (!found)
                {
                    // The quotes keep paths with spaces as a single /select argument.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + filePath + "\"",
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Rebuilds the preview URL from the current session, as
        /// &lt;host&gt;/file/FilePreview.aspx?sesID=&lt;id&gt;&amp;filePath=&lt;encoded cloud
        /// path&gt;. Only the cloud path is URL-encoded. If there is no session ID, nothing
        /// changes.
        /// </summary>
        private void RetryLoadURL()
        {
            String URLPathDef = "/file/FilePreview.aspx?";
            string sessionID = Code.Singleton<WebDAVSystem>.Instance.SessionID;
            if (!string.IsNullOrEmpty(sessionID))
            {
                string hostAddr = APIUtil.api_host;

                // A reseller build may override the host from configuration, and falls back to the
                // default host if the setting is empty.
                if (Config.IsResellerVersion)
                {
                    hostAddr = WebDAVConfigHelper.Singleleton.GetValue("APIHost");
                    if (string.IsNullOrEmpty(hostAddr))
                    {
                        hostAddr = APIUtil.api_host;
                    }
                }

                string targetURL = hostAddr + URLPathDef;
                targetURL = targetURL + "sesID=" + sessionID;
                targetURL = targetURL + "&filePath=" + Utility.EncodingURLPath(this._cloudPath);
                this._targetUrl = targetURL;
                // If the runtime is not ready yet, the new URL is still stored, and
                // InitializeWebViewAsync picks it up.
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.Navigate(this._targetUrl);
                }
            }
        }

        /// <summary>
        /// Opens the local file through ExplorerHelper. Blank paths are rejected before anything
        /// starts. A null process still counts as success.
        /// </summary>
        public void OpenFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                LogUtil.LogInfo("OpenFile: File path is invalid");
                return;
            }

            try
            {
                var process = ExplorerHelper.ShellOpenFileAsync(filePath);
                if (process != null)
                {
                    LogUtil.LogInfo(string.Format("OpenFile: Success (via explorer.exe), filePath={0}, ProcessId={1}", filePath, process.Id));
                    // Only the process handle is released. The opened application keeps running.
                    process.Dispose();
                }
                else
                {
                    LogUtil.LogInfo("OpenFile: Success (via explorer.exe), filePath=" + filePath);
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Win32Exception is logged as a missing file association. Every other exception
                // goes to the general log.
                LogUtil.LogError("OpenFile: No application associated with file type: " + ex.Message);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }
        #endregion

        /// <summary>
        /// Event handler for WebBrowserPage.transferResult, used while the dialog is open.
        /// LogonByUserNameAndPassword reads the stored value after ShowDialog returns.
        /// </summary>
        private void Recieve(FuncResult<bool> result)
        {
            this._result = result;
        }

        /// <summary>
        /// async void: exceptions cannot reach the caller, so every failure is logged here and
        /// reported with ShowWebViewInitError.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            try
            {
                if (_webView == null)
                {
                    return;
                }

                // A dedicated profile folder under the temp path keeps this WebView's cookies and
                // cache apart from other WebView2 hosts.
                string userDataFolder = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "WellaNo",
                    "WellaNo_Preview_WebView2");

                if (!System.IO.Directory.Exists(userDataFolder))
                {
                    System.IO.Directory.CreateDirectory(userDataFolder);
                }

                LogUtil.LogInfo("InitializeWebViewAsync starting, tempDir=" + userDataFolder + ", targetUrl=" + this._targetUrl);

                // A null browser folder selects the installed WebView2 runtime. This call fails if
                // the runtime is missing, which the catch reports.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await _webView.EnsureCoreWebView2Async(env);

                if (_webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    LogUtil.LogInfo("CoreWebView2 initialized successfully");

                    // _targetUrl is read after the awaits, so a URL set by ReloadWebView or
                    // RetryLoadURL in the meantime is the one loaded.
                    if (!string.IsNullOrEmpty(_targetUrl))
                    {
                        _webView.CoreWebView2.Navigate(_targetUrl);
                        LogUtil.LogInfo("Navigating to: " + _targetUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
                ShowWebViewInitError();
            }
        }

        /// <summary>
        /// Show WebView2 initialization error
        /// </summary>
        private void ShowWebViewInitError()
        {
            // Runs inline on the UI thread. From any other thread it is queued, so the caller
            // never blocks on the message box.
            Action Action = () =>
            {
                MessageBox.Show(
                    "Failed to initialize WebView2 runtime. Please install Microsoft Edge WebView2 Runtime.",
                    "WebView2 Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            };
            if (Dispatcher.CheckAccess())
            {
                Action();
            }
            else
            {
                Dispatcher.BeginInvoke(Action);
            }
        }

        /// <summary>
        /// Does nothing until both a URL and an initialized CoreWebView2 exist.
        /// </summary>
        private void NavigateToUrl()
        {
            if (!string.IsNullOrEmpty(_targetUrl) && _webView != null && _webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.Navigate(_targetUrl);
            }
        }

        /// <summary>
        /// Reports a failed runtime start that was not raised as an exception from
        /// EnsureCoreWebView2Async.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (!e.IsSuccess)
                {
                    ShowWebViewInitError();
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// The bar is shown on every navigation start and hidden on completion, whether the
        /// navigation succeeded or not.
        /// </summary>
        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                ShowProgressBar();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        private void WebView_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                HideProgressBar();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Both progress methods set the bar directly on the UI thread and otherwise queue the
        /// change, so WebView events raised on any thread are handled.
        /// </summary>
        private void ShowProgressBar()
        {
            if (ProgressBar_Loading == null)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                ProgressBar_Loading.IsIndeterminate = true;
                ProgressBar_Loading.Visibility = Visibility.Visible;
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressBar_Loading.IsIndeterminate = true;
                    ProgressBar_Loading.Visibility = Visibility.Visible;
                }));
            }
        }

        private void HideProgressBar()
        {
            if (ProgressBar_Loading == null)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                ProgressBar_Loading.IsIndeterminate = false;
                ProgressBar_Loading.Visibility = Visibility.Collapsed;
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressBar_Loading.IsIndeterminate = false;
                    ProgressBar_Loading.Visibility = Visibility.Collapsed;
                }));
            }
        }

        /// <summary>
        /// Debounces Explorer navigation. Each call replaces the pending path and cancels the
        /// previous wait, so only the last call inside a 500 ms window opens Explorer. For example,
        /// calls with A at 0 ms and B at 200 ms cancel A and select B at about 700 ms.
        /// </summary>
        private void DebounceNavigate(string localPath)
        {
            LogUtil.LogInfo(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " PreviewDlg: Get navigation file '" + localPath + "'");

            CancellationTokenSource cts;
            // The lock keeps the pending path and the token source consistent between the UI
            // thread and the worker tasks.
            lock (this)
            {
                _pendingNavigatePath = localPath;

                // 取消之前的任务
                if (_navigateDebounceCts != null)
                {
                    // Cancelling makes the older task's Task.Delay throw, so that task returns
                    // without navigating.
                    _navigateDebounceCts.Cancel();
                    _navigateDebounceCts.Dispose();
                    _navigateDebounceCts = null;
                }

                cts = new CancellationTokenSource();
                _navigateDebounceCts = cts;
            }

            Task.Run(async () =>
            {
                // 下载检测
                if (!string.IsNullOrEmpty(_cloudPath) &&
                    DownloadFileTrackerHelper.downloadTracker.HasDownloadInParentPath(_cloudPath))
                {
                    LogUtil.LogInfo("PreviewDlg: Skip navigation for '" + localPath + "', there are downloads in parent path of '" + _cloudPath + "'");
                    return;
                }

                try
                {
                    await Task.Delay(500, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                string path;
                lock (this)
                {
                    path = _pendingNavigatePath;

                    // Another call may already have replaced the token source. It is disposed and
                    // cleared only if it is still this task's own, so a newer wait is never
                    // cancelled.
                    if (_navigateDebounceCts == cts)
                    {
                        _navigateDebounceCts.Dispose();
                        _navigateDebounceCts = null;
                    }
                }

                // The path is read after the delay, so the latest request wins even if an earlier
                // task got this far.
                if (!string.IsNullOrEmpty(path))
                {
                    // Dispatcher.Invoke blocks the worker until the UI thread has run this, so
                    // Topmost is set before Explorer opens and reset afterwards.
                    Dispatcher.Invoke(() =>
                    {
                        Topmost = true;
                    });

                    // ⭐ Debounce 后才 Navigate
                    ExplorerHelper.OpenAndSelect(path);

                    LogUtil.LogInfo(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " PreviewDlg: Navigate to file '" + path + "'");

                    Dispatcher.Invoke(() =>
                    {
                        Topmost = false;
                        Activate();
                    });
                }
            });
        }

        /// <summary>
        /// Empty override: the base close-button handler does nothing for this window.
        /// </summary>
        public override void closeButtonEvent()
        {

        }

        /// <summary>
        /// Synchronous teardown for callers that cannot await, such as the close hook and
        /// OnClosing. Each WebView step has its own try, so a failed Stop still lets about:blank
        /// replace the page.
        /// </summary>
        private void StopWebViewLoadingSync()
        {
            if (_navigateDebounceCts != null)
            {
                try
                {
                    _navigateDebounceCts.Cancel();
                    _navigateDebounceCts.Dispose();
                    _navigateDebounceCts = null;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }

            try
            {
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    try
                    {
                        _webView.CoreWebView2.Stop();
                    }
                    catch { }

                    try
                    {
                        // Loading about:blank unloads the preview page, so nothing keeps running
                        // while the window is hidden.
                        _webView.CoreWebView2.Navigate("about:blank");
                    }
                    catch { }

                    LogUtil.LogInfo("StopWebViewLoadingSync: WebView2 loading stopped");
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("StopWebViewLoadingSync: Error stopping WebView2: " + ex.Message);
            }
        }

        /// <summary>
        /// Awaitable variant. It blanks the body with a script instead of navigating away, so the
        /// current document stays loaded.
        /// </summary>
        private async Task StopWebViewLoading()
        {
            if (_navigateDebounceCts != null)
            {
                try
                {
                    _navigateDebounceCts.Cancel();
                    _navigateDebounceCts.Dispose();
                    _navigateDebounceCts = null;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }

            try
            {
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    try
                    {
                        _webView.CoreWebView2.Stop();
                        await _webView.CoreWebView2.ExecuteScriptAsync("document.body.innerHTML = '';");
                    }
                    catch { }

                    LogUtil.LogInfo("StopWebViewLoading: WebView2 loading stopped");
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("StopWebViewLoading: Error stopping WebView2: " + ex.Message);
            }
        }

        /// <summary>
        /// The real close path. Teardown runs first, then _closeWindow is set so the hook lets
        /// closes through, and Close runs last.
        /// </summary>
        public void CloseAndDispose()
        {
            StopWebViewLoadingSync();
            // Detached first so that a window-state change during teardown cannot call
            // ReloadWebView on a WebView that is being disposed.
            this.StateChanged -= PreviewDlg_StateChanged;

            LogUtil.LogInfo("CloseAndDispose: Releasing WebView2 resources");
            if (_webView != null)
            {
                try
                {
                    UnsubscribeWebViewEvents();
                    // The control is removed from the visual tree before Dispose, so layout does
                    // not touch a disposed control.
                    if (Grid_WebViewHost != null && Grid_WebViewHost.Children.Contains(_webView))
                    {
                        Grid_WebViewHost.Children.Remove(_webView);
                    }
                    _webView.Dispose();
                    _webView = null;
                    LogUtil.LogInfo("CloseAndDispose: WebView2 resources released");
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("CloseAndDispose: Error releasing WebView2 resources: " + ex.Message);
                    // The field is nulled even if Dispose fails, so later null checks skip the
                    // broken control.
                    _webView = null;
                }
            }
            _closeWindow = true;
            this.Close();
        }

        /// <summary>
        /// Runs for every close. After CloseAndDispose, the stop call finds no token source and no
        /// WebView, so it does nothing.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            LogUtil.LogInfo(string.Format("PreviewDlg OnClosing: _closeWindow={0}", _closeWindow));
            StopWebViewLoadingSync();
            // Returns focus to the owner window so it does not fall behind other applications.
            if (this.Owner != null)
            {
                this.Owner.Activate();
            }
            this.Title = "";
            base.OnClosing(e);
            // Empties the shared download tracker that DebounceNavigate checks before opening
            // Explorer.
            DownloadFileTrackerHelper.downloadTracker.Clear();
            LogUtil.LogInfo("PreviewDlg closed");
        }
    }
}
