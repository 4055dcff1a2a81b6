/*
 * Shows a tray balloon for a file transfer item: it titles the balloon by the item's action,
 * passes the item to the ltdv element, and fades the balloon out once the item reaches 100
 * percent. Two storyboards from the control's resources control visibility: FadeInAndOut starts
 * the fade and FadeInAndOutBreak interrupts it, and hovering or a new item triggers the
 * interruption. An option panel lets the user suppress later balloons. The choice is saved through
 * StaticView.vmSettings, and for the timed hide it is also stamped on the owning MainWindow before
 * SyncData is called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DataContract;
using DataContract.Command;
using TALRORO.DriveMapping.ViewModel;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.NotifyTrayIcon
{
    /// <summary>
    /// EditedTransferBalloon.xaml 的交互逻辑
    /// </summary>
    public partial class EditedTransferBalloon : UserControl
    {
        /// <summary>
        /// Owning window. The click and option handlers call into it, so the constructor's argument
        /// must not be null for them to work.
        /// </summary>
        private MainWindow _mainW = null;
        /// <summary>
        /// Most recently added item, read on mouse leave to decide whether the fade may restart. It
        /// stays null until AddBalloonTransferItem is first called.
        /// </summary>
        private TransferItem _item;
        private System.Collections.ObjectModel.ObservableCollection<TransferItem> listItem = new System.Collections.ObjectModel.ObservableCollection<TransferItem>();
        public System.Collections.ObjectModel.ObservableCollection<TransferItem> MyList
        {
            get { return listItem; }
        }
        private NotifyClient _notifyClient = new NotifyClient();

        public EditedTransferBalloon(MainWindow window)
        {
            InitializeComponent();
            _mainW = window;
            // Binds the hide-balloon checkbox to the shared settings view model, so its initial
            // state reflects the saved preference.
            this.cbIsHideBalloon.DataContext = StaticView.vmSettings;
        }
        public void AddBalloonTransferItem(TransferItem item)
        {
            _item = item;
            // Fallback title built from the enum name: an action with no branch below shows "Files
            // " plus that name. The listed actions replace it with a localized resource string,
            // and SECURITY_ENCRYPT and SECURITY_INFOLDER_UNLOCK reuse the lock and unlock titles.
            this.tbTitle.Text = "Files " + item.Action.ToString();
            if (item.Action == TransferAction.Lock)
            {
                this.tbTitle.Text = ResManager.GetResString("LockNotifyDlgTitle");
            }
            else if (item.Action == TransferAction.Unlock)
            {
                this.tbTitle.Text = ResManager.GetResString("UnlockNotifyDlgTitle");
            }
            else if (item.Action == TransferAction.NeedReopenFile)
            {
                this.tbTitle.Text = ResManager.GetResString("NeedToReopenFileTitle");
            }
            else if (item.Action == TransferAction.SECURITY_ENCRYPT)
            {
                this.tbTitle.Text = ResManager.GetResString("LockNotifyDlgTitle");
            }
            else if (item.Action == TransferAction.SECURITY_INFOLDER_UNLOCK)
            {
                this.tbTitle.Text = ResManager.GetResString("UnlockNotifyDlgTitle");
            }
            else if (item.Action == TransferAction.Upload)
            {
                this.tbTitle.Text = ResManager.GetResString("UploadNotifyDlgTitle");
            }
            // An opacity below 1 means a fade has started, so the break storyboard is run to
            // interrupt it before the new item is shown.
            if (this.grid.Opacity < 1)
            {
                AnimationBreak_Click();
            }
            ltdv.CountAdd(item);
            // Only a completed item starts the fade-out; an item still in progress leaves the
            // balloon showing.
            if (item.Precentage >= 100)
            {
                Animation_Click();
            }
        }


        private void grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //打开文件传输管理窗体
            _mainW.ShowTransferListCommand();
        }

        private void imgClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }
        private void imgShowOption_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // While the options panel is open, the main grid is disabled and both backgrounds turn
            // gray. btnYes_Click and btnNo_Click undo these four changes.
            grid_Main.IsEnabled = false;
            grid_Option.Visibility = Visibility.Visible;
            this.border.Background = new SolidColorBrush(Colors.Gray);
            this.ltdv.Background = new SolidColorBrush(Colors.Gray);
        }
        private void Animation_Click()
        {
            (this.Resources["FadeInAndOut"] as Storyboard).Begin();
        }
        private void AnimationBreak_Click()
        {
            (this.Resources["FadeInAndOutBreak"] as Storyboard).Begin();
        }

        private void cbIsHideBalloon_Checked(object sender, RoutedEventArgs e)
        {
            // This handles the Checked event, where IsChecked is true, so true is saved and the
            // balloon is then collapsed.
            StaticView.vmSettings.SaveDataBalloon((bool)this.cbIsHideBalloon.IsChecked);
            if ((bool)this.cbIsHideBalloon.IsChecked)
                imgClose_MouseLeftButtonDown(null, null);
        }
        private void rdbNeverShowBalloon_Checked(object sender, RoutedEventArgs e)
        {
            // The two radio buttons clear each other, so at most one suppression choice is
            // selected.
            this.rdbHideBalloon.IsChecked = false;
        }

        private void rdbHideBalloon_Checked(object sender, RoutedEventArgs e)
        {
            this.rdbNeverShowBalloon.IsChecked = false;
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            AnimationBreak_Click();
        }

        private void grid_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the balloon restarts the fade only for a finished item, so moving off an
            // in-progress transfer does not make it disappear.
            if (_item != null && _item.Precentage >= 100)
            {
                Animation_Click();
            }
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            this.grid_Main.IsEnabled = true;
            this.grid_Option.Visibility = Visibility.Collapsed;
            this.border.Background = new SolidColorBrush(Colors.White);
            this.ltdv.Background = new SolidColorBrush(Colors.White);
            this.Visibility = Visibility.Collapsed;
            // Either choice saves the hide-balloon setting as true. Only rdbHideBalloon also sets
            // isHideBalloon5mins and stores the current time on the main window; SyncData then
            // runs in both cases.
            if (this.rdbNeverShowBalloon.IsChecked == true || this.rdbHideBalloon.IsChecked == true)
            {
                StaticView.vmSettings.SaveDataBalloon(true);
                if (this.rdbHideBalloon.IsChecked == true)
                {
                    _mainW.isHideBalloon5mins = true;
                    _mainW.now = System.DateTime.Now;
                }
                _mainW.SyncData();
            }
            imgClose_MouseLeftButtonDown(null, null);
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            this.grid_Main.IsEnabled = true;
            this.grid_Option.Visibility = Visibility.Collapsed;
            this.border.Background = new SolidColorBrush(Colors.White);
            this.ltdv.Background = new SolidColorBrush(Colors.White);
        }
    }
}
