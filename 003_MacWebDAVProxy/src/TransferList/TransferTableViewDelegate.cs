/*
 * Table delegate that builds each row from the shared data source and, when a row with an error
 * message is selected, shows that message in an alert.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
    public class TransferTableViewDelegate : NSTableViewDelegate
    {

        TransferTableViewDataSource DataSource;

        public static string identifier = "TransferCellIdentifier";

        public TransferTableViewDelegate(TransferTableViewDataSource dataSource)
        {
            this.DataSource = dataSource;
        }


        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // Uses the identifier the controller registered the cell nib under; the same kind of
            // view is made for any column.
            TransferTableCellView cell = (TransferTableCellView)tableView.MakeView(identifier, this);
            cell.UpdateCell(DataSource.GetItemAtIndex((int)row));

            return cell;
        }

        [Export ("tableViewSelectionDidChange:")]
        public override void SelectionDidChange(NSNotification notification)
        {
            NSTableView tableView = notification.Object as NSTableView;
            // SelectedRow is -1 with no selection, which GetErrorMsg answers with an empty string,
            // so no alert appears.
            int row = (int)tableView.SelectedRow;
            String strMsg = DataSource.GetErrorMsg(row);

            if (!string.IsNullOrEmpty(strMsg))
            {
                ShowErrorDetailMessage(strMsg);
            }
        }

        void ShowErrorDetailMessage(String strMsg)
        {
            NSAlert alert = new NSAlert();

            alert.InformativeText = strMsg;
            alert.MessageText = "";

            // Floats above normal windows; RunModal then blocks until OK is pressed.
            alert.Window.Level = NSWindowLevel.Floating;

            alert.AlertStyle = NSAlertStyle.Informational;

            alert.AddButton("OK");
            
            var nsActionAlert = alert.RunModal();
        }
    }
}
