namespace TALRORO.Common
{
    /// <summary>
    /// RETURN_STATUS codes of the cloud logon API that callers test by name.
    /// </summary>
    public enum DHQAPIStatus
    {
        ST_INVALID_USER = 1,
        WEBDAV_INVALID_USER = 2,
        ST_AUTHENTICATION_CODE_VERIFY_SETTING = 69,
        ST_DEVICE_ID_REQUIRED = 70,
        ST_AUTH_CODE_VERIFY_SETTING_FOR_GROUP = 71
    }
}
