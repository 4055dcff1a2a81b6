/*
 * Every public method clears strRegError first and then wraps its one registry operation in a
 * try/catch, so the field describes only the most recent call on this instance. The Get/Set pairs
 * for strings, DWORDs and binary data all go through the private GetValue and SetValue, and differ
 * only in how they convert the value. The hive is passed in by the caller, and only the sub keys
 * opened here are disposed. Callers that need to know about a failure read strRegError right after
 * the call, before they make another one.
 */
using System;
using Microsoft.Win32;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Reads and writes values under a registry hive. Readers return null (or 0) when the key or
    /// value is missing; writers create missing keys. The last failure's message is kept in
    /// strRegError (null after a successful call).
    /// </summary>
    public class RegistryHelper
    {
        /// <summary>
        /// Shared by all methods of this instance, so the next call overwrites it.
        /// </summary>
        public string strRegError;

        private object GetValue(RegistryKey hive, string subKey, string name)
        {
            strRegError = null;
            try
            {
                // Opened read-only; a missing sub key gives null here instead of an exception.
                using (RegistryKey key = hive.OpenSubKey(subKey, false))
                {
                    // A null name reads the key's default value; a missing value also gives null.
                    return key == null ? null : key.GetValue(name);
                }
            }
            catch (Exception ex)
            {
                strRegError = ex.Message;
                return null;
            }
        }

        private void SetValue(RegistryKey hive, string subKey, string name, object value, RegistryValueKind kind)
        {
            strRegError = null;
            try
            {
                // Opens the key for writing, creating every missing level of the path.
                using (RegistryKey key = hive.CreateSubKey(subKey))
                {
                    key.SetValue(name, value, kind);
                }
            }
            catch (Exception ex)
            {
                strRegError = ex.Message;
            }
        }

        /// <summary>
        /// String form of the value; name null or omitted reads the key's default value.
        /// </summary>
        public string GetStringValue(RegistryKey hive, string subKey, string name = null)
        {
            object value = GetValue(hive, subKey, name);
            // A DWORD value comes back as its decimal text, e.g. 2 gives "2".
            return value == null ? null : value.ToString();
        }

        public void SetStringValue(RegistryKey hive, string subKey, string name, string value)
        {
            SetValue(hive, subKey, name, value, RegistryValueKind.String);
        }

        public uint GetDWORDValue(RegistryKey hive, string subKey, string name)
        {
            object value = GetValue(hive, subKey, name);
            // The DWORD is read as an int, and the unchecked cast keeps its bits, so -1 becomes
            // 4294967295.
            return value == null ? 0 : unchecked((uint)Convert.ToInt32(value));
        }

        public void SetDWORDValue(RegistryKey hive, string subKey, string name, int value)
        {
            SetValue(hive, subKey, name, value, RegistryValueKind.DWord);
        }

        public byte[] GetBinaryValue(RegistryKey hive, string subKey, string name)
        {
            // A value of another type, such as a string, gives null here, the same as a missing
            // value.
            return GetValue(hive, subKey, name) as byte[];
        }

        public void SetBinaryValue(RegistryKey hive, string subKey, string name, byte[] value)
        {
            SetValue(hive, subKey, name, value, RegistryValueKind.Binary);
        }

        /// <summary>
        /// Names of the sub keys; empty when the key is missing.
        /// </summary>
        public string[] GetSubEntries(RegistryKey hive, string subKey)
        {
            strRegError = null;
            try
            {
                using (RegistryKey key = hive.OpenSubKey(subKey, false))
                {
                    return key == null ? new string[0] : key.GetSubKeyNames();
                }
            }
            catch (Exception ex)
            {
                strRegError = ex.Message;
                return new string[0];
            }
        }

        /// <summary>
        /// Names of the values; empty when the key is missing.
        /// </summary>
        public string[] GetValueNames(RegistryKey hive, string subKey)
        {
            strRegError = null;
            try
            {
                using (RegistryKey key = hive.OpenSubKey(subKey, false))
                {
                    return key == null ? new string[0] : key.GetValueNames();
                }
            }
            catch (Exception ex)
            {
                strRegError = ex.Message;
                return new string[0];
            }
        }

        public void CreateSubKey(RegistryKey hive, string subKey)
        {
            strRegError = null;
            try
            {
                // CreateSubKey returns an open key; closing it at once releases the handle, since
                // only the key's existence is wanted.
                hive.CreateSubKey(subKey).Close();
            }
            catch (Exception ex)
            {
                strRegError = ex.Message;
            }
        }

        public void DeleteSubKeyTree(RegistryKey hive, string subKey)
        {
            strRegError = null;
            try
            {
                // With false, a missing sub key is not an error, so strRegError stays null.
                hive.DeleteSubKeyTree(subKey, false);
            }
            catch (Exception ex)
            {
                strRegError = ex.Message;
            }
        }
    }
}
