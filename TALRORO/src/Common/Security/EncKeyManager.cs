using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;

namespace TALRORO.Common.Encryption
{
    /// <summary>
    /// The desktop user's encryption keys: the main key and keys verified earlier (history). Kept
    /// in EncKeys.dat under the user's application data, protected for the current user
    /// (first line main key, then the history keys).
    /// </summary>
    public class EncKeyManager : Singleton<EncKeyManager>
    {
        private EncKeys keys;
        private string filePath;

        protected override void Initilize()
        {
            keys = new EncKeys();
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WellaNo", "EncKeys.dat");
            try
            {
                if (!File.Exists(filePath))
                    return;
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(filePath), null, DataProtectionScope.CurrentUser);
                string[] lines = Encoding.UTF8.GetString(data).Split('\n');
                keys.AddKey(new EncKey() { key = lines[0], KeyType = EncKeyType.MainEncKey });
                foreach (string line in lines.Skip(1))
                    keys.AddKey(new EncKey() { key = line, KeyType = EncKeyType.History });
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        public string GetMainKey()
        {
            return keys.MainKey;
        }

        public void SetMainKey(string key)
        {
            keys.MainKey = key;
            Save();
        }

        /// <summary>
        /// True when key is the main key, or when there is no main key yet.
        /// </summary>
        public bool CheckIfIsMainKey(string key)
        {
            return string.IsNullOrEmpty(keys.MainKey) || keys.MainKey == key;
        }

        public void SaveHistoryKey(string key)
        {
            if (keys.HistoryKeys.Contains(key))
                return;
            keys.AddKey(new EncKey() { key = key, KeyType = EncKeyType.History });
            Save();
        }

        private void Save()
        {
            try
            {
                List<string> lines = new List<string>() { keys.MainKey };
                lines.AddRange(keys.HistoryKeys);
                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(string.Join("\n", lines)), null, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllBytes(filePath, data);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }
    }
}
