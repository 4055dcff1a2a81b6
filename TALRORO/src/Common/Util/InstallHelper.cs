using System;
using System.Diagnostics;

namespace TALRORO.Common.Util
{
    public class InstallHelper
    {
        /// <summary>
        /// Ends every other process of this name (without ".exe"), e.g. before the installer
        /// replaces its files.
        /// </summary>
        public static void KillProcess(string processName)
        {
            int self = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    if (process.Id != self)
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("KillProcess " + processName + ": " + ex.Message);
                }
            }
        }
    }
}
