namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Settings of the proxy: read through SystemUtil.DictUtil when the host has set it, else
    /// from TALRORO.Common.Util.DictUtil (Settings.ini).
    /// </summary>
    public class DictUtil
    {
        public static string GetValue(string key)
        {
            if (SystemUtil.DictUtil != null)
                return SystemUtil.DictUtil.GetValue(key);
            return TALRORO.Common.Util.DictUtil.GetValue(key);
        }

        public static string GetValueWithDefault(string key, string defaultValue)
        {
            string value = GetValue(key);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
