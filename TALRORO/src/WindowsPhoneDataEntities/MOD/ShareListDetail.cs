using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// One share or publish of the account, as the server lists it and as the share windows
    /// fill it before sending. Flags travel as strings or numbers as the server writes them.
    /// </summary>
    public class ShareListDetail
    {
        public long ShareID { get; set; }
        public string ShareName { get; set; }
        public string ShareDescr { get; set; }
        public string SharePassword { get; set; }
        public long Visitnum { get; set; }
        public DateTime createTime { get; set; }
        public DateTime modifyTime { get; set; }
        /// <summary>User names, or "ALL_MEMBERS" / "GROUP_MEMBERS".</summary>
        public string toUsers { get; set; }
        public long catID { get; set; }
        public long subCatID { get; set; }
        public long priceperfile { get; set; }
        public string searchAble { get; set; }
        public long ObjID { get; set; }
        public long ObjType { get; set; }
        public double permissionID { get; set; }
        public long accessTimes { get; set; }
        public string ShareStatus { get; set; }
        public long ShareChgNotification { get; set; }
        public string ObjPath { get; set; }
        public string Filters { get; set; }
        /// <summary>1 = the receiver may share it again.</summary>
        public long ReShare { get; set; }
        public long CreatorID { get; set; }
        public long CustomerID { get; set; }
        public string DisableComment { get; set; }
        public string ExpirationDate { get; set; }
        public bool IsExpirationDate { get; set; }
        public string SaveAccessLog { get; set; }
    }
}
