using System;
using System.ComponentModel;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.ViewModel
{
    /// <summary>
    /// Base of the view models: DoLoadData runs on a pool thread, then Loaded is raised on the UI
    /// thread and bound views are told every property changed.
    /// </summary>
    public class VMBase : INotifyPropertyChanged
    {
        public event EventHandler Loaded;
        public event PropertyChangedEventHandler PropertyChanged;

        public VMBase()
        {
        }

        public VMBase(EventHandler loaded)
        {
            if (loaded != null)
                Loaded += loaded;
        }

        protected virtual void DoLoadData()
        {
        }

        public void LoadData()
        {
            AsyncUI.AsyncRun<bool>(() =>
            {
                DoLoadData();
                return true;
            }, (done) =>
            {
                OnPropertyChanged(string.Empty);
                Loaded?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Loads again.
        /// </summary>
        public void Refresh()
        {
            LoadData();
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
