/*
 * Reads a line-based key=value text into drive-mapping entries, then keeps those that apply to the
 * signed-in customer. Parse walks the lines and hands each pair to PushParsingResult, which fills
 * the block held in currWebDAVSetting. Whenever a block ends, Parse calls ParsePath, which splits
 * the block's path list and assigns drive letters into AllPathsToMap. FilterPathsforCurrentUser
 * then copies the matching entries into DefaultPathsToMap. The letter pools and the parse stage
 * are instance fields shared by these calls, so Parse must run before DefaultPathsToMap is read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    public class WebDAVSettings
    {
        /// <summary>
        /// Raised with the warning text as sender and null event args when neither letters nor
        /// digits are left to assign.
        /// </summary>
        public System.EventHandler ParsePathErrDelegate;
        string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        string num = "0123456789";

        /// <summary>
        /// Pool of free drive letters, filled in Parse; ParsePath removes each letter it assigns
        /// automatically.
        /// </summary>
        private HashSet<char> dHashset;
        /// <summary>
        /// Fallback pool of digits, drawn from only once every letter has been used.
        /// </summary>
        private HashSet<char> tempdHashset;

        public char Drive_Letter;
        public string RemotePath;
        public string DriveName;
        public String[] User;
        public DriveMappingSettingUser UserType;
        public bool ContinueMapDefaultDrives;
        public bool MapDefaultDrivesAutomatically;
        
        /// <summary>
        /// Result of a parse: the entries kept for the current customer, at most one per remote
        /// path.
        /// </summary>
        public List<WebDAVSettings> DefaultPathsToMap;

        /// <summary>
        /// Every entry from every block, before user filtering.
        /// </summary>
        private List<WebDAVSettings> AllPathsToMap;

        #region parser

        /// <summary>
        /// Block being filled by PushParsingResult; a new one is created whenever stage is NotStart
        /// or Ended.
        /// </summary>
        private WebDAVSettings currWebDAVSetting;

        private ParsingStage stage;
        private String pathsToMap;

        /// <summary>
        /// Returns false for null or empty text without touching earlier results; otherwise
        /// rebuilds both lists and returns true even if no line matched.
        /// </summary>
        public bool Parse(String content)
        {
            if (String.IsNullOrEmpty(content))
                return false;
            
            // Letters go into the set from Z down to A.
            var alphabetResults = alphabet.ToUpper().ToCharArray().OrderByDescending(va => va).ToList();
            dHashset = new HashSet<char>();
            foreach (char va in alphabetResults)
            {
                if (!dHashset.Contains(va))
                    dHashset.Add(va);
            }

            var numResults = num.ToCharArray().ToList();
            tempdHashset = new HashSet<char>();
            foreach (char va in numResults)
            {
                if(!tempdHashset.Contains(va))
                    tempdHashset.Add(va);
            }

            StringReader strReader = new StringReader(content);
            DefaultPathsToMap = new List<WebDAVSettings>();
            AllPathsToMap = new List<WebDAVSettings>();
            string line;
            while ((line = strReader.ReadLine()) != null)
            {
                line = line.Trim();
                // A blank line closes the open block, so its paths are parsed before the next key
                // starts a fresh one.
                if (line == "")
                {
                    if (stage == ParsingStage.Parsing)
                    {
                        ParsePath();
                        stage = ParsingStage.Ended;
                    }
                }
                else if (!line.StartsWith("#"))
                {
                    // Lines starting with # are skipped and lines without = are ignored. Only the
                    // first = splits, so 'a=b=c' gives key 'a' and value 'b=c'; a trailing = gives
                    // an empty value.
                    int pos = line.IndexOf("=");
                    if (pos != -1)
                    {
                        String[] pair = new String[] { line.Substring(0, pos), "" };
                        if (pos < line.Length)
                            pair[1] = line.Substring(pos + 1);
                        else
                            pair[1] = "";

                        String key = pair[0].Trim();
                        String value = pair[1].Trim();

                        // username and subgroupname open a new block, so the pending block is
                        // flushed first; with 'username=a', 'userpathstomap=...', 'username=b',
                        // those paths belong to a alone.
                        if (String.Compare(key, "username", true) == 0 || String.Compare(key, "subgroupname", true) == 0)
                        {
                            if (stage == ParsingStage.Parsing)
                            {
                                ParsePath();
                                stage = ParsingStage.Ended;
                            }
                        }
                        PushParsingResult(key, value);
                    }
                }
            }

            // Flushes the last block when the text ends without a blank line.
            if (stage == ParsingStage.Parsing)
            {
                ParsePath();
                stage = ParsingStage.Ended;
            }

            FilterPathsforCurrentUser();
            return true;
        }

        /// <summary>
        /// Copies the entries of AllPathsToMap that apply to WebDAVSystem.Instance.CurrentCustomer
        /// into DefaultPathsToMap; with no customer, every entry is taken unchanged.
        /// </summary>
        private void FilterPathsforCurrentUser()
        {
            // Cleared by a matched block whose ContinueMapDefaultDrives is false, which drops
            // every SpecifiedUser entry handled after it.
            bool bContinueMapFurther = true;

            if (WebDAVSystem.Instance.CurrentCustomer == null)
            {
                LogUtil.LogError("FilterPathsforCurrentUser, WebDAVSystem.Instance.CurrentCustomer == null");
                DefaultPathsToMap = AllPathsToMap;
                return;
            }

            var uname = WebDAVConfigHelper.Singleleton.GetValue("Username");

            // Descending kind order puts SubGroup, History and OnPremiseADUsername (1 to 3) before
            // SpecifiedUser (0), so bContinueMapFurther is settled before any SpecifiedUser entry
            // is reached; OrderByDescending is stable, so equal kinds keep file order.
            foreach (var setting in AllPathsToMap.OrderByDescending(key1 => key1.UserType).ToList())
            {
                var newDir = new TALRORO.DriveMapping.Code.WebDAV.DirInfo();
                newDir.driveLetter = setting.Drive_Letter.ToString();
                newDir.driveName = setting.DriveName;
                newDir.cloudPath = StringUtil.FormatPath(setting.RemotePath).Replace("/", "\\");
                newDir.userType = setting.UserType;

                switch (setting.UserType)
                {
                    // SpecifiedUser entries are not compared with the user here; they pass unless
                    // mapping further was switched off. Kinds with no case below pass as well.
                    case DriveMappingSettingUser.SpecifiedUser:
                        if (bContinueMapFurther == false)
                            continue;
                        break;
                    case DriveMappingSettingUser.SubGroup:
                    case DriveMappingSettingUser.History:
                    case DriveMappingSettingUser.OnPremiseADUsername:
                        // For History and OnPremiseADUsername, the configured Username is only
                        // checked for being empty; the match itself uses the customer's Username
                        // or EmailAddr.
                        string currUsernameStr = uname;
                        if (setting.UserType == DriveMappingSettingUser.SubGroup)
                            currUsernameStr = WebDAVSystem.Instance.CurrentCustomer.SubGroupNameBelongsTo;

                        if (string.IsNullOrEmpty(currUsernameStr))
                            continue;

                        bool bMatched = false;
                        // Comparisons ignore case; a null or empty User list never matches, so the
                        // entry is skipped.
                        for (int k = 0; setting.User != null && k < setting.User.Length; k++)
                        {
                            if (setting.UserType == DriveMappingSettingUser.SubGroup)
                            {
                                LogUtil.LogInfo("Parse Cloud WebDAVSettings for subgroup:" + currUsernameStr + ", " + setting.User[k]);
                                if (string.Compare(currUsernameStr, setting.User[k], true) != 0)
                                    continue;
                                else
                                {
                                    bMatched = true;
                                    break;
                                }
                            }
                            else
                            {
                                LogUtil.LogInfo("Parse Cloud WebDAVSettings for user:" + currUsernameStr + ", " + setting.User[k]);
                                if (string.Compare(WebDAVSystem.Instance.CurrentCustomer.Username, setting.User[k], true) == 0 || string.Compare(WebDAVSystem.Instance.CurrentCustomer.EmailAddr, setting.User[k], true) == 0)
                                {
                                    bMatched = true;
                                    break;
                                }
                            }
                        }

                        if (!bMatched)
                            continue;

                        if (!setting.ContinueMapDefaultDrives)
                            bContinueMapFurther = false;

                        break;

                }
                // Paths compare case-insensitively. An existing SpecifiedUser entry for the same
                // path is replaced by the new one, while any other kind keeps its place and the
                // new entry is dropped; for example, SubGroup on \\srv\team followed by
                // SpecifiedUser on \\SRV\team keeps only the SubGroup entry.
                var existingDrives = new List<WebDAVSettings>();
                bool bExist = false;
                foreach (var v in DefaultPathsToMap)
                {
                    if (v == null)
                        continue;
                    if (string.Compare(v.RemotePath, setting.RemotePath, true) == 0)
                    {
                        if (v.UserType == DriveMappingSettingUser.SpecifiedUser)
                        {
                            LogUtil.LogInfo(string.Format("Try to map drive: overwrite existing drive, exist same drive:{0}, {1}, will be removed.", v.Drive_Letter, v.RemotePath));
                            existingDrives.Add(v);
                        }
                        else
                        {
                            LogUtil.LogInfo(string.Format("Try to map drive: ignored, exist same drive:{0}, {1}", v.Drive_Letter, v.RemotePath));
                            bExist = true;
                            break;
                        }
                    }
                }
                if (bExist)
                    continue;
                
                // Removal happens after the scan because changing DefaultPathsToMap inside its own
                // foreach would throw.
                foreach(var eD in existingDrives)
                {
                    DefaultPathsToMap.Remove(eD);
                }

                DefaultPathsToMap.Add(setting);
            }
        }

        /// <summary>
        /// Splits the block's path list on '|' into pieces of the form path:letter:name and adds
        /// one entry per usable piece to AllPathsToMap, copying the block's user fields; an empty
        /// list adds nothing.
        /// </summary>
        private void ParsePath()
        {
            if (String.IsNullOrEmpty(currWebDAVSetting.pathsToMap))
                return;
            
            char drive;
            String path;
            String driveName;

            String[] pieces = currWebDAVSetting.pathsToMap.Trim().Split('|');
            foreach (String piece in pieces)
            {
                // ':' is the field separator, so a path holding a colon is cut there;
                // '\\srv\home\$USERNAME$:H:Home' gives path '\\srv\home\$USERNAME$', letter 'H'
                // and name 'Home'.
                String[] items = piece.Split(':');
                if (items == null || items.Length == 0)
                    continue;

                path = items[0];  
                
                // Pieces with no backslash anywhere are skipped.
                if (false == piece.Contains("\\"))
                    continue;

                // A space marks that no letter was given; only the first character of the second
                // field is used.
                drive = ' ';
                if (items.Length >= 2 && items[1].Length > 0)
                    drive = items[1][0];
                driveName = "";
                if (items.Length >= 3)
                    driveName = items[2];
                if (WebDAVSystem.Instance.CurrentCustomer != null
                    && WebDAVSystem.Instance.CurrentCustomer != null)
                {
                    // $USERNAME$ and $EMAIL$ are filled in only when a customer is known.
                    path = path.Replace("$USERNAME$", WebDAVSystem.Instance.CurrentCustomer.Username);
                    path = path.Replace("$EMAIL$", WebDAVSystem.Instance.CurrentCustomer.EmailAddr);
                }

                // A letter is kept only if it is still in the pool, which holds uppercase letters,
                // so 'h' or a letter already handed out gets a new one. A kept letter stays in the
                // pool; only automatically chosen ones are removed.
                if (drive == ' ' || !dHashset.Contains(drive))
                {
                    // With letters used up, digits are handed out the same way; when both pools
                    // are empty, the error event fires and the rest of this block's pieces are
                    // dropped.
                    if (dHashset.Count == 0)
                    {
                        if (tempdHashset.Count == 0)
                        {
                            String errmsg = ResManager.GetResString("NoAvaliableLetterWarnMsg");
                            if (ParsePathErrDelegate != null)
                            {
                                ParsePathErrDelegate.Invoke(errmsg, null);
                            }
                            return;
                        }
                        else
                        {
                            if(!tempdHashset.Contains(drive))
                                drive = tempdHashset.First();
                            tempdHashset.Remove(drive);
                        }
                    }
                    else
                    {
                        drive = dHashset.First();
                        dHashset.Remove(drive);
                    }
                }
                AllPathsToMap.Add(new WebDAVSettings
                {
                    Drive_Letter = drive,
                    RemotePath = path.Trim(),
                    DriveName = driveName,
                    MapDefaultDrivesAutomatically = currWebDAVSetting.MapDefaultDrivesAutomatically,
                    User = currWebDAVSetting.User,
                    UserType = currWebDAVSetting.UserType,
                    ContinueMapDefaultDrives = currWebDAVSetting.ContinueMapDefaultDrives
                });
                // The outer flag only ever turns on: one block with true is enough.
                if (currWebDAVSetting.MapDefaultDrivesAutomatically == true)
                    MapDefaultDrivesAutomatically = currWebDAVSetting.MapDefaultDrivesAutomatically;
            }
        }

        /// <summary>
        /// Records one key/value pair in the current block and starts a new block if none is open,
        /// so even an unknown key opens one. Keys ignore case, and later keys in a block overwrite
        /// earlier ones.
        /// </summary>
        private void PushParsingResult(String key, String value)
        {
            if (stage == ParsingStage.NotStart || stage == ParsingStage.Ended)
            {
                currWebDAVSetting = new WebDAVSettings();
                stage = ParsingStage.Parsing;
            }
            string keystr = key.ToLower();
            switch (keystr)
            {
                case "userpathstomap":
                case "defaultpathstomap":
                    currWebDAVSetting.pathsToMap = value;
                    break;
                // Anything other than 'true' in any case, including an empty value, means false.
                case "mapuserdrivesautomatically":
                case "mapdefaultdrivesautomatically":
                    currWebDAVSetting.MapDefaultDrivesAutomatically = value.Trim().ToLower() == "true";
                    break;
                case "continuemapdefaultdrives":
                    currWebDAVSetting.ContinueMapDefaultDrives = value.Trim().ToLower() == "true";
                    break;
                case "username":
                    // The value is a comma-separated list of names.
                    currWebDAVSetting.User = StringUtil.StrToStrArray(value, ',');
                    currWebDAVSetting.UserType = DriveMappingSettingUser.SpecifiedUser;
                    break;
                case "subgroupname":
                    currWebDAVSetting.User = StringUtil.StrToStrArray(value, ',');
                    currWebDAVSetting.UserType = DriveMappingSettingUser.SubGroup;
                    break;
                case "myhistory":
                    currWebDAVSetting.User = StringUtil.StrToStrArray(value, ',');
                    currWebDAVSetting.UserType = DriveMappingSettingUser.History;
                    break;
                default:
                    break;
            }
        }
        #endregion
    }

    /// <summary>
    /// Tracks whether a block is open, so Parse knows when to flush it through ParsePath.
    /// </summary>
    enum ParsingStage
    {
        NotStart,
        Parsing,
        Ended
    }

    public enum DriveMappingSettingUser
    {
        // Kinds named by App, WebDAVSettingsConfigHelper and the mapping window; the default kinds
        // sort below SpecifiedUser and ExtraDrive above the rest.
        Public = -5,
        Backup = -4,
        Default = -3,
        AllUser = -2,
        Normal = -1,
        /// <summary>
        /// Value 0 is also the default, so a block with no username, subgroupname or myhistory key
        /// counts as SpecifiedUser.
        /// </summary>
        SpecifiedUser,
        SubGroup,
        History,
        OnPremiseADUsername,
        LoginAdmin,
        ExtraDrive,
    }
}
