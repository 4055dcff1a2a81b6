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
    /// Tray menu command that reconnects through MainWindow.InitConnectionCommand. It is enabled
    /// only while a taskbar window is found for the parameter.
    /// </summary>
    public class InitConnectionCommand : CommandBase<InitConnectionCommand>
    {
        private MainWindow _mainWindow;

        /// <summary>
        /// Initializes connection to the service
        /// </summary>
        /// <param name="parameter">parameter</param>
        public override void Execute(object parameter)
        {
            this._mainWindow = (MainWindow)GetTaskbarWindow(parameter);
            this._mainWindow.InitConnectionCommand();
            // Makes WPF re-run CanExecute so menu items reflect the new connection state.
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
