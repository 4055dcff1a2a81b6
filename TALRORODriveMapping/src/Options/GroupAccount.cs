/*
 * Builds the Group Account options page. The description text block is filled in code from
 * resource strings and ends with an underlined hyperlink whose target comes from the
 * DescriptionGroupAccount2 resource, opened through Process.Start. Two buttons open pages on the
 * API host through an autologon endpoint, passing the current WebDAVSystem session ID as sesID.
 */
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.Control;
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for GroupAccount.xaml
    /// </summary>
    public partial class GroupAccount : OptionControlBase
    {
        public GroupAccount()
        {
            InitializeComponent();

            descriptionGroupAccountTextBlock.Inlines.Add(GetResString("DescriptionGroupAccount") + "\n\n");
            descriptionGroupAccountTextBlock.Inlines.Add("Please ");

            // new Uri throws for a resource value that is not an absolute URI, so the constructor
            // depends on DescriptionGroupAccount2 holding one.
            Hyperlink hyperlink = new Hyperlink(new Run("watch this video"))
            {
                NavigateUri = new Uri(GetResString("DescriptionGroupAccount2"))
            };
            hyperlink.TextDecorations = System.Windows.TextDecorations.Underline;

            // This handler is what opens the link: it hands the absolute URI to Process.Start.
            hyperlink.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(this.hyperlink_RequestNavigate);
            descriptionGroupAccountTextBlock.Inlines.Add(hyperlink);
            descriptionGroupAccountTextBlock.Inlines.Add(" about the Group Account feature.");
        }

        private void hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
        }

        public override OptionControlBase NewInstance()
        {
            return new GroupAccount();
        }

        private void btnFreeUpgradeToGroupAccount_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CustomMsgBox.Show(GetResString("msgWinsettingstr"), this._windowBase, "");
            // Only {0} is replaced, by the session ID. Unlike the admin-tool button, this path
            // goes through /api/secure and gotoURL is a full URL on the same host; e.g. host H
            // gives H/api/secure/autologon.aspx?sesID=<id>&gotoURL=H/secure/Subscribe.aspx.
            Uri uri = new Uri(string.Format(APIUtil.api_host + "/api/secure/autologon.aspx?sesID={0}&gotoURL=" + APIUtil.api_host + "/secure/Subscribe.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            Process.Start(uri.AbsoluteUri);
        }

        private void btnLaunchGroupAdminTool_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Uri uri = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/Desktop.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            Process.Start(uri.AbsoluteUri);
        }
    }
}
