// Stand-in for SharpShell (not served here): the calls the host (Explorer) makes on a server,
// reduced to managed signatures, and the file attributes it passes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SharpShell.Interop
{
    [Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_NORMAL = 0x80
    }

    /// <summary>
    /// Explorer hands a context menu server the selected items.
    /// </summary>
    public interface IShellExtInit
    {
        void Initialize(IEnumerable<string> selectedItemPaths);
    }

    /// <summary>
    /// Explorer asks a context menu server for its items: null when it shows none.
    /// </summary>
    public interface IContextMenu
    {
        ContextMenuStrip QueryContextMenu();
    }

    /// <summary>
    /// Explorer asks an overlay server for its priority, whether a path gets the overlay, and the
    /// overlay icon.
    /// </summary>
    public interface IShellIconOverlayIdentifier
    {
        int GetPriority();

        bool IsMemberOf(string path, FILE_ATTRIBUTE attributes);

        Icon GetOverlayInfo();
    }
}
