/*
 * Decides whether Windows Explorer should draw a "locked by another user" overlay icon on a file.
 * The check first reads a per-window registry switch, keyed by the window SSID plus a fixed
 * suffix. Only when that switch is 1 does it open the local lock database, look up the file's lock
 * type, and close the database again. Any failure is logged and treated as "no overlay."
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using SharpShell.Attributes;
using SharpShell.SharpIconOverlayHandler;
using TALRORO.Common.WebDAV;
using WebDAVProxyCore.Util;
using WebDAV.SQLiteClient;
using SharpShell.Interop;
using TALRORO.Common.Util;
using Microsoft.Win32;
using StringUtil = TALRORO.Common.Util.StringUtil;

namespace CloudDriveLockByOther
{
    /// <summary>
    /// COM visibility lets the shell load this handler through SharpShell registration.
    /// </summary>
    [ComVisible(true)]
    [RegistrationName("     aDHQDMTLockByOther")]
    public class LockByOther : SharpIconOverlayHandler
    {
        /// <summary>
        /// The priority of this icon overlay handler.
        /// The lower the number the higher priority.
        /// 90
        /// </summary>
        /// <returns>The priority.</returns>
        protected override int GetPriority()
        {
            return 90;
        }

        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                // When this detector flag is set, the handler bails out before any registry or
                // database work.
                if (CetCompatDetector.IsNet9OrHigher) return false;
                // Window SSID
                var ssid = SSIDManager.WindowSSID;
                // MapDrive registry
                var m = new RegistryHelper().GetStringValue(Registry.CurrentUser, @"SOFTWARE\WellaNo\MapDrive", ssid + "SupportShellIconOveraly");
                // A missing or empty value means overlays are off for this window.
                if (String.IsNullOrEmpty(m))
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("LockByOther does not support icon overlay", true);
                    return false;
                }
                // Only a value that parses to exactly 1 enables the lookup; anything else falls
                // through to the final false.
                if (StringUtil.StrToInt(m) == 1)
                {

                    string sCheckFile = path;

                    LockCloudFileDB db = new LockCloudFileDB();
                    db.OpenDB();
                    // The path is normalized first so it matches the keys stored in the lock
                    // database.
                    sCheckFile = Utility.RemoveVirtualPageSegment(sCheckFile);
                    var lockType = db.GetLockType(sCheckFile);
                    db.CloseDB();
                    // Other lock types get no overlay from this handler.
                    if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.lockByOther)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLogEx("LockByOther find that \"" + sCheckFile + "\" is locked by other",true,true);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here, so an error shows no overlay instead of
                // propagating into the shell.
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOther ex: " + ex.Message, true);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Gets the overlay IMG.
        /// </summary>
        /// <returns>The overlay image.</returns>
        protected override Icon GetOverlayIcon()
        {
            return Resource.LockByOther;
        }
    }
}
