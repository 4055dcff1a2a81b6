using System;
using System.Threading.Tasks;
using System.Windows;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Runs work on a pool thread, then hands its result to a callback on the WPF application's
    /// UI thread (or on the pool thread when no WPF application runs).
    /// </summary>
    public static class AsyncUI
    {
        /// <summary>
        /// An exception in work is logged and the callback gets default(T).
        /// </summary>
        public static void AsyncRun<T>(Func<T> work, Action<T> onUiThread)
        {
            Task.Run(() =>
            {
                T result = default(T);
                try
                {
                    result = work();
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }

                if (onUiThread == null)
                    return;
                Application app = Application.Current;
                if (app != null)
                    app.Dispatcher.BeginInvoke(onUiThread, result);
                else
                    onUiThread(result);
            });
        }
    }
}
