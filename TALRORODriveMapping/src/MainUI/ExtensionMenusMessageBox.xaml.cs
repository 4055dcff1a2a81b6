/*
 * Shows a confirmation dialog for a copied share or file drop box link, with the URL as a
 * clickable hyperlink and the related path, and closes itself after a countdown. The constructor
 * fills the texts and starts a one-second DispatcherTimer that counts down from 10, showing the
 * remaining seconds on the Close button and closing the window at zero. The Copy button puts the
 * URL on the clipboard, turns green for two seconds using a second timer, and restarts the
 * countdown. Clicks on the link take the hyperlink's NavigateUri or fall back to _url, then open
 * it through the shell. A close that does not come from the countdown or the Close button only
 * hides the window.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// ExtensionMenusMessageBox.xaml 的交互逻辑
    /// </summary>
    public partial class ExtensionMenusMessageBox : WindowBase
    {
        /// <summary>
        /// URL shown, opened and copied; when null or empty the text is blank and the copy and open
        /// paths do nothing.
        /// </summary>
        private string _url;
        private const string AutoCloseFormat = "Close ({0})";
        private const string CloseButtonContent = "Close";
        /// <summary>
        /// Picks the title and message texts in SetupViews; only the two drop box types replace the
        /// default message texts.
        /// </summary>
        private COPYDATASTRUCT_TYPE_OF_DATA _type = COPYDATASTRUCT_TYPE_OF_DATA.CTOD_SHAEFILE_URL;
        private string _path = "";
        private DispatcherTimer _autoCloseTimer;
        /// <summary>
        /// StartAutoCloseTimer sets this to 10 before the first tick reads it, and again on every
        /// restart.
        /// </summary>
        private int _remainingSeconds = 30;
        /// <summary>
        /// Pending timer that reverts the Copy button; null when no revert is waiting.
        /// </summary>
        private DispatcherTimer _copyResetTimer;
        public ExtensionMenusMessageBox(string url, COPYDATASTRUCT_TYPE_OF_DATA type, string path)
        {
            // Flags read by WindowBase; with _closeWindow false, OnClosing turns any close into a
            // hide until a path here sets it to true.
            _closeWindow = false;
            _enableMin = false;
            _bSupportResizeWindow = false;

            InitializeComponent();
            _url = url;
            _type = type;
            _path = path;
            SetupViews();
            // Runs after InitializeComponent because UpdateCloseButtonContent writes to
            // Button_Close straight away.
            StartAutoCloseTimer();
        }

        private void SetupViews()
        {
            var title = "Copy Share Link";
            // Title defaults to the share link text; each drop box type replaces it.
            if (_type == COPYDATASTRUCT_TYPE_OF_DATA.CTOD_CREATE_FILE_DROP_BOX_URL)
            {
                title = "Create File Drop Box Link";                
            }
            else if (_type == COPYDATASTRUCT_TYPE_OF_DATA.CTOD_COPY_FILE_DROP_BOX_URL)
            {
                title = "Copy File Drop Box Link";
            }
            
            if (_type == COPYDATASTRUCT_TYPE_OF_DATA.CTOD_CREATE_FILE_DROP_BOX_URL || 
                _type == COPYDATASTRUCT_TYPE_OF_DATA.CTOD_COPY_FILE_DROP_BOX_URL)
            {
                this.TextBlock_Message.Text = "The File Drop Box Link was copied successfully";
                this.TextBlock_Notice.Text = "The File Drop Box Link has been created for:";
            }
            
            SetCurrentTitle(title);
            this.Run_URL.Text = _url ?? string.Empty;
            this.TextBlock_Path.Text = _path;
            
            try
            {
                // Only a well-formed absolute URL becomes NavigateUri; a relative string leaves it
                // unset, and the click handlers then fall back to _url.
                if (!string.IsNullOrEmpty(_url) && Uri.IsWellFormedUriString(_url, System.UriKind.Absolute))
                {
                    this.Hyperlink_URL.NavigateUri = new Uri(_url);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Prefers the URI carried by the event, else _url; setting Handled stops any further
        /// processing of the navigation.
        /// </summary>
        private void Hyperlink_URL_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                string url = null;
                if (e.Uri != null && !string.IsNullOrEmpty(e.Uri.AbsoluteUri))
                {
                    url = e.Uri.AbsoluteUri;
                }
                else if (!string.IsNullOrEmpty(_url))
                {
                    url = _url;
                }
                OpenUrl(url);
                e.Handled = true;
            }
            catch (Exception ex) { LogUtil.LogError(ex); }
        }

        private void Hyperlink_URL_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = null;
                if (Hyperlink_URL.NavigateUri != null && !string.IsNullOrEmpty(Hyperlink_URL.NavigateUri.AbsoluteUri))
                {
                    url = Hyperlink_URL.NavigateUri.AbsoluteUri;
                }
                else if (!string.IsNullOrEmpty(_url))
                {
                    url = _url;
                }
                OpenUrl(url);
            }
            catch (Exception ex) { LogUtil.LogError(ex); }
        }

        /// <summary>
        /// Shell execute lets the system open the URL with its default handler; null or empty input
        /// is skipped, and exceptions reach the callers' catch blocks.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Hit tests the mouse position to the nearest text position, with snapToText true, then
        /// climbs to an enclosing Hyperlink; a click outside any link leaves the event unhandled.
        /// </summary>
        private void RichTextBox_Content_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var pos = e.GetPosition(RichTextBox_Content);
                var caret = RichTextBox_Content.GetPositionFromPoint(pos, true);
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
                    else if (!string.IsNullOrEmpty(_url))
                    {
                        url = _url;
                    }
                    OpenUrl(url);
                    e.Handled = true;
                }
            }
            catch (Exception ex) { LogUtil.LogError(ex); }
        }

        /// <summary>
        /// Climbs logical parents through content elements such as Run and Paragraph and through
        /// framework elements; any other node type ends the walk and returns null.
        /// </summary>
        private static Hyperlink FindHyperlinkAncestor(DependencyObject element)
        {
            while (element != null)
            {
                if (element is Hyperlink)
                    return element as Hyperlink;
                if (element is System.Windows.FrameworkContentElement fce)
                {
                    element = fce.Parent;
                    continue;
                }
                if (element is System.Windows.FrameworkElement fe)
                {
                    element = fe.Parent;
                    continue;
                }
                break;
            }
            return null;
        }

        private void Button_CopyURL_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_url))
                {
                    NativeClipboard.SetText(_url);
                    
                    // 先停止之前的计时器
                    if (_copyResetTimer != null)
                    {
                        _copyResetTimer.Stop();
                        // Clearing the field makes a tick already queued from the old timer return
                        // early in its null check.
                        _copyResetTimer = null;
                    }
                    
                    Button_CopyURL.Content = "✓ Copied!";
                    Button_CopyURL.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50)); // #2E7D32 绿色
                    
                    // Start a new timer: revert button text after 2 seconds
                    _copyResetTimer = new DispatcherTimer();
                    _copyResetTimer.Interval = TimeSpan.FromSeconds(2);
                    // The handler reads the field rather than the local instance, so once
                    // StopAutoCloseTimer or a later copy clears or replaces it, the revert does
                    // not run twice.
                    _copyResetTimer.Tick += (s, args) =>
                    {
                        if (_copyResetTimer == null)
                            return;
                        _copyResetTimer.Stop();
                        _copyResetTimer = null;
                        Button_CopyURL.Content = "Copy Link";
                        Button_CopyURL.Foreground = SystemColors.ControlTextBrush;
                    };
                    _copyResetTimer.Start();
                    
                    // 重置自动关闭时间
                    StartAutoCloseTimer();
                }
            }
            catch (Exception ex) { LogUtil.LogError(ex); }
        }

        /// <summary>
        /// Unsubscribes the old timer before dropping it, so only one timer drives
        /// AutoCloseTimer_Tick, then shows "Close (10)" at once instead of waiting a second.
        /// </summary>
        private void StartAutoCloseTimer()
        {
            if (_autoCloseTimer != null)
            {
                _autoCloseTimer.Stop();
                _autoCloseTimer.Tick -= AutoCloseTimer_Tick;
                _autoCloseTimer = null;
            }
            _remainingSeconds = 10;
            UpdateCloseButtonContent();
            _autoCloseTimer = new DispatcherTimer();
            _autoCloseTimer.Interval = TimeSpan.FromSeconds(1);
            _autoCloseTimer.Tick += AutoCloseTimer_Tick;
            _autoCloseTimer.Start();
        }
        
        /// <summary>
        /// Stops both timers so that no tick touches the window after it is closed or hidden.
        /// </summary>
        private void StopAutoCloseTimer()
        {
            if (_autoCloseTimer != null)
            {
                _autoCloseTimer.Stop();
                _autoCloseTimer.Tick -= AutoCloseTimer_Tick;
                _autoCloseTimer = null;
            }
            if (_copyResetTimer != null)
            {
                _copyResetTimer.Stop();
                _copyResetTimer = null;
            }
        }

        /// <summary>
        /// Example: starting at 10, ticks one to nine show "Close (9)" down to "Close (1)", and the
        /// tenth tick reaches 0 and closes, about ten seconds after the start.
        /// </summary>
        private void AutoCloseTimer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            if (_remainingSeconds <= 0)
            {
                StopAutoCloseTimer();
                _closeWindow = true;
                Close();
                return;
            }
            UpdateCloseButtonContent();
        }

        private void UpdateCloseButtonContent()
        {
            Button_Close.Content = string.Format(AutoCloseFormat, _remainingSeconds);
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            StopAutoCloseTimer();
            // Plain text replaces the countdown text before the window closes.
            Button_Close.Content = CloseButtonContent;
            _closeWindow = true;
            Close();
        }

        /// <summary>
        /// Timers stop first in every case, including a close that is turned into a hide, so a
        /// hidden dialog never counts down in the background.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            StopAutoCloseTimer();
            // Restore focus to the owner window.
            if (this.Owner != null)
            {
                this.Owner.Activate();
            }
            this.Title = "";
            base.OnClosing(e);
            if (!_closeWindow)
            {
                // Cancelling and hiding keeps this instance alive instead of destroying it.
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
