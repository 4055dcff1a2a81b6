/*
 * A clickable square check box built as a user control: releasing the left mouse button flips
 * IsSelected, and the IsSelected change callback repaints the inner square and raises
 * SelectChangedEvent. Size, margins and label text come from dependency properties. They are
 * copied onto the named XAML parts only when Loaded fires. The mouse-enter and mouse-leave
 * handlers switch the outer border between two fixed grays.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TALRORO.DriveMapping.Control {
    /// <summary>
    /// SquareCheckBox.xaml 的互動邏輯
    /// </summary>
    public partial class SquareCheckBox : UserControl {

        #region 自訂屬性
        // CheckBox Text
        public static readonly DependencyProperty CheckBoxTextProperty = DependencyProperty.Register("CheckBoxText", typeof(string), typeof(SquareCheckBox), new PropertyMetadata(default(string)));

        /// <summary>
        /// Copied into tbMain on Loaded only when it is not null, so a null value leaves the label
        /// text set by the markup.
        /// </summary>
        public string CheckBoxText {
            get {
                return (string)this.GetValue(CheckBoxTextProperty);
            }
            set {
                this.SetValue(CheckBoxTextProperty, value);
            }
        }

        //Icon size
        public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register("IconSize", typeof(double), typeof(SquareCheckBox), new PropertyMetadata(default(double)));

        /// <summary>
        /// Defaults to 0, and the Loaded handler ignores 0, negative and NaN values, so the outer
        /// border keeps its markup size unless a positive size is given.
        /// </summary>
        public double IconSize {
            get {
                return (double)this.GetValue(IconSizeProperty);
            }
            set {
                this.SetValue(IconSizeProperty, value);
            }
        }


        // InternalMargin
        public static readonly DependencyProperty InternalMarginProperty = DependencyProperty.Register("InternalMargin", typeof(Thickness), typeof(SquareCheckBox), new PropertyMetadata(default(Thickness)));

        /// <summary>
        /// Applied whole to MiddleBorder and halved on each side for InternalBorder when Loaded
        /// fires; for example, a uniform 4 gives the inner square a margin of 2.
        /// </summary>
        public Thickness InternalMargin {
            get {
                return (Thickness)this.GetValue(InternalMarginProperty);
            }
            set {
                this.SetValue(InternalMarginProperty, value);
            }
        }

        // SelectedStateColor
        public static readonly DependencyProperty SelectedStateColorProperty = DependencyProperty.Register("SelectedStateColor", typeof(Brush), typeof(SquareCheckBox), new PropertyMetadata(default(Brush)));

        /// <summary>
        /// Painted onto InternalBorder only while selected; deselecting replaces it with white.
        /// </summary>
        public Brush SelectedStateColor {
            get {
                return (Brush)this.GetValue(SelectedStateColorProperty);
            }
            set {
                this.SetValue(SelectedStateColorProperty, value);
            }
        }

        /// <summary>
        /// WPF runs the callback only when the value actually changes, so the initial false state
        /// never repaints and InternalBorder keeps its markup background until the first selection.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(SquareCheckBox), new PropertyMetadata(false, IsSelectedProperty_Changed));
        /// <summary>
        /// 確認是否已經選取
        /// </summary>
        public bool IsSelected {
            get {
                return (bool)this.GetValue(IsSelectedProperty);
            }

            set {
                this.SetValue(IsSelectedProperty, value);
            }
        }

        /// <summary>
        /// Repaints first and raises SelectChangedEvent second, so handlers see the new look. The
        /// event is raised with a null sender and null arguments, so subscribers must read
        /// IsSelected from the control they already hold.
        /// </summary>
        private static void IsSelectedProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var squareCheckBox = d as SquareCheckBox;
            if (squareCheckBox != null) {
                squareCheckBox.SetSelectState((bool)e.NewValue);   // 設定選取狀態
                if (squareCheckBox.SelectChangedEvent != null) {
                    squareCheckBox.SelectChangedEvent(null, null);
                }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            // Each assignment goes through the dependency property, so the change callback
            // repaints and notifies exactly as it does for a set from code or binding.
            if (!IsSelected) { IsSelected = true; } else { IsSelected = false; }
            base.OnMouseLeftButtonUp(e);
        }

        /// <summary>
        /// Raised for every IsSelected change, whether it comes from a click, from code or from a
        /// binding.
        /// </summary>
        public event EventHandler SelectChangedEvent;

        #endregion Dependency properties


        #region 事件

        /// <summary>
        /// 建構
        /// </summary>
        public SquareCheckBox() {
            // Subscribing before InitializeComponent works because this handler runs only after
            // the named parts exist; property changes made after Loaded are not reapplied here.
            Loaded += (sender, e) => {
                if (!double.IsNaN(IconSize) && IconSize > 0) {
                    ExternalBorder.Width = IconSize;
                    ExternalBorder.Height = IconSize;
                    // Places the label to the right of the square with a gap of a quarter of its
                    // size: IconSize 16 gives a left margin of 20.
                    tbMain.Margin = new Thickness(IconSize * 1.25, 0, 0, 0);
                }

                MiddleBorder.Margin = InternalMargin;
                InternalBorder.Margin = new Thickness(InternalMargin.Left / 2, InternalMargin.Top / 2, InternalMargin.Right / 2, InternalMargin.Bottom / 2);
                if (CheckBoxText != null) { tbMain.Text = CheckBoxText; }

            };

            MouseEnter += (sender, e) => {
                // Hover darkens the outer border; MouseLeave sets a fixed light gray rather than
                // restoring the markup's background.
                ExternalBorder.Background = new SolidColorBrush(Color.FromArgb(0xff, 0x66, 0x66, 0x66));
            };

            MouseLeave += (sender, e) => {
                ExternalBorder.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xcc, 0xcc, 0xcc));
            };
            InitializeComponent();
        }

        /// <summary>
        /// Called from the IsSelected change callback with the new value.
        /// </summary>
        private void SetSelectState(bool value) {
            try {
                if (value) {
                    InternalBorder.Background = SelectedStateColor;
                } else {
                    InternalBorder.Background = new SolidColorBrush(Colors.White);
                }
            } catch (Exception) {

            }
        }
        #endregion Events
    }
}
