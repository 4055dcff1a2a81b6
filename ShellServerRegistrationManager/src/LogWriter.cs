/*
 * Process-wide log that appends timestamped entries to a fixed file under ProgramData.
 * LogWriterHelper exposes one shared LogWriter, built on first use. Its constructor creates the
 * log folder and deletes any previous log, so each run starts a fresh file. SaveLog prefixes each
 * message with Success-- or Error-- and swallows write failures, so logging does not interrupt an
 * install step.
 */
using System;
using System.IO;

namespace ShellServerRegistrationManager
{
    public sealed class LogWriterHelper
    {
        private LogWriterHelper()
        {
        }
        /// <summary>
        /// Created by the static initializer; an exception from the constructor, such as a folder
        /// that cannot be created, is not caught and surfaces as a TypeInitializationException on
        /// first use.
        /// </summary>
        public static readonly LogWriter logWriter = new LogWriter();
    }
    public class LogWriter
    {
        private string m_logPath = string.Empty;

        private bool bDebug = false;

        public LogWriter()
        {
            //  Get the log file path.
            var dir = @"C:\ProgramData\WellaNo\WebDAVcache";

            string logDir = Path.Combine(dir, "ShellServerRegistrationManagerLog");
            if (!System.IO.Directory.Exists(logDir))
            {
                System.IO.Directory.CreateDirectory(logDir);
            }

            m_logPath =Path.Combine(logDir, "Install.txt");

            if (System.IO.File.Exists(m_logPath))
            {
                FileInfo f = new System.IO.FileInfo(m_logPath);

                if (f.Exists && f.Length > 10 * 1024)
                {
                    System.IO.File.Delete(m_logPath);
                }
                else
                {
                    System.IO.File.Delete(m_logPath);
                }

            }


            bDebug = true;



        }

        /// <summary>
        /// Opens and closes the file on every call, so each message is flushed before SaveLog
        /// returns.
        /// </summary>
        public void SaveLog(String logMessage, bool bSuccess=true)
        {
            try
            {
                if (bDebug == true)
                {
                    using (StreamWriter w = File.AppendText(m_logPath))
                    {
                        if (bSuccess == true)
                        {
                            logMessage = "Success--" + logMessage;
                        }
                        else
                        {
                            logMessage = "Error--" + logMessage;
                        }

                        Log(logMessage, w);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                // Each entry is two lines: the local time, then the prefixed message.
                txtWriter.WriteLine("{0} ", System.DateTime.Now.ToString());

                txtWriter.WriteLine("{0}", logMessage);


            }
            catch (Exception)
            {
            }
        }
    }
}
