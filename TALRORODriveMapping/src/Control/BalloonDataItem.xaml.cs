/*
 * Renders one transfer entry as a compact balloon row. The constructor stores the TransferItem and
 * fills every text block, icon and the progress bar through LoadData, which runs again when the
 * control is loaded. The stop button sends a StopTransfer request for the item's ID through the
 * notify client held by MainWindow. Clicking the grid asks the main window to show the full
 * transfer list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using DataContract.Command;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// BalloonDataItem.xaml 的交互逻辑
    /// </summary>
    public partial class BalloonDataItem : UserControl
    {
        /// <summary>
        /// The transfer being shown; LoadData reads every value from it, so it must be non-null
        /// before the constructor calls LoadData.
        /// </summary>
        public TransferItem _listItem = null;
        /// <summary>
        /// Read from MainWindow on each access instead of being stored, so a click uses whatever
        /// client MainWindow holds at that moment.
        /// </summary>
        private DataContract.NotifyClient _notifyClient => MainWindow.notifyClient;

        public BalloonDataItem(TransferItem listitem)
        {
            _listItem = listitem;
            InitializeComponent();

            LoadData();
        }

        public void LoadData()
        {
            tbID.Text = _listItem.TransferItemID;
            string objName = "";
            // With no name supplied, the text after the last '/' becomes the name: for
            // "/a/b/file.txt" startIndex is 4 and len is 13, so Substring(5, 8) gives "file.txt".
            // With no '/', LastIndexOf returns -1 and the whole path is used.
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
            tbName.ToolTip = "File name: " + objName;
            tbPath.Text = _listItem.ObjPath;
            tbPath.ToolTip = "File path:" + tbPath.Text;
            // Only uploads and downloads show a size, and an ObjSize of -1 is shown as Unknown;
            // any other action leaves tbSize empty, which drives the layout choice below.
            if (_listItem.Action == TransferAction.Upload
                || _listItem.Action == TransferAction.Download)
            {
                if (_listItem.ObjSize != -1)
                {
                    tbSize.Text = string.Format("({0})", TALRORO.Common.Util.StringUtil.FormatSize(_listItem.ObjSize,"B"));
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
            tbAction.Text = _listItem.Action.ToString();
            imgAction.ToolTip = _listItem.Action.ToString();
            // Each listed action gets its own icon; any other value leaves Source null, which the
            // layout step reads as having no icon.
            if (_listItem.Action == TransferAction.Upload)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/upload.png", UriKind.Relative));
            else if (_listItem.Action == TransferAction.Download)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/download.png", UriKind.Relative));
            else if (_listItem.Action == TransferAction.Delete)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/delete.png", UriKind.Relative));
            else if (_listItem.Action == TransferAction.Copy)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/copy.png", UriKind.Relative));
            else if (_listItem.Action == TransferAction.Move)
                imgAction.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/move.png", UriKind.Relative));
            else
                imgAction.Source = null;

            // Widens the name column as columns drop out: 235 with neither size nor icon, 215 with
            // an icon but no size, and 150 when the size is shown.
            if (string.IsNullOrEmpty(tbSize.Text) && (imgAction.Source == null))
            {
                tbSize.Visibility = Visibility.Hidden;
                imgAction.Visibility = Visibility.Hidden;
                tbName.Width = 235;
                tbName.Text = objName;
            }
            else if (string.IsNullOrEmpty(tbSize.Text))
            {
                tbSize.Visibility = Visibility.Hidden;
                tbName.Width = 215;
                tbName.Text = objName;
            }
            else
            {
                tbSize.Visibility = Visibility.Visible;
                imgAction.Visibility = Visibility.Visible;
                tbName.Width = 150;
                tbName.Text = objName;
            }

            if (string.IsNullOrEmpty(_listItem.Message))
            {
                prbProgress.Foreground = new SolidColorBrush(Colors.Green);
            }
            // If assigning the percentage to the progress bar throws, the bar is shown half full
            // and the rest of the row is still drawn.
            try
            {
                prbProgress.Value = _listItem.Precentage;
            }
            catch
            {
                prbProgress.Value = 50;
            }
            tbSpeed.Text = _listItem.Speed;
            tbSpeed.ToolTip = "Speed: " + tbSpeed.Text;

            // The cast truncates, so 99.9 reads as 99% and the label shows 100% only once the
            // value reaches 100.
            tbCompleted.Text = (int)_listItem.Precentage + "%";

            // tbErrMsg is only overwritten when a message exists, so text left by an earlier
            // LoadData call stays and keeps the row in its error state.
            if (!string.IsNullOrEmpty(_listItem.Message))
                tbErrMsg.Text = _listItem.Message;//message

            if (!string.IsNullOrEmpty(tbErrMsg.Text))
            {
                tbSpeed.Visibility = Visibility.Hidden;
                imgCompleted.Visibility = Visibility.Visible;
                prbProgress.Foreground = new SolidColorBrush(Colors.Red);
                imgCompleted.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/error.png", UriKind.Relative));

            }
            else
                imgCompleted.Visibility = Visibility.Hidden;
            // Completion shows the finish icon only without error text, so an error takes
            // precedence over a finished transfer.
            if (_listItem.Precentage >= 100 && string.IsNullOrEmpty(tbErrMsg.Text))
            {
                tbSpeed.Visibility = Visibility.Hidden;
                imgCompleted.Visibility = Visibility.Visible;
                imgCompleted.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/transferlist/finish.png", UriKind.Relative));
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reloads when the row is attached to the visual tree, in addition to the
            // constructor's call, so it shows the item's current values.
            LoadData();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Asks the other end of the notify client to stop this transfer by ID. Any
                // exception, including one from a null client, is shown to the user with its stack
                // trace.
                _notifyClient.SendMessage<StopTransfer>(new StopTransfer() { TransferItemID = _listItem.TransferItemID, TransStopAct= StopAction.Stop});
                MessageBox.Show("Stop upload test.");
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message + "----" + ee.StackTrace);
            }
        }
        
        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MainWindow._mainW.ShowTransferListCommand();
        }
    }
}
