/*
 * Registers a COM-visible SharpShell context menu for all files and folders and decides, per
 * selection, whether to show the product submenu. CanShowMenu filters the selection and, for a
 * single existing file or folder, builds an ExtensionMenusHelper and keeps it in a field.
 * CreateMenu then places that helper's items under one root item. CreateMenu therefore depends on
 * the helper built by the preceding CanShowMenu call.
 */
using TALRORO.Common.Util;
using Microsoft.Win32;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Win32;

namespace TelnoVo
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [COMServerAssociation(AssociationType.AllFilesAndFolders)]
    public class ShellExtensionMenu : SharpContextMenu
    {
        private ExtensionMenusHelper shellMenusHelper;
        private bool bDebug;
        private int selectedCount;

        protected override bool CanShowMenu()
        {

            // When CetCompatDetector.IsNet9OrHigher is true, the menu is hidden before the
            // selection is examined.
            if (CetCompatDetector.IsNet9OrHigher)
                return false;

            //  We can show the item only if a single file is selected.
            selectedCount = this.SelectedItemPaths.Count();
            // This check runs before the try block, so a multi-item selection never touches the
            // registry or the helper.
            if (selectedCount > 1)
            {
                //  Don't show the menu.
                return false;
            }
            try
            {

                //check support icon overlay
                if (!IsSupportShellExtesion())
                {
                    return false;
                }

                // An empty selection is also hidden.
                if (selectedCount == 0) return false;
                else if (selectedCount == 1)
                {
                    bool bFolder = false;
                    string path = this.SelectedItemPaths.First();
                    // A directory counts as a folder unless its path ends with a virtual group. A
                    // path that is neither an existing directory nor an existing file is hidden.
                    if (Directory.Exists(path))
                    {


                        if (WebDAVProxyCore.Util.Utility.IsPathEndingWithVirtualGroup(path)) return false;

                        bFolder = true;
                    }
                    else if (!File.Exists(path)) return false;

                    // The helper is kept in a field so that CreateMenu can build the submenu from
                    // it.
                    shellMenusHelper = new ExtensionMenusHelper(path, bFolder);

                    return shellMenusHelper.CanShowMenu();

                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and execution falls through to return false, which hides
                // the menu.
                WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("ShellExtensionMenu ex:" + e.Message, false);
            }

            return false;
        }

        protected override System.Windows.Forms.ContextMenuStrip CreateMenu()
        {

            var menu = new ContextMenuStrip();

            var rootMenu = new ToolStripMenuItem { Text = "WellaNo Cloud Drive", Image = Resource.ShellExtensionMenu };

            shellMenusHelper.CreateSubMenus(rootMenu,false);

            menu.Items.Add(rootMenu);
            return menu;

        }

        private bool IsSupportShellExtesion()
        {
            string ssid =TALRORO.Common.WebDAV.SSIDManager.WindowSSID;

            // The value name is the window SSID followed by a fixed suffix, so each SSID has its
            // own switch under the current user's key.
            string strStartup = new RegistryHelper().GetStringValue(Registry.CurrentUser, "SOFTWARE\\WellaNo\\MapDrive", ssid + "SupportShellIconOveraly");
            if (string.IsNullOrEmpty(strStartup))
            {
                if (this.bDebug)
                    WebDAV.SQLiteClient.LogShellWrHelper.shellLogWriter.SaveLog("ShellExtensionMenu does not support", true);
                return false;
            }
            else
            {
                // Only a value that parses to 1 enables the menu. Non-numeric text falls back to 0
                // and disables it.
                if (StringUtil.StrToInt(strStartup, 0) == 1)
                    return true;

                return false;
            }
        }

    }

}
