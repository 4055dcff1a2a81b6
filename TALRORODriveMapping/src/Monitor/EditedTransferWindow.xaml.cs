using System.ComponentModel;
using System.Windows;
using DataContract.Command;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.Monitor
{
    /// <summary>
    /// The full transfer list: one row per transfer (ListDataView). Closing only hides it, so the
    /// rows stay for the next show.
    /// </summary>
    public partial class EditedTransferWindow : WindowBase
    {
        public EditedTransferWindow()
        {
            InitializeComponent();
            _closeWindow = false;
        }

        /// <summary>
        /// Adds or updates the row of this transfer.
        /// </summary>
        public void AddTransferItem(TransferItem item)
        {
            listDataView.CountAdd(item, this);
        }

        /// <summary>
        /// Closes for good (at exit or log-off).
        /// </summary>
        public void CloseAndDispose()
        {
            _closeWindow = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_closeWindow)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            listDataView.Clear();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}
