using System.Windows.Controls;
using System.Windows.Media;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// A folder node of the path trees: icon and name, the cloud path and the local path on the
    /// mapped drive. HasChildren adds a placeholder child so the node can be expanded before its
    /// folders are loaded (IsInit); callers remove the placeholder themselves.
    /// </summary>
    public class TreeViewWithIcons : TreeViewItem
    {
        private readonly Image _image = new Image { Width = 16, Height = 16, Margin = new System.Windows.Thickness(0, 0, 4, 0) };
        private readonly TextBlock _text = new TextBlock();
        private bool _hasChildren;

        public TreeViewWithIcons()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(_image);
            panel.Children.Add(_text);
            Header = panel;
        }

        public string HeaderText
        {
            get { return _text.Text; }
            set { _text.Text = value; }
        }

        public ImageSource Icon
        {
            get { return _image.Source; }
            set { _image.Source = value; }
        }

        public string ServerPath { get; set; }

        public string MappedLocalPath { get; set; }

        /// <summary>
        /// Permission id of the cloud folder.
        /// </summary>
        public double FolderPermission { get; set; }

        /// <summary>
        /// True once the node's folders have been loaded.
        /// </summary>
        public bool IsInit { get; set; }

        public bool HasChildren
        {
            get { return _hasChildren; }
            set
            {
                if (value && !_hasChildren && Items.Count == 0)
                    Items.Add(new TreeViewItem());
                _hasChildren = value;
            }
        }
    }
}
