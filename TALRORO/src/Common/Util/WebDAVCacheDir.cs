using System;
using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Root folder of the shared cache: per-session settings, the shell database (DB), the
    /// mapped-drive records (Data) and logs. The environment variable WELLANO_WEBDAVCACHE, when
    /// set, replaces the default location on every platform.
    /// </summary>
    public class WebDAVCacheDir
    {
        public const string ENV_CACHE_ROOT = "WELLANO_WEBDAVCACHE";

        private static string FromEnvironment()
        {
            string root = Environment.GetEnvironmentVariable(ENV_CACHE_ROOT);
            return string.IsNullOrEmpty(root) ? null : root;
        }

        /// <summary>
        /// Default: CommonApplicationData\WellaNo\WebDAVcache (C:\ProgramData\... on Windows).
        /// </summary>
        public static string GetCacheRootPath()
        {
            return FromEnvironment() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WellaNo", "WebDAVcache");
        }

        /// <summary>
        /// macOS cache root: "WebDAVcache" under WellaNoSystem.WebDAVGoupContainerPath (the app's
        /// container, or the home folder when unset). Created when missing.
        /// </summary>
        public static string MacWebDAVCachePath()
        {
            string root = FromEnvironment();
            if (root == null)
            {
                string container = WellaNoSystem.Instance.WebDAVGoupContainerPath;
                if (string.IsNullOrEmpty(container))
                    container = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                root = Path.Combine(container, "WebDAVcache");
            }
            try
            {
                if (!Directory.Exists(root))
                    Directory.CreateDirectory(root);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            return root;
        }
    }
}
