using System;
using System.Collections.Generic;
using System.IO;
using AppKit;
using CoreServices;
using Foundation;
using WebDAVProxyCore.Util;
using LogUtil = TALRORO.Common.Util.LogUtil;

namespace MacWebDAVProxy
{
    /// <summary>
    /// Opens cloud documents in the Office apps through their URL schemes, so the app edits the
    /// file on the proxy, and can make this app the default handler of the Office document types.
    /// </summary>
    public class FileOpenBridge
    {
        public static readonly IEnumerable<AppInfo> listApps = new List<AppInfo>
        {
            CreateAppInfo("Microsoft Word", "ms-word:ofe|u|", "docx", "org.openxmlformats.wordprocessingml.document", "doc", "com.microsoft.word.doc"),
            CreateAppInfo("Microsoft Excel", "ms-excel:ofe|u|", "xlsx", "org.openxmlformats.spreadsheetml.sheet", "xls", "com.microsoft.excel.xls"),
            CreateAppInfo("Microsoft PowerPoint", "ms-powerpoint:ofe|u|", "pptx", "org.openxmlformats.presentationml.presentation", "ppt", "com.microsoft.powerpoint.ppt"),
        };

        /// <summary>
        /// extensionsAndTypes holds pairs: extension (no dot), content type.
        /// </summary>
        private static AppInfo CreateAppInfo(string appName, string urlPrefix, params string[] extensionsAndTypes)
        {
            AppInfo app = new AppInfo();
            app.appName = appName;
            app.URLPrefix = urlPrefix;
            app.EncodeURLPrefix();
            for (int i = 0; i < extensionsAndTypes.Length; i += 2)
            {
                app.contentTypes.Add(new ContentType { Extension = extensionsAndTypes[i], Type = extensionsAndTypes[i + 1] });
            }
            return app;
        }

        /// <summary>
        /// The installed app that opens the file's type, or null.
        /// </summary>
        public static AppInfo GetAppInfoByPath(string path)
        {
            string extension = Path.GetExtension(path).TrimStart('.');
            foreach (AppInfo app in listApps)
            {
                if (app.IfInstalled && app.IfSupportDocType(extension))
                {
                    return app;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens a proxy URL, or a file of the local mirror folder by its proxy URL, in its Office app.
        /// </summary>
        public static void OpenFile(string path)
        {
            AppInfo app = GetAppInfoByPath(path);
            if (app == null)
            {
                LogUtil.LogError("No installed app opens " + path);
                return;
            }
            string url = path;
            if (!url.StartsWith(MacOSFSUtility.ProxyHostURL, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(MacOSFSUtility.getLocalParentPath()))
            {
                url = MacOSFSUtility.GetAbsPath(path);
            }
            LogUtil.LogInfo("Open " + url + " in " + app.appName);
            NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(app.GetOpeningURL(url)));
        }

        /// <summary>
        /// Makes this app the default handler of the installed Office apps' document types, so
        /// opened documents arrive at AppDelegate.OpenFile.
        /// </summary>
        public void RegisterSoftware()
        {
            SetHandlers(true);
        }

        /// <summary>
        /// Gives the document types back to their Office apps.
        /// </summary>
        public void UnRegisterSoftware()
        {
            SetHandlers(false);
        }

        private void SetHandlers(bool toThisApp)
        {
            foreach (AppInfo app in listApps)
            {
                if (!app.IfInstalled)
                {
                    continue;
                }
                string bundleID = toThisApp ? NSBundle.MainBundle.BundleIdentifier : app.appBundleID;
                foreach (ContentType type in app.contentTypes)
                {
                    LSResult result = LaunchServices.SetDefaultRoleHandlerForContentType(type.Type, bundleID, LSRoles.All);
                    LogUtil.LogInfo(string.Format("Default handler of {0} = {1}: {2}", type.Type, bundleID, result));
                }
            }
        }
    }
}
