/*
 * Keeps two observable lists of DirInfo entries, one for mapped drives and one for server drives,
 * behind a lazily created shared instance reached through GetInstance.
 */
using TALRORO.DriveMapping.Code.WebDAV;
using System.Collections.ObjectModel;
using System.Windows;

namespace TALRORO.DriveMapping.ViewModel
{
    public class MainWindowViewModel
    {
        private static MainWindowViewModel mainVM;
        private static object m_lock = new object();

        public static MainWindowViewModel GetInstance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops a thread that waited on the lock from creating a second
                // instance.
                if (mainVM == null)
                {
                    lock (m_lock)
                    {
                        if (mainVM == null)
                        {
                            mainVM = new MainWindowViewModel();
                        }
                    }
                }
                return mainVM;
            }
        }

        /// <summary>
        /// Being public, this constructor also allows instances separate from the shared one.
        /// </summary>
        public MainWindowViewModel()
        {
            MappedDriveList = new ObservableCollection<DirInfo>();
            ServerDriveList = new ObservableCollection<DirInfo>();
        }

        public ObservableCollection<DirInfo> MappedDriveList { get; set; }
        public ObservableCollection<DirInfo> ServerDriveList { get; set; }

    }
}
