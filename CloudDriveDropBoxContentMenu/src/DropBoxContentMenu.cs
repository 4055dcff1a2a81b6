/*
 * Adds a folder context-menu entry that shows a sharing URL looked up in a local database. The
 * shell calls CanShowMenu first: it requires exactly one selected directory and a per-session
 * registry setting of 1, then looks up the URL and caches it in a field. CreateMenu builds a
 * submenu whose two handlers reuse that cached URL, either copying it to the clipboard or opening
 * it. A handler queries the database again if the cache is empty. Exceptions are caught and
 * logged, so a failure only hides the menu or skips the action.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using Microsoft.Win32;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using WebDAV.SQLiteClient;

namespace CloudDriveDropBoxContentMenu
{
   
    /// <summary>
    /// The shell offers this handler for directory items, and CanShowMenu then filters them
    /// further.
    /// </summary>
    [COMServerAssociation(AssociationType.Directory)]
    [ComVisible(true)]
    public class DropBoxContentMenu : SharpContextMenu
    {
        /// <summary>
        /// CanShowMenu fills this field and the click handlers read it; an empty value means no URL
        /// is cached yet.
        /// </summary>
        private string strDropboxURL = "";

        /// <summary>
        /// Determines whether this instance can show the menu.
        /// </summary>
        /// <returns>True if the menu should be shown.</returns>
        protected override bool CanShowMenu()
        {
            // An empty or multiple selection hides the menu, since only one URL can be shown.
            if (SelectedItemPaths.Count() != 1)
                return false;

            try
            {
                var filePath = SelectedItemPaths.First();
                // A path that no longer exists makes this call throw, which the catch below turns
                // into a false result.
                var fileAtts = File.GetAttributes(filePath);
                if (!fileAtts.HasFlag(FileAttributes.Directory))
                    return false;

                var ssid = SSIDManager.WindowSSID;

                // The value name is prefixed with the session id, so each session keeps its own
                // setting.
                var supportOverlayIcon = new RegistryHelper().GetStringValue(Registry.CurrentUser, @"SOFTWARE\WellaNo\MapDrive", ssid + "SupportShellIconOveraly");
                if (string.IsNullOrEmpty(supportOverlayIcon))
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu does not support icon overlay", true);
                    return false;
                }

                bool ret = false;
                // Only a value of 1 enables the lookup; any other value leaves ret false and hides
                // the menu.
                if (StringUtil.StrToInt(supportOverlayIcon, 0) == 1)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu CanShowMenu path:"+filePath, true);
                    var dropBoxDB = new DropBoxContentMenuDB();
                    dropBoxDB.OpenDB();
                    strDropboxURL = dropBoxDB.GetDropBoxURL(filePath);
                    // The menu appears only when the database returns a non-empty URL for this
                    // exact folder path.
                    if (!string.IsNullOrEmpty(strDropboxURL))
                    {
                        ret = true;
                        LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu show url:" + strDropboxURL, true);
                    }
                    dropBoxDB.CloseDB();
                }

                return ret;
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu ex:"+ ex.Message, false);
            }

            return false;
        }
        
        protected override ContextMenuStrip CreateMenu()
        {           
            var menu = new ContextMenuStrip();
            var menuItem = new ToolStripMenuItem
            {
                Text = "WellaNo True Drop Box",
                Image = Resource.DropBoxIcon
            };
            
            var subMenuItem1 = new ToolStripMenuItem
            {
                Text = "Copy WellaNo True Drop Box URL"
            };
            // The lambdas capture this instance, so a click reads the URL that CanShowMenu cached.
            subMenuItem1.Click += (sender, args) => GetDropboxURLAction();
            menuItem.DropDownItems.Add(subMenuItem1);

            var subMenuItem2 = new ToolStripMenuItem
            {
                Text = "Open the True Drop Box page"
            };
            subMenuItem2.Click += (sender, args) => OpenDropboxULRAction();
            menuItem.DropDownItems.Add(subMenuItem2);

            menu.Items.Add(menuItem);

            return menu;
        }

        private void GetDropboxURLAction()
       {
      
            try
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu GetDropboxURLAction:" + strDropboxURL, true);
                // If the cache is empty, the URL is looked up again for the first selected path.
                if (string.IsNullOrEmpty(strDropboxURL))
                {
                    string filePath = SelectedItemPaths.First();
                    LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu:" + filePath, true);
                    var dropBoxDB = new DropBoxContentMenuDB();
                    dropBoxDB.OpenDB();
                    strDropboxURL = dropBoxDB.GetDropBoxURL(SelectedItemPaths.First());
                    dropBoxDB.CloseDB();

                }

                // Clipboard.SetText throws on an empty string, so the copy happens only when a URL
                // was found.
                if (!string.IsNullOrEmpty(strDropboxURL))
                {
                    Clipboard.SetText(strDropboxURL);
                }

            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu GetDropboxURLAction:" + ex.Message, false);
            }
        }

        private void OpenDropboxULRAction()
        {
            LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu OpenDropboxULRAction:" + strDropboxURL, true);
            try
            {
               
                if (string.IsNullOrEmpty(strDropboxURL))
                {
                    string filePath = SelectedItemPaths.First();
                    LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu:" + filePath, true);
                    var dropBoxDB = new DropBoxContentMenuDB();
                    dropBoxDB.OpenDB();
                    strDropboxURL = dropBoxDB.GetDropBoxURL(SelectedItemPaths.First());
                    dropBoxDB.CloseDB();
                }

                if (!string.IsNullOrEmpty(strDropboxURL))
                {
                    // A malformed or relative URL makes the Uri constructor throw, which the catch
                    // below logs; otherwise Process.Start opens the normalized absolute form with
                    // its default handler.
                    var myUri = new Uri(strDropboxURL);
                    System.Diagnostics.Process.Start(myUri.AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxContentMenu OpenDropboxULRAction:" + ex.Message, false);
            }
        }
    }
}
