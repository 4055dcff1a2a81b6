using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Appends timestamped lines to "Log.txt" under the folder given to SetLogRoot. Nothing is
    /// written while IsEnabled is false, after Stop(), or before a root is set. A file that grows
    /// past MaxLogTrimLength is cut back to its newest half. Logging never throws.
    /// </summary>
    public class LogUtil
    {
        public const string LOG_FILE_NAME = "Log.txt";

        private static readonly object m_locker = new object();
        private static string logRoot;
        private static bool stopped = false;

        /// <summary>
        /// Size in bytes above which the log file is trimmed.
        /// </summary>
        public static long MaxLogTrimLength = 5L * 1024 * 1024;

        public static bool IsEnabled = true;

        /// <summary>
        /// Full path of the log file, or null while no root is set.
        /// </summary>
        public static string LogFilePath
        {
            get { return logRoot == null ? null : Path.Combine(logRoot, LOG_FILE_NAME); }
        }

        public static void SetLogRoot(string root)
        {
            logRoot = root;
        }

        /// <summary>
        /// (Re)starts writing and makes sure the log folder exists.
        /// </summary>
        public static void Start()
        {
            stopped = false;
            try
            {
                if (logRoot != null && !Directory.Exists(logRoot))
                    Directory.CreateDirectory(logRoot);
            }
            catch
            { }
        }

        public static void Stop()
        {
            stopped = true;
        }

        public static void LogInfo(string msg)
        {
            Write("INFO", msg);
        }

        public static void LogError(string msg)
        {
            Write("ERROR", msg);
        }

        /// <summary>
        /// Message and stack trace of the exception and of each inner exception, one line each.
        /// </summary>
        public static void LogError(Exception ex)
        {
            Write("ERROR", ExceptionText(ex));
        }

        public static void LogPerf(string msg)
        {
            Write("PERF", msg);
        }

        public static void Trace(Exception ex)
        {
            Write("TRACE", ExceptionText(ex));
        }

        /// <summary>
        /// Stack of the caller, without this method's own frame.
        /// </summary>
        public static string GetCallStack()
        {
            return new StackTrace(1, true).ToString();
        }

        private static string ExceptionText(Exception ex)
        {
            if (ex == null)
                return "";
            string msg = ex.Message + " -- " + ex.StackTrace;
            while ((ex = ex.InnerException) != null)
            {
                msg += "\r\n" + ex.Message + " -- " + ex.StackTrace;
            }
            return msg;
        }

        private static void Write(string level, string msg)
        {
            string path = LogFilePath;
            if (!IsEnabled || stopped || path == null)
                return;

            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}{4}",
                DateTime.Now, level, System.Threading.Thread.CurrentThread.ManagedThreadId, msg, Environment.NewLine);
            lock (m_locker)
            {
                try
                {
                    File.AppendAllText(path, line, Encoding.UTF8);
                    TrimIfNeeded(path);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Keeps the newest half of the file, starting at a line boundary.
        /// </summary>
        private static void TrimIfNeeded(string path)
        {
            if (MaxLogTrimLength <= 0)
                return;
            FileInfo fi = new FileInfo(path);
            if (fi.Length <= MaxLogTrimLength)
                return;

            byte[] data = File.ReadAllBytes(path);
            int start = data.Length - (int)Math.Min(data.Length, MaxLogTrimLength / 2);
            while (start < data.Length && data[start - 1] != (byte)'\n')
                start++;
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                fs.Write(data, start, data.Length - start);
            }
        }
    }
}
