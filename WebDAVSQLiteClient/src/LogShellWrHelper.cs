using System;
using System.IO;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Log of the shell extensions and this library: {cache root}\ShellLibLog\ShellLib.log. Each
    /// line carries the time and OK or FAIL; write errors are ignored.
    /// </summary>
    public class LogShellWrHelper
    {
        public static LogShellWrHelper shellLogWriter = new LogShellWrHelper();

        private static readonly object _logLock = new object();

        private string logPath;

        private LogShellWrHelper()
        {
        }

        public void SaveLog(string msg, bool bSuccess)
        {
            SaveLogEx(msg, true, bSuccess);
        }

        /// <summary>
        /// Writes only when bWrite is true.
        /// </summary>
        public void SaveLogEx(string msg, bool bWrite, bool bSuccess)
        {
            if (!bWrite) return;
            try
            {
                if (logPath == null)
                {
                    string dir = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "ShellLibLog");
                    Directory.CreateDirectory(dir);
                    logPath = Path.Combine(dir, "ShellLib.log");
                }
                lock (_logLock)
                {
                    File.AppendAllText(logPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + (bSuccess ? " OK " : " FAIL ") + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
