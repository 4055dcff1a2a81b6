/*
 * Waits for a local file or folder to appear in the cloud and then creates a share link for it.
 * The constructor starts a background task that counts down 150 seconds in one-second steps,
 * writing the status text through the Dispatcher, and checks every 30 steps whether the path
 * exists, first in the local database and then through the API. When the path exists it calls
 * CreateALink; on success it stores the URL, refreshes the local share list and cancels itself.
 * The task's finally block then enables the Copy button, puts the URL on the clipboard and builds
 * a clickable link, or shows a failure text after a timeout. StopRefreshThread cancels the task
 * and waits briefly for it, and both close paths call it before the window goes away.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;
using TALRORO.APILibrary;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Navigation;
using APIUtil = TALRORO.APILibrary.APIUtil;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// GetALinkWindow.xaml 的交互逻辑
    /// </summary>
    public partial class GetALinkWindow : WindowBase
    {
        /// <summary>
        /// Path passed to the existence checks and to CreateALink.
        /// </summary>
        private string _cloudPath;
        /// <summary>
        /// Written by the background task only after a successful CreateALink, and read on the UI
        /// thread by the copy and link handlers.
        /// </summary>
        private string _url;
        private CancellationTokenSource _cts;
        private Task _refreshTask;
        /// <summary>
        /// Set by the task's finally block and by StopRefreshThread under _lockStop; once true,
        /// StopRefreshThread returns at once.
        /// </summary>
        private bool _isStopped = false;
        private readonly object _lockStop = new object();
        /// <summary>
        /// Keeps the success UI from being applied more than once.
        /// </summary>
        private bool _copyButtonEnabled = false;
        private bool _bFolder;
        /// <summary>
        /// Set by the background task; also stops the one-second wait so the loop ends without
        /// further delay.
        /// </summary>
        private bool _createSuccess;

        public GetALinkWindow(string path, bool bFolder)
        {
            _closeWindow = false;
            _enableMin = false;
            _bSupportResizeWindow = false;
            _bFolder = bFolder;
            InitializeComponent();
            _cloudPath = path;
            SetupViews();
            // Starts after InitializeComponent because the task writes to Run_LinkContent through
            // the Dispatcher.
            StartRefreshThread();
        }

        private void SetupViews()
        {
            SetCurrentTitle("Get A Link");
        }

        private void StartRefreshThread()
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Captured by the task; true only when the countdown runs out with no link and no
            // cancellation, and read in the finally block to show the failure text.
            bool timedOut = false;

            _refreshTask = Task.Run(async () =>
            {
                try
                {
                    // 总共150秒，30秒检查一次
                    int totalRemainingSeconds = 150;
                    // Both counters drop by one per loop, so the existence check runs when
                    // totalRemainingSeconds reaches 120, 90, 60, 30 and 0: five checks in all.
                    int checkRemainingSeconds = 30;
                    
                    while (!token.IsCancellationRequested && totalRemainingSeconds > 0)
                    {
                        try
                        {
                            // 准备新内容
                            string newContent = "";
                            var type = _bFolder ? "folder" : "file";
                            
                            // 格式化剩余时间
                            int minutes = totalRemainingSeconds / 60;
                            int seconds = totalRemainingSeconds % 60;
                            string timeText;
                            if (minutes > 0)
                            {
                                if (seconds == 1)
                                    timeText = $"{minutes} minute{(minutes != 1 ? "s" : "")} {seconds} second";
                                else
                                    timeText = $"{minutes} minute{(minutes != 1 ? "s" : "")} {seconds} seconds";
                            }
                            else
                            {
                                if (seconds == 1)
                                    timeText = $"{seconds} second";
                                else
                                    timeText = $"{seconds} seconds";
                            }
                            
                            // 计算当前检查次数：总时间150秒，每次检查30秒，共5次检查
                            // 当totalRemainingSeconds=150时是第1次，=120时是第2次，=30时是第5次
                            int checkCount = ((150 - totalRemainingSeconds) / 30) + 1;
                            
                            newContent = $"Waiting for the {type} to synchronize to the cloud.\n\rCheck {checkCount} completed. This window will close in {timeText}.";

                            // 更新UI
                            Dispatcher.Invoke(() =>
                            {
                                this.Run_LinkContent.Text = newContent;
                            });
                            
                            totalRemainingSeconds--;
                            checkRemainingSeconds--;

                            // 每30秒检查一次路径是否存在
                            if (checkRemainingSeconds <= 0)
                            {
                                checkRemainingSeconds = 30; // 重置为30秒
                                
                                // 只在30秒检查的间隔时检查路径
                                if (IsCloudPathExist())
                                {
                                Dispatcher.Invoke(() =>
                                {
                                    var contentAfterReload = "The file has been uploaded, creating the link...";
                                    if (_bFolder)
                                        contentAfterReload = "The folder has been created, creating the link...";
                                    this.Run_LinkContent.Text = contentAfterReload;
                                });

                                    // 路径存在，创建链接
                                    var apiUtil = new APIUtil();
                                    // Runs synchronously on the worker thread; a true Result with
                                    // a non-null ObjValue counts as success.
                                    var result = apiUtil.CreateALink(_cloudPath);
                                    if (result.Result && result.ObjValue != null)
                                    {
                                        _createSuccess = true;
                                        _url = result.ObjValue.ShareURL;

                                        var writer = WebDAV.SQLiteClient.DBShareFileWriterHelper.InstanceShareFileWriter;
                                        // Reloads the local share list for the current customer so
                                        // that it includes the new share.
                                        writer.RefreshShareList(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
                                    }
                                    else
                                    {
                                        // 创建失败时弹出错误提示
                                        Dispatcher.Invoke(() =>
                                        {
                                            // After a failure the loop goes on, so the next
                                            // 30-second check finds the path again and retries the
                                            // link.
                                            CustomMsgBox.Show(result.Description, this);
                                        });
                                        var strText = $"GetALink - cloudPath:{_cloudPath}, status:{result.status}, description:{result.Description}";
                                        LogUtil.LogError(strText);
                                    }

                                    // 创建成功后停止所有检查
                                    if (_createSuccess && _cts != null && !_cts.IsCancellationRequested)
                                    {
                                        // Cancelling ends the loop at its next condition check;
                                        // the finally block then shows the success UI.
                                        _cts.Cancel();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error in one step is logged and the countdown moves on to the
                            // next second.
                            LogUtil.LogError(ex);
                        }

                        // 等待1秒，保持计时精度
                        if (totalRemainingSeconds > 0 && !_createSuccess && !token.IsCancellationRequested)
                        {
                            // Delay with the token throws OperationCanceledException when
                            // cancelled, and the outer catch treats that as a normal stop.
                            await Task.Delay(1000, token);
                        }
                    }

                    // 只有在链接未创建成功，且时间到了，才显示超时信息
                    if (!_createSuccess && totalRemainingSeconds <= 0 && !token.IsCancellationRequested)
                    {
                        timedOut = true;
                        // 倒计时归零后停止后台检查
                        if (_cts != null && !_cts.IsCancellationRequested)
                        {
                            _cts.Cancel();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // 正常取消，不做任何操作
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
                finally
                {
                    // 成功时始终把 Copy 按钮启用并更新成功文案
                    if (_createSuccess && !_copyButtonEnabled)
                    {
                        // The finally block runs on the worker thread, so all UI and clipboard
                        // work is sent to the Dispatcher.
                        Dispatcher.Invoke(() =>
                        {
                            this.Button_CopyURL.IsEnabled = true;
                            this.TextBlock_SuccessMessage.Visibility = Visibility.Visible;
                            this.TextBlock_SuccessMessage.Text = "The Share URL was copied successfully.";
                            // 成功后自动把URL放到系统剪贴板
                            NativeClipboard.SetText(_url);
                            // 把成功文案更新为一条文本 + 超链接（可点击，在浏览器打开）
                            BuildSuccessFlowDocument(_url);
                        });
                        _copyButtonEnabled = true;
                    }
                    else if (timedOut)
                    {
                        // 显示失败信息
                        Dispatcher.Invoke(() =>
                        {
                            this.Run_LinkContent.Text = "Unable to create the link.";
                        });
                    }
                    
                    // 确保清理
                    lock (_lockStop)
                    {
                        // Tells StopRefreshThread that the task is finished, so a later close does
                        // not wait on it.
                        _isStopped = true;
                    }
                }
            }, token);
        }

        /// <summary>
        /// Cancels, then blocks the calling thread up to five seconds for the task; an
        /// AggregateException made only of cancellations is absorbed, and any other is logged by
        /// the outer catch. The finally block always marks the task stopped and disposes the token
        /// source, so a second call returns early.
        /// </summary>
        private void StopRefreshThread()
        {
            lock (_lockStop)
            {
                if (_isStopped)
                    return;
            }
            
            try
            {
                if (_cts != null && !_cts.IsCancellationRequested)
                {
                    _cts.Cancel();
                }

                if (_refreshTask != null && !_refreshTask.IsCompleted)
                {
                    try
                    {
                        _refreshTask.Wait(5000);
                    }
                    catch (AggregateException ex)
                    {
                        ex.Handle(inner => inner is OperationCanceledException);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            finally
            {
                lock (_lockStop)
                {
                    _isStopped = true;
                }
                
                if (_cts != null)
                {
                    _cts.Dispose();
                    _cts = null;
                }
            }
        }

        /// <summary>
        /// Existence means that the folder or file lookup, chosen by _bFolder, returns a non-null
        /// item.
        /// </summary>
        private bool IsCloudPathExist()
        {
            ObjItemBase obj;
            if (_bFolder)
            {
                obj = GetFolderDetail(_cloudPath);
            }
            else
            {
                obj = GetFileDetail(_cloudPath);
            }
            if (obj != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Local database first: a hit needs a true Result and an ObjID above zero; otherwise the
        /// API is asked, and null is returned when neither finds the folder.
        /// </summary>
        private ObjItemBase GetFolderDetail(string path)
        {
            var dbUtil = new WebDAVProxyCore.Data.DBUtil(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
            var funcDBUtil = dbUtil.GetObjItemByPathSync(path);
            if (funcDBUtil != null && funcDBUtil.Result && funcDBUtil.ObjValue != null && funcDBUtil.ObjValue.ObjID > 0)
                return funcDBUtil.ObjValue;

            var apiUtil = new APILibrary.APIUtil();
            var result = apiUtil.GetFolderDetail(path);
            if (result != null && result.Result)
            {
                return result.ObjValue;
            }

            return null;
        }

        /// <summary>
        /// Same lookup order as GetFolderDetail, but the fallback is the file detail API.
        /// </summary>
        private ObjItemBase GetFileDetail(string path)
        {
            var dbUtil = new WebDAVProxyCore.Data.DBUtil(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
            var funcDBUtil = dbUtil.GetObjItemByPathSync(path);
            if (funcDBUtil != null && funcDBUtil.Result && funcDBUtil.ObjValue != null && funcDBUtil.ObjValue.ObjID > 0)
                return funcDBUtil.ObjValue;

            var apiUtil = new APILibrary.APIUtil();
            var result = apiUtil.GetFileDetail(path);
            if (result != null && result.Result)
            {
                return result.ObjValue;
            }

            return null;
        }

        private void Button_CopyURL_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is enabled only in the task's success path, after _url has been set.
                NativeClipboard.SetText(_url);
                CustomMsgBox.Show("The Share URL was copied successfully. You can paste it into your other applications.\n\r" + _url, this);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// 把成功文案改为：
        /// The following link has been copied to your clipboard:
        /// （下一行）https://...
        /// </summary>
        private void BuildSuccessFlowDocument(string url)
        {
            try
            {
                // Replaces the whole RichTextBox_Link document with a bold line and a hyperlink
                // paragraph below it; any error is logged and leaves the earlier content in place.
                var doc = new FlowDocument();
                doc.TextAlignment = TextAlignment.Left;
                doc.PagePadding = new Thickness(0); // 全窗口生效，并贴左/顶部

                var p1 = new Paragraph();
                p1.TextAlignment = TextAlignment.Left;
                p1.Padding = new Thickness(0);
                p1.Margin = new Thickness(0, 0, 0, 8);
                var b = new Bold(new Run("The following link has been copied to your clipboard:"));
                p1.Inlines.Add(b);
                doc.Blocks.Add(p1);

                var p2 = new Paragraph();
                p2.TextAlignment = TextAlignment.Left;
                p2.Padding = new Thickness(0);
                p2.Margin = new Thickness(0);
                var linkRun = new Run(url ?? string.Empty);
                var hyperlink = new Hyperlink(linkRun)
                {
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0066CC")),
                    TextDecorations = System.Windows.TextDecorations.Underline,
                    Cursor = Cursors.Hand
                };
                try
                {
                    // Only a well-formed absolute URL becomes NavigateUri; otherwise the link
                    // handlers fall back to _url.
                    if (!string.IsNullOrEmpty(url) && Uri.IsWellFormedUriString(url, UriKind.Absolute))
                    {
                        hyperlink.NavigateUri = new Uri(url);
                    }
                }
                catch (Exception ex) 
                { 
                    LogUtil.LogError(ex);
                }
                // The hyperlink is built in code, so its handlers are attached here rather than in
                // XAML.
                hyperlink.Click += Hyperlink_Click;
                hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                p2.Inlines.Add(hyperlink);
                doc.Blocks.Add(p2);

                RichTextBox_Link.Document = doc;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Uses the sender's NavigateUri when it is set, else _url.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = null;
                var hyperlink = sender as Hyperlink;
                if (hyperlink != null && hyperlink.NavigateUri != null && !string.IsNullOrEmpty(hyperlink.NavigateUri.AbsoluteUri))
                {
                    url = hyperlink.NavigateUri.AbsoluteUri;
                }
                if (string.IsNullOrEmpty(url))
                {
                    url = _url;
                }
                OpenUrl(url);
            }
            catch (Exception ex) { LogUtil.LogError(ex); }
        }

        /// <summary>
        /// Prefers the event URI, else _url, and marks the navigation handled.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                string url = null;
                if (e.Uri != null && !string.IsNullOrEmpty(e.Uri.AbsoluteUri))
                {
                    url = e.Uri.AbsoluteUri;
                }
                if (string.IsNullOrEmpty(url))
                {
                    url = _url;
                }
                OpenUrl(url);
                e.Handled = true;
            }
            catch (Exception ex) { LogUtil.LogError(ex); }
        }

        /// <summary>
        /// Catches and logs its own errors, so a failed launch does not reach the calling handler.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                if (!string.IsNullOrEmpty(url))
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            catch (Exception ex) { LogUtil.LogError(ex); }
        }

        /// <summary>
        /// Hit tests the mouse position to the nearest text position, then climbs to an enclosing
        /// Hyperlink; clicks outside a link are left unhandled.
        /// </summary>
        private void RichTextBox_Link_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var pos = e.GetPosition(RichTextBox_Link);
                var caret = RichTextBox_Link.GetPositionFromPoint(pos, true);
                if (caret == null)
                    return;

                var hyperlink = FindHyperlinkAncestor(caret.Parent as DependencyObject);
                if (hyperlink != null)
                {
                    string url = null;
                    if (hyperlink.NavigateUri != null && !string.IsNullOrEmpty(hyperlink.NavigateUri.AbsoluteUri))
                    {
                        url = hyperlink.NavigateUri.AbsoluteUri;
                    }
                    if (string.IsNullOrEmpty(url))
                    {
                        url = _url;
                    }
                    OpenUrl(url);
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Climbs through logical parents of content and framework elements; any other node type
        /// ends the walk with null.
        /// </summary>
        private static Hyperlink FindHyperlinkAncestor(DependencyObject element)
        {
            while (element != null)
            {
                if (element is Hyperlink hyperlink)
                    return hyperlink;

                if (element is FrameworkContentElement fce)
                {
                    element = fce.Parent;
                    continue;
                }
                if (element is FrameworkElement fe)
                {
                    element = fe.Parent;
                    continue;
                }
                break;
            }
            return null;
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            // Stopping first waits for the background task before the window closes.
            StopRefreshThread();
            _closeWindow = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Stops the task before the window is hidden or closed, so a hidden window does not
            // keep checking or creating links.
            StopRefreshThread();
            
            if (this.Owner != null)
            {
                this.Owner.Activate();
            }
            this.Title = "";
            base.OnClosing(e);
            if (!_closeWindow)
            {
                // Cancelling and hiding keeps this instance alive when the close did not come from
                // the Close button.
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
