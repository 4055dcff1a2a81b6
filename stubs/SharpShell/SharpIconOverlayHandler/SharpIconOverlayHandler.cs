// Stand-in for SharpShell (not served here): the icon overlay server base.
using System.Drawing;
using SharpShell.Interop;
using SharpShell.ServerRegistration;

namespace SharpShell.SharpIconOverlayHandler
{
    public abstract class SharpIconOverlayHandler : SharpShellServer, IShellIconOverlayIdentifier
    {
        public override ServerType ServerType => ServerType.ShellIconOverlayHandler;

        protected abstract int GetPriority();

        protected abstract bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes);

        protected abstract Icon GetOverlayIcon();

        int IShellIconOverlayIdentifier.GetPriority()
        {
            return GetPriority();
        }

        bool IShellIconOverlayIdentifier.IsMemberOf(string path, FILE_ATTRIBUTE attributes)
        {
            return CanShowOverlay(path, attributes);
        }

        /// <summary>
        /// This returns the icon itself. SharpShell instead saves the icon to a file and gives
        /// Explorer that file's path.
        /// </summary>
        Icon IShellIconOverlayIdentifier.GetOverlayInfo()
        {
            return GetOverlayIcon();
        }
    }
}
