/*
 * Wraps the current Windows identity in a WindowsPrincipal and asks whether it holds the built-in
 * Administrator role; if that lookup throws, the exception type is logged at info level and the
 * answer is false.
 */
using System;
using System.Security.Principal;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Whether the process runs with the Administrators role (elevated on Windows).
    /// </summary>
    public class AdministratorCheck
    {
        public static bool IsAdministrator()
        {
            try
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("IsAdministrator: no Windows identity here (" + ex.GetType().Name + ")");
                // Failing to read the identity counts as not being an administrator.
                return false;
            }
        }
    }
}
