/*
 * Collects the settings for publishing a folder or a single file and hands them back in
 * shareListDetail, with bCreate set once OK passes validation. The constructor stores the path and
 * mode and sets the title. On Loaded the form is filled with defaults, and the local share list
 * for the current customer is refreshed while a loading overlay shows. Button_OK_Click runs
 * ValidateInput, whose checks include ValidFileName and a duplicate-name lookup, then fills every
 * ShareListDetail field and closes. Closing without OK or Cancel only hides the window, so its
 * public fields stay readable.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Navigation;

namespace TALRORO.DriveMapping.MainUI
{

    /// <summary>
    /// PublishFolderWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PublishFolderWindow : WindowBase
    {
        /// <summary>
        /// Its fields are set only in Button_OK_Click, just before bCreate becomes true.
        /// </summary>
        public ShareListDetail shareListDetail;
        /// <summary>
        /// True for a folder, false for a single file; decides the title, labels, suggested name
        /// and the ObjPath written on OK.
        /// </summary>
        private bool _bFolder = true;
        private string _path;

        public bool bCreate;

        public PublishFolderWindow(string path, bool bFolder)
        {
            _bFolder = bFolder;
            _closeWindow = false;
            (_enableMin) = false;
            (_bSupportResizeWindow) = false;
            // Created here so the field is not null for a caller even when OK is never pressed.
            shareListDetail = new ShareListDetail();

            InitializeComponent();

            _path = path;

            if (_bFolder)
            {
                SetCurrentTitle("Publish Folder");
            }
            else
            {
                SetCurrentTitle("Publish File");
            }

            // Filling the form and refreshing the share list wait until the window has loaded.
            this.Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (!_bFolder)
                {
                    publishPathNoticeLabel.Content = "File Path:";
                    describleTextBlock.Text = "Publish the file and create a static URL. Anyone with the URL can access the file without logging in.";
                }

                publishPathLabel.Content = _path;
                var name = WebDAVProxyCore.Util.Utility.GetThisName(_path);
                // For a file, the suggested name and the shown path get "Publish" appended:
                // whatever GetThisName returns for _path, say N, becomes NPublish.
                if (!_bFolder)
                {
                    name = name + "Publish";
                    publishPathLabel.Content = _path + "Publish";
                }

                TextBox_PublishName.Text = name;
                TextBox_PublishDescription.Text = name;
                // Index 1 is the default, which Button_OK_Click maps to permissionID 3.
                ComboBox_Permission.SelectedIndex = 1;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }

            // A separate try, so a failure while filling the form still lets the share list
            // refresh.
            try
            {
                ShowLoading("Loading...");
                // The completion callback ignores the result and only hides the overlay shown
                // above.
                AsyncUI.AsyncRun(() =>
                {
                    RefreshShareList();

                    return true;
                }, (res) => { HideLoading(); });
            }

            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }

        }

        private void RefreshShareList()
        {
            // Uses the same share writer that IsSameShareName queries in ValidateInput, keyed by
            // the logged-in customer's ID.
            WebDAV.SQLiteClient.DBShareFileWriterHelper.InstanceShareFileWriter.RefreshShareList(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
        }

        private void Button_OK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!ValidateInput())
            {
                return;
            }

            shareListDetail.ShareName = TextBox_PublishName.Text;
            shareListDetail.SharePassword = "";
            shareListDetail.ShareDescr = TextBox_PublishDescription.Text;
            // Marks the share as open to everyone; SelectShareWindow leaves shares with this value
            // out of its list.
            shareListDetail.toUsers = "ALL_MEMBERS";
            shareListDetail.Filters = "";
            // Maps the combo index to a permission ID: 0 to 2, 1 to 3, 2 to 4 and 3 to 5.
            // SelectShareWindow.GetPermissionName labels these IDs from "view list only" up to
            // "comment and rate". Any other index leaves permissionID unchanged.
            switch (ComboBox_Permission.SelectedIndex)
            {
                case 0:
                    shareListDetail.permissionID = 2;
                    break;
                case 1:
                    shareListDetail.permissionID = 3;
                    break;
                case 2:
                    shareListDetail.permissionID = 4;
                    break;
                case 3:
                    shareListDetail.permissionID = 5;
                    break;
            }
            shareListDetail.ShareChgNotification = 0;
            shareListDetail.ExpirationDate = "";
            shareListDetail.SaveAccessLog = "false";
            shareListDetail.DisableComment = "0";
            shareListDetail.ReShare = 0;
            shareListDetail.ShareID = 0;
            shareListDetail.searchAble = "N";
            shareListDetail.catID = -1;
            shareListDetail.subCatID = -1;
            shareListDetail.priceperfile = 0;

            // A file is published under \My Share\ with the same Publish suffix shown on load; a
            // folder uses the path in publishPathLabel, which Loaded set to _path.
            if (!_bFolder)
            {
                var name = WebDAVProxyCore.Util.Utility.GetThisName(_path);
                shareListDetail.ObjPath = @"\My Share\" + name + "Publish";
            }
            else
            {
                shareListDetail.ObjPath = publishPathLabel.Content?.ToString();
            }

            // bCreate tells the caller that shareListDetail is complete; _closeWindow lets
            // OnClosing really close instead of hiding.
            bCreate = true;
            _closeWindow = true;
            Close();
        }

        private void Button_Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _closeWindow = true;
            Close();
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, which is reported in a message
        /// box. The order is: both fields present, name at most 128 characters, a valid file name,
        /// a name not already used for this path and customer, and the agreement box ticked.
        /// </summary>
        bool ValidateInput()
        {
            if ((string.IsNullOrWhiteSpace(TextBox_PublishName.Text)))
            {
                TALRORO.DriveMapping.Control.CustomMsgBox.Show("Publish Name field is required.",this);
                return false;
            }

            if ((string.IsNullOrWhiteSpace(TextBox_PublishDescription.Text)))
            {
                TALRORO.DriveMapping.Control.CustomMsgBox.Show("Publish Description field is required.",this);
                return false;
            }

            const int publishNameMaxLength = 128;

            if (TextBox_PublishName.Text.Length > publishNameMaxLength)
            {
                string msg = string.Format("A publish name can not have more than {0} characters.",
                    publishNameMaxLength);
                TALRORO.DriveMapping.Control.CustomMsgBox.Show(msg, this);
                return false;
            }

            if (!ValidFileName(TextBox_PublishName.Text))
            {
                TALRORO.DriveMapping.Control.CustomMsgBox.Show("Publish name cannot be blank and cannot contain characters such as: / \\ : \" ' * ? > < . The first character cannot be \".\".", this);
                return false;
            }
            
            if(WebDAV.SQLiteClient.DBShareFileWriterHelper.InstanceShareFileWriter.IsSameShareName(TextBox_PublishName.Text, _path, Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID))
            {
                TALRORO.DriveMapping.Control.CustomMsgBox.Show("The publish name \""+ TextBox_PublishName.Text + "\" has been used. Please use a different name.", this);
                return false;
            }

            // IsChecked is nullable, and null counts as not agreed.
            if ((!CheckBox_Agree.IsChecked.HasValue || !CheckBox_Agree.IsChecked.Value))
            {
                TALRORO.DriveMapping.Control.CustomMsgBox.Show("Please read the Membership Agreement and check \"Yes, I agree\"!", this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects null, empty, a leading dot and any character from Path.GetInvalidFileNameChars;
        /// for example ".data" and "a/b" fail while "Reports" passes.
        /// </summary>
        public bool ValidFileName(string strName) //验证文件名
        {
            if (string.IsNullOrEmpty(strName) || strName.StartsWith("."))
            {
                return false;
            }

            if (strName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns focus to the owner and clears the title before the base handler runs. Unless OK
        /// or Cancel set _closeWindow, the close is cancelled and the window is only hidden, so
        /// this instance and its results stay usable.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (Owner != null)
            {
                Owner.Activate();
            }

            Title = "";
            base.OnClosing(e);

            if (!_closeWindow)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the link with its default handler; Handled
                // is set only after the start succeeds, and any error is only logged.
                var psi = new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                };
                Process.Start(psi);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }
    }
}
