/*
 * Supplies tray-icon commands that open a new main window, close it, or shut down the application.
 * Each property getter builds a new DelegateCommand. That command runs a stored action and asks an
 * optional predicate whether it is available. CanExecuteChanged is raised through WPF's
 * CommandManager. ShowMessageTest always runs and shows a fixed message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRORO.DriveMapping.Code.NotifyTrayIcon
{
    public class NotifyIconViewModel
    {
        public ICommand ShowWindowCommand
        {
            get
            {
                // Enabled only while no main window exists, so repeated clicks cannot open a
                // second one.
                return new DelegateCommand
                {
                    CanExecuteFunc = () => Application.Current.MainWindow == null,
                    CommandAction = () =>
                    {
                        Application.Current.MainWindow = new MainWindow();
                        Application.Current.MainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        Application.Current.MainWindow.Show();
                    }
                };
            }
        }

        public ICommand HideWindowCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () => Application.Current.MainWindow.Close(),
                    CanExecuteFunc = () => Application.Current.MainWindow != null
                };
            }
        }

        public ICommand ExitApplicationCommand
        {
            get
            {
                return new DelegateCommand { CommandAction = () => Application.Current.Shutdown() };
            }
        }


    }

    public class DelegateCommand : ICommand
    {
        public Action CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public void Execute(object parameter)
        {
            CommandAction();
        }

        public bool CanExecute(object parameter)
        {
            // A null CanExecuteFunc means always enabled, as with ExitApplicationCommand.
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        public event EventHandler CanExecuteChanged
        {
            // Routing through RequerySuggested makes bound controls re-query CanExecute whenever
            // WPF re-evaluates commands, for example after InvalidateRequerySuggested.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    public class ShowMessageTest : ICommand
    {
        public void Execute(object parameter)
        {
            MessageBox.Show("Test!");
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}
