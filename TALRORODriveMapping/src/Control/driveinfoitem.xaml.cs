/*
 * Shows one mapped drive as its letter and cloud path, and offers open, repair and disconnect
 * actions for it. Repair and disconnect both ask for confirmation, rescan the mapped WebDAV drives
 * through WindowsWebDAV, and match this item's letter regardless of case. Results go back to the
 * owner through the repairFinish and finish delegates, which the owner assigns. Disconnect runs
 * the uninstall through AsyncUI.AsyncRun and reports success or failure from its callback, and the
 * image handlers reuse the button handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Diagnostics;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Code.WebDAV.Windows;
using TALRORO.DriveMapping.Code.Delegate;
using TALRORO.DriveMapping.Code;
using AsyncUI = TALRORO.Common.Util.AsyncUI;

namespace TALRORO.DriveMapping.Control
{
	public partial class DriveInfoItem : UserControl
	{
		/// <summary>
		/// Drive letter without the colon; the colon is added only for display.
		/// </summary>
		string _drive;
        public string _cloudPath;

        /// <summary>
        /// Receives this item and a ready-to-show message after a disconnect attempt, or when no
        /// scanned drive has this letter.
        /// </summary>
        public FinishDiconnectDelegate finish;
		/// <summary>
		/// Receives the matching scanned DirInfo, or null when no mapped drive has this letter.
		/// </summary>
		public FinishRepairDelegate repairFinish;

		public DriveInfoItem(string drive,string cloudpath)
		{
			this._drive = drive;
		    this._cloudPath = cloudpath;
            this.InitializeComponent();

			this.initUI();		
		}
		private void initUI()
		{
			this.tbDrive.Text = this._drive + ":";
			this.tbDrive.ToolTip = string.Format("Click to open {0}: drive",this._drive);
		    this.tbMappedPath.Text = this._cloudPath;
		    this.tbMappedPath.ToolTip = "Cloud Path: " + this.tbMappedPath.Text;
		}

		private void tbDrive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// tbDrive.Text is the letter plus a colon, such as "Z:", and Process.Start hands that
			// to the shell to open the drive.
			Process.Start(tbDrive.Text);
		}

		private void btnRepair_Click(object sender, RoutedEventArgs e)
		{
			bool result = false;
			// The nullable result's Value is read directly, and only a yes answer starts the scan.
			if (CustomMsgBox.ShowYesOrNo(string.Format(ResManager.GetResString("DriveRepairAskMsg"),this._drive), MainWindow._mainW, "Repair", "Cancel").Value)
			{
				IWebDAV webDav = new WindowsWebDAV();
				List<DirInfo> drives = webDav.ScanDrive();
				foreach (DirInfo dirinfo in drives)
				{
					if (string.Compare(this._drive, dirinfo.driveLetter, true) == 0)
					{
						result = true;
						repairFinish(this, dirinfo);
						break;
					}
				}

				if (!result)
				{
					repairFinish(this, null);
				}
			}			
		}

		private void btnDisconnect_Click(object sender, RoutedEventArgs e)
		{
			bool found = false;
			if (CustomMsgBox.ShowYesOrNo(string.Format(ResManager.GetResString("DriveDisconnectMsg"),this._drive),MainWindow._mainW,"","").Value)
			{
				IWebDAV webDav = new WindowsWebDAV();

				List<DirInfo> dirs = webDav.ScanDrive();
				foreach (DirInfo drive in dirs)
				{
					if (String.Compare(this._drive, drive.driveLetter, true) == 0)
					{
						found = true;
                        // The uninstall runs after pointing webDav at the matched drive's URL. The
                        // callback picks the success or failure text and does nothing when finish
                        // is unset.
                        AsyncUI.AsyncRun<bool>(() =>
                        {
                            webDav.SetupWebDAVURL(drive.driveURL);
                            return webDav.Uninstall();
                        }, result => {
                            if (result)
                            {
                                if (finish != null)
                                {
                                    finish(this, string.Format(ResManager.GetResString("DriveDisconnectSuccessMsg"), drive.driveLetter));
                                }
                            }
                            else
                            {
                                if (finish != null)
                                {
                                    finish(this, string.Format(ResManager.GetResString("DriveDisconnectFailedMsg"), drive.driveLetter));
                                }
                            }
                                
                            
                        });
						// The loop stops at the first match, so only one uninstall starts; found
						// is set right away, before the background work completes.
						break;
					}
				}

				// With no matching drive, the DriveDisconnectByYourself message is reported with
				// this item's letter.
				if (!found)
				{
					finish(this, string.Format(ResManager.GetResString("DriveDisconnectByYourself"), this._drive));
				}
			}
		}
		private void imgDisconnect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Sender and event arguments are passed as null, which the handler does not read.
			this.btnDisconnect_Click(null, null);
		}
		private void imgRepair_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this.btnRepair_Click(null,null);
		}

	}
}
