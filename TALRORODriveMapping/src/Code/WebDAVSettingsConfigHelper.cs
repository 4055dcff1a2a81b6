/*
 * Keeps drive-mapping settings in a string dictionary that mirrors an INI-style file in the user's
 * roaming application data folder, and keeps the two in step in both directions. Initilize
 * resolves the file path, loads the file once and then watches that one file, so an outside
 * change, creation or rename reloads it. SetValue updates the dictionary and rewrites the whole
 * file; the watcher is switched off during that write so the write does not trigger a reload of
 * itself. ReadConfig and SaveConfig share one static lock, so a reload from a watcher thread
 * cannot interleave with a save.
 */
using System;
using System.IO;

using System.Windows;
using System.Collections.Generic;
using System.Linq;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    public class WebDAVSettingsConfigHelper : Singleton<WebDAVSettingsConfigHelper>
    {
        /// <summary>
        /// Keys used with GetValue and SetValue. SaveConfig writes six of them in a fixed order;
        /// USERNAME is not among them, so a value set under it stays in memory only.
        /// </summary>
        public const string DEFAULTPATHSTOMAP = "DefaultPathsToMap";
        public const string MAPDEFAULTDRIVESAUTOMATICALLY = "MapDefaultDrivesAutomatically";
        public const string USERNAME = "Username";
        public const string HISTORY = "MyHistory";
        public const string USERPATHSTOMAP = "UserPathsToMap";
        public const string MAPUSERDRIVESAUTOMATICALLY = "MapUserDrivesAutomatically";
        public const string CONTINUEMAPDEFAULTDRIVES = "ContinueMapDefaultDrives";

        /// <summary>
        /// Full path of the settings file; set in Initilize and needed before ReadConfig or
        /// SaveConfig can run.
        /// </summary>
        private string path;
        /// <summary>
        /// Static, so it serializes file access across every instance, including watcher callbacks
        /// that arrive on thread-pool threads.
        /// </summary>
        private static object m_Locker = new object();
        private WebDAVSettingsDic WebDAVSettingsData = new WebDAVSettingsDic();
        /// <summary>
        /// Watches only the settings file; SaveConfig turns EnableRaisingEvents off and back on
        /// around its own write.
        /// </summary>
        private FileSystemWatcher fs;


        protected override void Initilize()
        {
            // Order matters here: ReadConfig needs path, and the watcher is attached only after
            // the first load has filled the dictionary.
            Tuple<string, string, string> pathData = InitPath();
            path = pathData.Item1;
            ReadConfig();
            // Item2 is the folder and Item3 the file name, used as the filter so changes to other
            // files in the folder are ignored.
            fs = new FileSystemWatcher(pathData.Item2, pathData.Item3);
            fs.EnableRaisingEvents = true;
            fs.Changed += Fs_Changed;
            fs.Created += Fs_Changed;
            fs.Renamed += Fs_Changed;
            fs.Deleted += (sender, e) => { };
        }

        /// <summary>
        /// Creates the WellaNo\WebDAV folder chain under roaming application data if it is missing,
        /// and returns (full file path, folder, file name). It is static, so it can be called
        /// without the singleton instance.
        /// </summary>
        public static Tuple<string, string, string> InitPath()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WellaNo");
            if (!Directory.Exists(root))
            {
                Directory.CreateDirectory(root);
            }
            root = Path.Combine(root, "WebDAV");
            if (!Directory.Exists(root))
            {
                Directory.CreateDirectory(root);
            }
            string fileName = "WebDAVSettings.ini";
            return new Tuple<string, string, string>(Path.Combine(root, fileName), root, fileName);
        }


        /// <summary>
        /// Changed, Created and Renamed all reach this handler, so a recreated or renamed-in file
        /// is reloaded the same way as an edit; read errors are logged inside ReadConfig rather
        /// than thrown.
        /// </summary>
        private void Fs_Changed(object sender, FileSystemEventArgs e)
        {
            ReadConfig();
        }

        /// <summary>
        /// Goes through WebDAVSettingsDic's getter, so an unknown key returns an empty string and
        /// is added to the dictionary with that value instead of throwing.
        /// </summary>
        public string GetValue(string key)
        {
            return WebDAVSettingsData[key];
        }

        /// <summary>
        /// Each call rewrites the whole file, so setting several keys writes it several times.
        /// </summary>
        public void SetValue(string key, string value)
        {
            WebDAVSettingsData[key] = value;
            SaveConfig();
        }

        private void SaveConfig()
        {
            lock (m_Locker)
            {
                fs.EnableRaisingEvents = false;
                try
                {
                    // An empty value is written as a default: empty for the path lists and
                    // history, "False" for the two auto-map flags and "True" for
                    // ContinueMapDefaultDrives. Reading these six keys through the indexer also
                    // adds any that are missing.
                    var defaultPathsToMap = WebDAVSettingsData[DEFAULTPATHSTOMAP] != "" ? WebDAVSettingsData[DEFAULTPATHSTOMAP] : "";
                    var mapDefaultDrivesAutomatically = WebDAVSettingsData[MAPDEFAULTDRIVESAUTOMATICALLY] != "" ? WebDAVSettingsData[MAPDEFAULTDRIVESAUTOMATICALLY] : "False";
                    var myHistory = WebDAVSettingsData[HISTORY] != "" ? WebDAVSettingsData[HISTORY] : "";
                    var userPathsToMap = WebDAVSettingsData[USERPATHSTOMAP] != "" ? WebDAVSettingsData[USERPATHSTOMAP] : "";
                    var mapUserDrivesAutomatically = WebDAVSettingsData[MAPUSERDRIVESAUTOMATICALLY] != "" ? WebDAVSettingsData[MAPUSERDRIVESAUTOMATICALLY] : "False";
                    var continueMapDefaultDrives = WebDAVSettingsData[CONTINUEMAPDEFAULTDRIVES] != "" ? WebDAVSettingsData[CONTINUEMAPDEFAULTDRIVES] : "True";
                    // StreamWriter(path) creates or truncates the file; each line has the form
                    // "Key = value", with a blank line after the two default-drive entries.
                    StreamWriter writer = new StreamWriter(path);
                    writer.WriteLine("{0} = {1}", DEFAULTPATHSTOMAP, defaultPathsToMap);
                    writer.WriteLine("{0} = {1}", MAPDEFAULTDRIVESAUTOMATICALLY, mapDefaultDrivesAutomatically);
                    writer.WriteLine("");
                    writer.WriteLine("{0} = {1}", HISTORY, myHistory);
                    writer.WriteLine("{0} = {1}", USERPATHSTOMAP, userPathsToMap);
                    writer.WriteLine("{0} = {1}", MAPUSERDRIVESAUTOMATICALLY, mapUserDrivesAutomatically);
                    writer.WriteLine("{0} = {1}", CONTINUEMAPDEFAULTDRIVES, continueMapDefaultDrives);
                    writer.Close();
                }
                catch (Exception e)
                {
                    LogUtil.LogError(e);
                    WriteLogTmp(e.Message + " " + e.StackTrace + " SaveConfig");
                    // A failed write is logged and shown in a message box; the dictionary keeps
                    // the new value even though the file was not written.
                    MessageBox.Show(e.Message);
                }
                WriteLogTmp(path + " SaveConfig");
                // This sits after the catch, so the watcher resumes whether the write succeeded or
                // not.
                fs.EnableRaisingEvents = true;
            }
        }

        private void WriteLogTmp(string err)
        {
        }


        private void ReadConfig()
        {
            // Rebuilds the six stored keys from the file. A missing or empty file leaves the
            // dictionary as it was; otherwise all six are overwritten.
            lock (m_Locker)
            {
                if (File.Exists(path))
                {
                    try
                    {
                        // FileShare.ReadWrite lets the file be read while another handle has it
                        // open for writing. This local fs hides the watcher field of the same
                        // name.
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // Returning here skips the dictionary update; the lock is still
                            // released on the way out.
                            if (fs.Length == 0)
                                return;


                            var defaultPathsToMap = "";
                            var mapDefaultDrivesAutomatically = "false";
                            var myHistory = "";
                            var userPathsToMap = "";
                            var mapUserDrivesAutomatically = "";
                            var continueMapDefaultDrives = "";

                            StreamReader reader = new StreamReader(fs);
                            var data = reader.ReadToEnd();
                            reader.Close();
                            WebDAVSettings settings = new WebDAVSettings();
                            // Parse turns the text into DefaultPathsToMap entries, each tagged
                            // with a UserType that picks a branch of the switch below.
                            settings.Parse(data);

                            foreach (var item in settings.DefaultPathsToMap)
                            {
                                switch (item.UserType)
                                {
                                    case DriveMappingSettingUser.Default:
                                    case DriveMappingSettingUser.Backup:
                                    case DriveMappingSettingUser.Public:
                                        if (!string.IsNullOrEmpty(defaultPathsToMap))
                                        {
                                            defaultPathsToMap += "|";
                                        }
                                        // Entries are joined as RemotePath:Drive_Letter:DriveName
                                        // with '|' between them, e.g. two entries give
                                        // "r1:X:A|r2:Y:B". Each Default, Backup or Public entry
                                        // overwrites the auto-map flag, so the last one wins.
                                        defaultPathsToMap += $"{item.RemotePath}:{item.Drive_Letter}:{item.DriveName}";
                                        mapDefaultDrivesAutomatically = item.MapDefaultDrivesAutomatically.ToString();
                                        break;
                                    case DriveMappingSettingUser.History:
                                        // With one user the name is added only while myHistory is
                                        // still empty; with several, every name gets a trailing
                                        // comma, so ["a","b"] becomes "a,b,". The results of
                                        // successive History entries are concatenated.
                                        for (int i = 0; i < item.User.Count(); i++)
                                        {
                                            if (item.User.Count() == 1)
                                            {
                                                if (string.IsNullOrEmpty(myHistory))
                                                {
                                                    myHistory += item.User[i];
                                                }
                                            }
                                            else
                                            {
                                                myHistory += item.User[i] + ",";
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(userPathsToMap))
                                        {
                                            userPathsToMap += "|";
                                        }
                                        // History entries are joined into the user path list the
                                        // same way default entries are joined above.
                                        userPathsToMap += $"{item.RemotePath}:{item.Drive_Letter}:{item.DriveName}";
                                        // History entries take the user auto-map flag and
                                        // ContinueMapDefaultDrives from the file; SaveConfig writes
                                        // "False" and "True" for a missing value.
                                        var stored = new AppConfig();
                                        stored.SetAppConfigFile(path, false);
                                        stored.ReadConfigNoLockNoThrow();
                                        mapUserDrivesAutomatically = stored.GetValue(MAPUSERDRIVESAUTOMATICALLY);

                                        continueMapDefaultDrives = stored.GetValue(CONTINUEMAPDEFAULTDRIVES);
                                        break;
                                    default:
                                        break;
                                }
                            }

                            // All six keys are replaced together, and only after the whole parse
                            // has succeeded; an exception above leaves the previous values in
                            // place.
                            WebDAVSettingsData[DEFAULTPATHSTOMAP] = defaultPathsToMap;
                            WebDAVSettingsData[MAPDEFAULTDRIVESAUTOMATICALLY] = mapDefaultDrivesAutomatically;
                            WebDAVSettingsData[HISTORY] = myHistory;
                            WebDAVSettingsData[USERPATHSTOMAP] = userPathsToMap;
                            WebDAVSettingsData[MAPUSERDRIVESAUTOMATICALLY] = mapUserDrivesAutomatically;
                            WebDAVSettingsData[CONTINUEMAPDEFAULTDRIVES] = continueMapDefaultDrives;
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.LogError(e);
                        WriteLogTmp(e.Message + " " + e.StackTrace + " Reading");
                    }
                }
                WriteLogTmp(path + " Reading");
            }
        }



    }

    /// <summary>
    /// String map that does not throw on a missing key: reading one stores and returns an empty
    /// string, and writing one adds it or replaces it.
    /// </summary>
    class WebDAVSettingsDic
    {
        Dictionary<string, string> container = new Dictionary<string, string>();
        public string this[string key]
        {
            get
            {
                string rtn = "";
                if (container.ContainsKey(key))
                {
                    rtn = container[key];
                    return rtn;
                }
                else
                {
                    container.Add(key, rtn);
                    return rtn;
                }
            }
            set
            {
                if (container.ContainsKey(key))
                {
                    container[key] = value;
                    return;
                }
                else
                {
                    container.Add(key, value);
                }
            }
        }
    }
}
