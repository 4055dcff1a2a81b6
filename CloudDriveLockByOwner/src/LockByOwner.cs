/*
 * Shell icon overlay handler that marks files as locked by their owner. Explorer calls
 * CanShowOverlay for each path; it reads a registry switch named with the window SSID, and only
 * when that switch is 1 looks up the path's lock type in the local lock database. For owner locks
 * it returns true, and Explorer draws the icon from GetOverlayIcon. Any failure is logged and
 * gives no overlay.
 */
using System;
using SharpShell.Attributes;
using SharpShell.Interop;
using System.Drawing;
using System.Runtime.InteropServices;
using TALRORO.Common.Util;
using Microsoft.Win32;
using WebDAV.SQLiteClient;
using TALRORO.Common.WebDAV;

namespace CloudDriveLockByOwner
{
    [ComVisible(true)]
    [RegistrationName("     aDHQDMTLockByOwner")]
    public class LockByOwner : SharpShell.SharpIconOverlayHandler.SharpIconOverlayHandler
    {
        /// <summary>
        /// Overlay priorities run from 0 (highest) to 100, so 90 lets most other overlays win when
        /// several claim the same file.
        /// </summary>
        protected override int GetPriority()
        {
            return 90;
        }

        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                if (CetCompatDetector.IsNet9OrHigher)
                    return false;

                string ssid = TALRORO.Common.WebDAV.SSIDManager.WindowSSID;
                RegistryHelper registryHlpr = new RegistryHelper();

                string mapDriveEventVal = registryHlpr.GetStringValue(Registry.CurrentUser,
                    "SOFTWARE\\WellaNo\\MapDrive", ssid + "SupportShellIconOveraly");

                // A missing or empty switch value turns the overlay off; values other than 1 or 0
                // fall through to the final false.
                if (String.IsNullOrEmpty(mapDriveEventVal))
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("LockByOwner does not support icon overlay", true);
                    return false;
                }
                else if (StringUtil.StrToInt(mapDriveEventVal, 0) == 1)
                {
                    LockCloudFileDB cloudFileDB = new LockCloudFileDB();
                    cloudFileDB.OpenDB(false);
                    // The path is normalised before the lookup, and this form also appears in the
                    // log line below.
                    path = WebDAVProxyCore.Util.Utility.RemoveVirtualPageSegment(path);
                    LockCloudFileDB.ENUM_LOCK_TYPE lockType = cloudFileDB.GetLockType(path);
                    cloudFileDB.CloseDB();

                    bool overLayOk = false;
                    // Only owner locks show this overlay; every other lock type returns false.
                    if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.lockOwner)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLogEx("LockByOwner find that \"" + path + "\" is locked by owner.", true, true);
                        overLayOk = true;
                    }

                    return overLayOk;
                }
                else if (StringUtil.StrToInt(mapDriveEventVal, 0) == 0)
                    return false;
            }
            catch(Exception e)
            {
                // Exceptions, database errors included, are logged and turned into false, so
                // Explorer gets no overlay.
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOwner ex: " + e.Message, true);
                return false;
            }

            return false;
        }

        protected override Icon GetOverlayIcon()
        {
            Icon iconLockByOwner = Resource.LockByOwner;
            return iconLockByOwner;
        }

    }
}
