/*
 * Runs the transfer list window. It wires one data source and one delegate into the table, fills
 * the list from a TransferListData object, and applies live updates row by row. The data object
 * must be handed in through SetTransferListData before the window loads, because WindowDidLoad
 * reads from it and registers OnUpdateDataHandle as its update callback. Each update changes the
 * data source on the main thread, which records one deleted, added or updated row; UpdateCell then
 * replays those rows into the table. Lowering the display limit or closing the window detaches the
 * callback, so no update lands during the trim or after close.
 */
using System;
using Foundation;
using AppKit;
using DataContract.Command;
using System.Threading;

namespace MacWebDAVProxy.TransferList
{
    [Register ("TransferListWindowController")]
    public class TransferListWindowController : BaseWindowController
    {
        /// <summary>
        /// Supplies stored items, the display limit and the progress setting. It is set by
        /// SetTransferListData and read without a null check once the window has loaded.
        /// </summary>
        private TransferListData transferListData;
        private TransferTableViewDataSource dataSource;
        private TransferTableViewDelegate tableViewDelegate;
        /// <summary>
        /// Display limit last applied. TextField_Changed compares each new limit against it to
        /// decide whether the lists must be trimmed.
        /// </summary>
        private int limitCount;
        NSThread updateThread;
        /// <summary>
        /// Raised with closeAction when the window is closed by its button or by the system close
        /// event.
        /// </summary>
        public event TransferListWindowControllerActionHanle transferListWindowControllerActionHanle;

        public delegate void TransferListWindowControllerActionHanle(TransferListWindowControllerAction action);

        // Called when created from unmanaged code
        public TransferListWindowController (IntPtr handle) : base (handle)
        {
        }

        [Export ("initWithCoder:")]
        public TransferListWindowController (NSCoder coder) : base (coder)
        {
        }

        public TransferListWindowController () : base ("TransferListWindow")
        {
        }

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();

            // Cells come from the TransferTableCellView nib under the same identifier that the
            // delegate later passes to MakeView.
            tableView.RegisterNib (new NSNib ("TransferTableCellView", null), TransferTableViewDelegate.identifier);
            dataSource = new TransferTableViewDataSource ();
            tableView.DataSource = dataSource;
            // The delegate and the table share one data source instance, so rows fetched for cells
            // and for error messages come from the same list.
            tableViewDelegate = new TransferTableViewDelegate (dataSource);
            tableView.Delegate = tableViewDelegate;
            tableView.SelectionHighlightStyle = NSTableViewSelectionHighlightStyle.None;
            Window.Title = "Transfer list";

            displayNumberTextField.Formatter = new TextFieldOnlyIntegerValueFormatter ();
            displayNumberTextField.Changed += TextField_Changed;

            // Without stored data the field shows 100, which equals the data source's own default
            // limit, so SetMaxItemsCount is not needed on that path.
            if (transferListData != null)
            {
                limitCount = transferListData.GetMaxNumberCount ();
                displayNumberTextField.StringValue = limitCount.ToString();
                dataSource.SetMaxItemsCount (limitCount);
            }
            else
            {
                displayNumberTextField.StringValue = "100";
                limitCount = 100;
            }
        }

        public override void WindowDidLoad ()
        {
            base.WindowDidLoad ();

            dataSource.InitItems (transferListData.GetStoreItems ());
            transferListData.SetUpdateHandle (OnUpdateDataHandle);

            // The checkbox reads inverted: Off means the progress view is displayed, matching
            // showProgressInfoAction.
            if (transferListData.IsDisplayProgressView ())
            {
                hideProgressInfoButton.State = NSCellStateValue.Off;
            }
            else
            {
                hideProgressInfoButton.State = NSCellStateValue.On;
            }

            // Only a BaseWindowDelegate offers the close notification; with any other delegate the
            // system close path raises no closeAction.
            if (Window.Delegate is BaseWindowDelegate)
            {
                BaseWindowDelegate windowDelegate = (BaseWindowDelegate)Window.Delegate;
                windowDelegate.monitorCloseEvent += OnMonitorSystemCloseEvent;
            }
        }

        public override void WindowWillLoad ()
        {
            base.WindowWillLoad ();
        }

        public new TransferListWindow Window {
            get { return (TransferListWindow)base.Window; }
        }

        public TransferTableViewDataSource GetTabelViewDataSource()
        {
            return dataSource;
        }

        public void SetTransferListData(TransferListData listData)
        {
            this.transferListData = listData;
        }

