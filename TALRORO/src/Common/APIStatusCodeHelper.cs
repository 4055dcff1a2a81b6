namespace TALRORO.Common
{
    /// <summary>
    /// Logon statuses the dialogs act on.
    /// </summary>
    public class APIStatusCodeHelper
    {
        public enum ResultCode
        {
            /// <summary>
            /// The account must confirm this device first (two-factor page).
            /// </summary>
            Suspended = DHQAPIStatus.ST_AUTHENTICATION_CODE_VERIFY_SETTING,
            /// <summary>
            /// A status that comes with its own message to the user.
            /// </summary>
            UnknowMessageCode = DHQAPIStatus.ST_DEVICE_ID_REQUIRED
        }
    }
}
