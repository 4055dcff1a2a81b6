/*
 * Shows a live list of file transfers in a WPF grid. The constructor binds the grid to an
 * observable collection and connects a notify client to a proxy. Only if that connection succeeds
 * does it subscribe to new-transfer notifications. It then starts a 100 ms timer that keeps
 * refreshing the grid. Each notification hides the tip text, then either adds the item or copies
 * its fields onto the row with the same ID, and the timer's refresh redraws those in-place
 * changes.
 */
using DataContract.Command;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace TALRORO.DriveMapping.NotifyTrayIcon
{
    /// <summary>
    /// TransferListBaloon.xaml 的交互逻辑
    /// </summary>
    public partial class TransferListBaloon : UserControl
    {
        /// <summary>
        /// Started in InitTimer and not stopped anywhere in this control; it ticks every 100 ms.
        /// </summary>
        private DispatcherTimer _timer;

        /// <summary>
        /// Newest items are inserted at index 0, so the grid shows the most recent transfer first.
        /// </summary>
        private ObservableCollection<TransferItem> listItem = new ObservableCollection<TransferItem>();

        public ObservableCollection<TransferItem> MyList{get{return listItem;}}

        private DataContract.NotifyClient _notifyClient = new DataContract.NotifyClient();


        public TransferListBaloon()
        {
            InitializeComponent();
            InitUI();
            // If ConnectToProxy returns false, no handler is attached and the list stays empty.
            InitDataConnection();
            InitTimer();
        }

        private void InitUI()
        {
            dgTransferList.ItemsSource = listItem;
        }

        private void InitTimer()
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += new EventHandler(timer_Tick);
            _timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Background priority lets the refresh wait behind input and rendering work.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new DelegateDispatcher(() =>
            {
                dgTransferList.Items.Refresh();
            }));
        }

        private void InitDataConnection()
        {
            bool rs = _notifyClient.ConnectToProxy();
            if (rs)
            {
                _notifyClient.NewTransferItemHandler += (item) => 
                {
                    // The first delegate only returns true, and the list update happens in the
                    // second delegate, which receives that result.
                    TALRORO.Common.Util.AsyncUI.AsyncRun<bool>(
                          () =>
                          {
                              return true;
                          },
                          obj => 
                          {
                              tbTips.Visibility = Visibility.Collapsed;
                              // Two notifications with ID 5 leave one row holding the second one's
                              // values, while a new ID adds a row.
                              TransferItem old = listItem.Where(a => a.TransferItemID == item.TransferItemID).FirstOrDefault();
                              if (old == null)
                              {
                                  listItem.Insert(0,item);
                                  return;
                              }
                              else 
                              {
                                  old.Message = item.Message;
                                  old.ObjDoneSize = item.ObjDoneSize;
                                  old.ObjName = item.ObjName;
                                  old.ObjPath = item.ObjPath;
                                  old.ObjSize = item.ObjSize;
                                  old.Precentage = item.Precentage;
                                  old.Speed = item.Speed;
                                  old.Status = item.Status;
                                  old.TransferTime = item.TransferTime;
                              }                            
                              return;
                          });
                    
                };
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
        }
    }
}
