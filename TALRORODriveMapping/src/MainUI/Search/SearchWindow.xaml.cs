/*
 * Runs a search dialog over mapped drives: the user picks a folder, a name, optional full-text
 * content, size and modification-time filters, and results come either from the proxy client that
 * serves the drive (local search) or from the server API (cloud search), then are shown in
 * ListView_result. Edits to most criteria restart an 800 ms debounce timer whose tick runs the
 * local search, while the search button runs the cloud search. Both paths go through
 * IsValidSearchCondition and GetUserSettingCondition and end in ParsePathList, which stores
 * results in historySearchResult so that later changes of path, mode or subfolder option can be
 * answered from that cache by LoadListFromHistory. selectPathNode holds the local path and its
 * cloud path that every step reads. The system close command hides the window instead of closing
 * it until CloseAndDispose is called.
 */
using TALRORO.APILibrary;
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Control;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace TALRORO.DriveMapping.MainUI.Search
{
    /// <summary>
    /// Interaction logic for SearchWindow.xaml
    /// </summary>
    public partial class SearchWindow : WindowBase
    {
        #region 变量

        /// <summary>
        /// Current search folder as a local path plus its cloud path. It is replaced when the path
        /// picker closes with a choice, and IsValidServerPath refreshes it whenever the typed path
        /// no longer matches its LocalPath.
        /// </summary>
        private SelectPathNode selectPathNode = new SelectPathNode();
        /// <summary>
        /// Bounds of the modification-time filter. Begin starts at midnight today and end at the
        /// moment the window was built; the date handlers keep end from falling before begin.
        /// </summary>
        private DateTime filterBeginTime;
        private DateTime filterEndTime;
        /// <summary>
        /// Results of finished searches keyed by their conditions, read back by LoadListFromHistory
        /// and by the path picker's close handler.
        /// </summary>
        private HistorySearchResult historySearchResult = new HistorySearchResult();
        /// <summary>
        /// Created on the first browse click and reused afterwards, so its WindowClosing handler is
        /// attached only once.
        /// </summary>
        private SelectSearchPathWindow selectPathWindow;
        /// <summary>
        /// Debounce timer: each criteria edit restarts it, and its tick runs one local search.
        /// </summary>
        private DispatcherTimer _searchTimer;

        /// <summary>
        /// Delays the loading overlay of a local search by 2 s, so replies that arrive sooner never
        /// show it.
        /// </summary>
        private DispatcherTimer _localLoopTimer;

        /// <summary>
        /// True while local mode is in effect. GetUserSettingCondition turns it into IsCloudSearch,
        /// so history lookups follow the chosen mode.
        /// </summary>
        private bool bLocalSearch = false;
        /// <summary>
        /// Stays false until the constructor has run setupViews, so change events raised during
        /// InitializeComponent start no search and GetUserSettingCondition returns null.
        /// </summary>
        private bool bFinishedInitUI = false;

        /// <summary>
        /// Set once the picker's inner text box is hooked. From then on SelectedDateChanged does
        /// nothing and dates are taken from that text box's TextChanged, so one change is not
        /// handled twice.
        /// </summary>
        private bool bStartDatePickerLoadedEvent = false;
        private bool bEndDatePickerLoadedEvent = false;

        /// <summary>
        /// Whether the current share path allows full-text search. It is set only by
        /// UpdateSearchContentUI and ORed with the account-wide flag wherever the content box is
        /// enabled or read.
        /// </summary>
        private bool _isSharePathSupportFullTextSearch = false;

        #endregion


        #region 隐藏窗体标题设置


        /// <summary>
        /// Message and command id matched by SearchDlgWndProc to catch the title-bar close button,
        /// Alt+F4 and the system-menu Close.
        /// </summary>
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CLOSE = 0xF060;


        /// <summary>
        /// Raw window-style accessors, used only in ModifyWindow_Loaded to strip the minimize box.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);



        /// <summary>
        /// Index passed to GetWindowLong/SetWindowLong to read or write the window's basic style
        /// bits.
        /// </summary>
        const int GWL_STYLE = -16;

        const int WS_MINIMIZEBOX = 0x00020000;

        #endregion

        /// <summary>
        /// Constructor. The order matters: setupViews needs the controls from InitializeComponent,
        /// and bFinishedInitUI is set only after both, so events raised while building the UI are
        /// ignored.
        /// </summary>
        public SearchWindow()
        {
            _closeWindow = false;
            _enableMin = false;

            _bSupportResizeWindow = true;

            InitializeComponent();
            setupViews();

            bFinishedInitUI = true;

            // The window handle exists only after loading, so the style change is deferred to
            // Loaded.
            Loaded += ModifyWindow_Loaded;
        }

        /// <summary>
        /// Reads the window style, clears the minimize-box bit and writes the style back, removing
        /// the minimize button from the title bar.
        /// </summary>
        private void ModifyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            var style = GetWindowLong(hwnd, GWL_STYLE);
            style &= ~WS_MINIMIZEBOX;
            SetWindowLong(hwnd, GWL_STYLE, style);
        }



        /// <summary>
        /// Brings the window to the front as soon as its content is first drawn.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            ShowWindow();
        }

        /// <summary>
        /// Sets Topmost and then clears it in two separate dispatcher calls, then activates the
        /// window. This lifts it above other windows once without leaving it always on top.
        /// SetSearchPath also calls it, so setting a path from outside brings the dialog forward.
        /// </summary>
        public void ShowWindow()
        {
            Dispatcher.Invoke(() => 
            { 
                this.Topmost = true; 
            });
            Dispatcher.Invoke(() => 
            { 
                this.Topmost = false; 
                this.Activate(); 
            });
        }

        /// <summary>
        /// A window-procedure hook can only be added once the HwndSource exists, which is why it is
        /// installed here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (source != null)
            {
                source.AddHook(SearchDlgWndProc);
            }
        }

        /// <summary>
        /// Turns a system close command into Hide, so the window and its state survive to be shown
        /// again. It has no effect once _closeWindow is true. Close() called from code raises no
        /// WM_SYSCOMMAND and does not pass through here.
        /// </summary>
        IntPtr SearchDlgWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (!_closeWindow)
            {
                // The low four bits of wParam are used by the system, so they are masked off
                // before comparing. A value of 0xF062, for example, still counts as SC_CLOSE.
                if (msg == WM_SYSCOMMAND && ((wParam.ToInt32() & 0xFFF0) == SC_CLOSE))
                {
                    Hide();
                    handled = true;
                    return IntPtr.Zero;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Lowest date accepted from text typed into either date picker; earlier parsed dates are
        /// ignored.
        /// </summary>
        private DateTime minDatePickerTime = new DateTime(1971, 1, 1);

        /// <summary>
        /// Sets the initial filter dates, the full-text UI, the debounce and loading timers, the
        /// list event wiring and the default search path.
        /// </summary>
        private void setupViews()
        {
            DateTime now = DateTime.Now;
            // Begin is today's date at 00:00:00, so by default the time filter covers the whole
            // current day up to now.
            filterBeginTime = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
            startDatePicker.SelectedDate = filterBeginTime;
            startDatePicker.DisplayDateStart = new DateTime(1971, 1, 1, 0, 0, 0);

            filterEndTime = DateTime.Now;
            endDatePicker.SelectedDate = filterEndTime;
            endDatePicker.DisplayDateEnd = new DateTime(2099, 1, 1, 0, 0, 0);

            // Runs before SetSearchDefaultPath, while _isSharePathSupportFullTextSearch is still
            // false, so only the account-wide flag decides whether the subscription link is shown.
            CreateSubscriptionFullTextHyperlink();

            if (Code.Singleton<WebDAVSystem>.Instance.IsSupportFullTextSearch || _isSharePathSupportFullTextSearch)
            {
                TextBox_searchContent.Visibility = Visibility.Visible;
                TextBox_searchContent.IsEnabled = true;
                placeholderTextBox.Visibility = Visibility.Hidden;
            }

            _searchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };
            _searchTimer.Tick += SearchTimer_Tick;



            // The result list raises these events for its own long operations; the window maps
            // them to its loading overlay and result counter.
            ListView_result.OnShowLoopDlgEvent += (sender, e) =>
            {
                ShowLoading(GetResString("loopWaitingMsg") + "...");
            };

            ListView_result.OnHideLoopDlgEvent += (sender, e) =>
            {
                HideLoading();
            };

            ListView_result.UpdateItemsCountEvent += (sender, e) =>
            {
                UpdateResultCount();
            };

            // May call SetSearchPath, which also runs UpdateSearchContentUI and ShowWindow for the
            // first mapped drive.
            SetSearchDefaultPath();

            _localLoopTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(2000)
            };

            _localLoopTimer.Tick += LocalLoopTimer_Tick;
        }

        /// <summary>
        /// Uses only the first entry returned by GetMappedDrives. If it returns null or an empty
        /// list, the search path is left blank.
        /// </summary>
        private void SetSearchDefaultPath()
        {
            var mappedDrives = MapPathConversionHelper.GetMappedDrives();
            if (mappedDrives == null)
            {
                return;
            }

            foreach (var drive in mappedDrives)
            {
                var path = MapPathConversionHelper.GetDrivePathFromDriveLetter(drive.driveLetter);
                SetSearchPath(path);
                break;
            }
        }

        /// <summary>
        /// 添加更新是否支持全文搜索
        /// </summary>
        /// <param name="cloudPath"></param>
        public void UpdateSearchContentUI(string cloudPath)
        {
            // A null or empty cloud path leaves the content box and the share flag as they are.
            if (string.IsNullOrEmpty(cloudPath))
            {
                return;
            }
            //判断如果是共享文件夹(除去二级目录以外)都不支持全文搜索
            if (WebDAV.SQLiteClient.UtilitySQLiteCommands.IsSharePath(cloudPath) && !cloudPath.Equals("\\\\")
                && !WebDAV.SQLiteClient.UtilitySQLiteCommands.IsShareUserName(cloudPath))
            {

                // The cache is keyed by share user name, so every path under one shared user's
                // folder reuses one answer without another server call.
                string shareUserName = WebDAV.SQLiteClient.UtilitySQLiteCommands.GetShareUserName(cloudPath, true);
                // Cached answer: the box is enabled or disabled from it and no request is made.
                if (SearchFullTextPathHelper.ContainsKey(shareUserName))
                {
                    bool bEnableFullTextSearch = false;
                    SearchFullTextPathHelper.TryGetValue(shareUserName, out bEnableFullTextSearch);
                    if (bEnableFullTextSearch)
                    {
                        TextBox_searchContent.Visibility = Visibility.Visible;
                        TextBox_searchContent.IsEnabled = true;
                        placeholderTextBox.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        // When disabled, the box keeps its current visibility; only IsEnabled
                        // changes and the placeholder is shown over it.
                        TextBox_searchContent.IsEnabled = false;
                        placeholderTextBox.Visibility = Visibility.Visible;
                    }
                    _isSharePathSupportFullTextSearch = bEnableFullTextSearch;
                    return;
                }
                // Not cached yet: asks the server. If the call reports Result false, nothing here
                // changes, including the flag.
                var resultChkUserSupportFullText = new APILibrary.APIUtil().CheckShareUserSupportFullTextSearch(cloudPath);
                if (resultChkUserSupportFullText.Result)
                {
                    bool bSupportFullText = false;
                    // Status 0 caches true and status 2 caches false. Any other status disables
                    // the box for now but stores nothing, so the next visit asks again.
                    if (resultChkUserSupportFullText.status == 0)
                    {
                        bSupportFullText = true;
                        SearchFullTextPathHelper.AddOrUpdate(shareUserName, true);
                    }
                    else if (resultChkUserSupportFullText.status == 2)
                    {
                        SearchFullTextPathHelper.AddOrUpdate(shareUserName, false);
                    }
                    if (bSupportFullText)
                    {
                        TextBox_searchContent.Visibility = Visibility.Visible;
                        TextBox_searchContent.IsEnabled = true;
                        placeholderTextBox.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        TextBox_searchContent.IsEnabled = false;
                        placeholderTextBox.Visibility = Visibility.Visible;
                    }
                    _isSharePathSupportFullTextSearch = bSupportFullText;
                }
            }
        }

        /// <summary>
        /// Shows the window, puts the local path in the path box and updates the full-text UI for
        /// its cloud path.
        /// </summary>
        public void SetSearchPath(string path)
        {
            ShowWindow();
            textBlock_searchPath.Text = path;

            string cloudPath = MapPathConversionHelper.ConvertLocalPathToCloudPath(path);
            UpdateSearchContentUI(cloudPath);
        }

        /// <summary>
        /// Passes the logoff cleanup to the picker window, if it was ever created, and to the
        /// result list.
        /// </summary>
        public void clearAllAfterLogoff()
        {
            if (selectPathWindow != null)
            {
                selectPathWindow.clearAllAfterLogoff();
            }

            if (ListView_result != null)
            {
                ListView_result.clearAllAfterLogoff();
            }
        }

        /// <summary>
        /// If full-text search is available, the subscription label is hidden. Otherwise the label
        /// gets a hyperlink to the full-text feature page that signs in with the current SessionID.
        /// </summary>
        private void CreateSubscriptionFullTextHyperlink()
        {
            if (Code.Singleton<WebDAVSystem>.Instance.IsSupportFullTextSearch || _isSharePathSupportFullTextSearch)
            {
                subscriptionFullTextLabl.Visibility = Visibility.Hidden;
            }
            else
            {
                var textBlock = new TextBlock();
                Hyperlink ipseLink = new Hyperlink
                {
                    NavigateUri = new Uri($"{Code.APIUtil.api_host}/secure/autologon.aspx?sesID={Code.Singleton<WebDAVSystem>.Instance.SessionID}&gotoURL=/features/fulltextsearch.aspx?srcID=394500&refID=46162"),
                    Inlines = { ResManager.GetResString("SubscriptionFullTextSearch") }
                };
                ipseLink.RequestNavigate += SubscriptionFullTextHyperlink_RequestNavigate;
                textBlock.Inlines.Add(ipseLink);
                subscriptionFullTextLabl.Content = textBlock;
            }
        }

        /// <summary>
        /// Opens the link with the shell's default handler instead of navigating inside the window,
        /// and marks the event handled.
        /// </summary>
        private void SubscriptionFullTextHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.ToString(),
                UseShellExecute = true
            });
            e.Handled = true;
        }

        /// <summary>
        /// Opens the path picker without blocking this window. Later clicks refresh the picker's
        /// drive list from the current path text instead of creating a new window.
        /// </summary>
        private void Btn_BrowserClick(object sender, RoutedEventArgs e)
        {
            if (selectPathWindow == null)
            {
                selectPathWindow = new SelectSearchPathWindow(textBlock_searchPath.Text)
                {
                    Owner = this
                };
                selectPathWindow.WindowClosing += SelectSearchPathWindow_WindowClosing;
            }
            else
            {
                selectPathWindow.UpdateDrives(textBlock_searchPath.Text);
            }
            selectPathWindow.Show();
        }

        /// <summary>
        /// Reads the node the picker left behind. An empty CloudPath means nothing was chosen, and
        /// only focus returns to the path box.
        /// </summary>
        private void SelectSearchPathWindow_WindowClosing(object sender, EventArgs e)
        {
            SelectPathNode node = selectPathWindow.selectPathNode;
            if (!string.IsNullOrEmpty(node.CloudPath))
            {
                // selectPathNode is updated before LoadListFromHistory runs, because
                // GetUserSettingCondition builds the lookup from selectPathNode.CloudPath.
                selectPathNode = node;
                // Only a different folder (compared ignoring case) touches the results. If the
                // cache knows that folder, its list is shown; otherwise the last-search time is
                // blanked and the list is cleared.
                if (string.Compare(textBlock_searchPath.Text, node.LocalPath, true) != 0)
                {
                    if (historySearchResult.IsMatchPath(node.CloudPath))
                    {
                        LoadListFromHistory();
                    }
                    else
                    {
                        ShowLastSearchTime();
                        ListView_result.ClearWithDifferentPath();
                    }
                }

                textBlock_searchPath.Text = node.LocalPath;
                UpdateSearchContentUI(node.CloudPath);
            }

            textBlock_searchPath.Focus();
        }

        /// <summary>
        /// An empty message collapses the error line; any other message shows it.
        /// </summary>
        private void UpdateErrorSearchCriteriaTextBlock(string msg)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                errorSearchCriteriaTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                errorSearchCriteriaTextBlock.Visibility = Visibility.Collapsed;
            }
            errorSearchCriteriaTextBlock.Text = msg;
        }

        /// <summary>
        /// Checks criteria in a fixed order and stops at the first failure. Automatic searches
        /// report it in the inline error line, while an explicit button search shows a message box.
        /// The virtual-root and virtual-folder checks apply only to button searches.
        /// </summary>
        private bool IsValidSearchCondition(bool bAutoSearch = true)
        {
            // At least one of name, content, size filter or time filter must be set; a path alone
            // is not enough.
            if (string.IsNullOrEmpty(TextBox_searchName.Text)
                 && string.IsNullOrEmpty(TextBox_searchContent.Text)
                 && CheckBox_size.IsChecked == false
                 && CheckBox_time.IsChecked == false)
            {
                if (bAutoSearch)
                {
                    UpdateErrorSearchCriteriaTextBlock(ResManager.GetResString("StringSelSearchContion"));
                }
                else
                {
                    CustomMsgBox.Show(ResManager.GetResString("StringSelSearchContion"), this);
                }
                return false;
            }
            else if (string.IsNullOrWhiteSpace(textBlock_searchPath.Text))
            {
                if (bAutoSearch)
                {
                    UpdateErrorSearchCriteriaTextBlock(ResManager.GetResString("SelectPathToSearchTitle"));
                }
                else
                {
                    CustomMsgBox.Show(ResManager.GetResString("SelectPathToSearchTitle"), this);
                }
                return false;
            }
            else if (CheckBox_size.IsChecked == true)
            {

                // The size branch runs only when the size filter is on. Because this is an else-if
                // chain, the path checks below still run in every case that reaches them.
                if (string.IsNullOrEmpty(textBox_filterBeginSize.Text)
                    || string.IsNullOrEmpty(textBox_filterEndSize.Text))
                {
                    if (bAutoSearch)
                    {
                        UpdateErrorSearchCriteriaTextBlock(ResManager.GetResString("SetSizeFilter"));
                    }
                    else
                    {
                        CustomMsgBox.Show(ResManager.GetResString("SetSizeFilter"), this);
                    }
                    return false;
                }

                // Sizes are whole kilobytes. A maximum that converts to 0 fails here, and the
                // maximum must be strictly greater than the minimum: 10 to 10 fails, 10 to 11
                // passes.
                int maxsize = WebDAVProxyCore.Util.StringUtil.StrToInt(textBox_filterEndSize.Text);
                if (maxsize == 0)
                {
                    if (bAutoSearch)
                    {
                        UpdateErrorSearchCriteriaTextBlock(ResManager.GetResString("InvalisMaxiSize"));
                    }
                    else
                    {
                        CustomMsgBox.Show(ResManager.GetResString("InvalisMaxiSize"), this);
                    }
                    return false;
                }

                int minsize = WebDAVProxyCore.Util.StringUtil.StrToInt(textBox_filterBeginSize.Text);
                if (maxsize <= minsize)
                {
                    if (bAutoSearch)
                    {
                        UpdateErrorSearchCriteriaTextBlock(ResManager.GetResString("SearchSizeInvalid"));
                    }
                    else
                    {
                        CustomMsgBox.Show(ResManager.GetResString("SearchSizeInvalid"), this);
                    }

                    return false;
                }
            }
            else if (CheckBox_time.IsChecked == true)
            {
                //搜索时间格式暂时不需要验证
            }

            // Has a side effect: it may rewrite selectPathNode from the typed path before the
            // path's syntax is checked below.
            if (!IsValidServerPath())
            {
                if (bAutoSearch)
                {
                    UpdateErrorSearchCriteriaTextBlock(ResManager.GetResString("InvalidSearchPathInMappedDrive"));
                }
                else
                {
                    CustomMsgBox.Show(ResManager.GetResString("InvalidSearchPathInMappedDrive"), this);
                }

                return false;
            }

            var path = textBlock_searchPath.Text;
            if (!IsValidSearchPath(path))
            {
                if (bAutoSearch)
                {
                    UpdateErrorSearchCriteriaTextBlock(ResManager.GetResString("InvalidSearchPathInMappedDrive"));
                }
                else
                {
                    CustomMsgBox.Show(ResManager.GetResString("InvalidSearchPathInMappedDrive"), this);
                }

                return false;
            }

            // Searching the virtual root "\\" or a virtual share-name folder is refused only when
            // the button was used; automatic searches can pass these two checks.
            if (!bAutoSearch)
            {
                if (selectPathNode.CloudPath == @"\\")
                {
                    CustomMsgBox.Show(ResManager.GetResString("VirtualRootCannotSearch"), this);
                    return false;
                }

                if (MapPathConversionHelper.IsVirtualFolder(selectPathNode.CloudPath))
                {
                    CustomMsgBox.Show(ResManager.GetResString("VirtualShareNameCannotSearch"), this);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when selectPathNode matches the typed path and has a cloud path. If the
        /// text differs, ignoring case, or the cloud path is empty, the node is rebuilt from the
        /// text first. For example, typing "Z:\Docs" over a stored "Z:\" converts "Z:\Docs" and
        /// succeeds only if the conversion gives a non-empty cloud path.
        /// </summary>
        private bool IsValidServerPath()
        {
            var path = textBlock_searchPath.Text;
            if (!string.Equals(selectPathNode.LocalPath, path, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(selectPathNode.CloudPath))
            {
                selectPathNode.LocalPath = path;
                selectPathNode.CloudPath = MapPathConversionHelper.ConvertLocalPathToCloudPath(path);
                if (!string.IsNullOrEmpty(selectPathNode.CloudPath))
                {
                    return true;
                }
            }
            else
            {
                if (string.Equals(selectPathNode.LocalPath, path, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(selectPathNode.CloudPath))
                {
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// 验证路径是否有效
        /// </summary>
        private bool IsValidSearchPath(string path)
        {
            // 首先检查路径是否为空或只包含空格  
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            // 检查路径是否包含无效字符  
            foreach (var invalidPathChar in Path.GetInvalidPathChars())
            {
                if (path.Contains(invalidPathChar))
                {
                    return false;
                }
            }

            // Any double backslash fails, so UNC paths such as \\server\share and paths with
            // doubled separators are refused.
            if(path.Contains(@"\\"))
            {
                return false;
            }
            // 双Z盘模式
            if (path.Length == 2 && path[1] == ':')
            {
                // A bare drive letter such as "Z:" is accepted before the rooted check below.
                return true;
            }
            // 检查路径是否看起来像一个有效的绝对路径  
            if (Path.IsPathRooted(path))
            {
                // Rooted paths such as "Z:\Docs" pass; relative ones such as "Docs" fall to the
                // else branch and fail.
                return true;
            }
            else
            {
                // 如果路径看起来不像一个有效的路径，则返回false  
                // 注意：这里只是一个简单的检查，并不能保证路径真的有效  
                return false;
            }
        }


        /// <summary>
        /// The button is the only path to a cloud search, and its failures are shown as message
        /// boxes.
        /// </summary>
        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            SwitchSearch(false);
        }

        /// <summary>
        /// Debounce: every call restarts the 800 ms countdown. Three keystrokes 300 ms apart
        /// therefore give one search, 800 ms after the last key. Any stale error message is cleared
        /// at once.
        /// </summary>
        private void StartSearchTimeEvent()
        {
            if (!bFinishedInitUI)
                return;
            UpdateErrorSearchCriteriaTextBlock("");
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        //默认为true，按键时搜索不提示搜索条件不全的错误提示，点击搜索蔟按钮则提示
        private void SwitchSearch(bool bAutoSearch = true)
        {
            // The flag decides both which search runs (local when true, cloud when false) and how
            // validation failures are reported.
            if (!bFinishedInitUI)
                return;
            UpdateErrorSearchCriteriaTextBlock("");
            if (bAutoSearch)
            {
                GetLocalSearchList(bAutoSearch);
                return;
            }
            if (!bAutoSearch)
            {
                GetCloudSearchList(bAutoSearch);
            }
        }

        /// <summary>
        /// Sends the conditions to the proxy client serving the selected drive and shows the reply.
        /// The loading overlay appears only if the reply takes longer than _localLoopTimer's 2 s.
        /// </summary>
        private void GetLocalSearchList(bool bAutoSearch = true)
        {
            // Stops the debounce so that a pending tick does not start a second search.
            _searchTimer.Stop();

            // Set before validation, so GetUserSettingCondition marks these conditions as a local
            // search.
            bLocalSearch = true;
            if (!IsValidSearchCondition(bAutoSearch))
            {
                return;
            }
            _localLoopTimer.Start();

            // Read on the UI thread before the async call, so the worker delegate uses a snapshot
            // and does not touch controls.
            var strQuery = GetUserSettingCondition();

            AsyncUI.AsyncRun<FuncResult<List<SearchResultInfo>>>(
                () =>
                {
                    // The query is wrapped as the body of a small HTML document, which is the form
                    // the proxy client takes.
                    StringBuilder resultBuilder = new StringBuilder();
                    resultBuilder.AppendLine("<HTML>");
                    resultBuilder.AppendLine("<body>");
                    resultBuilder.AppendLine(strQuery.ToHtmlBody());
                    resultBuilder.AppendLine("</body>");
                    resultBuilder.AppendLine("</HTML>");

                    // The Explorer path is converted to the proxy's own path form, and the host
                    // details for that path come back as a pair.
                    var drivePath = ProxyServer.ConvertExplorerPathToProxyPath(selectPathNode.LocalPath);
                    var proxyInfo = ProxyServer.GetHostWithLocalPath(selectPathNode.LocalPath);
                    var htmlResult = ProxyServer.TryToSendMsgToProxyClientSearch(drivePath, proxyInfo.Item1, proxyInfo.Item2, resultBuilder.ToString());
                    if (!string.IsNullOrEmpty(htmlResult))
                    {
                        var parseHtml = new WebDAVProxyCore.Command.ClientCommandHelper.ParseCommandHtmlString("RETURN_");
                        parseHtml.ParseHtmlString(htmlResult);
                        var strStatus = parseHtml.GetValue("RETURN_STATUS");
                        // Success needs RETURN_STATUS "0" and a non-empty RETURN_TOTAL; the total
                        // is then used as the number of rows ParseLocalSearch reads.
                        if (!string.IsNullOrEmpty(strStatus) && strStatus == "0")
                        {
                            var strTotal = parseHtml.GetValue("RETURN_TOTAL");
                            if (!string.IsNullOrEmpty(strTotal))
                            {
                                int count = WebDAVProxyCore.Util.StringUtil.StrToInt(strTotal);
                                return ParseLocalSearch(count, parseHtml);
                            }
                        }
                    }

                    // No reply, a non-zero status or a missing total all end here with status 0
                    // and an empty list, so ParsePathList still records the search and shows zero
                    // results.
                    return new FuncResult<List<SearchResultInfo>> { Result = false, status = 0, ObjValue = new List<SearchResultInfo>() };
                },
                (result) =>
                {
                    // Stopping the timer first keeps the 2 s tick from showing the overlay after
                    // the reply has arrived; HideLoading then removes it if it was shown.
                    _localLoopTimer.Stop();

                    ParsePathList(result, strQuery);
                    HideLoading();
                });

        }

        /// <summary>
        /// Runs the server search behind the loading overlay. On a validation failure focus goes
        /// back to the path box; after the reply the results are shown and focus returns there as
        /// well.
        /// </summary>
        private void GetCloudSearchList(bool bAutoSearch = true)
        {
            _searchTimer.Stop();
            bLocalSearch = false;
            if (!IsValidSearchCondition(bAutoSearch))
            {
                textBlock_searchPath.Focus();
                return;
            }
            // Shown at once, unlike the local search's delayed overlay.
            ShowLoading(GetResString("loopWaitingMsg") + "...");

            SearchConditionInfo conditionInfo = GetUserSettingCondition();

            AsyncUI.AsyncRun<FuncResult<List<SearchResultInfo>>>(
                () =>
                {
                    return GetSearchList(conditionInfo);
                },
                (result) =>
                {
                    ParsePathList(result, conditionInfo, true);
                    HideLoading();
                    textBlock_searchPath.Focus();
                });
        }

        /// <summary>
        /// Turns the callback-based API call into a blocking one: the calling thread waits on mre
        /// until ActionCallback stores the reply and sets the event. WaitOne has no timeout, so it
        /// waits for as long as the callback takes.
        /// </summary>
        private static FuncResult<List<SearchResultInfo>> GetSearchList(SearchConditionInfo conditionInfo)
        {
            DateTime start = DateTime.Now;
            ManualResetEvent mre = new ManualResetEvent(false);
            var result = new FuncResult<List<SearchResultInfo>>();
            APIGetSearchResultList call = new APIGetSearchResultList(conditionInfo);
            call.ActionCallback = (FuncResult<List<SearchResultInfo>> ret) =>
            {
                result = ret;
                mre.Set();
            };
            call.SendRequestToServer();
            mre.WaitOne();

            TimeSpan ts = DateTime.Now.Subtract(start);
            return result;
        }

        /// <summary>
        /// Acts only on status 0; any other status leaves the list, labels and cache as they were,
        /// with only the error line cleared.
        /// </summary>
        private void ParsePathList(FuncResult<List<SearchResultInfo>> result, SearchConditionInfo conditionInfo, bool bCloud = false)
        {
            UpdateErrorSearchCriteriaTextBlock("");
            if (result.status == 0)
            {
                if (bCloud)
                {
                    label_searchType.Content = ResManager.GetResString("CloudSearchResults");
                }
                else
                {
                    label_searchType.Content = ResManager.GetResString("LocalSearchResults");
                }
                // The flag is written into the conditions before they go into the cache, so local
                // and cloud results for the same criteria stay apart.
                conditionInfo.IsCloudSearch = bCloud;
                historySearchResult.Update(conditionInfo, result.ObjValue);

                bool bIncludeSub = false;
                if (CheckBox_IncludeSubFolder.IsChecked == true)
                {
                    bIncludeSub = true;
                }
                // The list is given the folder's cloud and local paths plus the current subfolder
                // option.
                ListView_result.Reload(result.ObjValue, selectPathNode.CloudPath, selectPathNode.LocalPath, bIncludeSub, bCloud);

                UpdateLabelCount(ListView_result.GetItmesCount());
                // Must run before ShowLastSearchTime, which formats the lastRefreshTime set here.
                SetLastRefreshTime(selectPathNode.LocalPath, bCloud);
                ShowLastSearchTime(true);
            }
        }
        /// <summary>
        ///  更新刷新时间显示
        /// </summary>
        private void ShowLastSearchTime(bool bShow = false)
        {
            // The hh and tt pattern gives a 12-hour clock with an AM/PM marker. With bShow false
            // the label is blanked instead.
            string strLastTime = historySearchResult.lastRefreshTime.ToString("(yyyy-MM-dd hh:mm:ss tt)");
            if (bShow)
            {
                label_lastSearchTime.Content = strLastTime;
            }
            else
            {
                label_lastSearchTime.Content = "";
            }
        }

        /// <summary>
        /// Fills the localized SearchCount format with the number, as its {0} argument.
        /// </summary>
        private void UpdateLabelCount(int count)
        {
            string strFormat = ResManager.GetResString("SearchCount");
            label_searchCount.Content = string.Format(strFormat, count);
        }

        /// <summary>
        /// Counts through GetValidCount, which is not the GetItmesCount used after a reload.
        /// </summary>
        private void UpdateResultCount()
        {
            int count = ListView_result.GetValidCount();
            UpdateLabelCount(count);
        }

        /// <summary>
        /// Sets _closeWindow first, so that SearchDlgWndProc no longer turns a system close command
        /// into Hide.
        /// </summary>
        public void CloseAndDispose()
        {
            _closeWindow = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Gives focus back to the owner window, if any, before the close goes ahead.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (null != Owner)
            {
                Owner.Activate();
            }
            this.Title = "";
            base.OnClosing(e);
        }

        private void SearchPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            StartSearchTimeEvent();
        }

        private void SearchNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            StartSearchTimeEvent();
        }



        /// <summary>
        /// Stops the timer so it fires once per burst of edits, then runs an automatic, and
        /// therefore local, search.
        /// </summary>
        private void SearchTimer_Tick(Object sender, EventArgs e)
        {
            _searchTimer.Stop();
            SwitchSearch();
        }

        /// <summary>
        /// Fires only if the local reply has not arrived within 2 s; it stops itself so the overlay
        /// is requested once.
        /// </summary>
        private void LocalLoopTimer_Tick(Object sender, EventArgs e)
        {
            _localLoopTimer.Stop();
            ShowLoading(GetResString("loopWaitingMsg") + "...");
        }

        /// <summary>
        /// Enter skips the remaining debounce delay and starts the local search at once.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {

            if (e.Key == Key.Return)
            {
                _searchTimer.Stop();
                SwitchSearch();
            }
        }

        /// <summary>
        /// For cloud results the time shown is now. For local results it is the folder's last write
        /// time, falling back to now when the folder is missing or cannot be read; a failure is
        /// logged with the path.
        /// </summary>
        private void SetLastRefreshTime(string path, bool bCloud)                //刷新时间
        {
            if (bCloud)
            {
                historySearchResult.lastRefreshTime = DateTime.Now;
                return;
            }

            try
            {
                string targetDirectory = path;
                if (Directory.Exists(targetDirectory))
                {
                    // 获取修改时间属性
                    DirectoryInfo directoryInfo = new DirectoryInfo(targetDirectory);
                    DateTime lastModifyTime = directoryInfo.LastWriteTime;
                    historySearchResult.lastRefreshTime = lastModifyTime;
                }
                else
                {
                    historySearchResult.lastRefreshTime = DateTime.Now;
                }

            }
            catch (Exception ex)
            {
                historySearchResult.lastRefreshTime = DateTime.Now;
                LogUtil.LogError("[SearchWindow] - Path: " + path + ", ex:" + ex.Message);
            }

        }


        /// <summary>
        /// Builds the conditions from the current controls and selectPathNode. It returns null
        /// until the constructor has finished, which LoadListFromHistory checks for.
        /// </summary>
        private SearchConditionInfo GetUserSettingCondition()
        {
            if (!bFinishedInitUI)
                return null;

            SearchConditionInfo info = new SearchConditionInfo();
            info.SearchName = TextBox_searchName.Text;
            // Clears the content box itself when full text is unsupported, so text typed under a
            // supporting path is not sent with a path that lacks support.
            if (!Code.Singleton<WebDAVSystem>.Instance.IsSupportFullTextSearch && !_isSharePathSupportFullTextSearch)
            {
                TextBox_searchContent.Text = "";
            }
            info.StrSearchContext = TextBox_searchContent.Text;
            info.SearchFolderPath = selectPathNode.CloudPath;

            LogUtil.LogInfo("[SearchWindow] - cloud path:" + info.SearchFolderPath);

            if (CheckBox_size.IsChecked == true)
            {
                // The boxes hold kilobytes. Entering 10 and 20 gives MinSize 10240 and MaxSize 20
                // × 1024 + 1000 = 21480 bytes.
                info.MinSize = (long)WebDAVProxyCore.Util.StringUtil.StrToInt(textBox_filterBeginSize.Text) * 1024;
                info.MaxSize = (long)WebDAVProxyCore.Util.StringUtil.StrToInt(textBox_filterEndSize.Text) * 1024 + 1000; //加1000是为了显示上取整增加的宽容处理
                info.IsFilterSize = true;
            }
            else
            {
                info.IsFilterSize = false;
            }
            if (CheckBox_time.IsChecked == true)
            {
                info.ModifyTimeStart = filterBeginTime;
                info.ModifyTimeEnd = filterEndTime;
                info.IsFilterTime = true;
            }
            else
            {
                info.IsFilterTime = false;
            }
            if (CheckBox_IncludeSubFolder.IsChecked == true)
            {
                info.IsIncludeSubFolders = true;
            }
            else
            {
                info.IsIncludeSubFolders = false;
            }

            // Taken from the mode flag rather than from the caller, so it reflects whichever of
            // GetLocalSearchList, GetCloudSearchList or SetSearchTypeResultLabel set bLocalSearch
            // last.
            info.IsCloudSearch = !bLocalSearch;

            return info;
        }

        /// <summary>
        /// Reads count rows from the proxy reply, looking up each RETURN_ field by row index, and
        /// always reports success with status 0.
        /// </summary>
        private FuncResult<List<SearchResultInfo>> ParseLocalSearch(int count, WebDAVProxyCore.Command.ClientCommandHelper.ParseCommandHtmlString parseHtml)
        {
            FuncResult<List<SearchResultInfo>> result = new FuncResult<List<SearchResultInfo>> { Result = true, status = 0 };

            var list = new List<SearchResultInfo>();
            for (int i = 0; i < count; i++)
            {
                SearchResultInfo item = new SearchResultInfo();
                try
                {
                    item.ITotal = WebDAVProxyCore.Util.StringUtil.StrToInt(parseHtml.GetValue("RETURN_TOTAL", i));
                    item.ObjID = WebDAVProxyCore.Util.StringUtil.StrToInt(parseHtml.GetValue("RETURN_OBJID", i));
                    item.ObjName = parseHtml.GetValue("RETURN_OBJNAME", i);
                    item.ObjPath = parseHtml.GetValue("RETURN_OBJPATH", i);
                    //File是1，Folder是0
                    if (parseHtml.GetValue("RETURN_OBJTYPE", i) == "1")
                    {
                        item.IsFolder = false;
                    }
                    else
                    {
                        item.IsFolder = true;
                    }
                    item.ObjSize = WebDAVProxyCore.Util.StringUtil.StrToLong(parseHtml.GetValue("RETURN_OBJSIZE", i));
                    item.SubFileCount = WebDAVProxyCore.Util.StringUtil.StrToInt(parseHtml.GetValue("RETURN_SUBFILESCOUNT", i));
                    item.SubFolderCount = WebDAVProxyCore.Util.StringUtil.StrToInt(parseHtml.GetValue("RETURN_SUBFOLDERSCOUNT", i));
                    var strModifyTime = parseHtml.GetValue("RETURN_MODIFYTIME", i);
                    item.ModifyTime = WebDAVProxyCore.Util.StringUtil.StrToDate(strModifyTime);
                    var strCreateTime = parseHtml.GetValue("RETURN_CREATETIME", i);
                    item.CreateTime = WebDAVProxyCore.Util.StringUtil.StrToDate(strCreateTime);
                    item.FPermissionID = WebDAVProxyCore.Util.StringUtil.StrToDouble(parseHtml.GetValue("RETURN_PERMISSIONID", i));
                    item.ShareID = WebDAVProxyCore.Util.StringUtil.StrToLong(parseHtml.GetValue("RETURN_SHAREID", i));
                }
                catch (Exception ex)
                {
                    LogUtil.Trace(ex);
                    continue;
                }
                finally
                {
                    // Runs even after a caught exception, so a row that failed partway is still
                    // added with the fields filled so far; the count of items added always equals
                    // count.
                    list.Add(item);
                }
            }
            result.ObjValue = list;
            return result;
        }

        private void SearchContentTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void SearchContentTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void SearchContentTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Toggling the subfolder option does not search directly: it shows cached results for the
        /// new conditions if there are any, and otherwise starts the debounce.
        /// </summary>
        private void CheckBox_CheckedIncludeSubfolders(object sender, RoutedEventArgs e)
        {
            LoadListFromHistory();
        }
        private void CheckBox_UncheckedIncludeSubfolder(object sender, RoutedEventArgs e)
        {
            LoadListFromHistory();
        }

        /// <summary>
        /// Enables the pickers and schedules a search, since the time filter is now part of the
        /// conditions.
        /// </summary>
        private void CheckBox_CheckedTime(object sender, RoutedEventArgs e)
        {
            EnableDatePicker(true);
            StartSearchTimeEvent();
        }

        private void CheckBox_UncheckedTime(object sender, RoutedEventArgs e)
        {
            EnableDatePicker(false);
            StartSearchTimeEvent();
        }

        private void EnableDatePicker(bool bEnable)
        {
            startDatePicker.IsEnabled = bEnable;
            endDatePicker.IsEnabled = bEnable;
        }

        /// <summary>
        /// The picker's inner text box exists only after its template is applied, so it is looked
        /// up here by its template part name.
        /// </summary>
        private void StartDatePicker_Loaded(object sender, RoutedEventArgs e)
        {
            //订阅DatePicker的TextBox的TextChanged事件  
            TextBox textBox = startDatePicker.Template.FindName("PART_TextBox", startDatePicker) as TextBox;
            if (textBox != null)
            {
                bStartDatePickerLoadedEvent = true;
                textBox.TextChanged += StartDatePickerrTextBox_TextChanged;
            }
        }

        /// <summary>
        /// Fires on every edit, including half-typed text. Only text that parses as a date on or
        /// after minDatePickerTime is applied.
        /// </summary>
        private void StartDatePickerrTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                Console.WriteLine("StartDatePickerrTextBox  changed: " + textBox.Text);
                if (DateTime.TryParse(textBox.Text, out var date))
                {
                    if (date >= minDatePickerTime && date <= DateTime.MaxValue)
                    {
                        Console.WriteLine("StartDatePickerrTextBox Parsed date: " + date.ToShortDateString());
                        SetStartDatePickerBySetting(date);
                    }
                }

            }
        }

        /// <summary>
        /// Pushes the end date forward first if needed, then stores the start and schedules a
        /// search.
        /// </summary>
        private void SetStartDatePickerBySetting(DateTime selectedDate)
        {
            ValidEndDatePicker(selectedDate);
            filterBeginTime = selectedDate;
            StartSearchTimeEvent();
        }

        /// <summary>
        /// Active only while the inner text box has not been hooked.
        /// </summary>
        private void StartDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!bStartDatePickerLoadedEvent)
            {
                if (startDatePicker.SelectedDate.HasValue)
                {
                    Console.WriteLine("StartDatePicker_SelectedDateChanged");
                    DateTime selectedDate = startDatePicker.SelectedDate.Value;
                    SetStartDatePickerBySetting(selectedDate);
                }
            }
        }

        /// <summary>
        /// Compares against the stored filterEndTime, not the picker. A start later than that end
        /// moves the end to the day after the start, at the current time of day; a start equal to
        /// or before it leaves the end unchanged.
        /// </summary>
        private void ValidEndDatePicker(DateTime date)
        {
            if (date > filterEndTime)
            {
                DateTime now = DateTime.Now;
                try
                {
                    // The day after the largest DateTime throws here; the error is logged and
                    // filterEndTime keeps its old value.
                    DateTime newDate = date.AddDays(1);
                    filterEndTime = new DateTime(newDate.Year, newDate.Month, newDate.Day, now.Hour, now.Minute, now.Second);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex.Message);
                }

                // Setting the picker can raise the end picker's own change handling, which then
                // sees a date not before the start.
                endDatePicker.SelectedDate = filterEndTime;
            }
        }

        /// <summary>
        /// Same hook as for the start picker, applied to the end picker's inner text box.
        /// </summary>
        private void EndDatePicker_Loaded(object sender, RoutedEventArgs e)
        {
            //订阅DatePicker的TextBox的TextChanged事件  
            TextBox textBox = endDatePicker.Template.FindName("PART_TextBox", endDatePicker) as TextBox;
            if (textBox != null)
            {
                bEndDatePickerLoadedEvent = true;
                textBox.TextChanged += EndDatePickerrTextBox_TextChanged;
            }
        }

        private void EndDatePickerrTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                Console.WriteLine("EndDatePickerrTextBox changed: " + textBox.Text);
                if (DateTime.TryParse(textBox.Text, out var date))
                {
                    if (date >= minDatePickerTime && date <= DateTime.MaxValue)
                    {
                        Console.WriteLine("EndDatePickerrTextBox Parsed date: " + date.ToShortDateString());
                        SetEndDatePickerBySetting(date);
                    }
                }
            }
        }

        /// <summary>
        /// An end earlier than the start is replaced by the start plus one day. Otherwise only the
        /// date part of the chosen end is kept, combined with the current time of day. The start
        /// comparison only applies when the start picker holds a date.
        /// </summary>
        private void SetEndDatePickerBySetting(DateTime selectedDate)
        {
            if (startDatePicker.SelectedDate.HasValue && selectedDate < startDatePicker.SelectedDate.Value)//startDate要加一天后有效
            {

                DateTime now = DateTime.Now;
                try
                {
                    DateTime newDate = startDatePicker.SelectedDate.Value.AddDays(1);
                    filterEndTime = new DateTime(newDate.Year, newDate.Month, newDate.Day, now.Hour, now.Minute, now.Second);

                    // Setting the picker can run this method again through the text box handler.
                    // The new value is not before the start, so that pass takes the else branch
                    // and only restarts the debounce.
                    endDatePicker.SelectedDate = filterEndTime;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex.Message);
                }
            }
            else
            {
                DateTime now = DateTime.Now;
                try
                {
                    // The date part comes from the picker while hours, minutes and seconds come
                    // from the current time, so an end of today still covers files changed up to
                    // this moment.
                    filterEndTime = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, now.Hour, now.Minute, now.Second);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex.Message);
                }

            }
            StartSearchTimeEvent();
        }

        /// <summary>
        /// Active only while the inner text box has not been hooked.
        /// </summary>
        private void EndDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!bEndDatePickerLoadedEvent)
            {
                if (endDatePicker.SelectedDate.HasValue)
                {
                    Console.WriteLine("EndDatePicker_SelectedDateChanged");
                    DateTime selectedDate = endDatePicker.SelectedDate.Value;
                    SetEndDatePickerBySetting(selectedDate);

                }
            }
        }

        /// <summary>
        /// Enter in a date picker is passed to Window_KeyDown to search at once, and marked handled
        /// so it goes no further.
        /// </summary>
        private void EndDatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Window_KeyDown(this, e);
                e.Handled = true;
            }
        }

        private void StartDatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Window_KeyDown(this, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enables the size boxes and schedules a search, so IsValidSearchCondition now requires
        /// both sizes.
        /// </summary>
        private void CheckBox_CheckedSize(object sender, RoutedEventArgs e)
        {
            EnableTextBoxFilteSize(true);
            StartSearchTimeEvent();
        }

        private void CheckBox_UncheckedSize(object sender, RoutedEventArgs e)
        {
            EnableTextBoxFilteSize(false);
            StartSearchTimeEvent();
        }

        private void EnableTextBoxFilteSize(bool bEnable)
        {
            textBox_filterBeginSize.IsEnabled = bEnable;
            textBox_filterEndSize.IsEnabled = bEnable;
        }

        /// <summary>
        /// Typed input is allowed only when the typed text parses as an int, which in practice
        /// means digits.
        /// </summary>
        private void TextBox_PreviewStartTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumeric(e.Text);
        }
        private void SearchMinSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            StartSearchTimeEvent();
        }

        private void TextBox_PreviewEndTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumeric(e.Text);
        }

        private void SearchMaxSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            StartSearchTimeEvent();
        }

        /// <summary>
        /// A Tag of "0" selects local mode and "1" selects cloud mode; any other or missing Tag
        /// does nothing.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as RadioButton;
            if (radioButton != null)
            {
                var tagString = radioButton.Tag?.ToString();
                if (!string.IsNullOrEmpty(tagString))
                {
                    if (tagString == "0")
                    {
                        SetSearchTypeResultLabel(false);
                    }
                    else if (tagString == "1")
                    {
                        SetSearchTypeResultLabel(true);
                    }
                }
            }
        }

        private void SetSearchTypeResultLabel(bool bCloud)
        {
            // Set before the null check, so the mode is recorded even while the label or button is
            // not yet available.
            bLocalSearch = !bCloud;
            if (label_searchType == null || btnSearch == null)
            {
                return;
            }
            if (bCloud)
            {
                //搜索类型名称设置为“当前文件夹查询结果”
                label_searchType.Content = ResManager.GetResString("CloudSearchResults");

                btnSearch.Content = ResManager.GetResString("tbSearchCloud");
            }
            else
            {
                label_searchType.Content = ResManager.GetResString("LocalSearchResults");

                btnSearch.Content = ResManager.GetResString("tbSearchLocal");
            }

            // Old results are cleared on a mode switch, and LoadListFromHistory then shows cached
            // results for the new mode or schedules a search.
            label_lastSearchTime.Content = "";
            ListView_result.ClearWithDifferentPath();
            //清空旧数据，重新搜寻指定路径

            //先从历史记录查看，是否已经查询过，满足条件
            LoadListFromHistory();
        }

        /// <summary>
        /// Single-int check used by the size boxes; for example "7" passes while "-" and "a" fail.
        /// </summary>
        private bool IsNumeric(string text)
        {
            int result;
            return int.TryParse(text, out result);
        }

        /// <summary>
        /// Shows cached results that match the current conditions without contacting anything. If
        /// there are none, or the conditions are not ready yet, it starts the debounce instead.
        /// Exceptions are logged and swallowed.
        /// </summary>
        private void LoadListFromHistory()
        {
            try
            {
                SearchConditionInfo info = GetUserSettingCondition();
                if (info != null)
                {
                    var conditionResult = historySearchResult.GetResultList(info);
                    // A null or empty cache answer counts as a miss.
                    if (conditionResult != null && conditionResult.Count() > 0)
                    {
                        ShowLastSearchTime(true);
                        ListView_result.Reload(conditionResult, selectPathNode.CloudPath, selectPathNode.LocalPath, info.IsIncludeSubFolders, info.IsCloudSearch);
                    }
                    else
                    {
                        StartSearchTimeEvent();
                    }
                }
                else
                {
                    StartSearchTimeEvent();
                }
            }
            catch (Exception e)
            {
                LogUtil.LogError("[SearchWindow] -ex:" + e.Message);
            }
        }
    }
}
