/*
 * Tray command that opens the HTTPS feedback page on the current host, with the current session ID
 * in the query string, through the system's default handler for the URL.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

using DataContract;
using DataContract.Command;
using TALRORO.Common;

namespace TALRORO.DriveMapping.Code.NotifyTrayIcon
{
    public class FeedbackCommand : CommandBase<FeedbackCommand>
    {
        public override void Execute(object parameter)
        {
            System.Diagnostics.Process.Start(
                String.Format("Https://{0}/mobileapp/feedback/feedback.aspx?sesID={1}&Client=OBRAZO", WellaNoSystem.Instance.Host, WellaNoSystem.Instance.SessionID));
        }
    }
}
