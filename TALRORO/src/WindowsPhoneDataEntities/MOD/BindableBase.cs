using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Base of the bindable models: raises PropertyChanged when a property really changes.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged, IDisposable
    {
        protected bool isDisposed;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores value and notifies; returns false and stays silent when the value is unchanged.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            this.NotifyPropertyChange(propertyName);
            return true;
        }

        protected void NotifyPropertyChange(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.PropertyChanged = null;
            }
            this.isDisposed = true;
        }
    }
}
