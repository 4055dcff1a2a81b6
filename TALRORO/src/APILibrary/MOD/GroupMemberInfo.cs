/*
 * Bindable record of one group member: customer ID, user name and email, plus ParentID and
 * SubGroupID links, with each setter going through BindableBase.SetProperty.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.MOD
{
    public class GroupMemberInfo : BindableBase
    {
        long customerID;
        public long CustomerID
        {
            get { return customerID; }
            set { SetProperty(ref customerID, value); }
        }
        string userName;
        public string UserName
        {
            get { return userName; }
            set { SetProperty(ref userName, value); }
        }
        string emailAddress;
        public string EmailAddress
        {
            get { return emailAddress; }
            set { SetProperty(ref emailAddress, value); }
        }
        /// <summary>
        /// ParentID and SubGroupID are plain longs; nothing here checks them, and unset values stay
        /// 0.
        /// </summary>
        long parentID;

        public long ParentID
        {
            get { return parentID; }
            set { SetProperty(ref parentID, value); }
        }
        long subGroupID;

        public long SubGroupID
        {
            get { return subGroupID; }
            set { SetProperty(ref subGroupID, value); }
        }
    }
}
