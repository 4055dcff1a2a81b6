/*
 * Offers drop-box actions for one path in the context menu. CanShowMenu reads the drop-box record
 * for the path and caches its URL and storage flag. CreateSubMenus always adds the get item, and
 * adds the open and manage items only when a URL was cached. Clicks either forward a command
 * through SendCommandBase or open the cached URL.
 */
using TALRORO.Common.Util;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System;
using System.IO;
using System.Windows.Forms;
using Win32;

namespace TelnoVo
{
    public class DropBoxMenu
    {
        private string localPath;
        private bool bDebug = false;

        /// <summary>
        /// Filled from Item1 by CanShowMenu. It decides how many items CreateSubMenus adds and
        /// which command the get item sends.
        /// </summary>
        private string strDropboxURL = "";
        /// <summary>
        /// Set from Item3 of GetDropboxInfo by CanShowMenu; it stays false until then.
        /// </summary>
        public bool IsStoragePath { get; set; } = false;
        public DropBoxMenu(string path)
        {
            localPath = path;
        }

        public bool CanShowMenu()
        {
            if (bDebug)
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu:" + localPath, true);

            var getInfo = new WebDAV.SQLiteClient.DropBoxContentMenuDB().GetDropboxInfo(localPath);
            strDropboxURL = getInfo.Item1;
            var canShowMenu = getInfo.Item2;
            IsStoragePath = getInfo.Item3;
            return canShowMenu;
        }


        public void CreateSubMenus(ToolStripMenuItem menuItem)
        {
            string txt = "Get File Drop Box";
            var copyURLMenuItem = new ToolStripMenuItem { Text = txt, Image = Resource.DropboxMenu };
            copyURLMenuItem.Click += (sender, args) => GetDropboxURLAction();
            menuItem.DropDownItems.Add(copyURLMenuItem);
            if (bDebug)
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu: copyURLMenuItem", true);

            // With no cached URL the submenu ends here, so opening and managing are offered only
            // for paths that already have a drop box URL.
            if (string.IsNullOrEmpty(strDropboxURL)) return;

            txt = "Open the True Drop Box page";
            var openDropboxURLMenuItem = new ToolStripMenuItem { Text = txt, Image = Resource.DropboxMenu };
            openDropboxURLMenuItem.Click += (sender, args) => OpenDropboxULRAction();
            menuItem.DropDownItems.Add(openDropboxURLMenuItem);
            if (bDebug)
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu: openDropboxURLMenuItem", true);

            var manageDropBoxMenu = new ToolStripMenuItem { Text = "Manage Drop Boxes", Image = Resource.DropboxMenu };
            manageDropBoxMenu.Click += (sender, args) => ManageDropBoxesAction();
            menuItem.DropDownItems.Add(manageDropBoxMenu);

        }

        private void GetDropboxURLAction()
        {
            try
            {
                int cmdType =(int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_GET_DROPBOX; //1 lock, 2 unlock by owner, 3 unlock by other, 4 show lock list, 5 share a folder, 6 publis a folder,7) manage shares, 8). Manage Publishes
               // When a URL is already known, the refresh command is sent instead of the plain get
               // command.
               if (!string.IsNullOrEmpty(strDropboxURL)) 
                    cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_GET_DROPBOX_REFRESH;

                string cmdData = "";
                string filePath = PathSanitizer.SanitizeWindowsPath(localPath);

                // The payload is 1|sanitizedPath|url. With no URL it ends in a bare separator, for
                // example 1|D:\f| .
                cmdData = "1|" + filePath + "|" + strDropboxURL;

                SendCommandBase.SendCommand(cmdType.ToString(), cmdData, "ShellExtensionMenu");
            }
            catch (Exception e)
            {
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu:" + e.Message, false);
            }
        }

        private void OpenDropboxULRAction()
        {
            try
            {
                if (!string.IsNullOrEmpty(strDropboxURL))
                {
                   
                    // Building a Uri throws on a malformed or relative string, and the catch logs
                    // that. Only an absolute URI reaches Process.Start.
                    var url = new Uri(strDropboxURL);
                    System.Diagnostics.Process.Start(url.AbsoluteUri);
                }
            }
            catch (Exception e)
            {
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu:" + e.Message, false);
            }
        }


        private void ManageDropBoxesAction()
        {
            // Sends the raw path, not the sanitized one, under the default caller name. Any
            // failure is logged inside SendCommand.
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_MANAGE_DROPBOX).ToString(), localPath);
        }
    }
}
