/*
 * Adds share, publish and management items for a path to a submenu. Unlike the other menu classes
 * it has no CanShowMenu and queries nothing. The bFolder argument decides whether Share and
 * Publish appear, while Manage Shares and Manage Publishes are always added. Each action sends one
 * command with the raw path through SendCommandBase, using the default caller name.
 */
using TALRORO.Common.Util;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Win32;

namespace TelnoVo
{
    public class SharePathMenu
    {
        private string localPath;
        private bool bDebug = false;

        public SharePathMenu(string path)
        {
            localPath = path;
        }

        /// <summary>
        /// bSeparator defaults to true here, unlike in the other menu classes, so a separator leads
        /// these items unless the caller passes false.
        /// </summary>
        public void CreateSubMenus(ToolStripMenuItem menuItem,bool bFolder=true, bool bSeparator = true)
        {
            if(bSeparator)
                menuItem.DropDownItems.Add(new ToolStripSeparator());

            // A file gets only the two manage items.
            if (bFolder)
            {
                var shareMenuItem = new ToolStripMenuItem { Text = "Share", Image = Resource.MenuShare };
                shareMenuItem.Click += (sender, args) => SharePathAction();
                menuItem.DropDownItems.Add(shareMenuItem);
                if (bDebug) WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("SharePathMenu: shareMenuItem", true);

                var publishMenuItem = new ToolStripMenuItem { Text = "Publish", Image = Resource.MenuPublish };
                publishMenuItem.Click += (sender, args) => PublishPathAction();
                menuItem.DropDownItems.Add(publishMenuItem);
                if (bDebug) WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("SharePathMenu: publishMenuItem", true);
            }

            // Both manage items are added whatever bFolder is, so the submenu always gains at
            // least two entries.
            var manageShareMenu = new ToolStripMenuItem { Text = "Manage Shares", Image = Resource.MenuShare };
            manageShareMenu.Click += (sender, args) => ManageSharesAction();
            menuItem.DropDownItems.Add(manageShareMenu);

            var managePublishMenu = new ToolStripMenuItem { Text = "Manage Publishes", Image = Resource.MenuPublish };
            managePublishMenu.Click += (sender, args) => ManagePublishesAction();
            menuItem.DropDownItems.Add(managePublishMenu);

        }


        /// <summary>
        /// These actions are public, so a caller can send the same commands without a menu click.
        /// </summary>
        public void SharePathAction()
        {
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_SHARE_A_FOLDER).ToString(), localPath); 
        }

        public void PublishPathAction()
        {
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_PUBLIC_A_FOLDER).ToString(), localPath); 
        }

        public void ManageSharesAction()
        {
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_MANAGE_SHARES).ToString(), localPath); 
        }

        public void ManagePublishesAction()
        {
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_MANAGE_PUBLISHES).ToString(), localPath); 
        }
    }

}
