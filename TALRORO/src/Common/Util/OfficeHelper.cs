using System;
using Microsoft.Win32;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Office settings that let Office open files from the WebDAV drive.
    /// </summary>
    public class OfficeHelper
    {
        private static readonly string[] OfficeVersions = { "12.0", "14.0", "15.0", "16.0" };

        /// <summary>
        /// For each installed Office version: allow Basic authentication to the drive's host
        /// (Common\Internet BasicAuthLevel = 2), which the local proxy address needs.
        /// </summary>
        public void FixWebDAVIssues()
        {
            foreach (string version in OfficeVersions)
            {
                try
                {
                    string officeKey = @"Software\Microsoft\Office\" + version;
                    using (RegistryKey office = Registry.CurrentUser.OpenSubKey(officeKey))
                    {
                        if (office == null)
                            continue;
                    }
                    using (RegistryKey internet = Registry.CurrentUser.CreateSubKey(officeKey + @"\Common\Internet"))
                        internet.SetValue("BasicAuthLevel", 2, RegistryValueKind.DWord);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("FixWebDAVIssues " + version + ": " + ex.Message);
                }
            }
        }
    }
}
