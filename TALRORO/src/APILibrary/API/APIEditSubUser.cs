/*
 * Updates a group sub-user's account and profile on the server. If that succeeds, it sends two
 * more requests that allocate the member's storage space and download bytes. SendRequestToServer
 * builds each request, and EndRequestToServer parses the reply to each one. The two share the
 * status field, which EndRequestToServer fills from RETURN_STATUS and SendRequestToServer checks
 * before each follow-up call. They also share mapResults, which is cleared before each follow-up
 * so that an earlier reply's keys are not read again. The fres field keeps the latest parsed
 * status, result and description.
 */
using System.Linq;
using System.Text;
using TALRORO.Common.Util;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    public class APIEditSubUser : APIBase<long>
    {
        /// <summary>
        /// Member whose fields supply the edit request; its CustomerID also identifies the account
        /// in both allocation requests.
        /// </summary>
        private ICustomers mGroupMember;
        private long mMaxspace;
        private long mMaxdownload;
        FuncResult<long> fres = new FuncResult<long>();
        /// <summary>
        /// Last RETURN_STATUS read by EndRequestToServer; it stays empty until a reply carrying
        /// that key has been parsed.
        /// </summary>
        string status = "";
        public APIEditSubUser(ICustomers groupMember, long maxspace, long maxdownload)
        {
            mGroupMember = groupMember;
            mMaxspace = maxspace;
            mMaxdownload = maxdownload;
        }

        public override void SendRequestToServer()
        {
            string url = "";
            url = GetBaseUrlWithSessionID(APIURLsPool.API_EditSubUser);

            StringBuilder builder = new StringBuilder();

            // Every profile field goes on the query string, and the two limits are sent here as
            // well as in the allocation requests that follow.
            builder.Append("custID=" + mGroupMember.CustomerID.ToString());
            builder.Append("&username=" + UriUtil.EscapeDataString(mGroupMember.Username));
            builder.Append("&password=" + UriUtil.EscapeDataString(mGroupMember.Password));
            builder.Append("&email=" + UriUtil.EscapeDataString(mGroupMember.EmailAddress));
            builder.Append("&userType=" + mGroupMember.UserType);
            builder.Append("&subGroupID=" + mGroupMember.SubGroupID);
            builder.Append("&maxspace=" + mMaxspace.ToString());
            builder.Append("&maxdownload=" + mMaxdownload.ToString());
       


            builder.Append("&firstname=" + UriUtil.EscapeDataString(mGroupMember.FirstName));
            builder.Append("&lastname=" + UriUtil.EscapeDataString(mGroupMember.LastName));
            builder.Append("&address1=" + UriUtil.EscapeDataString(mGroupMember.AddressLine1));
            builder.Append("&address2=" + UriUtil.EscapeDataString(mGroupMember.AddressLine2));
            builder.Append("&phone=" + UriUtil.EscapeDataString(mGroupMember.HomePhoneNumber));
            builder.Append("&mobile=" + UriUtil.EscapeDataString(mGroupMember.CellPhoneNumber));
            builder.Append("&city=" + UriUtil.EscapeDataString(mGroupMember.City));
            builder.Append("&state=" + mGroupMember.Site.ToString());
            builder.Append("&country=" + mGroupMember.CountryID);
            builder.Append("&zip=" + UriUtil.EscapeDataString(mGroupMember.Zip));
            // source=ADAgent is a fixed value sent with every edit request.
            builder.Append("&source=ADAgent");

            string parameters = builder.ToString();

            // Free-text profile parameters are escaped so a value containing & or = does not
            // change the query.
            BeginSendRequest(url + "&" + parameters, null);

            // Storage is allocated only when status already holds "0" at this point, as set by
            // EndRequestToServer from the edit reply.
            if (status == "0")
            {
                mapResults.Clear();
                // Unlike the edit call, the allocation parameters are passed as the second
                // argument of BeginSendRequest rather than appended to the URL.
                url = GetBaseUrlWithSessionID(APIURLsPool.API_Group_AllocateStorage, true);
                parameters = "custID=" + mGroupMember.CustomerID.ToString() + "&maxspace=" + mMaxspace.ToString();
              
                BeginSendRequest(url, parameters);

            }

            // Checks status again, so download bytes are allocated only when the most recently
            // parsed status is "0".
            if (status == "0")
            {
                mapResults.Clear();
                url = GetBaseUrlWithSessionID(APIURLsPool.API_Group_AllocateDownloadbytes, true);
                parameters = "custID=" + mGroupMember.CustomerID.ToString() + "&downloadbytes=" + mMaxdownload.ToString();
                
                BeginSendRequest(url, parameters);

            }
           
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {

                // Any status other than "0" sets Result to false, and int.Parse throws if the
                // value is not an integer; a missing RETURN_STATUS also gives false.
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                   

                    fres.status = int.Parse(status);
                    if (status == "0")
                    {
                        fres.Result = fRet.Result;
                    }
                    else
                    {
                        fres.Result = false;
                    }
                }
                else
                {
                    fres.Result = false;
                }
                // The server's description is read whether or not the status was "0".
                string Description = "";
                mapResults.TryGetValue("RETURN_STATUSDESCR", out Description);
                fres.Description = Description;
            }
            else 
            { 
                fres.Description = fRet.Description;
                fres.Result = false;
            }
            // The reply is handed on through endRequestToServer with fRet, not with fres.
            endRequestToServer(fRet, null);




        }
    }
}
