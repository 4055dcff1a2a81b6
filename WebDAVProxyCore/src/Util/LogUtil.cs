/*
 * Static logging front end. Each call forwards to the optional ILog sink in the public field log.
 * The string overloads also keep the latest text in message. Output is echoed to the console only
 * when the process is interactive and enableIDEDebugOutput is set. The two event-viewer methods
 * write directly to the Windows event log and ignore any failure.
 */
using System;
using System.Diagnostics;

namespace WebDAVProxyCore.Util
{
    public class LogUtil
    {
        public static string message = "";
        /// <summary>
        /// While this is null, log calls reach no sink; the string overloads still update message.
        /// </summary>
        public static ILog log = null;
        private static bool enableIDEDebugOutput = false;
        private static string sSource = "OBRAZO Proxy Service";

        public static void LogInfo(string msg)
        {
            message = msg;
            if (log != null)
                log.LogInfo(msg);
            if (System.Environment.UserInteractive && enableIDEDebugOutput)
                Console.WriteLine("Info: " + System.DateTime.Now.ToString() + " " + msg);
        }

        /// <summary>
        /// Unlike the string overloads, this overload leaves message unchanged.
        /// </summary>
        public static void LogError(Exception ex)
        {
            string msg = ex.Message + " -- " + ex.StackTrace;
            // Each inner exception is appended on its own line, so the whole chain ends up in one
            // entry.
            while ((ex = ex.InnerException) != null)
            {
                msg += "\r\n" + ex.Message + " -- " + ex.StackTrace;
            }
            if (log != null)
                log.LogError(msg);
            if (System.Environment.UserInteractive && enableIDEDebugOutput)
                Console.WriteLine("Error: " + System.DateTime.Now.ToString() + " " + msg);
        }

        public static void LogError(string msg)
        {
            message = msg;
            if (log != null)
                log.LogError(msg);
            if (System.Environment.UserInteractive && enableIDEDebugOutput)
                Console.WriteLine("Error: " + System.DateTime.Now.ToString() + " " + msg);
        }

        public static void LogPerf(string msg)
        {
            message = msg;
            if (log != null)
                log.LogPerf(msg);
            if (System.Environment.UserInteractive && enableIDEDebugOutput)
                Console.WriteLine("Perf: " + System.DateTime.Now.ToString() + " " + msg);
        }

        public static void WriteErrMsgIntoEventViewer(string errMsg)
        {
            try
            {
                string outMsg = errMsg;
                // The entry is written under the sSource name with event ID 0. A failure to write
                // is swallowed, so logging never throws into the caller.
                EventLog.WriteEntry(sSource, outMsg, System.Diagnostics.EventLogEntryType.Error, 0);
            }
            catch
            { }
        }

        public static void WriteInfoMsgIntoEventViewer(string infoMsg)
        {
            try
            {
                string outMsg = infoMsg;
                EventLog.WriteEntry(sSource, outMsg, System.Diagnostics.EventLogEntryType.Information, 0);
            }
            catch
            { }
        }

    }
}
