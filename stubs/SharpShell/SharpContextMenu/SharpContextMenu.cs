// Stand-in for SharpShell (not served here): the context menu server base.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SharpShell.Interop;
using SharpShell.ServerRegistration;

namespace SharpShell.SharpContextMenu
{
    public abstract class SharpContextMenu : SharpShellServer, IShellExtInit, IContextMenu
    {
        public override ServerType ServerType => ServerType.ShellContextMenu;

        /// <summary>
        /// The items Explorer selected when it asked for the menu.
        /// </summary>
        protected IEnumerable<string> SelectedItemPaths { get; private set; } = Enumerable.Empty<string>();

        protected abstract bool CanShowMenu();

        protected abstract ContextMenuStrip CreateMenu();

        void IShellExtInit.Initialize(IEnumerable<string> selectedItemPaths)
        {
            SelectedItemPaths = selectedItemPaths.ToList();
        }

        ContextMenuStrip IContextMenu.QueryContextMenu()
        {
            return CanShowMenu() ? CreateMenu() : null;
        }
    }
}
