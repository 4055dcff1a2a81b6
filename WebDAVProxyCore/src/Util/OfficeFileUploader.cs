/*
 * Declares the internal class OfficeFileUploader in the Util namespace; it has no members.
 */
using WebDAVProxyCore.CommandHandler;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.StorageProvider;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Util
{
    class OfficeFileUploader
    {
      
    }
}
