using System.Collections.Generic;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Branding of a reseller build (getresellerinfo.aspx).
    /// </summary>
    public class ResellerInfo
    {
        public string CurrentVersion { get; set; }
        public string CompanyName { get; set; }
        public string FullCompanyName { get; set; }
        public string DomainName { get; set; }
        public string WebSiteHost { get; set; }
        public string CopyRight { get; set; }
        public string SiteID { get; set; }
        /// <summary>
        /// Relative path -> remote file of the reseller's resources.
        /// </summary>
        public Dictionary<string, string> DictResources { get; set; }
    }
}
