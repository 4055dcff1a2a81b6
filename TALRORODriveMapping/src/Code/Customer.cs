/*
 * Plain data holder for one account's identity, group and contact fields; every property is freely
 * settable, and nothing here validates or fills them.
 */
namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// The signed-in account as the logon and customerinfo replies give it.
    /// </summary>
    public class Customer
    {
        public long CustomerID { get; set; }
        /// <summary>
        /// GroupID and SubGroupID are set apart from their name properties below, so nothing keeps
        /// an ID and its name in step.
        /// </summary>
        public long GroupID { get; set; }
        public long SubGroupID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string GroupNameBelongsTo { get; set; }
        public string SubGroupNameBelongsTo { get; set; }
        public string UserType { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string HomeNumber { get; set; }
        public string EmailAddr { get; set; }
        public bool IsAllowSubscribe { get; set; }
    }
}
