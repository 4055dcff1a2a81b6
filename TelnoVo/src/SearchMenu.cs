/*
 * Adds a Search item for a background folder path, shown only when that path lies in a mapped
 * drive. Clicking the item sends a search command carrying the path through SendCommandBase.
 * CanShowMenu is the gate, and CreateSubMenus does not repeat that check itself.
 */
using TALRORO.Common.Util;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Win32;

namespace TelnoVo
{
    public class SearchMenu
    {
        private bool bDebug = false;
        /// <summary>
        /// Set once by the constructor, and used both for the mapped-drive check and as the search
        /// command's payload.
        /// </summary>
        private string backgroundPath = "";

        public SearchMenu(string path)
        {
            backgroundPath = path;
        }

        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
                menuItem.DropDownItems.Add(new ToolStripSeparator());

            var pathMenu = new ToolStripMenuItem { Text = "Search", Image = Resource.SearchMenu };
            pathMenu.Click += (sender, args) => SearchMenuItemAction();
            menuItem.DropDownItems.Add(pathMenu);
            if (bDebug)
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("SearchMenu: searchMenuItem", true);
        }

        private void SearchMenuItemAction()
        {
            try
            {
                // An empty path sends nothing.
                if (!string.IsNullOrEmpty(this.backgroundPath))
                {
                    // Uses the default caller name and the raw path as the payload.
                    SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_SEARCH_TOPATH).ToString(), this.backgroundPath);
                }
            }
            catch (Exception e)
            {
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("SearchMenu:" + e.Message, false);
            }
        }

        public bool CanShowMenu()
        {
            // Delegates entirely to IsPathInMappedDrive for the path given at construction.
            bool isInMappedDrive = new DropBoxContentMenuDB().IsPathInMappedDrive(backgroundPath);

            return isInMappedDrive;
        }

    }
}
