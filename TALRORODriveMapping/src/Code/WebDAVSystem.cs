namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// State of the tray app's session: the signed-in customer, its session id and what the
    /// account supports.
    /// </summary>
    public class WebDAVSystem : Singleton<WebDAVSystem>
    {
        public Customer CurrentCustomer { get; set; }

        public string SessionID { get; set; }

        /// <summary>
        /// Store builds show the "SysTitleStoreApp" title; this build is not one.
        /// </summary>
        public bool IsStoreApp { get; set; }

        public bool IsSupportFullTextSearch { get; set; }

        public ResellerInfo resellerInfo { get; set; }

        protected override void Initilize()
        {
        }
    }
}
