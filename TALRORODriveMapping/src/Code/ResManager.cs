using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// The app's strings: Resources/TextResx.resx, optionally overridden per key by a dictionary
    /// (SetDefaultDict, e.g. reseller texts).
    /// </summary>
    public static class ResManager
    {
        private static ResourceManager _resources;
        private static IDictionary<string, string> _defaultDict;

        public static void Init()
        {
            _resources = Resources.TextResx.ResourceManager;
        }

        /// <summary>
        /// dict is an IDictionary&lt;string, string&gt; whose entries win over the resx; null
        /// drops the overrides.
        /// </summary>
        public static void SetDefaultDict(object dict)
        {
            _defaultDict = dict as IDictionary<string, string>;
        }

        /// <summary>
        /// Returns the key itself when no text is found, so a missing entry stays visible.
        /// </summary>
        public static string GetResString(string key)
        {
            string value;
            if (_defaultDict != null && _defaultDict.TryGetValue(key, out value))
                return value;
            if (_resources == null)
                Init();
            value = _resources.GetString(key, CultureInfo.CurrentUICulture);
            return value ?? key;
        }
    }
}
