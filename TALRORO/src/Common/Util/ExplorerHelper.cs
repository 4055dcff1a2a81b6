using System.Diagnostics;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Opens files and folders through explorer.exe, so they open as a double-click in
    /// Explorer would.
    /// </summary>
    public class ExplorerHelper
    {
        /// <summary>
        /// Opens the file with its associated program; returns the explorer process started.
        /// </summary>
        public static Process ShellOpenFileAsync(string filePath)
        {
            return Process.Start(new ProcessStartInfo("explorer.exe", "\"" + filePath + "\"") { UseShellExecute = false });
        }

        /// <summary>
        /// Opens the folder holding path in Explorer with path selected.
        /// </summary>
        public static void OpenAndSelect(string path)
        {
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
    }
}
