/*
 * Base for the WebDAV method handlers. The constructor sets four inherited flags, and a storage
 * provider must be injected through SetStorageHandler before Process runs. Handlers call
 * RestoreRequestPath first so the request path is rewritten from what the provider resolves.
 * GetFullPath builds an absolute URL from the request's scheme and source host.
 */
using System;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.Exceptions;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Notify;
using DataContract.Command;
using System.Diagnostics;
using TALRORO.Common;
using TALRORO.Common.Util.LongFile;
using TALRORO.Common.Encryption;

namespace WebDAVProxyCore.CommandHandler
{
    public abstract class CommandHandlerBase : WebDAVProxyCore.Command.CommandBase
    {
        /// <summary>
        /// Stays null until SetStorageHandler is called. RestoreRequestPath returns early in that
        /// case, but GET and HEAD call into it without a null check.
        /// </summary>
        protected WebDAVProxyCore.StorageProvider.IStorageProvider storageProvider;

        protected abstract override void Process();

        public CommandHandlerBase()
        {
            this.enableCache = false;
            this.processSystemFile = false;
            this.allowConcurrentReq = true;
            this.newEngine = true;
        }

        /*需要设定*/
        public void SetStorageHandler(WebDAVProxyCore.StorageProvider.IStorageProvider _storageProvider)
        {
            storageProvider = _storageProvider;
        }

        protected void RestoreRequestPath()
        {
            if (storageProvider == null)
            {
                return;
            }

            string rawRequestPath = _request.RequestPath;
            if (string.IsNullOrEmpty(rawRequestPath))
            {
                return;
            }

            string cloudPath = storageProvider.GetCloudFullPath(rawRequestPath);
            cloudPath = Utility.ConvertWellaNoSharePathToShortPath(cloudPath);
            // The request path is replaced only when restoring it against the short form of its
            // cloud path gives an ordinally different string.
            string restored = ShortNamePathUtil.RestoreShortPathWebDav(rawRequestPath, cloudPath);
            if (!string.Equals(restored, rawRequestPath, StringComparison.Ordinal))
            {
                _request.RequestPath = restored;
            }
        }

        protected String GetFullPath(string path)
        {
            return (_request.isSSLRequest ? "https://" : "http://") + _request.SrcHost + path;
        }
    }

}
