using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TALRORO.DriveMapping.UserControls;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Base of the app's windows: its own title bar (title, minimise, close), a loading overlay
    /// over the content, centring, and the string lookup. The chrome is the template in
    /// WindowBaseChrome.xaml.
    /// </summary>
    public class WindowBase : Window
    {
        private static ResourceDictionary _chrome;

        /// <summary>
        /// Shows the minimise button; read when the window is loaded.
        /// </summary>
        protected bool _enableMin = true;
        /// <summary>
        /// Lets the user resize the window; read when the window is loaded.
        /// </summary>
        protected bool _bSupportResizeWindow = true;
        /// <summary>
        /// Windows that hide on close set this to false and back to true before a real Close.
        /// </summary>
        protected bool _closeWindow = true;

        private Loading _loading;
        private FrameworkElement _loadingArea;
        private Button _loadingCancel;
        private CancellationTokenSource _loadingCts;
        private bool _closeOnCancel;

        /// <summary>
        /// True once the user has cancelled the loading overlay.
        /// </summary>
        public bool IsCancle { get; private set; }

        public WindowBase()
        {
            if (_chrome == null)
                _chrome = (ResourceDictionary)Application.LoadComponent(new Uri("/MapDrive;component/code/windowbasechrome.xaml", UriKind.Relative));
            WindowStyle = WindowStyle.None;
            Template = (ControlTemplate)_chrome["WindowBaseTemplate"];
            Loaded += WindowBase_Loaded;
        }

        public static string GetResString(string key)
        {
            return ResManager.GetResString(key);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            var titleBar = GetTemplateChild("PART_TitleBar") as UIElement;
            if (titleBar != null)
                titleBar.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            var minButton = GetTemplateChild("PART_MinButton") as Button;
            if (minButton != null)
                minButton.Click += (s, e) => WindowState = WindowState.Minimized;
            var closeButton = GetTemplateChild("PART_CloseButton") as Button;
            if (closeButton != null)
                closeButton.Click += (s, e) => closeButtonEvent();
            _loadingArea = GetTemplateChild("PART_LoadingArea") as FrameworkElement;
            _loading = GetTemplateChild("PART_Loading") as Loading;
            _loadingCancel = GetTemplateChild("PART_LoadingCancel") as Button;
            if (_loadingCancel != null)
                _loadingCancel.Click += LoadingCancel_Click;
        }

        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            var minButton = GetTemplateChild("PART_MinButton") as UIElement;
            if (minButton != null)
                minButton.Visibility = _enableMin ? Visibility.Visible : Visibility.Collapsed;
            ResizeMode = _bSupportResizeWindow ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
        }

        /// <summary>
        /// The title bar's close button. Windows that must not simply close override it.
        /// </summary>
        public virtual void closeButtonEvent()
        {
            Close();
        }

        public void SetCurrentTitle(string title)
        {
            Title = title;
        }

        public void UpdateTitle(string title)
        {
            Title = title;
        }

        /// <summary>
        /// Centres the window over its owner, or over the work area when it has none.
        /// </summary>
        public void ShowInCenter()
        {
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            if (double.IsNaN(width) || double.IsNaN(height))
                return;
            Rect area = SystemParameters.WorkArea;
            if (Owner != null && Owner.IsVisible && Owner.WindowState == WindowState.Normal)
                area = new Rect(Owner.Left, Owner.Top, Owner.ActualWidth, Owner.ActualHeight);
            Left = area.Left + (area.Width - width) / 2;
            Top = area.Top + (area.Height - height) / 2;
        }

        /// <summary>
        /// Covers the content with the loading overlay. With a cancellation source the overlay
        /// offers Cancel, which cancels it, sets IsCancle and, with closeOnCancel, closes the window.
        /// </summary>
        public void ShowLoading(string msg, bool showProgress = true, CancellationTokenSource cts = null, bool closeOnCancel = false)
        {
            IsCancle = false;
            _closeOnCancel = closeOnCancel;
            ApplyTemplate();
            ChangeLoadingText(msg, showProgress, cts);
            if (_loadingArea != null)
                _loadingArea.Visibility = Visibility.Visible;
        }

        public void ChangeLoadingText(string msg, bool showProgress = true, CancellationTokenSource cts = null)
        {
            _loadingCts = cts;
            if (_loading != null)
            {
                _loading.LoadingTipMessage = msg;
                _loading.progress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_loadingCancel != null)
                _loadingCancel.Visibility = cts != null ? Visibility.Visible : Visibility.Collapsed;
        }

        public void HideLoading()
        {
            if (_loadingArea != null)
                _loadingArea.Visibility = Visibility.Collapsed;
        }

        private void LoadingCancel_Click(object sender, RoutedEventArgs e)
        {
            IsCancle = true;
            if (_loadingCts != null)
                _loadingCts.Cancel();
            HideLoading();
            if (_closeOnCancel)
                Close();
        }
    }
}
