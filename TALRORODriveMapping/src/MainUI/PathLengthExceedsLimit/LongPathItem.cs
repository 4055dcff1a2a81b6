/*
 * Holds one over-long entry for the list view: its full path, its name and the path's length in
 * characters. Each setter stores the value and raises PropertyChanged only when the value differs
 * from the current one. This lets bound rows refresh when a rename updates an item in place.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TALRORO.DriveMapping.MainUI.PathLengthExceedsLimit
{
    public class LongPathItem : INotifyPropertyChanged
    {
        private string _path;
        private string _name;
        private int _pathLength;
        public string Path 
        { 
            get 
            { 
                return _path; 
            } 
            set 
            { 
                if (_path != value) 
                { 
                    _path = value; 
                    OnPropertyChanged(nameof(Path)); 
                } 
            } 
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public int PathLength
        {
            get
            {
                return _pathLength;
            }
            set
            {
                if (_pathLength != value)
                {
                    _pathLength = value;
                    OnPropertyChanged(nameof(PathLength));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers the event is null and the call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
