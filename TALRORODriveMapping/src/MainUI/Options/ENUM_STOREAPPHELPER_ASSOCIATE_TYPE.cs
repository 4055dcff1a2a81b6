using System.Security;
using System.Runtime.CompilerServices;

namespace TALRORO.DriveMapping.MainUI.Options
{
    /// <summary>
    /// Result of checking whether a file extension can be associated with the store app helper.
    /// </summary>
    public enum ENUM_STOREAPPHELPER_ASSOCIATE_TYPE
    {
        /*Customers can support the list of ""*/
        enum_support_extension,
        /*Default path can not be found that */
        enum_path_not_found,
        /*Other types of unsupported file extension*/
        enum_not_support_extension
    }
}
