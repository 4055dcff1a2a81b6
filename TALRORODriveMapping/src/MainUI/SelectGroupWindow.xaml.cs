/*
 * Loads the account group's members in the background when the window loads and keeps only those
 * with an email address. Each is bound as a GroupItem row of the list box. OK copies the rows
 * whose IsSelected is set into SelectedGroups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// A member of the account's group as offered for sharing.
    /// </summary>
    public class GroupItem
    {
        public string Name { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Set through the list box binding; OK reads it to pick the selection.
        /// </summary>
        public bool IsSelected { get; set; }

        public string DisplayName
        {
            get { return string.IsNullOrEmpty(Name) ? Email : Name + " <" + Email + ">"; }
        }
    }

    /// <summary>
    /// Lets the user tick members of the group account (loaded from the cloud); OK leaves them in
    /// SelectedGroups, which the caller reads when the window has closed.
    /// </summary>
    public partial class SelectGroupWindow : WindowBase
    {
        /// <summary>
        /// Replaced by a new list on OK, so it stays empty when the user cancels or nothing loaded.
        /// </summary>
        public List<GroupItem> SelectedGroups = new List<GroupItem>();

        public SelectGroupWindow()
        {
            InitializeComponent();
            _enableMin = false;
            Loaded += SelectGroupWindow_Loaded;
        }

        private void SelectGroupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ShowLoading(GetResString("loopWaitingMsg") + "...");
            AsyncUI.AsyncRun<FuncResult<List<GroupMemberInfo>>>(() =>
            {
                FuncResult<List<GroupMemberInfo>> result = null;
                var api = new APIGetGroupMembers(WellaNoSystem.Instance.SessionID);
                // The reply is captured by the callback; a null result after the send counts as a
                // failure.
                api.ActionCallback = (res) => result = res;
                api.SendRequestToServer();
                return result;
            }, (result) =>
            {
                HideLoading();
                // On failure ItemsSource is never set, so the list stays empty and OK leaves
                // SelectedGroups untouched.
                if (result == null || !result.Result || result.ObjValue == null)
                    return;
                // Members without an email address are dropped because there would be nothing to
                // share with.
                lbMembers.ItemsSource = result.ObjValue
                    .Where(m => !string.IsNullOrEmpty(m.EmailAddress))
                    .Select(m => new GroupItem { Name = m.UserName, Email = m.EmailAddress })
                    .ToList();
            });
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The cast gives null when nothing was loaded, which skips the copy.
            var items = lbMembers.ItemsSource as List<GroupItem>;
            if (items != null)
                SelectedGroups = items.Where(i => i.IsSelected).ToList();
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
