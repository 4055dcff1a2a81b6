/*
 * Delivers a shell-menu command to the companion application. It first tries a window message
 * carrying the payload and the command number. If that message is not accepted, it starts the
 * executable found under the install path stored in the current user's registry. The caller name,
 * command number and quoted payload are passed as that program's arguments. Exceptions at any step
 * are logged, not thrown to the caller.
 */
using TALRORO.Common.Util;
using TALRORO.Common.Util.Win32;
using TALRORO.Common.WebDAV;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text;
using WebDAV.SQLiteClient;
using Win32;

namespace TelnoVo
{
    public class  SendCommandBase
    {
        public static void SendCommand(string cmdType, string cmdData, string cmd = "ShellExtensionMenu")
        {

            try
            {
                // cmdType must be a decimal integer string, or Int32.Parse throws and the catch
                // logs it. A true result means the message was handled, so no process is started.
                if (Win32APIUtil.SendMessage_CODEC("WebDAV Drive Mapping Tool", cmdData, Int32.Parse(cmdType)))
                {
                    return;
                }
                string exePath = new RegistryHelper().GetStringValue(Registry.CurrentUser, "SOFTWARE\\WellaNo\\MapDrive", "InstallPath");
                if (!string.IsNullOrEmpty(exePath))
                {
                    // A separator is added only when the stored path lacks a trailing backslash.
                    if (exePath.EndsWith("\\"))
                    {
                        exePath = exePath + "MapDrive.exe";
                    }
                    else
                    {
                        exePath = exePath + "\\MapDrive.exe";
                    }
                }
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                // If no install path was read, FileName stays empty and Start throws, which the
                // catch logs.
                process.StartInfo.FileName = exePath;
                // For example, caller ShellExtensionMenu, type 12 and payload 1|C:\x give the
                // arguments ShellExtensionMenu 12 "1|C:\x", each preceded by a space.
                process.StartInfo.Arguments = " " + cmd + " " + cmdType + " " + QuoteArgument(cmdData);
                process.Start();
            }
            catch (Exception e)
            {
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("SendCommandBase ex:" + e.Message, true);
            }
        }

        // Wraps a value in quotes so that it is read back as exactly one command line argument.
        private static string QuoteArgument(string value)
        {
            // Backslashes stay literal unless they precede a quote. Before a quote they are
            // doubled and one more escapes it. Trailing backslashes are doubled so the closing
            // quote still ends the argument. For example, a"b\ becomes "a\"b\\", and null becomes
            // "".
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
