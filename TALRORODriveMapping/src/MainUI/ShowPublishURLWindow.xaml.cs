/*
 * Dialog that shows the publish URLs for one cloud path. The constructor builds a list of at most
 * one PublishItem from the publish record in the local share database. Its regular URL comes from
 * the user name and any all-members share covering the path. Its safe URL uses share and object
 * ids from the local database or, failing that, a blocking server request. The toggle switches the
 * shown DisplayURL between the two forms, and Copy writes every item in the chosen format to the
 * clipboard.
 */
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WebDAV.SQLiteClient;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Util;

namespace TALRORO.DriveMapping.MainUI
{
    public partial class ShowPublishURLWindow : WindowBase
    {
        private string _path;
        private List<PublishItem> _publishList;
        /// <summary>
        /// Starts true because LoadPublishList sets DisplayURL to the regular URL; Copy and the
        /// toggle read it to pick the URL.
        /// </summary>
        private bool _showingRegularURL = true;
        private bool _bFolder = true;

        #region Initialization

        public ShowPublishURLWindow(string path, bool bFolder)
        {
            // With _closeWindow false, OnClosing hides the window instead of closing it.
            _closeWindow = false;
            _enableMin = false;
            _bFolder = bFolder;
            _bSupportResizeWindow = false;
            _path = path;
            InitializeComponent();
            // Index 0 is the plain URL format in FormatURL.
            ComboBox_Format.SelectedIndex = 0;
            GridViewColumn_FileName.Header = _bFolder ? "Folder Name" : "File Name";
            // Runs in the constructor, so any server request for ids must answer before the window
            // can appear.
            LoadPublishList();
        }

        #endregion

        #region Methods

        private void LoadPublishList()
        {
            _publishList = new List<PublishItem>();
            var shareFile = DBShareFileWriterHelper.InstanceShareFileWriter.GetPublish(_path, Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
            // With no publish record the list stays empty, and Copy reports that there is nothing
            // to copy.
            if (shareFile != null)
            {
                string fileName = Utility.GetThisName(_path);
                // GETPUBLISH_LINKURL_FOLDER is passed, so the share name argument is not used and
                // the relative part comes from the matching shares.
                string regularURL = GetPublishRegualrURL(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username, _path, _bFolder, COPYDATASTRUCT_TYPE_OF_DATA.GETPUBLISH_LINKURL_FOLDER, shareFile.ShareName);
                string safeURL = GetPublishSafeURL(_path, _bFolder);

                _publishList.Add(new PublishItem
                {
                    FileName = fileName,
                    RegularURL = regularURL,
                    SafeURL = safeURL,
                    DisplayURL = regularURL,
                    ShareDetail = shareFile,
                    IsFolder = _bFolder
                });
            }
            ListView_Publish.ItemsSource = _publishList;
        }

        private bool IsFolderPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // Decides by extension alone: "C:\docs" counts as a folder, while a folder named
            // "v1.2" counts as a file.
            return string.IsNullOrEmpty(System.IO.Path.GetExtension(path));
        }

        private ObjItemBase GetFolderDetail(string path)
        {
            // The local database is tried first; the server is asked only when it has no usable
            // item.
            var result = new DBUtil(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID).GetObjItemByPathSync(path);
            if (result != null && result.Result && result.ObjValue != null)
            {
                return result.ObjValue;
            }

            var apiResult = APIGetFolderDetailSync(path);
            if (apiResult != null && apiResult.Result)
            {
                return apiResult.ObjValue;
            }
            return null;
        }

        private ObjItemBase GetFileDetail(string path)
        {
            var result = new DBUtil(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID).GetObjItemByPathSync(path);
            if (result != null && result.Result && result.ObjValue != null)
            {
                return result.ObjValue;
            }

            var apiResult = APIGetFileDetailSync(path);
            if (apiResult != null && apiResult.Result)
            {
                return apiResult.ObjValue;
            }
            return null;
        }

