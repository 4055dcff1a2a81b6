using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using H.NotifyIcon;

namespace TALRORO.DriveMapping.Code.NotifyTrayIcon
{
    /// <summary>
    /// Base of the tray menu commands: used in XAML as a markup extension ({c:ShowWindowCommand})
    /// that hands out one shared command of type T. The command parameter is the TaskbarIcon;
    /// its parent window is the window the command acts on.
    /// </summary>
    public abstract class CommandBase<T> : MarkupExtension, ICommand where T : class, ICommand, new()
    {
        private static T command;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (command == null)
                command = new T();
            return command;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public abstract void Execute(object parameter);

        /// <summary>
        /// By default a command can run while its window is found.
        /// </summary>
        public virtual bool CanExecute(object parameter)
        {
            return GetTaskbarWindow(parameter) != null;
        }

        /// <summary>
        /// The window holding the TaskbarIcon passed as parameter, or null (also in the designer).
        /// </summary>
        protected Window GetTaskbarWindow(object commandParameter)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                return null;
            DependencyObject element = commandParameter as TaskbarIcon;
            while (element != null && !(element is Window))
            {
                DependencyObject parent = LogicalTreeHelper.GetParent(element);
                if (parent == null && element is Visual)
                    parent = VisualTreeHelper.GetParent(element);
                element = parent;
            }
            return element as Window;
        }
    }
}
