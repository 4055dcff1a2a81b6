/*
 * Wraps one property-list file as an in-memory dictionary of string values. The constructor loads
 * the file or creates it empty, and edits and additions change only memory until SaveFile writes
 * the whole dictionary back. Lookups match keys case-insensitively by their description, and every
 * read or edit does nothing when the file is gone from disk.
 */
using System;
using Foundation;
using System.IO;

namespace MacWebDAVProxy.TransferList
{
	public class ManagePlistFile
	{
		string filePath;
		NSMutableDictionary dictInfo;

		public ManagePlistFile(string path)
		{
			filePath = path;
			dictInfo = new NSMutableDictionary();
			if (!IsFileExist())
			{
				// A missing file is created right away so the existence checks in the other
				// methods pass.
				dictInfo.WriteToFile(path, true);
			}
			else
			{
				dictInfo = new NSMutableDictionary(NSDictionary.FromFile(path));
			}
		}

		public bool IsFileExist()
		{
			if (File.Exists(filePath))
			{
				return true;
			}
			return false;
		}

		public void SaveFile()
		{
			dictInfo.WriteToFile(filePath, true);
		}

		#region Operate value

		public bool EditValue(string key, string value)
		{
			if (IsFileExist())
			{
				foreach (NSObject objKey in dictInfo.Keys)
				{
					string strKey = objKey.Description;
					Console.WriteLine("keyValue:" + strKey);
					if (strKey.Equals(key, StringComparison.OrdinalIgnoreCase))
					{
						// Stores under the key's existing spelling; an unknown key is not added
						// and yields false.
						dictInfo.SetValueForKey(new NSString(value), new NSString(strKey));
						return true;
					}
				}
			}
			return false;
		}

		public void AddValue(string key, string value)
		{
			if (IsFileExist())
			{
				dictInfo.Add(new NSString(key), new NSString(value));
			}
		}

		public string GetValue(string key)
		{
			// Stays "" when the key or the file is missing.
			string value = "";
			if (IsFileExist())
			{
				foreach (NSObject objKey in dictInfo.Keys)
				{
					string strKey = objKey.Description;
					if (strKey.Equals(key, StringComparison.OrdinalIgnoreCase))
					{
						NSObject data = dictInfo.ObjectForKey(objKey);
						value = data.DebugDescription;
						break;
					}
				}
			}
			return value;
		}

		public bool IsKeyExist(string key)
		{
			if (IsFileExist())
			{
				foreach (NSObject objKey in dictInfo.Keys)
				{
					string strKey = objKey.Description;
					if (strKey.Equals(key, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}
			return false;
		}

		#endregion

	}
}
