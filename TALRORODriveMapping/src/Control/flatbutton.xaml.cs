/*
 * Draws a flat button whose colours follow the mouse. It is light gray at rest, darker gray on
 * hover, and black with white text while the left button is held. It returns to light gray with
 * black text on leave, release or lost capture. The shown text comes from the ButtonContent
 * dependency property's change callback, and Click is raised when the left button is pressed
 * rather than released.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TALRORO.DriveMapping.Control
{
	public partial class FlatButton : UserControl
	{
		/// <summary>
		/// Written only by the ButtonContent setter; nothing in this class reads it.
		/// </summary>
		string content;
		
		public FlatButton()
		{
			this.InitializeComponent();
			// Each event builds a new brush; RGB 204 is the resting gray that every reset handler
			// restores.
			this.border.Background = new SolidColorBrush(new Color { R = 204, G = 204, B = 204, A = 255 });
			this.MouseEnter += (sender, e) =>
			{
				border.Background = new SolidColorBrush(new Color { R = 102, G = 102, B = 102, A = 255 });
			};
			this.MouseLeave += (sender, e) =>
			{
				border.Background = new SolidColorBrush(new Color { R = 204, G = 204, B = 204, A = 255 });
				tbBtnConten.Foreground = new SolidColorBrush(Colors.Black);
			};
			this.MouseLeftButtonDown += (sender, e) =>
			{
				border.Background = new SolidColorBrush(new Color { R = 0, G = 0, B = 0, A = 255 });
				tbBtnConten.Foreground = new SolidColorBrush(Colors.White);
			};
			this.MouseLeftButtonUp += (sender, e) =>
			{
				border.Background = new SolidColorBrush(new Color { R = 204, G = 204, B = 204, A = 255 });
				tbBtnConten.Foreground = new SolidColorBrush(Colors.Black);
			};
			this.LostMouseCapture += (sender, e) =>
			{
				border.Background = new SolidColorBrush(new Color { R = 204, G = 204, B = 204, A = 255 });
				tbBtnConten.Foreground = new SolidColorBrush(Colors.Black);
			};
		}
        /// <summary>
        /// Write-only wrapper that stores into the field without calling SetValue, so the shown
        /// text changes only when the dependency property itself changes.
        /// </summary>
        public string ButtonContent
        {
            set
            {
                content = value;
            }
        }
        //Must be static
        //Name format is:  Property name + "Property"
        public static readonly DependencyProperty ButtonContentProperty = DependencyProperty.Register("ButtonContent",
                                                    typeof(string),
                                                    typeof(FlatButton), new PropertyMetadata("", ButtonContentProperty_Changed));

        //In format of "Property name" + "_Changed".
        //Arg 1
        //          Object that dependency property is associated with.
        //Arg 2   
        //          Old and new value for the dependency property.
        private static void ButtonContentProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Objects that are not a FlatButton are ignored. A null new value makes ToString
            // throw, the empty catch swallows it, and the previous text stays.
            FlatButton fb = d as FlatButton;
            if (fb == null)
            {
                return;
            }
            try
            {
                fb.tbBtnConten.Text = e.NewValue.ToString();
            }
            catch (Exception) { }

        }

		public event EventHandler Click;
		/// <summary>
		/// Click fires on press with a null sender and null arguments, before the base handling, so
		/// handlers cannot reach this button through the sender.
		/// </summary>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			if (null != this.Click)
			{
				this.Click(null, null);
			}
			base.OnMouseLeftButtonDown(e);
		}
		
	}
}
