/*
 * Renders one transfer entry as a full row in the edited-transfer window. The constructor keeps
 * the TransferItem and its owning EditedTransferWindow, then LoadData fills in the name, size,
 * action icon, progress, speed, a timestamp, the remaining time and any error message. Clicking
 * the error text opens it in a CustomMsgBox owned by that window. The stop button sends a
 * StopTransfer request for the item's ID through MainWindow's shared notify client. LoadData is
 * virtual, so a derived row can replace how the item is drawn.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using TALRORO.DriveMapping.Code;
using DataContract.Command;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Monitor;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// DataItem.xaml 的交互逻辑
    /// </summary>
    public partial class DataItems : UserControl
    {
        public TransferItem _listItem = null;
        private DataContract.NotifyClient _notifyClient => MainWindow.notifyClient;
        /// <summary>
        /// Owner for the error pop-up; while it is null, clicking the error text does nothing.
        /// </summary>
        private EditedTransferWindow _editedTransferWindow = null;

        public DataItems(TransferItem listitem, EditedTransferWindow window)
        {
            _editedTransferWindow = window;
            _listItem = listitem;
            InitializeComponent();

            LoadData();
        }

        public virtual void LoadData()
        {
            string objName = "";
            // With ObjName empty, the part of ObjPath after the last '/' becomes the name; if
            // there is no '/', the whole path is used.
            if (string.IsNullOrEmpty(_listItem.ObjName))
            {
                int startIndex = _listItem.ObjPath.LastIndexOf('/');
                int len = _listItem.ObjPath.Length;
                objName = _listItem.ObjPath.Substring(startIndex + 1, len - startIndex - 1);
            }
            else
            {
                objName = _listItem.ObjName;
            }

            tbName.ToolTip = "File path: " + _listItem.ObjPath;
            if (_listItem.Action == TransferAction.Upload
                || _listItem.Action == TransferAction.Download)
            {
                // -1 marks an unknown size and is shown as Unknown; any action other than upload
                // or download leaves tbSize empty.
                if (_listItem.ObjSize != -1)
                {
                    // The FormatSize call is fully qualified to the TALRORO.DriveMapping.Code
                    // helper because TALRORO.Common.Util is imported as well.
                    tbSize.Text = string.Format("({0})", TALRORO.DriveMapping.Code.StringUtil.FormatSize(_listItem.ObjSize, "B"));
                    tbSize.ToolTip = "Size: " + tbSize.Text;
                }
                else
                {
                    tbSize.Text = string.Format("({0})", "Unknown");
                    tbSize.ToolTip = "Size: " + tbSize.Text;
                }
            }
            else
            {
                tbSize.Text = "";
            }

            imgAction.ToolTip = _listItem.Action.ToString();
            if (_listItem.Action == TransferAction.Upload)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/upload.png", UriKind.Relative));
            else if(_listItem.Action==TransferAction.Download)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/download.png", UriKind.Relative));
            else if(_listItem.Action==TransferAction.Delete)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/delete.png", UriKind.Relative));
            else if(_listItem.Action==TransferAction.Copy)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/copy.png", UriKind.Relative));
            else if(_listItem.Action==TransferAction.Move)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/move.png", UriKind.Relative));
            else
                imgAction.Source = null;

            // Name width grows as columns are hidden: 425 with no speed, size or icon, 335 with no
            // size or icon, 310 with no size, and 225 with all shown. tbSpeed.Text is only
            // assigned further down, so this test sees the text from the previous LoadData call,
            // or the XAML value on the first call.
            if (string.IsNullOrEmpty(tbSize.Text) && (imgAction.Source == null) && string.IsNullOrEmpty(tbSpeed.Text))
            {
                tbSpeed.Visibility = Visibility.Hidden;
                imgAction.Visibility = Visibility.Hidden;
                tbSize.Visibility = Visibility.Hidden;
                tbName.Width = 425;
                tbName.Text = objName;
            }
            else if (string.IsNullOrEmpty(tbSize.Text) && imgAction.Source == null)
            {
                tbSize.Visibility = Visibility.Hidden;
                imgAction.Visibility = Visibility.Hidden;
                tbName.Width = 335;
                tbName.Text = objName;
            }
            else if (string.IsNullOrEmpty(tbSize.Text))
            {
                tbSize.Visibility = Visibility.Hidden;
                tbName.Width = 310;
                tbName.Text = objName;
            }
            else
            {
                tbSpeed.Visibility = Visibility.Visible;
                imgAction.Visibility = Visibility.Visible;
                tbSize.Visibility = Visibility.Visible;
                tbName.Width = 225;
                tbName.Text = objName;
            }

            // The green brush is only set for rows without a message. If assigning the percentage
            // throws, the bar is shown half full.
            try
            {
                if (string.IsNullOrEmpty(_listItem.Message))
                    prbProgress.Foreground = new SolidColorBrush(Colors.Green);
                prbProgress.Value = _listItem.Precentage;
            }
            catch//exception
            {
                prbProgress.Value = 50;
            }
            tbCompleted.Visibility = Visibility.Visible;
            tbCompleted.Text = (int)_listItem.Precentage + "%";

            tbSpeed.Text = _listItem.Speed;
            tbSpeed.ToolTip = "Speed: " + tbSpeed.Text;
            
            // Stamps the current local time on every LoadData call, so the shown time is when the
            // row was last drawn.
            DateTime dateValue = DateTime.Now;
            tbCreateTime.Text = string.Format("{0:yyyy/MM/dd HH:mm:ss}", dateValue);

            tbRemainingTime.Visibility = Visibility.Visible;
            string time = TALRORO.DriveMapping.Code.StringUtil.FormatedTime(_listItem.RemainingTime);
            // An unfinished item never shows zero time remaining: at 99% with a RemainingTime
            // formatted as 00:00:00, the row shows 00:00:01.
            if (_listItem.Precentage < 100 && time == "00:00:00")
                time = "00:00:01";
            tbRemainingTime.Text = "Left: " + time;

            if (!string.IsNullOrEmpty(_listItem.Message))
                tbErrMsg.Text = _listItem.Message;//message

            // An error hides the remaining time and the percentage and shows the status image. For
            // Move, the bar is not turned red and no error icon is loaded, so imgCompleted keeps
            // whatever source it already had.
            if (!string.IsNullOrEmpty(_listItem.Message))
            {
                DoneUIChange();
                if (_listItem.Action != TransferAction.Move)
                {
                    prbProgress.Foreground = new SolidColorBrush(Colors.Red);
                    imgCompleted.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/error.png", UriKind.Relative));
                }
            }
            else
                imgCompleted.Visibility = Visibility.Hidden;
            // A finished item gets the finish icon only when there is no message, so an error
            // takes precedence.
            if (_listItem.Precentage >= 100 && string.IsNullOrEmpty(_listItem.Message))
            {
                DoneUIChange();
                imgCompleted.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/finish.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// Used by both the error and the finished paths to hide the progress text so the status
        /// image takes its place.
        /// </summary>
        private void DoneUIChange()
        {
            tbRemainingTime.Visibility = Visibility.Hidden;
            tbCompleted.Visibility = Visibility.Hidden;
            imgCompleted.Visibility = Visibility.Visible;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
            }
            catch (Exception ee)
            {
                LogUtil.LogError("Catch in DataItems.LoadData " + ee.Message + "----" + ee.StackTrace);
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends a stop request keyed by this item's ID through MainWindow's client; any
                // failure is shown in a message box with its stack trace.
                _notifyClient.SendMessage<StopTransfer>(new StopTransfer() { TransferItemID = _listItem.TransferItemID, TransStopAct = StopAction.Stop });
                MessageBox.Show("Stop upload test.");
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message + "----" + ee.StackTrace);
            }
        }

        private void tbErrMsg_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Needs both error text and an owner window before showing the message in a
            // CustomMsgBox.
            if (!string.IsNullOrEmpty(tbErrMsg.Text) && _editedTransferWindow != null)         
                CustomMsgBox.Show(tbErrMsg.Text, _editedTransferWindow);
        }
    }
}
