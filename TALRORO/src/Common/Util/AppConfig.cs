using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Key/value settings in an INI-style text file: "key=value" lines; blank lines, "[section]"
    /// lines and lines starting with ';' or '#' are skipped. Keys are case-insensitive; a
    /// missing key reads as "".
    /// </summary>
    public class AppConfig
    {
        private string configFile;
        private bool createIfMissing;
        private readonly object m_locker = new object();
        private Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string ConfigFile
        {
            get { return configFile; }
        }

        /// <summary>
        /// Points at the file; with createIfMissing the first SaveConfig creates the folder too.
        /// </summary>
        public void SetAppConfigFile(string path, bool createIfMissing)
        {
            configFile = path;
            this.createIfMissing = createIfMissing;
        }

        /// <summary>
        /// Reads the file, keeping other writers out while it reads. IO errors are thrown; a
        /// missing file gives no values.
        /// </summary>
        public void ReadConfig()
        {
            Read(FileShare.Read);
        }

        /// <summary>
        /// Reads while others may keep writing; any error leaves the earlier values.
        /// </summary>
        public void ReadConfigNoLockNoThrow()
        {
            try
            {
                Read(FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception)
            {
            }
        }

        private void Read(FileShare share)
        {
            Dictionary<string, string> newValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
            {
                using (FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, share))
                using (StreamReader reader = new StreamReader(fs, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[')
                            continue;
                        int pos = line.IndexOf('=');
                        if (pos <= 0)
                            continue;
                        newValues[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                    }
                }
            }
            lock (m_locker)
            {
                values = newValues;
            }
        }

        public string GetValue(string key)
        {
            string value;
            lock (m_locker)
            {
                if (key != null && values.TryGetValue(key, out value))
                    return value;
            }
            return "";
        }

        /// <summary>
        /// Changes the value in memory only; SaveConfig writes it.
        /// </summary>
        public void SetValue(string key, string value)
        {
            lock (m_locker)
            {
                values[key] = value ?? "";
            }
        }

        /// <summary>
        /// Rewrites the whole file, one "key=value" line per setting. Line breaks inside a value
        /// become spaces.
        /// </summary>
        public void SaveConfig()
        {
            StringBuilder sb = new StringBuilder();
            lock (m_locker)
            {
                foreach (KeyValuePair<string, string> pair in values)
                {
                    sb.Append(pair.Key).Append('=').Append(pair.Value.Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
                }
            }
            string folder = Path.GetDirectoryName(configFile);
            if (createIfMissing && !string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            using (FileStream fs = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                byte[] data = new UTF8Encoding(false).GetBytes(sb.ToString());
                fs.Write(data, 0, data.Length);
            }
        }
    }
}
