/*
 * Builds the right-click shell menu entries for one local path, which is either a file or a
 * folder. Each clicked entry becomes a numbered command sent through SendCommandBase with the
 * source "ShellExtensionMenu". CanShowMenu must run first: for folders it queries share, drop box
 * and publish state, and for files it queries share and lock state, storing every result in
 * instance fields. The Create methods then read those fields to decide which items appear, which
 * are disabled and what text they carry. The click handlers are lambdas that read the same fields
 * when clicked, not when built.
 */
using System;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using System.Drawing;

namespace TelnoVo
{
    public class ExtensionMenusHelper
    {
        /// <summary>
        /// Written by CheckShare, CheckDropBox and CheckFileLock, so the last of them to run sets
        /// its value: CheckDropBox for folders and CheckFileLock for files.
        /// </summary>
        private bool _bSharePath = false;
        /// <summary>
        /// Set by the constructor; every database query and command payload in this class uses it.
        /// </summary>
        private string localPath;
        private bool _bFolder;

        private ENUM_MenuType _menuType = ENUM_MenuType.enum_default;

        /// <summary>
        /// Decides which one of Lock, Unlock, Force Unlock or the disabled "Locked by" item is
        /// shown; defaultType gives Lock.
        /// </summary>
        private LockCloudFileDB.ENUM_LOCK_TYPE lockType = LockCloudFileDB.ENUM_LOCK_TYPE.defaultType;
        /// <summary>
        /// Only CheckFileLock sets this, so for folders it keeps its initial false.
        /// </summary>
        public bool _bShowLockMenu = false;

        /// <summary>
        /// Filled by CheckFileLock. It is compared case-insensitively with CurrentUser to choose
        /// between Force Unlock and the disabled Locked by entry.
        /// </summary>
        public string FileOwner
        {
            get;
            set;
        }

        /// <summary>
        /// Shown in the lock item texts and appended after a pipe to the unlock and force-unlock
        /// payloads.
        /// </summary>
        public string LockBy
        {
            get;
            set;
        }

        public string CurrentUser
        {
            get;
            set;
        }

        /// <summary>
        /// Share state from CheckShare. _permission and _objID go into the copy-link payload, and a
        /// _permission below 6.0 on a share path disables both drop box items.
        /// </summary>
        bool bEditShare = false;
        double _permission = 0;
        long _objID = 0;
        bool _bShowShareMenu = false;
        bool _bAllowToReshare = false;

        /// <summary>
        /// Publish state from CheckPublish, which only folders run. A true _bEditPublishPath
        /// switches the publish command from 11 to 12.
        /// </summary>
        bool _bEditPublishPath = false;
        bool _bShowPublishMenu = false;
        bool _bShowDropBoxMenu = false;
        bool _bShowSearchMenu = false;

        /// <summary>
        /// Drop box link from CheckDropBox. An empty value selects the Create text and command 19;
        /// a non-empty value selects the Copy text and command 20.
        /// </summary>
        private string _strDropboxURL = "";

        /// <summary>
        /// Only stores the arguments; no database lookup happens until CanShowMenu.
        /// </summary>
        public ExtensionMenusHelper(string path, bool bFolder)
        {
            localPath = path;
            _bFolder=bFolder;
        }

        /// <summary>
        /// Runs the checks for the path kind, then reports whether any lock, share, drop box or
        /// publish flag came back set. CheckShare runs first, so its _bSharePath is replaced by the
        /// check that follows it. Calling this again re-queries and overwrites all of those fields.
        /// </summary>
        public bool CanShowMenu()
        {
            if (_bFolder)
            {
                CheckShare();
                CheckDropBox();
                CheckPublish();
            }
            else
            {
                CheckShare();
                CheckFileLock();
            }

            // Every flag is already computed, so the non-short-circuit OR only combines them.
            // Flags the branch did not refresh keep their previous value, which is false on a new
            // instance.
            return _bShowLockMenu | _bShowShareMenu | _bShowDropBoxMenu | _bShowPublishMenu;
        }