        private TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<ObjItemBase> APIGetFolderDetailSync(string path)
        {
            var result = new TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<ObjItemBase>();
            using (var mre = new ManualResetEvent(false))
            {
                var api = new APIGetFolderDetail(path);
                // The callback stores the result and signals the event. WaitOne has no timeout, so
                // the method returns only after the server call reports back.
                api.ActionCallback = re =>
                {
                    result = re;
                    mre.Set();
                };
                api.SendRequestToServer();
                mre.WaitOne();
            }
            return result;
        }

        private TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<ObjItemBase> APIGetFileDetailSync(string path)
        {
            var result = new TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<ObjItemBase>();
            using (var mre = new ManualResetEvent(false))
            {
                var api = new APIGetFileDetail(path);
                api.ActionCallback = re =>
                {
                    result = re;
                    mre.Set();
                };
                api.SendRequestToServer();
                mre.WaitOne();
            }
            return result;
        }

         /// <summary>
         /// Builds ".../file/df.aspx/publish/{user}" plus a slash-separated share-relative path.
         /// Shares are scanned without stopping, so the last all-members share that
         /// FindPathNoCaseModern reports as covering path decides. Example: a path equal to a
         /// share's ObjPath with ShareName "proj" gives ".../publish/{user}/proj".
         /// </summary>
         private string GetPublishRegualrURL(string userName, string path, bool bFolder, TALRORO.Common.Util.COPYDATASTRUCT_TYPE_OF_DATA type, string shareName)
        {
            string relativePath = "";
            var shareList = DBShareFileWriterHelper.InstanceShareFileWriter.GetShareList(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
            foreach (var share in shareList)
            {
                if (string.Compare(share.Users, "ALL_MEMBERS", true) == 0 && DBShareFileWriterHelper.InstanceShareFileWriter.FindPathNoCaseModern(path, share.ObjPath))
                {
                    if (string.Compare(path, share.ObjPath, true) == 0)
                    {
                        relativePath = share.ShareName;
                    }
                    else
                    {
                        // Below the share root, the share name is joined with the rest of the
                        // path; backslashes then become slashes.
                        relativePath = Utility.CombinePath(share.ShareName, Utility.SubPath(path,share.ObjPath));
                    }
                    relativePath = relativePath.Replace("\\", "/");
                }
            }

            if (type == TALRORO.Common.Util.COPYDATASTRUCT_TYPE_OF_DATA.GETPUBLISH_HOSTURL)
            {
                relativePath = shareName;
            }

            // With no matching share, the URL ends at the user name.
            if (!string.IsNullOrEmpty(relativePath))
            {
                if (!relativePath.StartsWith("/"))
                {
                    relativePath = "/" + relativePath;
                }
            }
            return $"{TALRORO.DriveMapping.Code.APIUtil.api_host}/file/df.aspx/publish/{userName}{relativePath}";
        }

        /// <summary>
        /// Produces one of three forms. A folder that is itself a share gives
        /// "/folder/p{shareID}.aspx", another folder gives "/folder/p{shareID}/0{objID}.aspx", and
        /// a file gives "/file/df.aspx/shareID{shareID}/fileID{objID}/{objID}{ext}". shareID stays
        /// 0 when no all-members share covers the path.
        /// </summary>
        private string GetPublishSafeURL(string path, bool bFolder)
        {
            long shareID = 0;
            string api_host = TALRORO.DriveMapping.Code.APIUtil.api_host;
            long objID = 0;
            string retUrl = "";
            bool isShare = false;

            var shareList = DBShareFileWriterHelper.InstanceShareFileWriter.GetShareList(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
            foreach (var share in shareList)
            {
                if (string.Compare(share.Users, "ALL_MEMBERS", true) == 0 && DBShareFileWriterHelper.InstanceShareFileWriter.FindPathNoCaseModern(path, share.ObjPath))
                {
                    // shareID follows the last covering share, but an exact match on the share
                    // root stops the loop at once.
                    shareID = share.ShareID;
                    if (string.Compare(path, share.ObjPath, true) == 0)
                    {
                        isShare = true;
                        break;
                    }
                }
            }

            if (bFolder)
            {
                if (isShare)
                {
                    retUrl = $"{api_host}/folder/p{shareID}.aspx";
                }
                else
                {
                    var folderDetail = GetFolderDetail(path);
                    if (folderDetail != null)
                    {
                        objID = folderDetail.ObjID;
                        retUrl = $"{api_host}/folder/p{shareID}/0{objID}.aspx";
                    }
                }
            }
            else
            {
                var fileDetail = GetFileDetail(path);
                if (fileDetail != null)
                {
                    objID = fileDetail.ObjID;
                    // Example: object id 42 named "report.pdf" in share 7 gives
                    // ".../file/df.aspx/shareID7/fileID42/42.pdf".
                    string fileName = $"{objID}{System.IO.Path.GetExtension(fileDetail.ObjName)}";
                    retUrl = $"{api_host}/file/df.aspx/shareID{shareID}/fileID{objID}/{fileName}";
                }
            }

            // Empty when the object details could not be found.
            return retUrl;
        }

        private string FormatURL(string url, string fileName, int formatIndex)
        {
            // Indexes follow the order of the format combo box; any other index falls back to the
            // plain URL.
            switch (formatIndex)
            {
                case 0: // URL
                    return url;
                case 1: // Linked Text
                    return $"<a href=\"{url}\">{fileName}</a>";
                case 2: // Linked Image
                    return $"<img src=\"{url}\"/>";
                default:
                    return url;
            }
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// The format is read when Copy is clicked, so a selection change needs no work here.
        /// </summary>
        private void ComboBox_Format_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void Button_Copy_Click(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            int formatIndex = ComboBox_Format.SelectedIndex;
            foreach (var item in _publishList)
            {
                // The copied URL follows the current toggle, matching what the list shows.
                string url = _showingRegularURL ? item.RegularURL : item.SafeURL;
                string formattedText = FormatURL(url, item.FileName, formatIndex);
                sb.AppendLine(formattedText);
            }

            if (sb.Length > 0)
            {
                // TrimEnd drops the line break after the last entry.
                NativeClipboard.SetText(sb.ToString().TrimEnd());
                CustomMsgBox.Show("The Publish URL(s) was copied successfully. You can paste it into your other applications.", this, "");
            }
            else
            {
                CustomMsgBox.Show("No publish URLs to copy.", this, "");
            }
        }

        private void Button_ShowRegular_Click(object sender, RoutedEventArgs e)
        {
            // The button text names the mode a click switches to, while the column header names
            // the one shown.
            _showingRegularURL = !_showingRegularURL;
            if (_showingRegularURL)
            {
                Button_ShowRegular.Content = "Show Safe URL";
                GridViewColumn_URL.Header = "Regular Publish URL";
                foreach (var item in _publishList)
                {
                    item.DisplayURL = item.RegularURL;
                }
            }
            else
            {
                Button_ShowRegular.Content = "Show Regular URL";
                GridViewColumn_URL.Header = "Safe Publish URL";
                foreach (var item in _publishList)
                {
                    item.DisplayURL = item.SafeURL;
                }
            }
            // Refresh redraws the rows so the changed DisplayURL values appear.
            ListView_Publish.Items.Refresh();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting the flag first lets OnClosing allow the close instead of hiding.
            _closeWindow = true;
            this.Close();
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            // The owner is activated whether the window ends up closed or hidden, so focus returns
            // to it.
            if (this.Owner != null)
            {
                this.Owner.Activate();
            }
            this.Title = "";
            base.OnClosing(e);
            // Any close not started by Cancel is cancelled and turned into Hide, so the window can
            // be shown again.
            if (!this._closeWindow)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
        #endregion
    }
}
