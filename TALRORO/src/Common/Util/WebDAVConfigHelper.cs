using System;
using System.IO;
using TALRORO.Common.WebDAV;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Per-Windows-session settings shared by the desktop app, the proxy service and the shell
    /// extensions: "&lt;ssid&gt;Settings.bin.ini" in the cache root (WebDAVCacheDir). Keys are
    /// case-insensitive. The file is re-read whenever another process has rewritten it.
    /// </summary>
    public class WebDAVConfigHelper : Singleton<WebDAVConfigHelper>
    {
        public const string CONFIG_KEY_USERNAME = "Username";
        public const string CONFIG_KEY_PASSWORD = "Password";
        public const string CONFIG_KEY_IsHideBalloon = "IsHideBalloon";
        public const string CONFIG_KEY_IsEnableEventLog = "IsEnableEventLog";
        public const string SETTINGS_FILE_SUFFIX = "Settings.bin.ini";

        private readonly object m_locker = new object();
        private AppConfig config = new AppConfig();
        private DateTime fileWriteTime = DateTime.MinValue;

        /// <summary>
        /// The settings of this process's own session (same object as Singleton&lt;WebDAVConfigHelper&gt;.Instance).
        /// </summary>
        public static WebDAVConfigHelper Singleleton
        {
            get { return Instance; }
        }

        protected override void Initilize()
        {
            SwitchSettingPath(SSIDManager.WindowSSID);
        }

        /// <summary>
        /// Points this helper at the settings file of the given Windows session and reads it.
        /// </summary>
        public void SwitchSettingPath(string ssid)
        {
            lock (m_locker)
            {
                config.SetAppConfigFile(Path.Combine(WebDAVCacheDir.GetCacheRootPath(), ssid + SETTINGS_FILE_SUFFIX), true);
                fileWriteTime = DateTime.MinValue;
            }
            ReadConfig(false);
        }

        /// <summary>
        /// Reads the file again now. With throwOnError an IO error is thrown; otherwise it is
        /// logged and the earlier values stay.
        /// </summary>
        public void ReadConfig(bool throwOnError)
        {
            lock (m_locker)
            {
                try
                {
                    string path = config.ConfigFile;
                    fileWriteTime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                    config.ReadConfig();
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("WebDAVConfigHelper.ReadConfig " + config.ConfigFile + ": " + ex.Message);
                    if (throwOnError)
                        throw;
                }
            }
        }

        private void ReloadIfChanged()
        {
            string path = config.ConfigFile;
            DateTime writeTime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (writeTime != fileWriteTime)
                ReadConfig(false);
        }

        /// <summary>
        /// Value of the key, or "" when it is not set.
        /// </summary>
        public string GetValue(string key)
        {
            lock (m_locker)
            {
                ReloadIfChanged();
                return config.GetValue(key);
            }
        }

        /// <summary>
        /// Sets the value and rewrites the file (creating the cache root if needed). A failed
        /// write is logged; the value stays in memory.
        /// </summary>
        public void SetValue(string key, string value)
        {
            lock (m_locker)
            {
                ReloadIfChanged();
                config.SetValue(key, value);
                try
                {
                    config.SaveConfig();
                    fileWriteTime = File.GetLastWriteTimeUtc(config.ConfigFile);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("WebDAVConfigHelper.SetValue " + config.ConfigFile + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Setting "AllowOfflineMode"; off unless set to true.
        /// </summary>
        public bool AllowOfflineMode
        {
            get { return StringUtil.StrToBool(GetValue("AllowOfflineMode"), false); }
        }

        /// <summary>
        /// Setting "EnableNewCacheEngine"; on unless set to false.
        /// </summary>
        public bool EnableNewCacheEngine
        {
            get { return StringUtil.StrToBool(GetValue("EnableNewCacheEngine"), true); }
        }
    }
}
