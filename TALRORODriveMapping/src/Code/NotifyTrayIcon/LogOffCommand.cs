using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

using DataContract;
using DataContract.Command;

namespace TALRORO.DriveMapping.Code.NotifyTrayIcon
{
    /// <summary>
    /// Tray menu command forwarding to MainWindow.LogOffCommand. It is enabled only while a taskbar
    /// window is found for the parameter.
    /// </summary>
    public class LogOffCommand : CommandBase<LogOffCommand>
    {
        private MainWindow _mainWindow;

        public override void Execute(object parameter)
        {
            // The cast throws if the window found is not a MainWindow.
            this._mainWindow = (MainWindow)GetTaskbarWindow(parameter);
            this._mainWindow.LogOffCommand();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Returns a value indicating whether this command can be executed
        /// </summary>
        /// <param name="parameter">parameter</param>
        /// <returns>True if can be executed</returns>
        public override bool CanExecute(object parameter)
        {
            return GetTaskbarWindow(parameter) != null;
        }
    }
}
