/*
 * Lists the existing shares for a path or, in reshare mode, the current user's shares of one
 * object, and lets the user copy a share link or ask for a new share. The constructor stores the
 * mode and loads the list at once from the local share writer. Each kept ShareFileInfo becomes a
 * ShareItem row with a readable permission name. OK copies the URL built by GetShareURL and leaves
 * the window open, while Add sets bAdd and closes. Closing any other way only hides the window.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using WebDAV.SQLiteClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// One row of the share list; ShareDetail keeps the full record that GetShareURL reads its ID
    /// and password from.
    /// </summary>
    public class ShareItem
    {
        public string ShareName { get; set; }
        public string SharePath { get; set; }
        public string Permission { get; set; }

        public string ShareTo { get; set; }

        public ShareFileInfo ShareDetail {get ; set;}
    }

    /// <summary>
    /// SelectShareWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SelectShareWindow : WindowBase
    {
        /// <summary>
        /// Set only by OK, and it stays set after the URL is copied because OK does not close the
        /// window.
        /// </summary>
        public ShareItem SelectedShare { get; private set; }

        /// <summary>
        /// True only after Add was pressed.
        /// </summary>
        public bool bAdd { get; private set; }

        string _path;
        /// <summary>
        /// Used only in reshare mode, to pick the shares of this object.
        /// </summary>
        long _objID;

        bool _bReshare;

        public SelectShareWindow(string path, bool bResahre, long objID)
        {
            _closeWindow = false;
            (_enableMin) = false;
            (_bSupportResizeWindow) = false;

            _path = path;
            _objID = objID;
            _bReshare = bResahre; 

            InitializeComponent();

            LoadShareList();
        }

        void LoadShareList()
        {
            var list = new List<ShareFileInfo>();
            // Reshare mode loads every share of the current customer and filters them below;
            // otherwise only the shares at _path are loaded.
            if(_bReshare)
            {
                list = WebDAV.SQLiteClient.DBShareFileWriterHelper.InstanceShareFileWriter.GetShareListWithCurrentUserID(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
            }
            else
            {
                list = WebDAV.SQLiteClient.DBShareFileWriterHelper.InstanceShareFileWriter.GetShareListByPath(_path, Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
            }

            List<ShareItem> ItemList = new List<ShareItem>();
            foreach (var shareItem in list)
            {
                if (_bReshare)
                {
                    // Keeps shares whose CustomerID differs from CreatorID and whose ObjID equals
                    // _objID.
                    if ((shareItem.CustomerID != shareItem.CreatorID) && (shareItem.ObjID == _objID))
                    {
                        var objPath = "";
                        // When the local record has no ObjPath, the path is requested from the
                        // server and written back with UpdateObjPath, so the next load finds it
                        // locally. If the call fails or returns no result, the row still appears
                        // with an empty path.
                        if (string.IsNullOrEmpty(shareItem.ObjPath)) //兼容以前的share，尝试从服务器拿一次
                        {
                            TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail> result = null;
                            var apiUtil = new TALRORO.APILibrary.APIUtil();
                            try
                            {
                                LogUtil.LogInfo(string.Format("Get reshare path: ShareID={0}, ObjID:{1}", shareItem.ShareID, shareItem.ObjID));
                                result =
                                        apiUtil.APIGetShareMoreInfo(shareItem.ShareID,
                                            "", "", "");
                                if (result!=null && result.Result)
                                {
                                    objPath = result.ObjValue.ObjPath;
                                    WebDAV.SQLiteClient.DBShareFileWriterHelper.InstanceShareFileWriter.UpdateObjPath(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID,
                                        shareItem.ShareName, objPath);
                                }

                            }
                            catch (Exception ex)
                            {
                                LogUtil.LogError(ex);
                            }
                        }
                        else
                        {
                            objPath = shareItem.ObjPath;
                        }

                        ItemList.Add(new ShareItem { ShareName = shareItem.ShareName, SharePath = objPath, Permission = GetPermissionName(shareItem.PermissionID),ShareTo = shareItem.Users, ShareDetail = shareItem});
                        ListView_Shares.ItemsSource = ItemList;
                    }
                }
                else
                {
                    // A case-insensitive compare drops shares open to ALL_MEMBERS, the value
                    // PublishFolderWindow writes for published items.
                    if (string.Compare(shareItem.Users, "ALL_MEMBERS", true) != 0)
                    {
                        ItemList.Add(new ShareItem { ShareName = shareItem.ShareName, SharePath = shareItem.ObjPath, Permission = GetPermissionName(shareItem.PermissionID), ShareTo = shareItem.Users, ShareDetail = shareItem });
                        ListView_Shares.ItemsSource = ItemList;
                    }
                }
            }
        }

        /// <summary>
        /// Takes a double so that the 6.5 ID can match; any ID outside the listed values gives
        /// "Unknown".
        /// </summary>
        string GetPermissionName(double permissionID)
        {
            if (permissionID == 2)
                return "View file / subfolder list only";
            else if (permissionID == 3)
                return "Read / download files only";
            else if (permissionID == 4)
                return "View comment & rate";
            else if (permissionID == 5)
                return "Comment and rate";
            else if (permissionID == 6)
                return "Add / upload Files";
            else if (permissionID == 6.5)
                return "Add & edit files";
            else if (permissionID == 7)
                return "Full access";
            else return "Unknown";
        }

        private void ListView_Shares_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // OK can be pressed only while a row is selected.
            Button_OK.IsEnabled = ListView_Shares.SelectedItems.Count > 0;
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            if (ListView_Shares.SelectedItem != null)
            {
                // The URL is copied and shown in a message, and the window stays open.
                SelectedShare = (ShareItem)ListView_Shares.SelectedItem;
                var url = GetShareURL(SelectedShare.ShareDetail.ShareID, SelectedShare.ShareDetail.SharePassword);
                TALRORO.DriveMapping.Code.NativeClipboard.SetText(url);
                TALRORO.DriveMapping.Control.CustomMsgBox.Show("The Share URL was copied successfully. You can paste it into your other applications.\n\r" + url,this);
            }
            
        }

        private void Button_Add_Click(object sender, RoutedEventArgs e)
        {
            bAdd = true;
            _closeWindow = true;
            Close();
        }

        /// <summary>
        /// Returns an empty string when APIUtil.api_host is empty. Without a password the link is
        /// host/folder/p{id}: host H and ID 42 give H/folder/p42. With password x it becomes
        /// H/sharing/ShareLogon.aspx?key=42/x.
        /// </summary>
        public string GetShareURL(long shareID, string strPassword)
        {
            string strURL = string.Empty;

            string host = APIUtil.api_host;

            if (string.IsNullOrEmpty(host)) return strURL;

            if (string.IsNullOrEmpty(strPassword))
            {
                strURL = string.Format("{0}/folder/p{1}", host, shareID);
            }
            else
            {
                strURL = string.Format("{0}/sharing/ShareLogon.aspx?key={1}/{2}", host, shareID, strPassword);
            }

            return strURL;
        }


        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            _closeWindow = true;
            Close();
        }

        /// <summary>
        /// Same close handling as PublishFolderWindow: focus returns to the owner, and unless Add
        /// or Cancel set _closeWindow the close is cancelled and the window is hidden, so
        /// SelectedShare and bAdd stay readable.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if(Owner!=null)
                Owner.Activate();
            Title = "";
            base.OnClosing(e);

            if (!_closeWindow)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
