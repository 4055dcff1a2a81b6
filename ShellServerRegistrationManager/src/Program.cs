/*
 * Entry point: hides the console window if one exists, then hands the command-line arguments to
 * Application.Run, which does all the work.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellServerRegistrationManager
{
    class Program
    {

        //add this to hide the console window when clild process launched
        //https://stackoverflow.com/questions/667640/how-to-hide-a-window-programmatically
        #region Hide Window

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        #endregion



        static void Main(string[] args)
        {
            var handle = GetConsoleWindow();
            if (handle != IntPtr.Zero)
            {
                // 0 is the Win32 SW_HIDE command.
                ShowWindow(handle, 0);
            }

            Application application = new Application();
            application.Run(args);


        }
    }
}
