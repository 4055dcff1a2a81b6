using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Locks, refreshes or unlocks a cloud path for the signed-in user. action "lock" | "refresh" |
    /// "unlock"; lockType "W"; lockScope "E" (exclusive) or "S"; timeoutSec 0 = the server's
    /// default. Status 0 gives the lock; 3 = not found; 4 = locked by another user (LOCKOWNER tells
    /// who).
    /// </summary>
    public class APIEditLockPathList : APIBase<LockItemInfo>
    {
        string action;
        string objPath;
        string lockType;
        string lockScope;
        int timeoutSec;
        string share;
        string permission;
        string webdav;

        /// <summary>
        /// share and permission tell whose share the path is in (empty for the own storage);
        /// webdav "true" marks a lock taken through the drive.
        /// </summary>
        public APIEditLockPathList(string action, string objPath, string lockType, string lockScope, int timeoutSec, string share, string permission, string webdav)
        {
            this.action = action;
            this.objPath = objPath;
            this.lockType = lockType;
            this.lockScope = lockScope;
            this.timeoutSec = timeoutSec;
            this.share = share;
            this.permission = permission;
            this.webdav = webdav;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_EditLockPathList);
            url += string.Format("&action={0}&path={1}&lockType={2}&lockScope={3}&timeout={4}&share={5}&permission={6}&webdav={7}",
                UriUtil.EscapeDataString(action ?? ""), UriUtil.EscapeDataString(objPath ?? ""), UriUtil.EscapeDataString(lockType ?? ""),
                UriUtil.EscapeDataString(lockScope ?? ""), timeoutSec, UriUtil.EscapeDataString(share ?? ""),
                UriUtil.EscapeDataString(permission ?? ""), UriUtil.EscapeDataString(webdav ?? ""));
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<LockItemInfo> fres = new FuncResult<LockItemInfo>();
            endRequestToServer(fRet, fres, false);
            if (fres.status == 4)
            {
                // Tell the caller who holds it.
                fres.ObjValue = ReadLock();
            }
            ActionCallback?.Invoke(fres);
        }

        protected override void GetValueFromServer(FuncResult<LockItemInfo> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = ReadLock();
        }

        LockItemInfo ReadLock()
        {
            LockItemInfo info = new LockItemInfo();
            info.LockOwner = GetMapValue("RETURN_LOCKOWNER");
            info.LockToken = GetMapValue("RETURN_LOCKTOKEN");
            info.LockType = GetMapValue("RETURN_LOCKTYPE");
            info.LockScope = GetMapValue("RETURN_LOCKSCOPE");
            info.LockTime = GetMapValue("RETURN_LOCKTIME").UTCStringFullToDate();
            info.ExpirationTime = GetMapValue("RETURN_EXPIRATIONTIME").UTCStringFullToDate();
            return info;
        }
    }
}
