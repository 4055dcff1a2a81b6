/*
 * Builds a two-level checkbox tree of contact groups and their contacts, loaded from the server in
 * the background when the window loads. OK then gathers the ticks into SelectedContacts.
 * TreeViewContactItem carries a CheckBox as its header and exposes the display name, the email and
 * the tick state. A ticked group is taken whole and its contacts are skipped; for an unticked
 * group, each ticked contact is added on its own.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// A contact, or a whole contact group (Email "GroupName:&lt;name&gt;"), as picked for sharing.
    /// </summary>
    public class TreeViewContactItem : TreeViewItem
    {
        /// <summary>
        /// The checkbox is the node's whole header, so the tick lives here and not in the
        /// TreeViewItem's selection.
        /// </summary>
        private readonly CheckBox _check = new CheckBox();

        public TreeViewContactItem(string name, string email)
        {
            Name = name;
            Email = email;
            _check.Content = string.IsNullOrEmpty(email) || email.StartsWith("GroupName:") ? name : name + " <" + email + ">";
            Header = _check;
        }

        /// <summary>
        /// Hides the inherited element Name, so display text with spaces never becomes the
        /// element's name.
        /// </summary>
        public new string Name { get; private set; }
        public string Email { get; private set; }

        public bool IsChecked
        {
            // An indeterminate (null) checkbox counts as unticked.
            get { return _check.IsChecked == true; }
        }
    }

    /// <summary>
    /// Lets the user tick contact groups or single contacts of the groups in Contacts (the
    /// account's contact groups, loaded from the cloud); OK leaves them in SelectedContacts.
    /// </summary>
    public partial class SelectContactsWindow : WindowBase
    {
        /// <summary>
        /// Filled only by OK; Cancel or closing the window leaves it as it was.
        /// </summary>
        public List<TreeViewContactItem> SelectedContacts = new List<TreeViewContactItem>();

        /// <summary>
        /// Stays as an empty list when the load fails, so FillTree still runs and shows an empty
        /// tree.
        /// </summary>
        public List<ContactGroupInfo> Contacts = new List<ContactGroupInfo>();

        public SelectContactsWindow()
        {
            InitializeComponent();
            _enableMin = false;
            Loaded += SelectContactsWindow_Loaded;
        }

        private void SelectContactsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ShowLoading(GetResString("loopWaitingMsg") + "...");
            AsyncUI.AsyncRun<FuncResult<List<ContactGroupInfo>>>(() =>
            {
                FuncResult<List<ContactGroupInfo>> result = null;
                var api = new APIGetContactGroups();
                // The callback stores the reply. If it has not run by the time SendRequestToServer
                // returns, result stays null and the UI step treats that as a failure.
                api.ActionCallback = (res) => result = res;
                api.SendRequestToServer();
                return result;
            }, (result) =>
            {
                HideLoading();
                // On a failed or empty reply, the old Contacts list is kept.
                if (result != null && result.Result && result.ObjValue != null)
                    Contacts = result.ObjValue;
                FillTree();
            });
        }

        private void FillTree()
        {
            tvContacts.Items.Clear();
            foreach (ContactGroupInfo group in Contacts)
            {
                // The group node's email carries the "GroupName:" prefix so that the caller can
                // tell a whole group from a single contact.
                var groupNode = new TreeViewContactItem(group.GroupName, "GroupName:" + group.GroupName);
                foreach (ContactInfo contact in group.contactList)
                    groupNode.Items.Add(new TreeViewContactItem((contact.Firstname + " " + contact.Lastname).Trim(), contact.Email));
                tvContacts.Items.Add(groupNode);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first so that pressing OK twice does not add the same nodes twice.
            SelectedContacts.Clear();
            foreach (TreeViewContactItem groupNode in tvContacts.Items)
            {
                if (groupNode.IsChecked)
                {
                    // The group node stands for all its members, so its children are not checked
                    // as well.
                    SelectedContacts.Add(groupNode);
                    continue;
                }
                foreach (TreeViewContactItem contact in groupNode.Items)
                {
                    if (contact.IsChecked)
                        SelectedContacts.Add(contact);
                }
            }
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
