using System.Windows.Controls;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// The row layout of DataItems (DataItems.xaml). DataItems itself has no XAML, so that
    /// DataItemsFileRelated can derive from it with a layout of its own.
    /// </summary>
    public partial class DataItemsLayout : UserControl
    {
        public DataItemsLayout()
        {
            InitializeComponent();
        }
    }
}
