using System;
using System.Collections.Generic;
using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Application settings from Settings.ini (next to the executable unless SettingsFilePath
    /// says otherwise) and the built-in message strings of GetResource.
    /// </summary>
    public class DictUtil
    {
        public const string SETTINGS_FILE_NAME = "Settings.ini";

        /// <summary>
        /// Path of the settings file; SetSettingsFilePath() loads it.
        /// </summary>
        public static string SettingsFilePath;

        private static AppConfig settings;
        private static readonly object m_locker = new object();

        private static readonly Dictionary<string, string> resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "API.NotLogOn", "You are not logged on. Please log on again." },
            { "API.LicenseInvalid", "The license key is invalid." },
            { "API.LicenseUsedByOther", "The license key is already used by another account." },
            { "API.LicenseUsedByCamera", "The license key is already used by another camera." },
            { "API.FailAddLicense", "Failed to add the license key." },
            { "API.Successful", "Successful." },
            { "API.ServerUnknowError", "The server returned an unknown error." },
            { "API.Network.Error", "Network error. Please check your Internet connection and try again." },
            { "API.UnknowError", "Unknown error." },
            { "API.OperationFailed", "The operation failed." },
            { "API.Error", "Error." },
            { "API.NoCameraName", "Please enter a camera name." },
            { "API.CameraNotExist", "The camera does not exist." },
            { "API.FailAssociateCamera", "Failed to associate the license key with the camera." },
            { "API.FileNotExist", "The file or folder does not exist." },
            { "API.VerifyDeviceStatusCode2", "This device has not been verified yet. Please verify it and try again." },
        };

        /// <summary>
        /// Loads the file at SettingsFilePath (default: Settings.ini in the application folder).
        /// A path written with '\' that does not exist as given is tried with the local separator.
        /// </summary>
        public static void SetSettingsFilePath()
        {
            lock (m_locker)
            {
                string path = SettingsFilePath;
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SETTINGS_FILE_NAME);
                if (!File.Exists(path) && Path.DirectorySeparatorChar != '\\')
                    path = path.Replace('\\', Path.DirectorySeparatorChar);
                SettingsFilePath = path;

                AppConfig cfg = new AppConfig();
                cfg.SetAppConfigFile(path, false);
                cfg.ReadConfigNoLockNoThrow();
                settings = cfg;
            }
        }

        /// <summary>
        /// Setting value, or "" when the key is missing.
        /// </summary>
        public static string GetValue(string key)
        {
            if (settings == null)
                SetSettingsFilePath();
            return settings.GetValue(key);
        }

        public static string GetValueWithDefault(string key, string defaultValue)
        {
            string value = GetValue(key);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// Message text for a resource key; an unknown key is returned as it is.
        /// </summary>
        public static string GetResource(string key)
        {
            string value;
            if (key != null && resources.TryGetValue(key, out value))
                return value;
            return key;
        }
    }
}
