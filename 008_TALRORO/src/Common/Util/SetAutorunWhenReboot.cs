using System;
using System.Reflection;
using Microsoft.Win32;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Starts the program at logon: HKCU\...\Run "DriveMappingTool" = "&lt;exe&gt;" autorun.
    /// </summary>
    public class SetAutorunWhenReboot
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "DriveMappingTool";

        public static bool IsAutoRunWhenReboot
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                        return key != null && key.GetValue(ValueName) != null;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                    return false;
                }
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        if (value)
                            key.SetValue(ValueName, "\"" + Assembly.GetEntryAssembly().Location + "\" autorun");
                        else
                            key.DeleteValue(ValueName, false);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }
        }
    }
}
