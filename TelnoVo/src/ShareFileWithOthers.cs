/*
 * Adds a "Share it with Others" item for one path, choosing the plain or edit share command from
 * the share database. CanShowMenu returns the IsSharedFile tuple unchanged and keeps its second
 * value as the edit flag. The click handler then sends a folder flag and the raw path through
 * SendCommandBase.
 */
using TALRORO.Common.Util;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System;
using System.Windows.Forms;
using Win32;

namespace TelnoVo
{
    public class ShareFileWithOthers
    {
        private string localPath = "";
        private bool bEditShare = false;
        /// <summary>
        /// Because this flag is true, every CanShowMenu call logs the queried path.
        /// </summary>
        private bool bDebug      = true;
        private bool _bFolder = true;
        public ShareFileWithOthers(string path,bool bFolder)
        {
            _bFolder = bFolder;
            localPath = path;
        }

        public Tuple<bool, bool> CanShowMenu()
        {
            if (bDebug)
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("ShareFileWithOthersMenu:" + localPath,true);
            var info = WebDAV.SQLiteClient.DBShareFileReaderHelper.InstanceShareFileReader.IsSharedFile(localPath);
            // Item2 is stored before the tuple is returned. CanShowMenu must therefore run before
            // a click for the correct command to be chosen.
            bEditShare= info.Item2;
            return info;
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
                    int cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_SHARE_FILE_WITH_USERS; 
                    if (bEditShare) 
                        cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_SHARE_FILE_WITH_USERS_EDIT;

                    string cmdData = "";
                    // The payload is 1|path for a folder and 0|path for a file. The path is not
                    // passed through PathSanitizer.
                    if (_bFolder)
                        cmdData = "1|" + localPath;
                    else
                        cmdData = "0|" + localPath;

                    SendCommandBase.SendCommand(cmdType.ToString(), cmdData, "ShellExtensionMenu");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so a failed click only leaves a log entry.
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("ShareFileWithOthersMenu:" + e.Message, false);
            }
        }

    }
}
