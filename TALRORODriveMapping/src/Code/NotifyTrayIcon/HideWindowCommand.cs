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
    /// Hides the window rather than closing it, so the same window and its state remain for the
    /// next show.
    /// </summary>
    public class HideWindowCommand : CommandBase<HideWindowCommand>
    {
        public override void Execute(object parameter)
        {
            var w = GetTaskbarWindow(parameter);
            w.Hide();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Returns a value indicating whether this command can be executed
        /// </summary>
        /// <param name="parameter">parameter</param>
        /// <returns>True if can be executed</returns>
        public override bool CanExecute(object parameter)
        {
            var w = GetTaskbarWindow(parameter);
            // Offered only while the window is visible, so it cannot be run twice in a row.
            return w != null && w.IsVisible == true;
        }
    }
}
