using System.Windows;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// The first-run introduction (start page until IsFirstLogin is set), also opened from the tray
    /// menu. At first run it leads on to the logon page.
    /// </summary>
    public partial class Introduction : WindowBase
    {
        /// <summary>
        /// False when opened from the tray menu of a logged-on session.
        /// </summary>
        public bool OpenLogonWhenDone { get; set; } = true;

        public Introduction()
        {
            _enableMin = false;
            _bSupportResizeWindow = false;
            InitializeComponent();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (OpenLogonWhenDone)
                new Logon().Show();
            Close();
        }
    }
}
