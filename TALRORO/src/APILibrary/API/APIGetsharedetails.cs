/*
 * Fetches the settings of one share and returns them as a Sharedetails object, including its name,
 * description, password, visibility, category, price, folder and notification flags.
 * SendRequestToServer puts the share ID on the URL. EndRequestToServer reads one fixed RETURN_ key
 * per field on status "0" and then hands the result to ActionCallback when a callback is set.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.APILibrary.MOD;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Declared without an access modifier, so it is visible only inside its own assembly.
    /// </summary>
    class APIGetsharedetails : APIBase<Sharedetails>
    {
        private long mshareID;

        public APIGetsharedetails(long shareID)
        {
            mshareID =shareID;
        }
        public override void SendRequestToServer()
        {
            // Built with GetUrlWithSessionID rather than the GetBaseUrl helpers that the other
            // requests use.
            string url = GetUrlWithSessionID(APIURLsPool.API_Getsharedetails);
            string Param = mshareID.ToString();
            url = url + "&ShareID=" + Param;

            BeginSendRequest(url, "");
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<Sharedetails> fres = new FuncResult<Sharedetails>();
            if (fRet.Result)
            {
                string retStatus = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out retStatus))
                {
                    fres.status = int.Parse(retStatus);
                    fRet.status = int.Parse(retStatus);
                    // Any non-zero status is reported as not logged on, and that outcome is
                    // written to fRet while fres keeps its defaults.
                    if (retStatus != "0")
                    {
                        fRet.Result = false;
                        fRet.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else
                    {
         

                       Sharedetails fi  = new Sharedetails();
                      
                        // Most fields are copied as raw strings; PricePerFile and PermissionID are
                        // parsed as longs with 0 as the fallback, and SendChgNotification as a
                        // bool with false as the fallback.
                        fi.ShareName = mapResults[ "RETURN_SHARENAME" ];
   
                        fi.ShareDescr = mapResults[ "RETURN_SHAREDESCR" ];
                        fi.SharePassword = mapResults[ "RETURN_SHAREPASSWORD"];
                        fi.Searchable = mapResults[ "RETURN_SEARCHABLE"];
                        fi.Users = mapResults[ "RETURN_USERS"];
                        fi.CatID = mapResults[ "RETURN_CATID" ];
                        fi.SubCatID = mapResults[ "RETURN_SUBCATID" ];
                        fi.PricePerFile = StringUtil.StrToLong(mapResults[ "RETURN_PRICEPERFILE"], 0);
                        fi.FolderID = mapResults["RETURN_FOLDERID"];
                        fi.PermissionID = StringUtil.StrToLong(mapResults[ "RETURN_PERMISSIONID"], 0);
                        fi.isShareToAllMembers = mapResults[ "RETURN_ISSHARETOALLMEMBER"];
                        fi.FolderPath = mapResults[ "RETURN_FOLDERPATH"];
                        fi.SendChgNotification = StringUtil.StrToBool(mapResults["RETURN_SHARECHGNOTIFICATION"], false);
                        fi.Enablecomment = mapResults["RETURN_ENANBLECOMMENTS"];
                        fres.Result = true;
                        fres.ObjValue = fi;

                       

                    }
                }
                else
                {
                    // A reply without RETURN_STATUS gets the generic API error text.
                    fres.Result = false;
                    fres.Description = DictUtil.GetResource("API.Error");
                }
            }
            else 
            { 
                fres.Result = false;
                fres.Description = fRet.Description;
            }

            if (ActionCallback != null)
            {
                ActionCallback.Invoke(fres);
            }
        }
    }
}
