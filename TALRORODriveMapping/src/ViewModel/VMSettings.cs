using System;
using Microsoft.Win32;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.ViewModel
{
    /// <summary>
    /// The options the Options pages show and save, kept in the per-session settings file
    /// (WebDAVConfigHelper) the proxy reads too.
    /// </summary>
    public class VMSettings : VMBase
    {
        public VMSettings(EventHandler eventLoad = null)
            : base(eventLoad)
        {
        }

        private bool isEnableSubst;

        /// <summary>
        /// Raises PropertyChanged, as Advanced Mapping sets it after a convert or repair.
        /// </summary>
        public bool IsEnableSubst
        {
            get { return isEnableSubst; }
            set
            {
                isEnableSubst = value;
                OnPropertyChanged("IsEnableSubst");
            }
        }
        public bool IsEnableVirtualGroup { get; set; }
        public bool IsEnableEventLog { get; set; }
        public bool IsAutoRun { get; set; }
        public bool IsEnableAutoLockFile { get; set; }
        public bool IsEnableAutoLockFileType { get; set; }
        public string AutoLockFileType { get; set; }
        public bool IsInstallShellExtension { get; set; }
        public bool IsNonServiceMode { get; set; }
        public bool EnableSyncCacheEngine { get; set; }

        private static WebDAVConfigHelper Config
        {
            get { return WebDAVConfigHelper.Singleleton; }
        }

        private static bool GetBool(string key, bool defaultValue = false)
        {
            return StringUtil.StrToBool(Config.GetValue(key), defaultValue);
        }

        protected override void DoLoadData()
        {
            IsEnableSubst = GetBool("IsSubst");
            IsEnableVirtualGroup = GetBool("EnableVirtualGroupPage");
            // App stores true when nothing is stored yet, so that is the default here too.
            IsEnableEventLog = GetBool(WebDAVConfigHelper.CONFIG_KEY_IsEnableEventLog, true);
            // System Options writes this Run value when its autorun box is ticked.
            IsAutoRun = new RegistryHelper().GetStringValue(Registry.CurrentUser,
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "DriveMappingTool") != null;
            IsEnableAutoLockFile = GetBool("EnableAutoLockFile");
            IsEnableAutoLockFileType = GetBool("EnableAutoLockFileType");
            AutoLockFileType = Config.GetValue("AutoLockFileType");
            IsInstallShellExtension = GetBool("IsInstallShellExtension");
            IsNonServiceMode = GetBool("ProxyRunningNonSvcModel");
            EnableSyncCacheEngine = Config.EnableNewCacheEngine;
        }

        /// <summary>
        /// Saves the Advanced Mapping page.
        /// </summary>
        public void SaveData()
        {
            Config.SetValue("IsSubst", IsEnableSubst.ToString());
            Config.SetValue("EnableVirtualGroupPage", IsEnableVirtualGroup.ToString());
        }

        /// <summary>
        /// Saves the Event Log page's switch.
        /// </summary>
        public void SaveData(bool isEnableEventLog)
        {
            Config.SetValue(WebDAVConfigHelper.CONFIG_KEY_IsEnableEventLog, isEnableEventLog.ToString());
        }

        /// <summary>
        /// Saves the System Options page. The page writes the Run value and CacheExpiredDays itself,
        /// and the update check is the Update page's, so isAutoRun, cacheExpiredDays and
        /// isCheckForUpdates are not stored.
        /// </summary>
        public void SaveData(bool isAutoRun, bool isSubst, bool isEnableAutoLockFile, bool isInstallShellExtension,
            bool isShowInstallResult, int cacheExpiredDays, bool isCheckForUpdates, bool isNonServiceMode)
        {
            IsEnableSubst = isSubst;
            Config.SetValue("IsSubst", isSubst.ToString());
            Config.SetValue("EnableAutoLockFile", isEnableAutoLockFile.ToString());
            Config.SetValue("IsInstallShellExtension", isInstallShellExtension.ToString());
            Config.SetValue("IsShowInstallResult", isShowInstallResult.ToString());
            Config.SetValue("ProxyRunningNonSvcModel", isNonServiceMode.ToString());
        }

        /// <summary>
        /// Saves whether files of the given types ("|" list) are locked automatically on open.
        /// </summary>
        public void SaveDataOfAutoLockFileType(bool isEnable, string fileTypes)
        {
            AutoLockFileType = fileTypes;
            Config.SetValue("EnableAutoLockFileType", isEnable.ToString());
            Config.SetValue("AutoLockFileType", fileTypes ?? "");
        }

        /// <summary>
        /// Saves the balloons' "do not show" choice.
        /// </summary>
        public void SaveDataBalloon(bool isHideBalloon)
        {
            Config.SetValue(WebDAVConfigHelper.CONFIG_KEY_IsHideBalloon, isHideBalloon.ToString());
        }
    }
}
