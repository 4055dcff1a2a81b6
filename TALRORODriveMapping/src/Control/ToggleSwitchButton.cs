/*
 * Shows On or Off as its content, following its checked state.
 */
using System.Windows.Controls.Primitives;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// An on/off switch; IsTurnOn is its state.
    /// </summary>
    public class ToggleSwitchButton : ToggleButton
    {
        public ToggleSwitchButton()
        {
            Checked += (s, e) => Content = "On";
            Unchecked += (s, e) => Content = "Off";
            // Set here because no Unchecked event fires at creation.
            Content = "Off";
        }

        public bool IsTurnOn
        {
            // A null IsChecked counts as off.
            get { return IsChecked == true; }
            set { IsChecked = value; }
        }
    }
}
