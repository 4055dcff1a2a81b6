/*
 * Fetches the account's contacts as flat rows and regroups them by group ID into ContactGroupInfo
 * objects, each holding its ContactInfo list. Groups come out in the order their first contact
 * appears in the reply.
 */
using System.Collections.Generic;
using System.Linq;
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// The signed-in account's contact groups with their contacts. The reply lists the contacts,
    /// each with its group: GROUPID, GROUPNAME, CONTACTID, EMAIL, FIRSTNAME, LASTNAME.
    /// </summary>
    public class APIGetContactGroups : APIBase<List<ContactGroupInfo>>
    {
        public override void SendRequestToServer()
        {
            BeginSendRequest(GetBaseUrlWithSessionID(APIURLsPool.API_GetContactGroupList), "");
        }

        protected override void GetValueFromServer(FuncResult<List<ContactGroupInfo>> fres)
        {
            base.GetValueFromServer(fres);
            List<ContactGroupInfo> groups = new List<ContactGroupInfo>();
            // The row count comes from the RETURN_CONTACTID column; every other column is read at
            // the same index.
            int count = GetItemCount("RETURN_CONTACTID");
            for (int index = 0; index < count; index++)
            {
                // A group ID that does not parse becomes 0, so all such rows merge into one group
                // 0.
                long groupID = StringUtil.StrToLong(GetItemValue("RETURN_GROUPID", index), 0);
                // This is a linear search for each row. For example, rows with group IDs 5, 7, 5
                // give two groups: 5 with two contacts, then 7 with one.
                ContactGroupInfo group = groups.FirstOrDefault(g => g.GroupID == groupID);
                if (group == null)
                {
                    // The group name is taken from the group's first row; names on its later rows
                    // are ignored.
                    group = new ContactGroupInfo { GroupID = groupID, GroupName = GetItemValue("RETURN_GROUPNAME", index) };
                    groups.Add(group);
                }
                group.contactList.Add(new ContactInfo
                {
                    ContactID = StringUtil.StrToLong(GetItemValue("RETURN_CONTACTID", index), 0),
                    Email = GetItemValue("RETURN_EMAIL", index),
                    Firstname = GetItemValue("RETURN_FIRSTNAME", index),
                    Lastname = GetItemValue("RETURN_LASTNAME", index)
                });
            }
            fres.ObjValue = groups;
        }
    }
}
