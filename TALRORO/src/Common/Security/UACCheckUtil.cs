using System;
using System.IO;
using Microsoft.Win32;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Machine-level facts that are the same for the service account and the signed-in user.
    /// </summary>
    public class UACCheckUtil
    {
        private const string CRYPTOGRAPHY_KEY = @"SOFTWARE\Microsoft\Cryptography";
        private static readonly string[] MACHINE_ID_FILES = { "/etc/machine-id", "/var/lib/dbus/machine-id" };

        /// <summary>
        /// prefix + the machine's own id: the Windows MachineGuid (64-bit registry view), elsewhere
        /// the systemd/dbus machine-id. Empty when the machine has no id, which logon treats as
        /// "no device ID".
        /// </summary>
        public static string GetMachineDeviceID(string prefix)
        {
            string id = null;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = hklm.OpenSubKey(CRYPTOGRAPHY_KEY))
                    {
                        id = key == null ? null : key.GetValue("MachineGuid") as string;
                    }
                }
                else
                {
                    foreach (string file in MACHINE_ID_FILES)
                    {
                        if (File.Exists(file))
                        {
                            id = File.ReadAllText(file).Trim();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            if (string.IsNullOrEmpty(id))
            {
                LogUtil.LogError("GetMachineDeviceID: this machine has no machine id.");
                return string.Empty;
            }
            return prefix + id;
        }
    }
}
