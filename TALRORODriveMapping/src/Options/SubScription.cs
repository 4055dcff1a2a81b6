/*
 * Builds the subscription options page. Six description resources are appended as separate lines,
 * the last followed by a blank line, then a sentence containing an underlined hyperlink whose
 * address comes from the DescriptionSubscription7 resource. Clicking the link opens that address
 * through Process.Start. The subscribe button first shows a message, then opens the autologon page
 * on the API host with the current WebDAVSystem session ID.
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
    /// Interaction logic for Subscription.xaml
    /// </summary>
    public partial class Subscription : OptionControlBase
    {
        public Subscription()
        {
            InitializeComponent();

            // Each piece ends in \n, so the resources show as separate lines inside one TextBlock.
            descriptionSubscriptionTextBlock.Inlines.Add(GetResString("DescriptionSubscription") + "\n");
            descriptionSubscriptionTextBlock.Inlines.Add(GetResString("DescriptionSubscription1") + "\n");
            descriptionSubscriptionTextBlock.Inlines.Add(GetResString("DescriptionSubscription2") + "\n");
            descriptionSubscriptionTextBlock.Inlines.Add(GetResString("DescriptionSubscription3") + "\n");
            descriptionSubscriptionTextBlock.Inlines.Add(GetResString("DescriptionSubscription4") + "\n");
            descriptionSubscriptionTextBlock.Inlines.Add(GetResString("DescriptionSubscription5") + "\n\n");
            descriptionSubscriptionTextBlock.Inlines.Add("Please ");

            // new Uri throws for a resource value that is not an absolute URI, so the constructor
            // depends on DescriptionSubscription7 holding one.
            Hyperlink hyperlink = new Hyperlink(new Run("watch this video"))
            {
                NavigateUri = new Uri(GetResString("DescriptionSubscription7"))
            };
            hyperlink.TextDecorations = System.Windows.TextDecorations.Underline;

            hyperlink.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(this.hyperlink_RequestNavigate);
            descriptionSubscriptionTextBlock.Inlines.Add(hyperlink);
            descriptionSubscriptionTextBlock.Inlines.Add(" about WellaNo Service Plans & Pricing.");
        }

        private void hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
        }

        public override OptionControlBase NewInstance()
        {
            return new Subscription();
        }

        private void btnSubscribe_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CustomMsgBox.Show(GetResString("msgWinsettingstr"), this._windowBase, "");
            // Only {0} is replaced, by the session ID. The srcID and refID values are fixed text
            // in the format string, and gotoURL is a path on the same host.
            Uri uri = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/Secure/Subscribe.aspx?srcID=394500&refID=46162", Singleton<WebDAVSystem>.Instance.SessionID));
            Process.Start(uri.AbsoluteUri);
        }
    }
}
