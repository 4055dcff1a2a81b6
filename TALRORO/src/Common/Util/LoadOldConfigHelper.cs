using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Reads the settings file of older versions (Settings.bin, "key=value" lines) at the place
    /// the tray app copies it to (App.BugFixForUACDataRedirection) before it moves its values
    /// over.
    /// </summary>
    public class LoadOldConfigHelper : Singleton<LoadOldConfigHelper>
    {
        private readonly AppConfig config = new AppConfig();

        protected override void Initilize()
        {
            config.SetAppConfigFile(Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Settings.bin"), false);
            config.ReadConfigNoLockNoThrow();
        }

        /// <summary>
        /// "" when the old file has no such key.
        /// </summary>
        public string GetValue(string key)
        {
            return config.GetValue(key);
        }
    }
}