        void TextField_Changed(object sender, EventArgs e)
        {
            NSNotification nsNotify = sender as NSNotification;
            NSTextField textField = nsNotify.Object as NSTextField;

            Console.WriteLine ("Text Changed : " + textField.StringValue);

            // Clamps the typed value to 10..1000, e.g. 5 becomes 10. Parsing assumes the
            // integer-only formatter keeps the text numeric; an empty field is left until a number is typed.
            int typedValue;
            if (!int.TryParse(textField.StringValue, out typedValue))
            {
                return;
            }
            if (int.Parse(textField.StringValue) > 1000)
            {
                this.displayNumberTextField.StringValue = "1000";
            }
            else if(int.Parse(textField.StringValue) < 10)
            {
                this.displayNumberTextField.StringValue = "10";
            }

            // The clamped value is stored, not the typed one: typing 5000 stores 1000 in both the
            // data object and the data source.
            transferListData.SetMaxNumberCount (int.Parse (this.displayNumberTextField.StringValue));
            dataSource.SetMaxItemsCount (int.Parse (this.displayNumberTextField.StringValue));

            // Only a smaller limit trims the lists, e.g. going from 100 to 50; raising the limit
            // keeps the existing rows and lets later additions fill up to it. The trim is queued
            // on the main thread with the update callback detached, so no row change lands between
            // trimming and the full reload. The callback is reattached afterwards.
            if (limitCount > int.Parse (this.displayNumberTextField.StringValue))
            {
                NSThread updateThread = new NSThread ();
                updateThread.BeginInvokeOnMainThread (() => {
                    transferListData.SetUpdateHandle(null);
                    Thread.Sleep (500);
                    transferListData.AdjustItems (int.Parse (this.displayNumberTextField.StringValue));
                    dataSource.AdjustItems (int.Parse (this.displayNumberTextField.StringValue));

                    tableView.ReloadData ();

                    transferListData.SetUpdateHandle (OnUpdateDataHandle);
                });
            }

            // Recorded after the comparison, so the next edit is compared against this value.
            limitCount = int.Parse (this.displayNumberTextField.StringValue);
        }

        /// <summary>
        /// Stops updates before announcing close, so no row change reaches a closing table.
        /// </summary>
        private void OnMonitorSystemCloseEvent()
        {
            transferListData.SetUpdateHandle (null);

            transferListWindowControllerActionHanle (TransferListWindowControllerAction.closeAction);
        }

        private void CreateUpdateThread()
        {
            updateThread = new NSThread ();
            updateThread.BeginInvokeOnMainThread (() => {
                NSThread.SleepFor(1);
            });
        }

        private void OnUpdateDataHandle(TransferItem item, bool bOnlyUpdate)
        {
            // This can run off the main thread. The data source is updated and records which rows
            // changed on the main thread, and the table is then told about them there.
            InvokeOnMainThread (() => {
                dataSource.AddItem (item);
                UpdateCell();
            });
        }

        /// <summary>
        /// Replays the row markers that the data source set in its last AddItem, in the order the
        /// list changed: removal at the end, insertion at the top, then a reload of a replaced row.
        /// This order keeps the table's row count equal to the data source's after each step. For
        /// example, with 101 rows, an add removes row 100 and then inserts row 0, leaving 101.
        /// </summary>
        public void UpdateCell()
        {
            int deleteRow = dataSource.GetDeleteRow ();

            if (deleteRow > 0)
            {
                tableView.BeginUpdates ();
                tableView.RemoveRows (new NSIndexSet (deleteRow), 0);
                tableView.EndUpdates ();
            }

            int addRow = dataSource.GetAddRow ();
            if (addRow >= 0)
            {
                tableView.BeginUpdates ();
                tableView.InsertRows (new NSIndexSet (addRow), 0);
                tableView.EndUpdates ();
            }

            int updateRow = dataSource.GetUpdateRow ();

            if (updateRow >= 0)
            {
                // Only column 0 of the replaced row is reloaded.
                tableView.ReloadData (new NSIndexSet (updateRow), new NSIndexSet (0));
            }
        }

        public void ReloadData()
        {
            tableView.ReloadData ();
        }

        [Outlet]
        NSTextField displayNumberTextField { get; set; }

        [Outlet]
        NSButton hideProgressInfoButton { get; set; }

        [Outlet]
        NSTableView tableView { get; set; }

        /// <summary>
        /// Clears the table's own list and redraws it, then empties both lists held by the data
        /// object.
        /// </summary>
        [Action ("clearAllItemsAction:")]
        void clearAllItemsAction (NSObject sender)
        {
            dataSource.ClearAll ();
            tableView.ReloadData ();

            transferListData.ClearAllStoreItems ();
            transferListData.ClearAllUpdateItems ();
        }

        /// <summary>
        /// Detaches the update callback first so no update arrives while the window closes, then
        /// notifies listeners.
        /// </summary>
        [Action ("closeAction:")]
        void closeAction (NSObject sender)
        {
            transferListData.SetUpdateHandle (null);

            CloseWindowController ();

            transferListWindowControllerActionHanle (TransferListWindowControllerAction.closeAction);
        }

        [Action ("showProgressInfoAction:")]
        void showProgressInfoAction (NSObject sender)
        {
            // Off means show, the same inverted reading that WindowDidLoad uses when it sets the
            // button.
            if (hideProgressInfoButton.State == NSCellStateValue.Off)
            {
                transferListData.SetDisplayProgressView (true);
            }
            else
            {
                transferListData.SetDisplayProgressView (false);
            }
        }

        /// <summary>
        /// Disposes each outlet and sets it to null, so a repeated call skips it.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (displayNumberTextField != null)
            {
                displayNumberTextField.Dispose ();
                displayNumberTextField = null;
            }

            if (hideProgressInfoButton != null)
            {
                hideProgressInfoButton.Dispose ();
                hideProgressInfoButton = null;
            }

            if (tableView != null)
            {
                tableView.Dispose ();
                tableView = null;
            }
        }
    }
}
