/*
 * Describes the editors the reopen logic works with. Each AppInfo holds an app name, the file
 * extensions it handles and a URL prefix, and it lazily resolves its install path and bundle
 * identifier through NSWorkspace and NSBundle. An empty path means not installed, which also makes
 * the bundle identifier empty.
 */
using System;
using System.Collections.Generic;

using AppKit;
using Foundation;

namespace MacWebDAVProxy
{
    public class ContentType
    {
        public string Extension;
        public string Type;        
    }

    public class AppInfo
    {
        public string appName;
        public IList<ContentType> contentTypes;

        string _appBundleID;
        public string URLPrefix;

        private string _appPath = null;

        public string appPath
        {
            get
            {
                // A null result is not cached, so an uninstalled app is looked up again on every
                // access.
                if (_appPath == null)
                {
                    _appPath = NSWorkspace.SharedWorkspace.FullPathForApplication(appName);
                }
                return _appPath;
            }
        }

        public string appBundleID
        {
            get
            {
                if (_appBundleID == null)
                {
                    // When the app is not installed this returns empty without caching, so a later
                    // install is still picked up.
                    if (string.IsNullOrEmpty(appPath))
                        return string.Empty;
                    NSBundle bundle = NSBundle.FromPath(_appPath);
                    _appBundleID = bundle.BundleIdentifier;
                }
                return _appBundleID;
            }
        }

        public AppInfo()
        {
            contentTypes = new List<ContentType>();
        }

        public bool IfSupportDocType(string extension)
        {
            foreach (var t in contentTypes)
            {
                // The comparison ignores case; with no content types, every extension gives false.
                if (string.Compare(extension, t.Extension, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        public bool IfInstalled
        {
            get
            {
                return !string.IsNullOrEmpty(appPath);
            }
        }

        public string GetOpeningURL(string fullpath)
        {
            return URLPrefix + fullpath;
        }

        public void EncodeURLPrefix()
        {
            // Percent-encodes each '|' as %7C, so repeated calls change nothing further. URLPrefix
            // must be set first.
            URLPrefix = URLPrefix.Replace("|", "%7C");
        }
    }
}
