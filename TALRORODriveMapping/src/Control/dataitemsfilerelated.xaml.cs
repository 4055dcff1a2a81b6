/*
 * Renders one TransferItem as a row in a transfer list. LoadData is called once from the
 * constructor and reads the item to build the row: it derives a display name, picks an action
 * icon, sizes the name column according to which side columns are empty, and fills in progress,
 * speed and remaining time. A non-empty Message switches the row to its finished look through
 * DoneUIChange and picks an alert, finish or error icon by action. The stop button sends a
 * StopTransfer message for the item's id through the main window's shared notify client. Clicking
 * the error text opens the full message over the owning window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TALRORO.DriveMapping.Code;
using DataContract;

using DataContract.Command;
using TALRORO.DriveMapping.Monitor;

namespace TALRORO.DriveMapping.Control
{
	public partial class DataItemsFileRelated : DataItems
	{
		/// <summary>
		/// Owner window for the full-message box; when it is null, clicking the error text does
		/// nothing.
		/// </summary>
		EditedTransferWindow _editedTransferWindow;

		/// <summary>
		/// Read from MainWindow on every access, so the row uses whatever client the main window
		/// holds at that moment.
		/// </summary>
		DataContract.NotifyClient _notifyClient => MainWindow.notifyClient;

		public DataItemsFileRelated(TransferItem listitem, EditedTransferWindow window)
		{
			this._editedTransferWindow = window;
			this._listItem = listitem;
			// _listItem must be set before LoadData, which reads it throughout, and
			// InitializeComponent must run first because LoadData writes to the named controls.
			this.InitializeComponent();
			this.LoadData();
		}

		public override void LoadData()
		{
			string filename = "";
			if (string.IsNullOrEmpty(this._listItem.ObjName))
			{
				// Without an explicit name, the display name is the text after the last '/'. For
				// "/a/b/c.txt", LastIndexOf gives 4 and length 10, so Substring(5, 5) yields
				// "c.txt". A path with no '/' gives index -1 and keeps the whole path.
				int index = this._listItem.ObjPath.LastIndexOf('/');
				int length = this._listItem.ObjPath.Length;
				filename = this._listItem.ObjPath.Substring(index + 1, length - index - 1);
			}
			else
			{
				filename = this._listItem.ObjName;
			}

			this.tbName.ToolTip = "File path: " + this._listItem.ObjPath;
			if (_listItem.Action == TransferAction.Upload || _listItem.Action == TransferAction.Download)
			{
				// A size of -1 is shown as "(Unknown)"; any other value is formatted in bytes
				// through StringUtil.FormatSize.
				if (this._listItem.ObjSize != -1)
				{
					tbSize.Text = string.Format("({0})", StringUtil.FormatSize(this._listItem.ObjSize, "B"));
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
				// Actions other than plain upload and download show no size, and that empty text
				// drives the layout cases below.
				tbSize.Text = "";
			}

			imgAction.ToolTip = this._listItem.Action.ToString();
			// Resume actions share the alert icon and completed delete, copy and move share the
			// finish icon; any other action leaves the icon empty.
			if (_listItem.Action == TransferAction.Upload)
			{
				this.imgAction.Source = new BitmapImage(new Uri("/Resources/transferlist/upload.png", UriKind.Relative));
			}							   
			else if (_listItem.Action == TransferAction.Download)
			{							   
				this.imgAction.Source = new BitmapImage(new Uri("/Resources/transferlist/download.png", UriKind.Relative));
			}							   
			else if (_listItem.Action == TransferAction.Delete)
			{							   
				this.imgAction.Source = new BitmapImage(new Uri("/Resources/transferlist/delete.png", UriKind.Relative));
			}							   
			else if (_listItem.Action == TransferAction.Copy)
			{
				this.imgAction.Source = new BitmapImage(new Uri("/Resources/transferlist/copy.png", UriKind.Relative));
			}
			else if (_listItem.Action == TransferAction.Move)
			{
				this.imgAction.Source = new BitmapImage(new Uri("/Resources/transferlist/move.png", UriKind.Relative));
			}							   
			else if (_listItem.Action == TransferAction.UploadResume ||
					 _listItem.Action == TransferAction.DownloadResume ||
					 _listItem.Action == TransferAction.ClearResume)
			{
				this.imgAction.Source = new BitmapImage(new Uri("/Resources/transferlist/alert.png", UriKind.Relative));
			}
			else if (_listItem.Action == TransferAction.DeleteComplete ||
					 _listItem.Action == TransferAction.CopyComplete ||
					 _listItem.Action == TransferAction.MoveComplete)
			{
				this.imgAction.Source = new BitmapImage(new Uri("/Resources/transferlist/finish.png", UriKind.Relative));
			}
			else
			{
				imgAction.Source = null;
			}

			// Layout cases run from fewest to most visible side columns. With size, icon and speed
			// all empty the name is 425 wide; without size and icon it is 335; without size only
			// it is 310; otherwise it is 225 and all columns are shown.
			if (string.IsNullOrEmpty(tbSize.Text) && imgAction.Source == null && string.IsNullOrEmpty(tbSpeed.Text))
			{
				tbSpeed.Visibility = Visibility.Hidden;
				imgAction.Visibility = Visibility.Hidden;
				tbSize.Visibility = Visibility.Hidden;
				tbName.Width = 425;
				tbName.Text = filename;
			}
			else if (string.IsNullOrEmpty(tbSize.Text) && imgAction.Source == null)
			{
				tbSize.Visibility = Visibility.Hidden;
				imgAction.Visibility = Visibility.Hidden;
				tbName.Width = 335;
				tbName.Text = filename;
			}
			else if (string.IsNullOrEmpty(tbSize.Text))
			{
				tbSize.Visibility = Visibility.Hidden;
				tbName.Width = 310;
				tbName.Text = filename;
			}
			else
			{
				tbSpeed.Visibility = Visibility.Visible;
				imgAction.Visibility = Visibility.Visible;
				tbSize.Visibility = Visibility.Visible;
				tbName.Width = 225;
				tbName.Text = filename;
			}

			try
			{
				// Green is set here only when there is no message; rows with a message get their
				// colour further down. If assigning the value throws, the bar falls back to 50.
				if (string.IsNullOrEmpty(_listItem.Message))
				{
					this.prbProgress.Foreground = new SolidColorBrush(Colors.Green);
				}
				this.prbProgress.Value = _listItem.Precentage;
			}
			catch
			{
				this.prbProgress.Value = 50;
			}
			this.tbCompleted.Visibility = Visibility.Visible;
			// The percentage is truncated, not rounded, so 99.9 shows as "99%".
			this.tbCompleted.Text = ((int)(_listItem.Precentage)).ToString() + "%";
			this.tbSpeed.Text = _listItem.Speed;
			this.tbSpeed.ToolTip = "Speed: " + tbSpeed.Text;
			// The time column shows when this row was built, not a time taken from the item.
			this.tbCreateTime.Text = string.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);

			this.tbRemainingTime.Visibility = Visibility.Visible;
			var ts = StringUtil.FormatedTime(_listItem.RemainingTime);
			// An unfinished transfer never shows zero time left: a formatted "00:00:00" below 100
			// percent is raised to "00:00:01".
			if ((_listItem.Precentage < 100) && (ts == "00:00:00"))
			{
				ts = "00:00:01";
			}
			this.tbRemainingTime.Text = "Left: " + ts;

			// Any message puts the row in its done layout. For RetryAuthorize that is all that
			// happens, and the error text and completed icon stay unset.
			if (!string.IsNullOrEmpty(this._listItem.Message))
			{
				this.DoneUIChange();
				if (_listItem.Action != TransferAction.RetryAuthorize)
				{
				    // The message passes through StringUtil.SubString with a limit of 100 for
				    // display; tbErrMsg_MouseLeftButtonDown still shows the full text.
				    this.tbErrMsg.Text = StringUtil.SubString(this._listItem.Message, 100);
				    if (_listItem.Action == TransferAction.DownloadResume ||
								 _listItem.Action == TransferAction.UploadResume ||
								 _listItem.Action == TransferAction.ClearResume)
					{
						this.prbProgress.Foreground = new SolidColorBrush(Colors.Black);
						this.imgCompleted.Source = new BitmapImage(new Uri("/Resources/transferlist/alert.png", UriKind.Relative));
					}
					else if (_listItem.Action == TransferAction.CopyComplete ||
							 _listItem.Action == TransferAction.MoveComplete ||
							 _listItem.Action == TransferAction.DeleteComplete)
					{
						this.prbProgress.Foreground = new SolidColorBrush(Colors.Green);
						this.imgCompleted.Source = new BitmapImage(new Uri("/Resources/transferlist/finish.png", UriKind.Relative));
					}
					else
					{
						this.prbProgress.Foreground = new SolidColorBrush(Colors.Red);
						this.imgCompleted.Source = new BitmapImage(new Uri("/Resources/transferlist/error.png", UriKind.Relative));
					}
				}
			}
			else
			{
				this.imgCompleted.Visibility = Visibility.Hidden;
			}

			// Reaching 100 percent with no message counts as success. It swaps the progress text
			// for the finish icon and makes imgCompleted visible again after the hide above.
			if(_listItem.Precentage >= 100 && string.IsNullOrEmpty(this._listItem.Message))
			{
				this.DoneUIChange();
				this.imgCompleted.Source = new BitmapImage(new Uri("/Resources/transferlist/finish.png", UriKind.Relative));
			}
		 }

		/// <summary>
		/// Replaces the percentage and remaining time with the completed icon; each caller sets the
		/// icon source itself.
		/// </summary>
		private void DoneUIChange()
		{
			this.tbRemainingTime.Visibility = Visibility.Hidden;
			this.tbCompleted.Visibility = Visibility.Hidden;
			this.imgCompleted.Visibility = Visibility.Visible;
		}

		private void btnStop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Requests a stop for the transfer with this row's id. Any exception from sending
				// is shown in a message box with its stack trace instead of being rethrown.
				this._notifyClient.SendMessage<StopTransfer>(new StopTransfer
				{
					TransferItemID = this._listItem.TransferItemID,
					TransStopAct = StopAction.Stop
				});
				MessageBox.Show("Stop upload test.");
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + "----" + ex.StackTrace);
			}
		}

        private void tbErrMsg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (	!String.IsNullOrEmpty(this._listItem.Message)
				&&	this._editedTransferWindow != null)
			{
				CustomMsgBox.Show(this._listItem.Message, this._editedTransferWindow);
			}
		}
	}
}
