/*
 * Adds a "Share it with Others" item that reshares one path through SendCommandBase. CanShowMenu
 * must run first. It asks AllowToReshare whether resharing is allowed and caches the edit flag,
 * permission and object id. The click handler later packs those cached values, with a folder flag
 * and the sanitized path, into a '|'-separated payload. Nothing is queried again when the item is
 * clicked.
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
    public class ResharePathMenu
    {
        private bool bDebug      = false;
        private string localPath = "";
        private bool bEditShare = false;
        private double _permission = 0;
        private Int64 _objID = 0;
        private bool _bFolder = true;
        public ResharePathMenu(string path,bool bFolder)
        {
            localPath = path;
            _bFolder = bFolder;
        }

        public Tuple<bool, bool> CanShowMenu()
        {
            if (bDebug)
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("ResharePathMenu:" + localPath, true);
            
            // Only Item1 and Item2 are returned to the caller. Item3 and Item4 are kept in fields
            // for the click payload alone.
            var info = WebDAV.SQLiteClient.DBShareFileReaderHelper.InstanceShareFileReader.AllowToReshare(localPath, _bFolder);
            bEditShare = info.Item2;
            _permission= info.Item3;
            _objID=info.Item4;
            return Tuple.Create<bool, bool>(info.Item1, info.Item2);
        }

        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if(bSeparator)
                menuItem.DropDownItems.Add(new ToolStripSeparator());

            string txt = "Share it with Others";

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
                    int cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_RESHARE_WITH_USERS; //1 lock, 2 unlock by owner, 3 unlock by other, 4 show lock list, 5 share a folder, 6 publis a folder,7) manage shares, 8). Manage Publishes
                    // bEditShare, from Item2 in CanShowMenu, selects the edit variant of the
                    // reshare command.
                    if (bEditShare)
                        cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_RESHARE_WITH_USERS_EDIT;

                    string cmdData = "";
                    string filePath = PathSanitizer.SanitizeWindowsPath(localPath);

                    // For a file with permission 1, object id 7 and path C:\d\a"b.txt, the payload
                    // is 0|1|7|C:\d\a_-DbqTb.txt.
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
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("ResharePathMenu:" + e.Message,false);
            }
        }

    }
}
