/*
 * Answers a WebDAV HEAD with the same path restoration and virtual group page mapping as GET. It
 * returns 404 when the provider has no object; otherwise it writes a header with the object's
 * size, its UTC modify time and those ticks as a string.
 */
using System;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.CommandHandler
{
    public class HEAD : CommandHandlerBase
    {
        protected override void Process()
        {
            this.RestoreRequestPath();

            String path = _request.RequestPath;
            string virtualGroupPageFolder;
            int virtualPageNumber;
            if (Utility.TryResolveVirtualGroupPagePath(path, out virtualGroupPageFolder, out virtualPageNumber))
            {
                path = virtualGroupPageFolder;
                LogUtil.LogInfo("HEAD - Source virtual group page folder:" + path);
            }

            ObjItem obj = storageProvider.GetInfo(path, false);

            if (obj == null)
            {
                _response.Output404();
                return;
            }

            DateTime dtNewFileFromServer = obj.ModifyTime.ToUniversalTime();
            // The ticks string is the same number GET puts, in quotes, into its ETag.
            _response.OutputFileHeader(obj.ObjSize, dtNewFileFromServer, dtNewFileFromServer.Ticks.ToString());

        }

    }
}
