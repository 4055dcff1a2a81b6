/*
 * Keeps a property-list file's top-level dictionary in memory, creating the file empty when absent
 * and loading it otherwise. Reads and edits touch only the in-memory dictionary and match keys
 * case-insensitively by their description text. Nothing reaches disk until SaveFile writes the
 * whole dictionary back. Every query and edit first checks that the file still exists, and does
 * nothing, returning false or an empty string, when it does not.
 */
using System;
using System.IO;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
	public class ManagePlistFile
	{
		#region [管理信息字段]
		private string filePath;              //文件名
		private NSMutableDictionary dictInfo; //存放字典
		#endregion

		/// <summary>
		/// 读取已存在的Plist文件数据，或创建配置文件实例
		/// </summary>
		/// <param name="path">文件路径</param>
		public ManagePlistFile(string path)
		{
			filePath = path;
			dictInfo = new NSMutableDictionary();
			if (!IsFileExist())//文件不存在,创建新文件
			{
				// Writing the empty dictionary at once makes later IsFileExist checks pass, so
				// edits made before the first SaveFile are not ignored.
				dictInfo.WriteToFile(path, true);
			}else//文件存在
			{
				dictInfo = NSMutableDictionary.FromFile(path);
			}
		}

		/// <summary>
		/// 判断文件是否存在
		/// </summary>
		/// <returns></returns>
		public bool IsFileExist()
		{
			if (File.Exists(filePath))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// 保存PList文件
		/// </summary>
		public void SaveFile()
		{
			dictInfo.WriteToFile(filePath, true);
		}

		/// <summary>
		/// 修改plist文件数据
		/// </summary>
		/// <param name="key">key</param>
		/// <param name="value">value</param>
		/// <returns></returns>
		public bool EditValue(string key, string value)
		{
			if (IsFileExist())
			{
				NSObject[] dictKeys = dictInfo.Keys;                                                             //获取字典中所有键
				foreach (var dictKey in dictKeys)
				{
					string keyValue = dictKey.Description;
					Console.WriteLine("keyValue:" + keyValue);
					// Case is ignored, so "Key" and "KEY" match the same entry; only the first
					// match changes, and a missing key is never created here, which is left to
					// AddValue.
					if (keyValue.Equals(key, StringComparison.OrdinalIgnoreCase))                         //如果存在该key的话
					{
						// The stored key's own spelling is reused, so the entry keeps its original
						// case.
						dictInfo.SetValueForKey(new NSString(value), new NSString(keyValue));         //则修改其值
						return true;
					}
				}
			}
			
			return false;
		}

		/// <summary>
		/// 在plist文件中增加字段
		/// </summary>
		/// <param name="key">key</param>
		/// <param name="value">value</param>
		public void AddValue(string key, string value)
		{
			if (IsFileExist())
			{
				dictInfo.Add(new NSString(key), new NSString(value));                                       //直接赋值
			}
		}

		/// <summary>
		/// 获取指定key的Value
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public string GetValue(string key)
		{
			string value = "";
			if (IsFileExist())
			{
				NSObject[] dictKeys = dictInfo.Keys;
				foreach (var dictKey in dictKeys)
				{
					string keyValue = dictKey.Description;
					if (keyValue.Equals(key, StringComparison.OrdinalIgnoreCase))                                            //如果匹配到了关键字，则获取其值
					{
						var valueObject = dictInfo.ObjectForKey(dictKey);
						// The value comes back as the object's debug description text; an
						// unmatched key returns the empty string set above.
						value = valueObject.DebugDescription;
						break;
					}
				}
			}
			return value;
		}

		/// <summary>
		/// 判断指定的key是否存在
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public bool IsKeyExist(string key)
		{
			if (IsFileExist())
			{
				NSObject[] dictKeys = dictInfo.Keys;
				foreach (var dictKey in dictKeys)
				{
					string keyValue = dictKey.Description;
					if (keyValue.Equals(key, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}
			return false;
		}
	}
}
