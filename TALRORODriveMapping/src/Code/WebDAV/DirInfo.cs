/*
 * Holds one mapped drive entry as bindable state, and each setter stores its value and then raises
 * PropertyChanged with the property's name, so listeners re-read only what changed.
 * ProxyServer.GetHostWithLocalPath reads a list of these entries from XML and picks the one whose
 * driveLetter matches a path's first character.
 */
using System.ComponentModel;

namespace TALRORO.DriveMapping.Code.WebDAV
{
    public class DirInfo:INotifyPropertyChanged
    {
        /// <summary>
        /// Kind of mapping; only WebDAV is shown by DriveType as "WebDAV", and any other value
        /// falls through to the local text.
        /// </summary>
        public enum DirType
        {
            WebDAV,
            Subst
        }

        string _driveLetter;

        public string driveLetter
        {
            get { return _driveLetter; }
            set { _driveLetter = value; NotifyPropertyChange("driveLetter"); }
        }

        private string _driveName;

        public string driveName
        {
            get { return _driveName; }
            set { _driveName = value; NotifyPropertyChange("driveName"); }
        }

        private string _driveURL;

        public string driveURL
        {
            get { return _driveURL; }
            set { _driveURL = value; NotifyPropertyChange("driveURL"); }
        }

        private DirType _driveType;

        public DirType driveType
        {
            get { return _driveType; }
            // Raises a second notification for DriveType because that property has no setter and
            // is computed from _driveType, so without it a binding to DriveType would keep the old
            // text.
            set { _driveType = value; NotifyPropertyChange("driveType"); NotifyPropertyChange("DriveType"); }
        }

        public string DriveType
        {
            get
            {
                if (_driveType == DirType.WebDAV) return "WebDAV";
                // Returns the word Local wrapped in literal double-quote characters, for Subst or
                // any non-WebDAV value.
                return "\"Local\"";
            }
        }

        private string _customerID;

        public string customerID
        {
            get { return _customerID; }
            set { _customerID = value; NotifyPropertyChange("customerID"); }
        }

        private string _cloudPath;

        public string cloudPath
        {
            get { return _cloudPath; }
            set { _cloudPath = value; NotifyPropertyChange(nameof(cloudPath)); }
        }

        private bool _isChecked;

        public bool isChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; NotifyPropertyChange("isChecked"); }
        }

        private bool _isEnabled;

        public bool isEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; NotifyPropertyChange("isEnabled"); }
        }

        private DriveMappingSettingUser _userType;

        public DriveMappingSettingUser userType
        {
            get { return _userType; }
            set { _userType = value; NotifyPropertyChange("userType"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null check skips raising when nothing has subscribed, since invoking a null event
        /// delegate would throw.
        /// </summary>
        void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


    }
}
