/*
 * Builds a tray message balloon whose icon, title and action button are chosen from a numeric
 * status passed to the constructor, with the message text shown as given. An optional URL is
 * opened by the system's default handler when the action button is pressed. Clicking the body
 * opens the transfer list on the owning MainWindow, and hover and leave pause and restart the fade
 * storyboards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using TALRORO.DriveMapping.Code;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.NotifyTrayIcon
{
    /// <summary>
    /// WelcomeBalloon.xaml 的交互逻辑
    /// </summary>
    public partial class WelcomeBalloon : UserControl
    {
        private MainWindow _mainW = null;
        private int _status;
        private string _url;

        public WelcomeBalloon(int status, string title, string message, MainWindow mainWindow, string url = null)
        {
            InitializeComponent();
            _mainW = mainWindow;
            _status = status;
            _url = url;
            // Statuses 0 to 299 get the alert icon with the warning title, and statuses above 500
            // get the info icon with the info title. Everything else, meaning negative values and
            // 300 to 500, gets the error icon with the warning title; 404, for example, falls to
            // the error branch. Each branch logs a failure and carries on, so any assignment after
            // the failing statement is left unset.
            if (status >= 0 && status < 300)
            {
                try
                {
                    imgIcon.Source = new BitmapImage(new Uri(@"/Resources/transferlist/alert.png", UriKind.Relative));
                    tbTitle.Text = ResManager.GetResString("MsgWarningTitle");
                    tbText.Text = message;
                }
                catch (Exception ex)
                { LogUtil.LogError(ex.Message + "---" + ex.StackTrace); }
            }
            else if (status > 500)
            {
                try
                {
                    imgIcon.Source = new BitmapImage(new Uri(@"/Resources/transferlist/info.png", UriKind.Relative));
                    tbTitle.Text = ResManager.GetResString("MsgInfoTitle");
                    tbText.Text = message;
                }
                catch (Exception ex)
                { LogUtil.LogError(ex.Message + "---" + ex.StackTrace); }
            }
            else
            {
                try
                {
                    imgIcon.Source = new BitmapImage(new Uri(@"/Resources/transferlist/error.png", UriKind.Relative));
                    tbTitle.Text = ResManager.GetResString("MsgWarningTitle");
                    tbText.Text = message;
                }
                catch (Exception ex)
                { LogUtil.LogError(ex.Message + "---" + ex.StackTrace); }
            }
            // Only statuses 0 and 1 show the action button. For any other status it is collapsed
            // and the text is widened to 295 to use the space. For example, status 1 shows the
            // alert icon plus an "Upgrade" button.
            if (status == 0)
            {
                btnAction.Content = "Deposit";
                btnAction.Visibility = Visibility.Visible;
            }
            else if (status == 1)
            {
                btnAction.Content = "Upgrade";
                btnAction.Visibility = Visibility.Visible;
            }
            else
            {
                btnAction.Visibility = Visibility.Collapsed;
                this.tbText.Width = 295;
            }
        }

        private void grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mainW.ShowTransferListCommand();
        }

        private void btnAction_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a URL. A non-empty one must be an absolute URI, since the
            // Uri constructor throws UriFormatException for a relative string.
            if (!string.IsNullOrEmpty(_url))
            {
                Uri uri = new Uri(_url);
                Process.Start(uri.AbsoluteUri);
            }
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            (this.Resources["FadeInAndOutBreak"] as Storyboard).Begin();
        }

        /// <summary>
        /// Leaving always restarts the fade here, whatever the status.
        /// </summary>
        private void grid_MouseLeave(object sender, MouseEventArgs e)
        {
            (this.Resources["FadeInAndOut"] as Storyboard).Begin();
        }

        private void imgClose_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }
    }
}
