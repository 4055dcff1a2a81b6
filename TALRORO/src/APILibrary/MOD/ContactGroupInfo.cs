/*
 * Bindable contact group: the ID and the name raise changes through SetProperty, while the
 * contacts sit in a plain list.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Collections.Generic;

namespace TALRORO.APILibrary.MOD
{
    public class ContactGroupInfo : BindableBase
    {
        string strGroupName;
        long groupID;

        public long GroupID
        {
            get { return groupID; }
            set { SetProperty(ref groupID, value); }
        }
        public string GroupName
        {
            get { return strGroupName; }
            set { SetProperty(ref strGroupName, value); }
        } 
        /// <summary>
        /// Public field that starts empty; adding items to it raises no property change.
        /// </summary>
        public List<ContactInfo> contactList = new List<ContactInfo>();
    }
}
