/*
 * Controls the transfer list window: it loads the nib, wires the table to a
 * TransferTableViewDataSource and a TransferTableViewDelegate, and keeps the rows in step with a
 * shared TransferListData. SetTransferListData must be called before the window loads, because
 * AwakeFromNib reads the display limit from it and WindowDidLoad seeds the rows and registers
 * OnUpdateDataHandle as its update callback. Each callback adds one item on the main thread and
 * then replays the recorded row changes into the table. Closing, by button or through the window
 * delegate, detaches that callback and raises the close event to subscribers.
 */
using System;
using System.CodeDom;
using AppKit;
using CoreGraphics;
using DataContract.Command;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
    /// <summary>
    /// Passed to transferListWindowControllerActionHanle subscribers; only closeAction is raised in
    /// this class.
    /// </summary>
    public enum TransferListWindowControllerAction
    {
        openAction = 0,
        closeAction =1
    }

	[Register ("TransferListWindowController")]
	public class TransferListWindowController : BaseWindowController
    {

        #region fields
        /// <summary>
        /// Shared store of items and settings, supplied from outside; it must be set before the
        /// window loads.
        /// </summary>
        TransferListData transferListData;

        /// <summary>
        /// Rows shown in the table, newest first; created in AwakeFromNib.
        /// </summary>
        TransferTableViewDataSource dataSource;

        TransferTableViewDelegate tableViewDelegate;
        
        NSThread updateThread;
        #endregion

        #region design outlet
        [Outlet]
        NSTextField displayNumberTextField { get; set; }

        [Outlet]
        NSButton hideProgressInfoButton { get; set; }

        #endregion

        #region design outlet
        [Outlet]
        NSTableView tableView { get; set; }

        #endregion

        #region design action

        [Action("clearAllItemsAction:")]
        void clearAllItemsAction(NSObject sender)
        {
            // Empties the displayed rows and reloads the table, then clears the stored and pending
            // items kept by TransferListData.
            dataSource.ClearAll();
            tableView.ReloadData();
            transferListData.ClearAllStoreItems();
            transferListData.ClearAllUpdateItems();
        }

        [Action("closeAction:")]
        void closeAction(NSObject sender)
        {
            // The update callback is detached first so no more items are pushed into a controller
            // whose window is closing.
            transferListData.SetUpdateHandle(null);
            this.CloseWindowController();
            transferListWindowControllerActionHanle.Invoke(TransferListWindowControllerAction.closeAction);
        }

        [Action("showProgressInfoAction:")]
        void showProgressInfoAction(NSObject sender)
        {
            // The button is a hide toggle: Off means the progress view is shown and On means it is
            // hidden; WindowDidLoad sets the state with the same inverted mapping.
            if (hideProgressInfoButton.State == NSCellStateValue.Off)
            {
                transferListData.SetDisplayProgressView(true);
            }
            else
            {
                transferListData.SetDisplayProgressView(false);
            }
        }

        #endregion

        #region public delegate

        /// <summary>
        /// Signature of the event raised when the window closes.
        /// </summary>
        public delegate void TransferListWindowControllerActionHanle(TransferListWindowControllerAction action);
        public event TransferListWindowControllerActionHanle transferListWindowControllerActionHanle;

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public TransferListWindowController(IntPtr handle) : base (handle)
		{
        }

        // Called when created directly from a XIB file
        [Export ("initWithCoder:")]
        public TransferListWindowController(NSCoder coder) : base (coder)
        {
        }

		// Call to load from the XIB/NIB file
		public TransferListWindowController() : base ("TransferListWindow")
		{
		}


		#endregion

		//strongly typed window accessor
        public new TransferListWindow Window
		{
			get {
				// The cast requires the nib's window to be a TransferListWindow.
				return (TransferListWindow)base.Window;
			}
		}

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // Registers the cell nib under the identifier the delegate passes to MakeView, so
            // every row view is a TransferTableCellView.
            tableView.RegisterNib(new NSNib("TransferTableCellView", null), TransferTableViewDelegate.identifier);
            dataSource = new TransferTableViewDataSource();
            tableView.DataSource = dataSource;

            tableViewDelegate = new TransferTableViewDelegate(dataSource);
            tableView.Delegate = tableViewDelegate;
               
            tableView.SelectionHighlightStyle = NSTableViewSelectionHighlightStyle.None;
            this.Window.Title = "Transfer list";
            displayNumberTextField.Formatter = new TextFieldOnlyIntegerValueFormatter();

            // Every edit in the limit field goes through TextField_Changed, which clamps and
            // applies it.
            displayNumberTextField.Changed += TextField_Changed;

            // With no data set yet, the field shows 100 and the data source keeps its own default
            // of 100, so the two agree.
            if (null != transferListData)
            {
                limitCount = transferListData.GetMaxNumberCount();
                displayNumberTextField.StringValue = limitCount.ToString();
                dataSource.SetMaxItemsCount(limitCount);
            }
            else
            {
                displayNumberTextField.StringValue = "100";
                limitCount = 100;
            }

        }
        /// <summary>
        /// Last limit applied; TextField_Changed compares the new limit with it to decide whether
        /// existing rows must be trimmed.
        /// </summary>
        int limitCount = 0;
        public override void WindowDidLoad()
        {
            base.WindowDidLoad();
            
            // Stored items are loaded before the callback is registered, so items that arrive
            // later are inserted in front of them.
            dataSource.InitItems(transferListData.GetStoreItems());

            transferListData.SetUpdateHandle(OnUpdateDataHandle);
            if (transferListData.IsDisplayProgressView())
            {
                hideProgressInfoButton.State = NSCellStateValue.Off;
            }
            else
            {
                hideProgressInfoButton.State = NSCellStateValue.On;
            }

            // Only a BaseWindowDelegate exposes monitorCloseEvent; with any other delegate a close
            // from the window does not reach OnMonitorSystemCloseEvent.
            if (Window.Delegate is BaseWindowDelegate)
            {
                BaseWindowDelegate baseWinowDelegate = (BaseWindowDelegate)Window.Delegate;
                baseWinowDelegate.monitorCloseEvent += OnMonitorSystemCloseEvent;
            }
        }

        public override void WindowWillLoad()
        {
            base.WindowWillLoad();
        }

        /// <summary>
        /// Null until AwakeFromNib has run.
        /// </summary>
        public TransferTableViewDataSource GetTabelViewDataSource()
        {
            return dataSource;
        }

        public void SetTransferListData(TransferListData listData)
        {
            this.transferListData = listData;
        }

        /// <summary>
        /// Clamps the typed limit to 10..1000, e.g. 5 becomes 10 and 2000 becomes 1000, then
        /// applies it to both the stored data and the table source. Text that is empty or not a
        /// number is ignored.
        /// </summary>
        private void TextField_Changed(object sender, EventArgs e)
        {
            NSNotification notification = sender as NSNotification;
            NSTextField textField = notification.Object as NSTextField;
            Console.WriteLine("Text Changed : " + textField.StringValue);
            if (!int.TryParse(textField.StringValue, out int parsedCount))
            {
                return;
            }
            // Out-of-range input is rewritten in the field, so from here on the value is read back
            // from displayNumberTextField; typing 5 writes 10, and 10 becomes the limit.
            if (int.Parse(textField.StringValue) > 1000)
            {
                displayNumberTextField.StringValue = "1000";
            }
            else if (int.Parse(textField.StringValue) < 10)
            {
                displayNumberTextField.StringValue = "10";
            }

            transferListData.SetMaxNumberCount(int.Parse(displayNumberTextField.StringValue));
            dataSource.SetMaxItemsCount(int.Parse(displayNumberTextField.StringValue));

            // Only a shrinking limit trims rows: with limitCount 100 and a new limit of 50, both
            // lists are cut to their 50 newest items and the table is reloaded; raising the limit
            // changes no rows.
            if (limitCount > int.Parse(displayNumberTextField.StringValue))
            {
                var statThread = new NSThread();
                statThread.BeginInvokeOnMainThread(()=> {
                    // The callback is detached while the lists are cut and reattached afterwards,
                    // so TransferListData has nowhere to deliver items while both AdjustItems
                    // calls run.
                    this.transferListData.SetUpdateHandle(null);

                    System.Threading.Thread.Sleep(500);
                    transferListData.AdjustItems(int.Parse(displayNumberTextField.StringValue));
                    dataSource.AdjustItems(int.Parse(displayNumberTextField.StringValue));
                    tableView.ReloadData();
                    
                    this.transferListData.SetUpdateHandle(OnUpdateDataHandle);
                });
            }

            // Set even before the queued block has run, so the next edit is compared with the new
            // limit.
            limitCount = int.Parse(displayNumberTextField.StringValue);
        }

        #region private method
        /// <summary>
        /// Runs when the window delegate reports a close: detaches the update callback and notifies
        /// subscribers, without calling CloseWindowController.
        /// </summary>
        private void OnMonitorSystemCloseEvent()
        {
            this.transferListData.SetUpdateHandle(null);
            this.transferListWindowControllerActionHanle(TransferListWindowControllerAction.closeAction);
        }
        
        private void CreateUpdateThread()
        {
            updateThread = new NSThread();
            updateThread.BeginInvokeOnMainThread(
              () =>
              {
                  NSThread.SleepFor(1.0);
              });
        }

        /// <summary>
        /// Called from the data side; the list change and the row changes are both applied on
        /// the main thread.
        /// </summary>
        private void OnUpdateDataHandle(TransferItem item, bool bOnlyUpdate)
        {
            // Running AddItem and UpdateCell in one main-thread block keeps each UpdateCell
            // reading the row markers that its own AddItem just set.
            InvokeOnMainThread(()=>
            {
                this.dataSource.AddItem(item);
                UpdateCell();
            });
        }

        /// <summary>
        /// Disposes each outlet and nulls it, so a second call does nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (displayNumberTextField != null)
            {
                displayNumberTextField.Dispose();
                displayNumberTextField = null;
            }
            if (hideProgressInfoButton != null)
            {
                hideProgressInfoButton.Dispose();
                hideProgressInfoButton = null;
            }
            if (tableView != null)
            {
                tableView.Dispose();
                tableView = null;
            }
        }
        #endregion

        #region public method

        /// <summary>
        /// Replays the last delete, insert and update recorded by AddItem, in that order, so that
        /// the row indexes match the list as it was changed.
        /// </summary>
        public void UpdateCell()
        {
            // Each marker is -1 when AddItem made no change of that kind.
            int deleteRow = dataSource.GetDeleteRow();
            if (deleteRow >= 0)
            {
                tableView.BeginUpdates();
                tableView.RemoveRows(NSIndexSet.FromIndex(deleteRow), NSTableViewAnimation.None);
                tableView.EndUpdates();
            }

            int addRow = dataSource.GetAddRow();
            if (addRow >= 0)
            {
                tableView.BeginUpdates();
                tableView.InsertRows(NSIndexSet.FromIndex(addRow), NSTableViewAnimation.None);
                tableView.EndUpdates();
            }

            int updateRow = dataSource.GetUpdateRow();
            if (updateRow >= 0)
            {
                tableView.ReloadData(NSIndexSet.FromIndex(updateRow), new NSIndexSet(0));
            }
        }

        /// <summary>
        /// Full reload, for callers that changed the data source outside AddItem.
        /// </summary>
        public void ReloadData()
        {
            tableView.ReloadData();
        }
        #endregion
    }
}
