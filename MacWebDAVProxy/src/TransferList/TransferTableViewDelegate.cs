/*
 * Supplies table cells and shows an item's error text when its row is selected. Both come from the
 * data source shared with the window controller.
 */
using System;
using AppKit;
using Foundation;
using DataContract.Command;
using MacWebDAVProxy.TransferList;

namespace MacWebDAVProxy.TransferList
{
    public class TransferTableViewDelegate : NSTableViewDelegate
    {
        private TransferTableViewDataSource DataSource;
        public static string identifier = "TransferCellIdentifier";

        public TransferTableViewDelegate(TransferTableViewDataSource dataSource)
        {
            this.DataSource = dataSource;
        }

        public override NSView GetViewForItem (NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // Reuses or creates a cell by the identifier the controller registered. An
            // out-of-range row passes null and leaves the cell unchanged.
            TransferTableCellView view = (TransferTableCellView)tableView.MakeView (identifier, this);
            view.UpdateCell (DataSource.GetItemAtIndex ((int)row));

            return view;
        }

        [Export ("tableViewSelectionDidChange:")]
        public override void SelectionDidChange (NSNotification notification)
        {
            NSTableView listView = notification.Object as NSTableView;
            // No selection gives −1, for which the data source returns an empty message, so no
            // alert appears.
            int row = (int)listView.SelectedRow;

            string strMsg = DataSource.GetErrorMsg (row);
            if (!string.IsNullOrEmpty (strMsg))
            {
                ShowErrorDetailMessage (strMsg);
            }
        }

        void ShowErrorDetailMessage(string strMsg)
        {
            var alert = new NSAlert ();
            alert.InformativeText = strMsg;
            alert.MessageText = "";
            alert.Window.Level = NSWindowLevel.Floating;
            alert.AlertStyle = NSAlertStyle.Informational;
            alert.AddButton ("OK");

            // RunModal blocks until OK is pressed.
            nint i = alert.RunModal ();
        }
    }
}
