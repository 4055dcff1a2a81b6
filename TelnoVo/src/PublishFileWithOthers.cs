/*
 * Adds one publish item for a path; its text and command depend on whether the path is already
 * published. CanShowMenu returns the IsPublishedFile tuple unchanged and keeps its second value.
 * CreateSubMenus uses that value to label the item either as publish or as copy URLs. The click
 * then sends the matching command with a folder flag and the path.
 */
using TALRORO.Common.Util;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System;
using System.Windows.Forms;
using Win32;

namespace TelnoVo
{
    public class PublishFileWithOthers
    {
        private bool bDebug      = false;
        private string localPath = "";
        private bool bPublishedPath = false;
        private bool _bFolder = true;
        public PublishFileWithOthers(string path,bool bFolder)
        {
            localPath = path;
            _bFolder = bFolder;
        }

        public Tuple<bool, bool> CanShowMenu()
        {
            if (bDebug)
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("PublishFileWithOthersMenu:" + localPath, true);
            var info = WebDAV.SQLiteClient.DBShareFileReaderHelper.InstanceShareFileReader.IsPublishedFile(localPath);
            // Item2 is stored before the tuple is returned. CanShowMenu therefore has to run
            // before CreateSubMenus for the item text and the command to match.
            bPublishedPath= info.Item2;
            return info;
        }

        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if(bSeparator)
                menuItem.DropDownItems.Add(new ToolStripSeparator());

            string txt = "Publish it and create a link";
            // An already published path gets the copy-URLs text instead of the publish text.
            if (bPublishedPath) txt = "Copy Publish URLs (Static Links)";
           

            var shareToOtherMenuItem = new ToolStripMenuItem { Text = txt, Image = Resource.MenuPublish };
            shareToOtherMenuItem.Click += (sender, args) => publishFileMenuItemAction();
            menuItem.DropDownItems.Add(shareToOtherMenuItem);
        }

        private void publishFileMenuItemAction()
        {
            try
            {
                if (!String.IsNullOrEmpty(localPath))
                {
                    int cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_PUBLIC_FILE_WITH_USERS; //1 lock, 2 unlock by owner, 3 unlock by other, 4 show lock list, 5 share a folder, 6 publis a folder,7) manage shares, 8). Manage Publishes
                    // An already published path sends the edit variant of the command.
                    if (bPublishedPath)
                        cmdType = (int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_PUBLIC_FILE_WITH_USERS_EDIT;

                    string cmdData = "";
                    // The payload is 1|path for a folder and 0|path for a file, for example
                    // 0|C:\d\r.txt. The path is sent as given, without PathSanitizer.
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
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("PublishFileWithOthersMenu:" + e.Message,false);
            }
        }

    }
}
