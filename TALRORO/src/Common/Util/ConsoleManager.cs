using System;
using System.Runtime.InteropServices;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Gives a windowed program a console for its command-line verbs: Toggle opens one, or
    /// closes the one it opened.
    /// </summary>
    public class ConsoleManager
    {
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        public static void Toggle()
        {
            try
            {
                if (GetConsoleWindow() != IntPtr.Zero)
                    FreeConsole();
                else
                    AllocConsole();
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("ConsoleManager: no Windows console here (" + ex.GetType().Name + ")");
            }
        }
    }
}
