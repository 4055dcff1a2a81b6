using System;
using System.Runtime.InteropServices;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    /// <summary>
    /// Stateless helper; each call looks up the Computer folder afresh and frees it before
    /// returning.
    /// </summary>
    public class ShellRefresh
    {
        // These are Windows API functions we need to call from code.. they are ‘imported’ using the DllImport declarations.

        #region Imports and Constants

        // These constants are flags that tell the Windows Shell what we want it to do. 
        // We are notifying the shell that something has changed and it should redraw that area. 
        private const UInt32 SHCNE_UPDATEDIR = 0x00001000;
        /// <summary>
        /// Item-level counterpart of the directory update below; passed with the same pidl.
        /// </summary>
        private const UInt32 SHCNE_UPDATEITEM = 0x00002000;

        //  These are flags that further determine the behaviour of our notification
        private const UInt32 SHCNF_IDLIST = 0x00000000;
        /// <summary>
        /// Not used by the calls here, so the notifications are posted without waiting for Explorer
        /// to process them.
        /// </summary>
        private const UInt32 SHCNF_FLUSH = 0x00001000;

        // The CSIDL for the Computer (My Computer) special folder
        private const int CSIDL_DRIVES = 0x0011;

        // This function is used to get a path to a special folder, given the CSIDL
        [DllImport("shell32.dll", EntryPoint = "SHGetFolderLocation")]
        private static extern int SHGetFolderLocation(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwReserved, out IntPtr ppidl);

        // This function is used to notify the shell that something has changed
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        private static extern void SHChangeNotify(UInt32 wEventId, UInt32 uFlags, IntPtr dwItem1, IntPtr dwItem2);

        // This function frees up the memory allocated by the shell.
        [DllImport("ole32.dll", EntryPoint = "CoTaskMemFree")]
        private static extern void CoTaskMemFree(IntPtr pv);

        #endregion Imports and Constants

        /// <summary>
        /// Refreshes the shell, notifying it that the contents of *This PC* has changed.
        /// Used as an alternative to F5 refreshing the Explorer window.
        /// </summary>

        public static void RefreshThisPC()
        {
            // Define variables needed
            IntPtr idl = IntPtr.Zero;

            // The pidl is freed in finally so it is released even if a notification call throws;
            // it stays zero when the lookup fails, so nothing is freed then.
            try
            {
                // Get the pidl for the path
                if (SHGetFolderLocation(IntPtr.Zero, CSIDL_DRIVES, IntPtr.Zero, 0, out idl) == 0)
                {
                    // Must've been able to get the dir, so let's notify the shell
                    if (idl != IntPtr.Zero)
                    {
                        // Both notifications are sent: the directory update asks Explorer to
                        // re-enumerate the drive list, the item update redraws the Computer node
                        // itself.
                        SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_IDLIST, idl, IntPtr.Zero);
                        SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_IDLIST, idl, IntPtr.Zero);
                    }
                }
            }
            finally
            {
                // Free up the memory allocated by SHGetFolderLocation
                if (idl != IntPtr.Zero)
                    CoTaskMemFree(idl);
            }
        }
    }
}
