using System;
using System.Windows;
using System.Windows.Controls;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// A tab header of OptionWindow. Selecting one (click or IsSelected = true) deselects its
    /// siblings in the same panel and raises SelectedEvent.
    /// </summary>
    public class ControlTabHeaderButton : Button
    {
        private bool _isSelected;

        public event EventHandler SelectedEvent;

        public ControlTabHeaderButton()
        {
            HorizontalContentAlignment = HorizontalAlignment.Left;
            Padding = new Thickness(8, 4, 8, 4);
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                FontWeight = value ? FontWeights.Bold : FontWeights.Normal;
                if (!value)
                    return;
                var panel = Parent as Panel;
                if (panel != null)
                {
                    foreach (var child in panel.Children)
                    {
                        var other = child as ControlTabHeaderButton;
                        if (other != null && other != this && other.IsSelected)
                            other.IsSelected = false;
                    }
                }
                SelectedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Shows the name of its page: the string "OptionTab&lt;Tag&gt;".
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Content = ResManager.GetResString("OptionTab" + Tag);
        }

        protected override void OnClick()
        {
            base.OnClick();
            IsSelected = true;
        }
    }
}
