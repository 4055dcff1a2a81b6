namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Media.Imaging;
    using Common.Util;

    /// <summary>
    ///  used for shared domain tree as the base item of the tree; the item could  
    /// have sub items and each sub item could have one parent.
    /// parent item might be shared; however sub items is depend on its parent 
    /// no matter its parent is whether shared.
    /// </summary>
    public class DomainItem : BindableBase
    {
        private const string strName = "Name";
        private const string strParentID = "ParentID";
        private const string strParent = "Parent";

        private const string strDeepIndex = "TypeId";
        private const string strImageIcon = "ImageIcon";

        private string id;

        private string name;

        private int deepIndex;
        private int forecolor = 789259;
        /// <summary>
        /// Starts as an empty string rather than null, so OuPath can be read before it is set.
        /// </summary>
        private string ouPath = string.Empty;

        private string parentID;

        private DomainItem parent;

        /// <summary>
        /// Created once and exposed without a setter. Bindings keep this one collection, and
        /// callers change its contents instead of replacing it.
        /// </summary>
        private ObservableCollection<DomainItem> subItems = new ObservableCollection<DomainItem>();

        public int ForeColor
        {
            get {
                return this.forecolor;
            }
            set {
                this.SetProperty(ref this.forecolor, value);
            }
        } 

        /// <summary>
        ///     ID of the item.
        /// </summary>
        public string ID
        {
            get {
                return this.id;
            }
            set {
                this.SetProperty(ref this.id, value);
            }
        }

        /// <summary>
        ///     Name of the item ,diaply name.
        /// </summary>
        public string Name
        {
            get {
                return this.name;
            }
            set {
                this.SetProperty(ref this.name, value, strName);
            }
        }

        /// <summary>
        /// OU Path
        /// </summary>
        public string OuPath
        {
            get {
                return this.ouPath;
            }
            set {
                this.SetProperty(ref this.ouPath, value);
            }
        }

        /// <summary>
        ///     indicate the level index of the item in the tree.
        /// </summary>
        public int TypeId
        {
            get {
                return this.deepIndex;
            }
            set {
                // The change is reported under the name held by strDeepIndex. ImageIcon is
                // notified on every set, changed or not, because its path is built from deepIndex.
                this.SetProperty(ref this.deepIndex, value, strDeepIndex);
           
                NotifyPropertyChange(strImageIcon);
            }
        }

        /// <summary>
        ///    get  image icon view ,icon files are lacated in assets/images ;named as 
        ///  DomainItemIcon+index. example:DomainItemIcon1;
        /// </summary>
        public BitmapImage ImageIcon
        {
            get {
                try {
                    // A new image is built on each read. For example, TypeId 2 gives
                    // "/Assets/Icons/DomainItemIcon2.png".
                    var bitmapImage = new BitmapImage(new System.Uri("/Assets/Icons/DomainItemIcon" + this.deepIndex.ToString() + ".png", System.UriKind.Relative));
                    return bitmapImage;
                } catch {
#pragma warning disable CC0022 // Exceptions should be handled
                    // If building the image throws, an empty image is returned, so the getter
                    // never throws into a binding.
                    return new BitmapImage();
#pragma warning restore CC0022 // Exceptions should be handled
                }
            }
        }

        /// <summary>
        /// the id of its parent; '0' if no parent  ;only created for web request purpose;
        /// </summary>
        public string ParentID
        {
            get {
                return this.parentID;
            }
            set {
                // ParentID is kept separately from Parent. Setting one does not update the other.
                this.SetProperty(ref this.parentID, value, strParentID);
            }
        }

        /// <summary>
        ///     it is parent item;
        /// </summary>
        public DomainItem Parent
        {
            get {
                return this.parent;
            }
            set {
                // Setting Parent does not add this item to the parent's SubItems, and does not
                // remove it from an earlier parent's SubItems. The caller keeps both sides in
                // step.
                this.SetProperty(ref this.parent, value, strParent);
            }
        }

        /// <summary>
        ///     sub items of the item;
        /// </summary>
        public ObservableCollection<DomainItem> SubItems
        {
            get {
                return this.subItems;
            }
        }
    }
}
