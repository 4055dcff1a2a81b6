/*
 * Builds lock-related menu items for one path from its lock record. CanShowMenu opens the lock
 * database and reads the lock type, owner, locker, current user, a show flag and a storage flag.
 * It then closes the database and returns the show flag. CreateSubMenus turns the cached lock type
 * into at most one lock or unlock item, followed by the lock-list item. Each click sends one
 * command through SendCommandBase, and the unlock commands append the cached locker name to the
 * path.
 */
using TALRORO.Common.Util;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Win32;

namespace TelnoVo
{
    public class LockUnlockMenu
    {
        private string localPath;

        /// <summary>
        /// Cached by CanShowMenu; it selects which lock or unlock item CreateSubMenus adds.
        /// </summary>
        private LockCloudFileDB.ENUM_LOCK_TYPE lockType;
        
        public string FileOwner { get; set; }
        public string LockBy { get; set; }
        public string CurrentUser { get; set; }
        public bool IsStoragePath { get; set; } = false;

        public LockUnlockMenu(string path)
        {
            localPath = path;
        }

        public bool CanShowMenu()
        {
            try
            {
                LockCloudFileDB lockCloudF = new LockCloudFileDB();
                lockCloudF.OpenDB(true);
                var getInfo = lockCloudF.GetLockInfo(localPath);
                lockType = getInfo.Item1;
                FileOwner = getInfo.Item2;
                LockBy = getInfo.Item3;
                CurrentUser = getInfo.Item4;
                var canShowMenu=getInfo.Item5;
                IsStoragePath = getInfo.Item6;

                lockCloudF.CloseDB();

                return canShowMenu;
            }
            catch (Exception e)
            {
                // A failed read is logged, and the method falls through to return false, which
                // hides the menu.
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("LockUnlockMenu ex:" + e.Message, true);
            }

            return false;
        }


        public void CreateSubMenus(ToolStripMenuItem menuItem)
        {
            // Only these three lock types add an item. Any other value leaves just the lock-list
            // item.
            if (this.lockType == LockCloudFileDB.ENUM_LOCK_TYPE.defaultType)
            {
                var lockFileMenuItem = new ToolStripMenuItem { Text = "Lock", Image = Resource.MenuLock };
                lockFileMenuItem.Click += (sender, args) => LockFileAction();
                menuItem.DropDownItems.Add(lockFileMenuItem);
            }
            else if (this.lockType == LockCloudFileDB.ENUM_LOCK_TYPE.lockOwner)
            {
                var ulockFileMenuItem = new ToolStripMenuItem { Text = "Unlock", Image = Resource.MenuLock };
                ulockFileMenuItem.Click += (sender, args) => UnlockFileOwnerAction();
                menuItem.DropDownItems.Add(ulockFileMenuItem);
            }
            else if (this.lockType == LockCloudFileDB.ENUM_LOCK_TYPE.lockByOther)
            {
                // The comparison ignores case, so owner "OWNER" and user "owner" match. The owner
                // may force-unlock a lock held by someone else. Anyone else only sees who holds
                // the lock.
                if (string.Compare(this.FileOwner,this.CurrentUser, true) == 0)
                {
                    var ulockFileMenuItem = new ToolStripMenuItem { Text = "Force Unlock (locked by " + this.LockBy + ")", Image = Resource.MenuLock };
                    ulockFileMenuItem.Click += (sender, args) => UnlockFileByOterhAction();
                    menuItem.DropDownItems.Add(ulockFileMenuItem);
                }
                else
                {
                    // The item is disabled and has no click handler, so it only displays the
                    // locker's name.
                    var ulockFileMenuItem = new ToolStripMenuItem { Text = "Locked by " + this.LockBy, Image = Resource.MenuLock, Enabled=false };
                    menuItem.DropDownItems.Add(ulockFileMenuItem);
                }
            }
             
            // Added for every lock type, so the submenu always has at least this item.
            var lockListFileMenuItem = new ToolStripMenuItem { Text = "Manage Lock File List", Image = Resource.MenuLock };
            lockListFileMenuItem.Click += (sender, args) => ShowLockListhAction();
            menuItem.DropDownItems.Add(lockListFileMenuItem);
        }


        private void LockFileAction()
        {
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_LOCK_FILE).ToString(), localPath, "ShellExtensionMenu");
        }

        private void UnlockFileOwnerAction()
        {
            // The payload is path|locker, for example C:\f.txt|user1, with the path sent
            // unsanitized.
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_UNLOCK_FILE_OWNER).ToString(), localPath+"|"+ this.LockBy, "ShellExtensionMenu");
        }

        private void UnlockFileByOterhAction()
        {
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_UNLOCK_FILE_OWNER_BY_OTHERS).ToString(), localPath + "|" + this.LockBy, "ShellExtensionMenu");
        }

        private void ShowLockListhAction()
        {
            SendCommandBase.SendCommand(((int)StringUtil.ENUM_SHELL_CMD_TYPE.CMD_SHOW_LOCK_LIST).ToString(), localPath, "ShellExtensionMenu");
        }
    }
}
