/*
 * A dialog that collects the settings for sharing one path and writes them into the public
 * shareListDetail object. The constructor stores the caller's limits and builds the controls,
 * capping the permission choices at the caller's own permission. When the window loads, the share
 * list is refreshed in the background. The OK handler validates the input, fills shareListDetail,
 * sets bCreate and closes the window, so a caller should read both after the window closes.
 * PasswordGenerator supplies the random share password.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using WebDAVProxyCore.Util;
using LogUtil = TALRORO.Common.Util.LogUtil;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// Interaction logic for ShareFolderWindow.xaml
    /// </summary>
    public partial class ShareFolderWindow : WindowBase
    {

        /// <summary>
        /// Output of the dialog; it is filled only by Button_OK_Click, and toUsers is set even when
        /// validation then fails.
        /// </summary>
        public ShareListDetail shareListDetail;
        private string _path;
        /// <summary>
        /// Becomes true only after ValidateInput passes and every field of shareListDetail has been
        /// set.
        /// </summary>
        public bool bCreate;

        /// <summary>
        /// When false the path is a single file, so the share name and object path get a "Share"
        /// suffix.
        /// </summary>
        private bool _bFolder = true;

        /// <param name="permission">2- file and folder list only/3-read only/4-view comment and rate/5-comment and rate/6-upload file/6.5-add and edit/7-full access</param>
        public ShareFolderWindow(string path, bool bFolder, bool bReshare, double permission)
        {
            // These three fields must be set before setupViews runs, because it reads them to
            // build the permission list and the resharing controls.
            _permission = permission;
            _bReshare = bReshare;
            _bFolder = bFolder;

            // While _closeWindow is false, OnClosing cancels a close and hides the window instead;
            // only OK and Cancel set it to true.
            _closeWindow = false;
            this._enableMin = false ;
            this._bSupportResizeWindow = false;

            shareListDetail = new ShareListDetail();
            // InitializeComponent must run before setupViews, since setupViews uses the named XAML
            // controls.
            this.InitializeComponent();

            _path = path;

            setupViews();

            this.Loaded += MainWindow_Loaded;
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The refresh runs off the UI thread, and the loading overlay is hidden in the
                // completion callback; the catch only logs exceptions thrown while starting the
                // work.
                ShowLoading("Loading...", true);
                AsyncUI.AsyncRun(() => {
                    RefreshShareList();
                    return true;
                }, (res) => {
                    HideLoading();

                });
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        private void RefreshShareList()
        {            
            // Refreshes the helper's share list for the current customer's ID, which is the same
            // helper and ID that ValidateInput uses for its duplicate-name check.
            DBShareFileWriterHelper.InstanceShareFileWriter.RefreshShareList(Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID);
        }

        private void setupViews()
        {
            RadioButton_ShareEntireFolder.Checked += RadioButton_ShareEntireFolder_Checked;
            RadioButton_ExcludeFolder.Checked += RadioButton_ExcludeFolder_Checked;

            this.CheckBox_NeverExpires.Checked += CheckBox_NeverExpires_Checked;
            this.CheckBox_NeverExpires.Unchecked += CheckBox_NeverExpires_Unchecked;

            sharePathLabel.Content = _path;
            // For a file the name gets "Share" appended, so a file named "a.doc" is proposed as
            // "a.docShare"; the name is also used as the default description.
            string name = Utility.GetThisName(_path);
            if (!_bFolder)
            {
                name +=  "Share";
                sharePathLabel.Content = _path + "Share";
            }

            TextBox_ShareName.Text = name;
            TextBox_ShareDescription.Text = name;

            ComboBox_Permission.Items.Clear();
            // Items are added in ascending order up to the caller's permission, so an item's
            // position equals its rank; index follows an exact match for 2–5 but stays 3 ("Comment
            // and rate") for 6, 6.5 and 7. For example, permission 7 adds seven items and
            // preselects "Comment and rate", while permission 3 adds two and preselects index 1.
            int index = 3;
            if (_permission >= 2)
            {
                ComboBox_Permission.Items.Add(new ComboBoxItem() { Content = "View file / subfolder list only", Tag = 2 });
                if (_permission == 2)
                {
                    index = 0;
                }
            }

            if (_permission >= 3)
            {
                ComboBox_Permission.Items.Add(new ComboBoxItem() { Content = "Read / download files only", Tag = 3 });
                if (_permission == 3)
                {
                    index = 1;
                }
            }

            if (_permission >= 4)
            {
                ComboBox_Permission.Items.Add(new ComboBoxItem() { Content = "View comment & rate", Tag = 4 });
                if (_permission == 4)
                {
                    index = 2;
                }
            }

            if (_permission >= 5)
            {
                ComboBox_Permission.Items.Add(new ComboBoxItem() { Content = "Comment and rate", Tag = 5 });
                if (_permission == 5)
                {
                    index = 3;
                }
            }
            if (_permission >= 6)
            {
                ComboBox_Permission.Items.Add(new ComboBoxItem() { Content = "Add / upload Files", Tag = 6 });
                if (_permission == 6)
                {
                    index = 3;
                }
            }
            if (_permission >= 6.5)
            {
                ComboBox_Permission.Items.Add(new ComboBoxItem() { Content = "Add & edit files", Tag = 6.5 });
                if (_permission == 6.5)
                {
                    index = 3;
                }
            }
            if (_permission >= 7)
            {
                ComboBox_Permission.Items.Add(new ComboBoxItem() { Content = "Full access", Tag = 7 });
                if (_permission == 7)
                {
                    index = 3;
                }
            }
           
            // Clamps the default when fewer items exist; for example, permission 4.5 adds three
            // items and the default of 3 becomes 2. If no items were added, the index ends at 0.
            if (index >= ComboBox_Permission.Items.Count)
            {
                index = ComboBox_Permission.Items.Count - 1;
            }
            if (index < 0)
            {
                index = 0;
            }
            ComboBox_Permission.SelectedIndex = index;

            // A reshare cannot itself allow resharing, so that checkbox is hidden, and the
            // remaining checkboxes get new margins to fill the gap.
            CheckBox_AllowResharing.Visibility = _bReshare? Visibility.Collapsed:Visibility.Visible;

            if (_bReshare)
            {
                CheckBox_SendChangeNotification.Margin = new Thickness(8, 15, 5, 0);
                CheckBox_DisableComment.Margin = new Thickness(8, 8, 5, 15);
            }
        }
      
        void RadioButton_ShareEntireFolder_Checked(object sender, RoutedEventArgs e)
        {
            TextBox_ExcludeNames.IsEnabled = false;
        }
        void RadioButton_ExcludeFolder_Checked(object sender, RoutedEventArgs e)
        {
            TextBox_ExcludeNames.IsEnabled = true;
        }

        void CheckBox_NeverExpires_Checked(object sender, RoutedEventArgs e)
        {
            DatePicker_ExpirationDate.Visibility = Visibility.Collapsed;
        }

        void CheckBox_NeverExpires_Unchecked(object sender, RoutedEventArgs e)
        {
            DatePicker_ExpirationDate.Visibility = Visibility.Visible;
            // Each time "never expires" is cleared, the date resets to today.
            DatePicker_ExpirationDate.SelectedDate = DateTime.Today;

        }

        private void CheckBox_ShareToGroup_Checked(object sender, RoutedEventArgs e)
        {
            // Sharing to the whole group replaces the recipient list, so manual entry and both
            // pickers are disabled.
            TextBox_ShareTo.IsEnabled = false;
            Button_SelectGroupMembers.IsEnabled = false;
            Button_SelectContacts.IsEnabled = false;
        }

        private void CheckBox_ShareToGroup_Unchecked(object sender, RoutedEventArgs e)
        {
            TextBox_ShareTo.IsEnabled = true;
            Button_SelectGroupMembers.IsEnabled = true;
            Button_SelectContacts.IsEnabled = true;
        }

        /// <summary>
        /// Besides being used to fill the recipient text, contactList is what AllValidEmail
        /// searches to resolve "GroupName:" entries.
        /// </summary>
        public List<TreeViewContactItem> contactList = new List<TreeViewContactItem>();
        public List<GroupItem> groupMemberList = new List<GroupItem>();
        private void Button_SelectGroupMembers_Click(object sender, RoutedEventArgs e)
        {
            SelectGroupWindow win = new SelectGroupWindow();
            win.Owner = this;
            win.Closed += (s, args) => {
                groupMemberList.Clear();
                groupMemberList.AddRange(win.SelectedGroups);
              
                String txt = "";
                foreach (GroupItem ct in this.groupMemberList)
                {
                    txt += ct.Email + ";";
                }
                String val = TextBox_ShareTo.Text;
                if (!String.IsNullOrEmpty(val) && !val.EndsWith(";")) val += ";";
                val += txt;
                TextBox_ShareTo.Text = val;
            };
            // The picker is modeless, so the text box is updated only when the picker closes.
            win.Show();

        }

        private void Button_SelectContacts_Click(object sender, RoutedEventArgs e)
        {
            SelectContactsWindow win = new SelectContactsWindow();
            win.Owner = this;
            win.Closed += (s, args) => {

                contactList.Clear();
                contactList.AddRange(win.SelectedContacts);

                String txt = "";
                foreach (TreeViewContactItem ct in this.contactList)
                {
                    txt += ct.Email + ";";
                }
                String val = TextBox_ShareTo.Text;
                if (!String.IsNullOrEmpty(val) && !val.EndsWith(";")) val += ";";
                val += txt;
                TextBox_ShareTo.Text = val;
            };
            win.Show();

        }

        

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            if(CheckBox_ShareToGroup.IsChecked==true)
            {
                // A group share is marked by a fixed recipient string instead of addresses.
                shareListDetail.toUsers = "GROUP_MEMBERS";
            }
            else
            {
                shareListDetail.toUsers = this.TextBox_ShareTo.Text;
            }

            if (!ValidateInput())
                return;

            shareListDetail.ShareName = TextBox_ShareName.Text;
            // Every new share gets a fresh 12-character password made of uppercase letters and
            // digits.
            shareListDetail.SharePassword = PasswordGenerator.GetRandPsw(12);

            shareListDetail.ShareDescr = TextBox_ShareDescription.Text;

            // Exclude filters are stored only when the exclude option is chosen; otherwise any
            // typed text is discarded.
            if (RadioButton_ExcludeFolder.IsChecked == true)
                shareListDetail.Filters = TextBox_ExcludeNames.Text;
            else
                shareListDetail.Filters = "";            

            ComboBoxItem item = ComboBox_Permission.SelectedItem as ComboBoxItem;

            if (item != null && item.Tag!=null)
            {
                shareListDetail.permissionID = Convert.ToDouble(item.Tag);
            }

            // Only the checked case is written; when unchecked, the field keeps whatever value
            // ShareListDetail starts with.
            if (CheckBox_SendChangeNotification.IsChecked == true)
                shareListDetail.ShareChgNotification = 1;

            if (CheckBox_NeverExpires.IsChecked == true)
            {
                DateTime aDate = new DateTime(9999, 12, 31, 23, 59, 00);
                // "Never expires" is stored as the invariant-culture string "12/31/9999
                // 23:59:00.000".
                shareListDetail.ExpirationDate = aDate.ToString("MM/dd/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                shareListDetail.IsExpirationDate = false;

                if (DatePicker_ExpirationDate.SelectedDate.HasValue)
                {

                    DateTime aDate = DatePicker_ExpirationDate.SelectedDate.Value;
                    // Keeps the picked date but takes the time of day from now, so the share
                    // expires at the current time on that date.
                    DateTime aDate1 = new DateTime(aDate.Year, aDate.Month, aDate.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second) ;
                    shareListDetail.ExpirationDate = Utility.EncodingURLPath(Common.Util.StringUtil.DateToUTCStringFull(aDate1));
                }
                else
                {
                    // If no date was picked, the expiration is set to now.
                    shareListDetail.ExpirationDate = Utility.EncodingURLPath(Common.Util.StringUtil.DateToUTCStringFull(DateTime.Now));
                }
            }

            if (CheckBox_SaveAccessLog.IsChecked == true)
                shareListDetail.SaveAccessLog = "true";
            else
                shareListDetail.SaveAccessLog = "false";

            

            if (CheckBox_DisableComment.IsChecked == true)
                shareListDetail.DisableComment = "1";
            else
                shareListDetail.DisableComment = "0";

            if (CheckBox_AllowResharing.IsChecked == true)
                shareListDetail.ReShare = 1;
            else
                shareListDetail.ReShare = 0;

            

            // ShareID is 0 for a share being created, and the next four fields are fixed values
            // that the form does not expose.
            shareListDetail.ShareID = 0;

            shareListDetail.searchAble = "Y";
            shareListDetail.catID = 1;
            shareListDetail.subCatID = 2;
            shareListDetail.priceperfile = 0;
            
            if (!_bFolder)
            {
                string name = Utility.GetThisName(_path);                
                // A file share's object path is placed under "\My Share\" with the same "Share"
                // suffix that setupViews showed.
                shareListDetail.ObjPath = "\\My Share\\" + name + "Share";
            }
            else
            {
                shareListDetail.ObjPath = sharePathLabel.Content?.ToString();
            }
            if(this._bReshare)
            {
                // A reshare clears CustomerID to 0, unlike a normal share, which leaves it as is.
                shareListDetail.CustomerID = 0;
            }

            this.bCreate = true;
 
            // This must be set before Close so that OnClosing lets the window really close instead
            // of hiding it.
            this._closeWindow = true;

            this.Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this._closeWindow = true;
            this.Close();
        }



        private double _permission; //2- file and folder list only/3-read only/4-view comment and rate/5-comment and rate/6-upload file/6.5-add and edit/7-full access

        private bool _bReshare;

        /// <summary>
        /// Checks run in order, and the first failure shows its message and returns false.
        /// Recipients are checked last, after the database lookup for duplicate names.
        /// </summary>
        private bool ValidateInput()
        {
            if (string.IsNullOrWhiteSpace(TextBox_ShareName.Text))
            {
                CustomMsgBox.Show("Share Name field is required", this, "");
                return false;
            }

            // The length limit is counted in UTF-16 chars, as string.Length does.
            int maxLen = 128;

            if (TextBox_ShareName.Text.Length > maxLen)
            {
                CustomMsgBox.Show(String.Format("A share name can not have more than {0} characters.", maxLen), this, "");
                return false;
            }

            if (!this.ValidFileName(TextBox_ShareName.Text))
            {
                CustomMsgBox.Show("Share name cannot be blank and cannot contain characters such as: / \\ : \" ' * ? > < . The first character cannot be \".\".", this, "");
                return false;
           }

            // Duplicate names are checked against this path and the current customer's shares.
            if (DBShareFileWriterHelper.InstanceShareFileWriter.IsSameShareName(TextBox_ShareName.Text, _path, Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID))
            {
                CustomMsgBox.Show("The share name \"" + TextBox_ShareName.Text + "\" has been used. Please use a different name.", this, "");
                return false;
            }
                       
            // Unlike the name check, this uses IsNullOrEmpty, so a description of only spaces
            // passes.
            if (string.IsNullOrEmpty(TextBox_ShareDescription.Text))
            {
                CustomMsgBox.Show("Share Description field is required.", this, "");
                return false;
            }

            // AllValidEmail returns 0 when valid, 1 for an invalid address, 2 for an unmatched
            // "GroupName:" entry and 3 for empty input; codes 2 and 3 show the same message.
            switch (this.AllValidEmail(this.TextBox_ShareTo.Text))
            {
                case 0:
                    return true;

                case 1:
                    CustomMsgBox.Show("The entered email address contains an invalid character(s).", this, "");

                    break;
                case 2:
                    CustomMsgBox.Show("You must enter at least one user to share with or select one user from your contacts.", this, "");

                    break;
                case 3:
                    CustomMsgBox.Show("You must enter at least one user to share with or select one user from your contacts.", this, "");

                    break;
                default:
                    CustomMsgBox.Show("You must enter at least one user to share with or select one user from your contacts.", this, "");

                    break;
            }
         
            return false;
        }

        public bool ValidFileName(string strName)
        {

            // Names that are empty or start with "." are rejected before the invalid-character
            // test.
            if (string.IsNullOrEmpty(strName) || strName.StartsWith("."))
            {
                return false;
            }

            // Rejects any character in the platform's invalid-file-name set.
            if (strName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                return false;
            }

            return true;
        }

        public int AllValidEmail(String users)
        {
            // Group sharing skips all recipient checks.
            if (CheckBox_ShareToGroup.IsChecked == true)
            {
                return 0;
            }
            // Emptiness is tested on the text box itself rather than on the users parameter.
            if (string.IsNullOrEmpty(TextBox_ShareTo.Text))
            {
                return 3;
            }
            String[] usersList = users.Replace(',', ';').Split(';');
             String vList = "";
             String GroupPrefixs = "GroupName:";
             foreach (String v in usersList)
            {
                // The sub-group and contact-group tests must come before the plain prefix test,
                // because both of those prefixes contain "GroupName:" and would otherwise be
                // looked up as contacts.
                if (v.IndexOf("SubGroupName:") != -1)
                {
                    vList += v + ";";
                }
                else if (v.IndexOf("ContactGroupName:") != -1)
                {
                    vList += v + ";";
                }
                 else if (v.IndexOf(GroupPrefixs) != -1)
                {
                    bool bCheck = false;
                    // The text after the prefix length is taken as the name and matched
                    // case-insensitively against the names in contactList; one unmatched group
                    // fails the whole list with code 2.
                    String name = v.Substring(GroupPrefixs.Length);
                    foreach (TreeViewContactItem vv in this.contactList)
                    {
                        if (String.Compare(vv.Name, name, true) == 0)
                        {
                            bCheck = true;
                            vList += v + ";";
                            break;                            
                        }
                    }
                    if(!bCheck)
                    {
                        return 2;
                    }
                }
                else
                {
                    // A bare user name without "@" is checked by appending a fixed domain and
                    // testing the result. Entries that already contain "@" are not
                    // pattern-checked, and empty entries are skipped.
                    if (!string.IsNullOrEmpty(v) && v.IndexOf("@") == -1)
                    {
                        String email = v + "@wellano.com";
                        if (!IsValidEmail(email))
                        {
                            return 1;
                        }
                    }

                    if (!string.IsNullOrEmpty(v))
                    {
                        vList += v + ";";
                    }
                }
            }
            return 0;
        }

        private bool IsValidEmail(String email)
        {
            Regex regex = new Regex(@"^\w+([\.-]?\w+)*@\w+([\.-]?\w+)*(\.\w{2,3})+$");
            return regex.IsMatch(email);
        }
 
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (this.Owner != null)
            {
                // Returns focus to the owner window before this one closes or hides.
                this.Owner.Activate();
            }
            this.Title = "";
            base.OnClosing(e);

            if (!this._closeWindow)
            {
                // Unless OK or Cancel set _closeWindow, the close is cancelled and the window is
                // only hidden, so the same instance and its fields stay available.
                e.Cancel = true;
                this.Hide();
            }

        }
    }





    /// <summary>
    /// Builds random passwords from uppercase A–Z and digits 0–9, using a cryptographic random
    /// source.
    /// </summary>
    public class PasswordGenerator
    {
        /// <summary>
        /// 抽取随机密码
        /// </summary>
        /// <param name="nCount">密码长度</param>
        /// <returns>密码</returns>
        public static string GetRandPsw(int nCount = 12)
        {
            // A non-positive length yields an empty string instead of throwing.
            if (nCount < 1) { return string.Empty; }
            //字符变量值
            StringBuilder sb = new StringBuilder(nCount);
            //随机生成器
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                //总字母数
                for (int i = 0; i < nCount; i++)
                {
                    // Rejection sampling: 252 is 7 × 36, so bytes 252–255 are redrawn and each of
                    // the 36 characters stays equally likely.
                    do
                    {
                        random.GetBytes(buffer);
                    } while (buffer[0] >= 252);
                    // For example, a byte of 40 gives 40 % 36 = 4, which selects 'E'.
                    int n = buffer[0] % 36;
                    //加入字符变量
                    sb.Append(ChoseChar[n]);
                }
            }
            return sb.ToString();
        }
        //数组应有的字母
        static readonly char[] ChoseChar = new char[36] { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
 
    }

}
