using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TALRORO.APILibrary.MOD;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// A contact, or a whole contact group (Email "GroupName:&lt;name&gt;"), as picked for sharing.
    /// </summary>
    public class TreeViewContactItem : TreeViewItem
    {
        private readonly CheckBox _check = new CheckBox();

        public TreeViewContactItem(string name, string email)
        {
            Name = name;
            Email = email;
            _check.Content = string.IsNullOrEmpty(email) || email.StartsWith("GroupName:") ? name : name + " <" + email + ">";
            Header = _check;
        }

        public new string Name { get; private set; }
        public string Email { get; private set; }

        public bool IsChecked
        {
            get { return _check.IsChecked == true; }
        }
    }

    /// <summary>
    /// Lets the user tick contact groups or single contacts of the groups in Contacts (set by
    /// the opener before it shows the window); OK leaves them in SelectedContacts.
    /// </summary>
    public partial class SelectContactsWindow : WindowBase
    {
        public List<TreeViewContactItem> SelectedContacts = new List<TreeViewContactItem>();

        public List<ContactGroupInfo> Contacts = new List<ContactGroupInfo>();

        public SelectContactsWindow()
        {
            InitializeComponent();
            _enableMin = false;
            Loaded += (s, e) => FillTree();
        }

        private void FillTree()
        {
            tvContacts.Items.Clear();
            foreach (ContactGroupInfo group in Contacts)
            {
                var groupNode = new TreeViewContactItem(group.GroupName, "GroupName:" + group.GroupName);
                foreach (ContactInfo contact in group.contactList)
                    groupNode.Items.Add(new TreeViewContactItem((contact.Firstname + " " + contact.Lastname).Trim(), contact.Email));
                tvContacts.Items.Add(groupNode);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            SelectedContacts.Clear();
            foreach (TreeViewContactItem groupNode in tvContacts.Items)
            {
                if (groupNode.IsChecked)
                {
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
