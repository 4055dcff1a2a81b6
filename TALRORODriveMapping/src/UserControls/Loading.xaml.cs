using System.Windows.Controls;

namespace TALRORO.DriveMapping.UserControls
{
    /// <summary>
    /// Busy indicator with a message, used by MaskingBox and the loading overlay of WindowBase.
    /// </summary>
    public partial class Loading : UserControl
    {
        public Loading()
        {
            InitializeComponent();
        }

        public string LoadingTipMessage
        {
            get { return LoadingTip.Text; }
            set { LoadingTip.Text = value; }
        }
    }
}
