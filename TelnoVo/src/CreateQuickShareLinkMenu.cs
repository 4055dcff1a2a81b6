/*
 * Builds the "Get a Link" context-menu entry for one path and, when it is clicked, sends a link
 * request through SendCommandBase. CanShowMenu must run first. It asks the share database whether
 * a link may be made and caches the edit flag, permission and object id. The click handler later
 * packs those cached values into the command payload. Nothing is queried again at click time, so
 * the payload reflects what was read when the menu was opened.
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
    internal class CreateQuickShareLinkMenu
    {
        private bool bDebug      = false;
        private string localPath = "";
        private bool bEditShare = false;
        private double _permission = 0;
        private Int64 _objID = 0;
        private bool _bFolder = true;
        public CreateQuickShareLinkMenu(string path,bool bFolder)
        {
            localPath = path;
            _bFolder = bFolder;
        }
        /// <summary>
        /// Returns only Item1 and Item2 of AllowToGetALink but keeps Item2 to Item4 in fields, so
        /// the permission and object id reach nothing but the click handler.
        /// </summary>
        public Tuple<bool, bool> CanShowMenu()
        {
            if (bDebug)
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("CreateQuickShareLinkMenu:" + localPath, true);
            var info = WebDAV.SQLiteClient.DBShareFileReaderHelper.InstanceShareFileReader.AllowToGetALink(localPath, _bFolder);
            bEditShare = info.Item2;
            _permission= info.Item3;
            _objID=info.Item4;
            return Tuple.Create<bool, bool>(info.Item1, info.Item2);
        }

        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if(bSeparator)
                menuItem.DropDownItems.Add(new ToolStripSeparator());

            string txt = "Get a Link";

            var shareToOtherMenuItem = new ToolStripMenuItem { Text = txt, Image = Resource.MenuShare };
            shareToOtherMenuItem.Click += (sender, args) => shareFileMenuItemAction();
            menuItem.DropDownItems.Add(shareToOtherMenuItem);
        }

        private void shareFileMenuItemAction()
        {
            try
            {
                if (!String.IsNullOrEmpty(localPath))
                {
                    int cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_QUICK_SHARE_FILE_WITH_USERS; //1 lock, 2 unlock by owner, 3 unlock by other, 4 show lock list, 5 share a folder, 6 publis a folder,7) manage shares, 8). Manage Publishes
                    // bEditShare, cached from Item2 in CanShowMenu, switches to the edit variant
                    // of the command.
                    if (bEditShare)
                        cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_QUICK_SHARE_FILE_WITH_USERS_EDIT;

                    string cmdData = "";
                    string filePath = PathSanitizer.SanitizeWindowsPath(localPath);

                    // The payload is folder flag, permission, object id and sanitized path joined
                    // by '|'. For a folder with permission 3, object id 42 and path C:\x\a|b it is
                    // 1|3|42|C:\x\a_-PipEb, because the sanitizer rewrites '|' inside path
                    // segments.
                    if (_bFolder)
                        cmdData = $"1|{_permission}|{_objID}|{filePath}";
                    else
                        cmdData = $"0|{_permission}|{_objID}|{filePath}";

                    SendCommandBase.SendCommand(cmdType.ToString(), cmdData, "ShellExtensionMenu");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so a failed click only leaves a log entry.
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("CreateQuickShareLinkMenu:" + e.Message, false);
            }
        }

    }
}
