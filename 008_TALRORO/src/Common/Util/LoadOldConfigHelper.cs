using System;
using System.Collections.Generic;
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
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string OldSettingsPath
        {
            get { return Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Settings.bin"); }
        }

        protected override void Initilize()
        {
            try
            {
                if (!File.Exists(OldSettingsPath))
                    return;
                foreach (string line in File.ReadAllLines(OldSettingsPath))
                {
                    int idx = line.IndexOf('=');
                    if (idx > 0)
                        _values[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// "" when the old file has no such key.
        /// </summary>
        public string GetValue(string key)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : "";
        }
    }
}
