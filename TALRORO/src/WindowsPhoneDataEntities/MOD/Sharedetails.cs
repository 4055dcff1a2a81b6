/*
 * Carries the settings of a single share as bindable properties: name, description, password,
 * users, category IDs, folder data, price, permission, filters and several flags. Each setter
 * hands its backing field, the new value and the property name to SetProperty; nothing here
 * validates or converts values.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class Sharedetails : BindableBase
    {
        private string _sharename;
        private string _sharedescr;
        private string _sharepassword;
        private string _searchable;
        private string _users;
        private string _catID;
        private string _subcatID;
        private long _priceperfile;
        private string _folderID;
        private long _permissionID;
        private string _issharetoallmembers;
        private string _folderpath;
        private bool _sendchgnotification;
        private string _filters;
        private string _enablecomment;

        /// <summary>
        /// The names passed to SetProperty are string literals, so renaming a property means
        /// updating its string too, or bindings are notified under the old name.
        /// </summary>
        public string ShareName
        {
            get { return _sharename; }
            set { SetProperty(ref _sharename, value, "ShareName"); }
        }
        public string ShareDescr
        {
            get { return _sharedescr; }
            set { SetProperty(ref _sharedescr, value, "ShareDescr"); }
        }
        public string SharePassword
        {
            get { return _sharepassword; }
            set { SetProperty(ref _sharepassword, value, "SharePassword"); }
        }
        /// <summary>
        /// Searchable, isShareToAllMembers and Enablecomment keep their flag values as text, unlike
        /// SendChgNotification, which is a bool; no parsing or set of allowed values is enforced
        /// here.
        /// </summary>
        public string Searchable
        {
            get { return _searchable; }
            set { SetProperty(ref _searchable, value, "Searchable"); }
        }
        public string Users
        {
            get { return _users; }
            set { SetProperty(ref _users, value, "Users"); }
        }
        public string CatID
        {
            get { return _catID; }
            set { SetProperty(ref _catID, value, "CatID"); }
        }
        public string SubCatID
        {
            get { return _subcatID; }
            set { SetProperty(ref _subcatID, value, "SubCatID"); }
        }
        /// <summary>
        /// PricePerFile and PermissionID are whole numbers stored as given, with no range check, so
        /// zero or negative values pass through.
        /// </summary>
        public long PricePerFile
        {
            get { return _priceperfile; }
            set { SetProperty(ref _priceperfile, value, "PricePerFile"); }
        }
        public string FolderID
        {
            get { return _folderID; }
            set { SetProperty(ref _folderID, value, "FolderID"); }
        }
        public long PermissionID
        {
            get { return _permissionID; }
            set { SetProperty(ref _permissionID, value,"PermissionID"); }
        }
        /// <summary>
        /// This property name starts in lowercase, and the string passed to SetProperty keeps that
        /// same casing.
        /// </summary>
        public string isShareToAllMembers
        {
            get { return _issharetoallmembers; }
            set { SetProperty(ref _issharetoallmembers, value,"isShareToAllMembers"); }
        }
        public string FolderPath
        {
            get { return _folderpath; }
            set { SetProperty(ref _folderpath, value, "FolderPath"); }
        }
        public bool SendChgNotification
        {
            get { return _sendchgnotification; }
            set { SetProperty(ref _sendchgnotification, value,"SendChgNotification"); }
        }
        public string Filters
        {
            get { return _filters; }
            set { SetProperty(ref _filters, value, "Filters"); }
        }
        public string Enablecomment
        {
            get { return _enablecomment; }
            set { SetProperty(ref _enablecomment, value, "Enablecomment"); }
        }
    }
}