        /// <summary>
        /// Takes the six-part lock tuple for the path and copies it into the lock fields, including
        /// its own share-path flag.
        /// </summary>
        void CheckFileLock()
        {
            LockCloudFileDB dbLock = new LockCloudFileDB();
            // The database is opened just before the query and closed after the fields are copied,
            // so the handle does not outlive this call.
            dbLock.OpenDB(true);
            var result = dbLock.GetLockInfo(localPath);
            lockType = result.Item1;
            FileOwner = result.Item2;
            LockBy = result.Item3;
            CurrentUser = result.Item4;
            _bShowLockMenu = result.Item5;
            _bSharePath = result.Item6;
            dbLock.CloseDB();

            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CheckFileLock:{0}, {1}, {2}", localPath, _bShowLockMenu, _bSharePath), true, true);
        }

        /// <summary>
        /// Asks the share reader whether the path can be shared, plus the edit flag, permission,
        /// object id, share-path flag and reshare flag, all stored for the later menu and payload
        /// decisions.
        /// </summary>
        void CheckShare()
        {
            var result = DBShareFileReaderHelper.InstanceShareFileReader.CanShareInStorageAndSharePath(localPath, _bFolder);
            _bShowShareMenu = result.Item1;
            bEditShare = result.Item2;
            _permission = result.Item3;
            _objID = result.Item4;
            _bSharePath = result.Item5;
            _bAllowToReshare = result.Item6;

            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CheckShare:{0}, ShowShareMenu:{1}, EditShare:{2}, permission:{3}, objID:{4}, SharePath:{5}, AllowToReshare:{6}",
                localPath, _bShowShareMenu, bEditShare, _permission, _objID, _bSharePath, _bAllowToReshare), true, true);
        }

        /// <summary>
        /// Asks the share reader whether the path is published and whether that publish path is
        /// editable; only the folder branch calls this.
        /// </summary>
        void CheckPublish()
        {
            var result = DBShareFileReaderHelper.InstanceShareFileReader.IsPublishedFile(localPath);
            _bShowPublishMenu = result.Item1;
            _bEditPublishPath = result.Item2;
            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CheckPublish:{0}, {1}, {2}", localPath, _bShowPublishMenu, _bEditPublishPath), true, true);
        }

        /// <summary>
        /// Creates a new DropBoxContentMenuDB on each call and reads the link, the visibility flag
        /// and the share-path flag. For folders, the share-path flag read here is the one that
        /// remains.
        /// </summary>
        void CheckDropBox()
        {
            DropBoxContentMenuDB dropboxDB = new DropBoxContentMenuDB();
            var result = dropboxDB.GetDropboxInfo(localPath);
            _strDropboxURL = result.Item1;
            _bShowDropBoxMenu = result.Item2;
            _bSharePath = result.Item3;

            LogShellWrHelper.shellLogWriter.SaveLogEx(string.Format("CheckDropBox:{0}, {1}, {2}, {3}", localPath, _strDropboxURL, _bShowDropBoxMenu, _bSharePath), true, true);
        }

        /// <summary>
        /// Example: an empty URL gives "Create File Drop Box Link" and a set URL gives "Copy File
        /// Drop Box Link". On a share path with _permission 4.0, the text is forced back to Create
        /// and the item is disabled, whatever the URL is.
        /// </summary>
        public void CreateDropBoxMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            string sText = "Create File Drop Box Link";
            if (!string.IsNullOrEmpty(_strDropboxURL))
            {
                sText = "Copy File Drop Box Link";
            }
            var itemDropbox = new ToolStripMenuItem()
            {
                Text = sText,
                Image = Resource.DropboxMenu,
            };

            if (_bSharePath && _permission < 6.0)
            {
                itemDropbox.Text = "Create File Drop Box Link";
                itemDropbox.Enabled = false;
            }

            // The handler reads _strDropboxURL at click time, so the command follows the field's
            // value then.
            itemDropbox.Click += (object sender, EventArgs args) =>
            {
                GetDropboxURLAction();
            };

            menuItem.DropDownItems.Add(itemDropbox);
        }

        /// <summary>
        /// Chooses command 19 when no link exists or 20 when one does. Any exception from
        /// sanitizing or sending is logged with the DropBoxMenu prefix and not rethrown.
        /// </summary>
        private void GetDropboxURLAction()
        {
            try
            {
                int cmmandID = 19;
                if (!string.IsNullOrEmpty(_strDropboxURL))
                {
                    cmmandID = 20;
                }
                var sCmmandPara = "";
                string safeSharePath = PathSanitizer.SanitizeWindowsPath(localPath);
                // The payload is "1|path|url", so a new link gives "1|<sanitized path>|" with an
                // empty last field. The leading 1 is fixed here, unlike the share and publish
                // payloads, which use 0 for files.
                sCmmandPara = string.Format("1|{0}|{1}", safeSharePath, _strDropboxURL);
                SendCommandBase.SendCommand(cmmandID.ToString(), sCmmandPara, "ShellExtensionMenu");
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu:" + ex.Message, false);
            }
        }

        #region Lock File

        /// <summary>
        /// At most one lock item is added. defaultType gives Lock, lockOwner gives Unlock, and
        /// lockByOther gives Force Unlock when the file owner matches the current user
        /// (case-insensitive), otherwise a disabled "Locked by" entry. Any other lock type adds
        /// nothing but the separator.
        /// </summary>
        public void CreateLockLUnlockMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            // All three candidate items are built and wired up front, but a menu item is only
            // added when lockType matches it.
            var itemLock = new ToolStripMenuItem()
            {
                Text = "Lock",
                Image = Resource.MenuLock,
            };
            itemLock.Click += (object sender, EventArgs args) =>
            {
                LockFileAction();
            };
            if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.defaultType)
            {
                menuItem.DropDownItems.Add(itemLock);
            }

            var itemUnLock = new ToolStripMenuItem()
            {
                Text = "Unlock",
                Image = Resource.MenuLock,
            };
            itemUnLock.Click += (object sender, EventArgs args) =>
            {
                UnlockFileOwnerAction();
            };

            if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.lockOwner)
            {
                menuItem.DropDownItems.Add(itemUnLock);
            }

            if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.lockByOther)
            {
                if (string.Compare(FileOwner, CurrentUser, true) == 0)
                {
                    var itemUnLockOther = new ToolStripMenuItem()
                    {
                        Text = "Force Unlock (locked by " + LockBy + ")",
                        Image = Resource.MenuLock,
                    };
                    itemUnLockOther.Click += (object sender, EventArgs args) =>
                    {
                        UnlockFileByOterhAction();
                    };
                    menuItem.DropDownItems.Add(itemUnLockOther);
                }
                else
                {
                    var itemLockedBy = new ToolStripMenuItem()
                    {
                        Text = "Locked by " + LockBy,
                        Image = Resource.MenuLock,
                        Enabled = false
                    };
                    menuItem.DropDownItems.Add(itemLockedBy);
                }
            }
        }

        /// <summary>
        /// Private, and reached only through CreateManageMenuItems, which places Manage Locked
        /// Files under Tools; clicking it sends command 4 with the bare path.
        /// </summary>
        void CreateManageLockUnlockMenu(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            var itemManageLock = new ToolStripMenuItem()
            {
                Text = "Manage Locked Files",
                Image = Resource.MenuLock,
            };
            itemManageLock.Click += (object sender, EventArgs args) =>
            {
                ShowLockListhAction();
            };
            menuItem.DropDownItems.Add(itemManageLock);
        }

        /// <summary>
        /// Lock sends command 1 with the bare path, while unlock and force unlock send commands 2
        /// and 3 with "path|LockBy".
        /// </summary>
        private void LockFileAction()
        {
            SendCommandBase.SendCommand("1", localPath, "ShellExtensionMenu");
        }

        private void UnlockFileOwnerAction()
        {
            // An empty or null LockBy still yields the path followed by a trailing pipe.
            SendCommandBase.SendCommand("2", localPath + "|" + LockBy, "ShellExtensionMenu");
        }

        private void UnlockFileByOterhAction()
        {
            SendCommandBase.SendCommand("3", localPath + "|" + LockBy, "ShellExtensionMenu");
        }

        private void ShowLockListhAction()
        {
            SendCommandBase.SendCommand("4", localPath, "ShellExtensionMenu");
        }

        #endregion

        #region Preview File
        /// <summary>
        /// Only the file branch of CreateSubMenus adds this. Clicking sends command 22 with the
        /// bare path.
        /// </summary>
        public void CreatePreviewMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            var itemPrivew = new ToolStripMenuItem()
            {
                Text = "Fast Preview (Press Space)",
                Image = Resource.Preview,
            };
            itemPrivew.Click += (object sender, EventArgs args) =>
            {
                PreviewAction();
            };
            menuItem.DropDownItems.Add(itemPrivew);

        }
        private void PreviewAction()
        {
            SendCommandBase.SendCommand("22", localPath, "ShellExtensionMenu");
        }
        #endregion

        /// <summary>
        /// Main builder, relying on the flags set by CanShowMenu. A folder gets copy link, then
        /// drop box and search on a share path, or advanced sharing, publishing, drop box and
        /// search otherwise. A file gets copy link, the lock items after a separator, and preview.
        /// Each helper still applies its own guard, so for example copy link is skipped when the
        /// share flag is false.
        /// </summary>
        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            if (_bFolder)
            {
                CreateCopyLinkMenuItem(menuItem);
                if (_bSharePath)
                {
                    CreateDropBoxMenuItem(menuItem, true);
                    CreateSearchMenuItem(menuItem, true);
                }
                else
                {
                    CreateAdvancedShareMenuItem(menuItem);
                    CreatePublishMenuItem(menuItem);

                    CreateDropBoxMenuItem(menuItem, true);
                    CreateSearchMenuItem(menuItem, true);
                }
            }
            else
            {//not folder
                if (_bSharePath)
                {
                    CreateCopyLinkMenuItem(menuItem);
                    CreateLockLUnlockMenuItem(menuItem, true);
                }
                else
                {
                    CreateCopyLinkMenuItem(menuItem);
                    CreateLockLUnlockMenuItem(menuItem, true);
                }
                CreatePreviewMenuItem(menuItem);
            }
            // The Tools submenu is added, after a separator, whenever any show flag is set.
            if (_bShowDropBoxMenu || _bShowLockMenu || _bShowPublishMenu || _bShowSearchMenu || _bShowShareMenu)
            {
                CreateManageMenuItems(menuItem, true);
            }
        }

        /// <summary>
        /// The Tools submenu always holds Manage Shares, Manage Publishes, Manage File Drop Boxes
        /// and Manage Locked Files, whatever the path kind or flags.
        /// </summary>
        public void CreateManageMenuItems(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            var itemManage = new ToolStripMenuItem()
            {
                Text = "Tools",
                Image = Resource.ShellExtensionMenu,
            };

            CreateManageSharePublishMenus(itemManage);

            CreateManageLockUnlockMenu(itemManage);

            menuItem.DropDownItems.Add(itemManage);
        }

        /// <summary>
        /// Adds Manage Drop Boxes only for folders whose drop box flag is set; the early return
        /// also skips the separator.
        /// </summary>
        public void CreateManageDropBoxMenu(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!_bShowDropBoxMenu || !_bFolder)
            {
                return;
            }

            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            var itemManage = new ToolStripMenuItem()
            {
                Text = "Manage Drop Boxes",
                Image = Resource.DropboxMenu,
            };

            // Uses the same threshold as the drop box link item: a share path with _permission
            // below 6.0 shows the item disabled. Clicking otherwise sends command 9.
            if (_bSharePath && _permission < 6.0)
            {
                itemManage.Enabled = false;
            }

            itemManage.Click += (object sender, EventArgs args) =>
            {
                ManageDropBoxesAction();
            };

            menuItem.DropDownItems.Add(itemManage);
        }

        private void ManageDropBoxesAction()
        {
            SendCommandBase.SendCommand("9", localPath, "ShellExtensionMenu");
        }

        /// <summary>
        /// No guard applies here; the three items send commands 7, 8 and 21 with the bare path.
        /// </summary>
        public void CreateManageSharePublishMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            var itemManageShare = new ToolStripMenuItem()
            {
                Text = "Manage Shares",
                Image = Resource.MenuShare,
            };
            itemManageShare.Click += (object sender, EventArgs args) =>
            {
                ManageSharesAction();
            };
            menuItem.DropDownItems.Add(itemManageShare);

            var itemManagePublish = new ToolStripMenuItem()
            {
                Text = "Manage Publishes",
                Image = Resource.MenuPublish,
            };
            itemManagePublish.Click += (object sender, EventArgs args) =>
            {
                ManagePublishesAction();
            };
            menuItem.DropDownItems.Add(itemManagePublish);

            var itemManageDropBox = new ToolStripMenuItem()
            {
                Text = "Manage File Drop Boxes",
                Image = Resource.DropboxMenu,
            };
            itemManageDropBox.Click += (object sender, EventArgs args) =>
            {
                ManageFileDropBoxsAction();
            };
            menuItem.DropDownItems.Add(itemManageDropBox);
        }

        public void ManageSharesAction()
        {
            SendCommandBase.SendCommand("7", localPath, "ShellExtensionMenu");
        }

        public void ManagePublishesAction()
        {
            SendCommandBase.SendCommand("8", localPath, "ShellExtensionMenu");
        }
        public void ManageFileDropBoxsAction()
        {
            SendCommandBase.SendCommand("21", localPath, "ShellExtensionMenu");
        }

        /// <summary>
        /// Files get nothing, not even the separator. For folders, the Search item sends command 10
        /// when clicked.
        /// </summary>
        public void CreateSearchMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!_bFolder)
            {
                return;
            }
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            var itemCprySharelink = new ToolStripMenuItem()
            {
                Text = "Search",
                Image = Resource.SearchMenu,
            };
            itemCprySharelink.Click += (object sender, EventArgs args) =>
            {
                SearchMenuItemAction();
            };

            menuItem.DropDownItems.Add(itemCprySharelink);
        }


        /// <summary>
        /// Adds nothing unless CheckShare allowed sharing. On a share path without reshare
        /// permission, the item is shown but disabled.
        /// </summary>
        public void CreateCopyLinkMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!_bShowShareMenu)
            {
                return;
            }
            string sText = "Copy Share Link";
            var itemCopyShare = new ToolStripMenuItem()
            {
                Text = sText,
                Image = Resource.MenuShare,
            };

            if (_bSharePath && !_bAllowToReshare)
            {
                itemCopyShare.Enabled = false;
            }

            itemCopyShare.Click += (object sender, EventArgs args) =>
            {
                copyLinkMenuItemAction();
            };
            menuItem.DropDownItems.Add(itemCopyShare);
        }

        /// <summary>
        /// Folder-only, with the same share and reshare rules as copy link; clicking sends command
        /// 13 or 14.
        /// </summary>
        public void CreateAdvancedShareMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!_bShowShareMenu || !_bFolder)
            {
                return;
            }
            string sText = "Advanced Sharing";
            var itemAdvancedShare = new ToolStripMenuItem()
            {
                Text = sText,
                Image = Resource.MenuShare,
            };

            if (_bSharePath && !_bAllowToReshare)
            {
                itemAdvancedShare.Enabled = false;
            }

            itemAdvancedShare.Click += (object sender, EventArgs args) =>
            {
                createShareMenuItemAction();
            };
            menuItem.DropDownItems.Add(itemAdvancedShare);
        }

        /// <summary>
        /// Guarded by the share flag rather than the publish flag, with the same disable rule. The
        /// separator is added only after the guard passes.
        /// </summary>
        public void CreatePublishMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!_bShowShareMenu || !_bFolder)
            {
                return;
            }
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            string sText = "Advanced Publishing";
            var itemAdvancedPublish = new ToolStripMenuItem()
            {
                Text = sText,
                Image = Resource.MenuPublish,
            };

            if (_bSharePath && !_bAllowToReshare)
            {
                itemAdvancedPublish.Enabled = false;
            }
            itemAdvancedPublish.Click += (object sender, EventArgs args) =>
            {
                publishFileMenuItemAction();
            };
            menuItem.DropDownItems.Add(itemAdvancedPublish);
        }

        /// <summary>
        /// A null or empty path sends nothing, and exceptions are logged rather than rethrown.
        /// </summary>
        private void SearchMenuItemAction()
        {
            try
            {
                if (!string.IsNullOrEmpty(localPath))
                {
                    SendCommandBase.SendCommand("10", localPath, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("SearchMenuItemAction:" + ex.Message, true, false);
            }
        }

        /// <summary>
        /// Sends command 11 for a new publish, or 12 when CheckPublish reported an editable publish
        /// path. The payload prefix is 1 for folders and 0 for files, e.g. "1|path".
        /// </summary>
        private void publishFileMenuItemAction()
        {
            try
            {
                if (!string.IsNullOrEmpty(localPath))
                {
                    int cmmandID = 11;
                    if (_bEditPublishPath)
                    {
                        cmmandID = 12;
                    }
                    var sCmmandPara = "";
                    if (_bFolder)
                    {
                        sCmmandPara = "1|" + localPath;
                    }
                    else
                    {
                        sCmmandPara = "0|" + localPath;
                    }
                    SendCommandBase.SendCommand(cmmandID.ToString(), sCmmandPara, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("publishFileMenuItemAction:" + ex.Message, true, false);
            }
        }

        /// <summary>
        /// Sends command 14 only when editing is reported and resharing is not allowed; every other
        /// combination sends 13. The payload is "1|path" for folders and "0|path" for files.
        /// </summary>
        private void createShareMenuItemAction()
        {
            try
            {
                if (!string.IsNullOrEmpty(localPath))
                {
                    int cmmandID = 13;
                    if (bEditShare && !_bAllowToReshare)
                    {
                        cmmandID = 14;
                    }
                    var sCmmandPara = "";
                    if (_bFolder)
                    {
                        sCmmandPara = "1|" + localPath;
                    }
                    else
                    {
                        sCmmandPara = "0|" + localPath;
                    }
                    SendCommandBase.SendCommand(cmmandID.ToString(), sCmmandPara, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("createShareMenuItemAction:" + ex.Message, true, false);
            }
        }

        /// <summary>
        /// Sends command 17 with the kind, permission, object id and sanitized path. For example, a
        /// folder with permission 6 and id 42 gives "1|6|42|&lt;sanitized path&gt;".
        /// </summary>
        private void copyLinkMenuItemAction()
        {
            try
            {
                if (!string.IsNullOrEmpty(localPath))
                {
                    int cmmandID = 17;
                    var sCmmandPara = "";
                    string safeSharePath = PathSanitizer.SanitizeWindowsPath(localPath);
                    if (_bFolder)
                    {
                        sCmmandPara = string.Format("1|{0}|{1}|{2}", _permission, _objID, safeSharePath);
                    }
                    else
                    {
                        sCmmandPara = string.Format("0|{0}|{1}|{2}", _permission, _objID, safeSharePath);
                    }
                    SendCommandBase.SendCommand(cmmandID.ToString(), sCmmandPara, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("copyLinkMenuItemAction:" + ex.Message, true, false);
            }
        }

        enum ENUM_MenuType : int
        {
            enum_default = 0,
            enum_CopyALink,
            enum_CreateShare,
            enum_CreatePublish,
            enum_CopyDrobBox,
            enum_Search,
            enum_ManageShare,
            enum_ManagePublish,
            enum_ManageDropBox,
            enum_ManageLockList,
            enum_Lock,
            enum_Unlock
        }
    }
}
