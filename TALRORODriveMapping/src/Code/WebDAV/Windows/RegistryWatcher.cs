/*
 * Watches one registry key through advapi32 and raises events when it changes. Start launches a
 * background loop that opens the key, arms an asynchronous change notification tied to an
 * auto-reset event, and waits on that event together with the cancellation token's handle. Each
 * signal raises RegistryChanged on a thread-pool task, and the loop then re-arms. Stop cancels the
 * token, waits up to five seconds for the loop, and clears the shared token source and task under
 * the lock. A failure to open the key or to arm the notification is reported through ErrorOccurred
 * and ends the loop.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.Win32;

    public class RegistryWatcher : IDisposable
    {
        private readonly RegistryHive _hive;
        private readonly string _subKeyPath;
        private readonly bool _watchSubtree;
        private readonly RegChangeNotifyFilter _filter;

        private CancellationTokenSource? _cts;
        private Task? _watcherTask;
        private readonly object _lock = new object();
        private bool _disposed;

        public event EventHandler? RegistryChanged;
        public event EventHandler<RegistryWatcherErrorEventArgs>? ErrorOccurred;
        
        [Flags]
        public enum RegChangeNotifyFilter : uint
        {
            Key = 0x00000001,
            Attribute = 0x00000002,
            Value = 0x00000004,
            Security = 0x00000008
        }

        /// <summary>
        /// The default filter is 0x1 | 0x4 = 0x5, which reports subkeys being added or deleted and
        /// value changes, but not attribute or security changes.
        /// </summary>
        public RegistryWatcher(RegistryHive hive, string subKeyPath, bool watchSubtree = false, RegChangeNotifyFilter filter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value)
        {
            _hive = hive;
            _subKeyPath = subKeyPath;
            _watchSubtree = watchSubtree;
            _filter = filter;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(RegistryWatcher));

                if (_watcherTask != null && !_watcherTask.IsCompleted)
                    return;

                // A finished task, such as a loop that ended on an error, is dropped with its
                // token source so Start can run a fresh loop. A still-running task was already
                // left alone by the check above.
                if (_watcherTask != null && _watcherTask.IsCompleted)
                {
                    _cts?.Dispose();
                    _cts = null;
                    _watcherTask = null;
                }

                _cts = new CancellationTokenSource();
                _watcherTask = Task.Run(() => WatchLoop(_cts.Token));
            }
        }

        public void Stop()
        {
            CancellationTokenSource? ctsCopy;
            Task? taskCopy;

            lock (_lock)
            {
                // Copies are taken under the lock so that Cancel and the wait of up to five
                // seconds run outside it, without blocking Start or a second Stop.
                ctsCopy = _cts;
                taskCopy = _watcherTask;
                if (ctsCopy == null)
                    return;
            }

            ctsCopy.Cancel();

            try
            {
                taskCopy?.Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
                // ignorieren
            }

            lock (_lock)
            {
                ctsCopy.Dispose();
                // The fields are cleared only if no Start replaced the token source during the
                // wait; otherwise the newer loop's state would be lost.
                if (ReferenceEquals(_cts, ctsCopy))
                {
                    _cts = null;
                    _watcherTask = null;
                }
            }
        }

        private void WatchLoop(CancellationToken token)
        {
            // RegOpenKeyEx returns its Win32 error code directly, so ret feeds Win32Exception as
            // is. Only the notify access right is requested.
            int ret = RegOpenKeyEx(GetHiveHandle(_hive), _subKeyPath, 0, KEY_NOTIFY, out IntPtr key);

            if (ret != 0)
            {
                OnErrorOccurred(new Win32Exception(ret, $"Failed to open registry key: {_subKeyPath}"));
                return;
            }

            try
            {
                using var evt = new AutoResetEvent(false);
                IntPtr eventHandle = evt.SafeWaitHandle.DangerousGetHandle();
                // WaitAny returns the lowest signaled index, so index 0 is a change and index 1 is
                // cancellation. If both are signaled, the change is reported and the loop
                // condition then exits.
                var handles = new WaitHandle[] { evt, token.WaitHandle };

                while (!token.IsCancellationRequested)
                {
                    // A notification fires only once, so it is re-armed on every pass. The
                    // asynchronous mode returns at once and signals eventHandle later.
                    ret = RegNotifyChangeKeyValue(key, _watchSubtree, (uint)_filter, eventHandle, fAsynchronous: true);

                    if (ret != 0)
                    {
                        OnErrorOccurred(new Win32Exception(ret, "Failed to register registry notification."));
                        return;
                    }

                    int index = WaitHandle.WaitAny(handles);

                    if (index != 0)
                        break;

                    // Handlers run on their own pool task so re-arming is not delayed; as a
                    // result, handlers may overlap.
                    Task.Run(() => OnRegistryChanged());
                }
            }
            finally
            {
                // The key opened above is closed on every exit path, including the error returns
                // inside the try.
                RegCloseKey(key);
            }
        }

        /// <summary>
        /// Exceptions thrown by handlers are routed to ErrorOccurred instead of being lost on the
        /// pool task.
        /// </summary>
        protected virtual void OnRegistryChanged()
        {
            try
            {
                RegistryChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(ex);
            }
        }

        protected virtual void OnErrorOccurred(Exception exception)
        {
            ErrorOccurred?.Invoke(this, new RegistryWatcherErrorEventArgs(exception));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, the watcher is stopped before it is marked disposed; after that,
        /// Start throws ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
                Stop();

            _disposed = true;
        }

        #region P/Invoke
        private const uint KEY_NOTIFY = 0x0010;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, uint samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, uint dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Maps each supported hive to its predefined root handle value for RegOpenKeyEx; any other
        /// hive throws ArgumentException.
        /// </summary>
        private static UIntPtr GetHiveHandle(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    return new UIntPtr(0x80000000);
                case RegistryHive.CurrentUser:
                    return new UIntPtr(0x80000001);
                case RegistryHive.LocalMachine:
                    return new UIntPtr(0x80000002);
                case RegistryHive.Users:
                    return new UIntPtr(0x80000003);
                case RegistryHive.CurrentConfig:
                    return new UIntPtr(0x80000005);
                default:
                    throw new ArgumentException("Unsupported RegistryHive");
            }
        }
        #endregion
    }

    /// <summary>
    /// Carries the failure from an open, arm or handler step to ErrorOccurred subscribers.
    /// </summary>
    public class RegistryWatcherErrorEventArgs : EventArgs
    {
        public Exception Exception { get; }

        public RegistryWatcherErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
    

}
