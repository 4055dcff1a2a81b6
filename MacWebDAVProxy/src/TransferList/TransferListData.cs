/*
 * Holds the in-memory list of transfer entries, newest first, and tells subscribers about each
 * change. AddItem merges or inserts under a lock on storeItems, optionally queues the entry in
 * updateItems for the UI to read and clear, then raises the data and progress events after that
 * lock is released. FilterTransmissionInfo is a separate pre-check that reports whether an
 * incoming entry should be dropped as hidden, temporary or a repeat. Whether the progress view is
 * shown persists in a plist in the cache directory; the postpone window lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataContract.Command;
using TALRORO.Common.Util;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
	public class TransferListData
	{
		private List<TransferItem> storeItems;  //存储下载到本地的所有项的信息
		private List<TransferItem> updateItems; //将发生改变的项放入其中，供progressCell更改界面UI
		private int maxItemsCount;              //需要存储的最大项数
		private bool bSupportUpdate;            //控制是否需要将发生改变的项放入updateItems中

		public delegate void UpdateDataHandle(TransferItem item, bool bOnlyUpdate);   //需要用到C#中的event类型进行订阅，该类型存在的意义是实现观察者模式
		public event UpdateDataHandle updateDataHandle;                               //刷新发生改变的数据项

		public delegate void UpdateProgressHandle(TransferItem item);                 //需要用到C#中的event类型进行订阅，该类型存在的意义是实现观察者模式
		public event UpdateProgressHandle updateProgressHandle;                       //刷新打开应用buttion的进度条

		/// <summary>
		/// Each event has its own lock for subscribing, clearing and invoking; storeItems itself is
		/// the lock for both lists and the item limit.
		/// </summary>
		private readonly object updateDataHandleLock = new object();                  //updateDataHandle线程锁
		private readonly object updateProgressHandleLock = new object();              //updateProgressHandle线程锁

		private ManagePlistFile plistFile;
		private bool bShowProgressView;                                               //进度条，是否显示
		private int progressViewPostponeMinutes;                                      //允许进度条推迟显示的分钟数
		private NSDate progressViewPostponeDate;                                      //允许进度条推迟显示的日期

		private static String ShowProgressViewKey = "ShowProgressViewKey";            //进度条，是否显示，保存入配置文件的key
		public TransferListData()
		{
			maxItemsCount = 100;
			storeItems = new List<TransferItem>();
			updateItems = new List<TransferItem>();
			bSupportUpdate = false;                     //此处需要置为false，防止其他地方未能设置，而updateItems变长，引起内存飙升
			updateDataHandle = null;
			updateProgressHandle = null;
			var cachePath = WebDAVCacheDir.MacWebDAVCachePath();
			cachePath = Path.Combine(cachePath, "TransferList.plist");
			plistFile = new ManagePlistFile(cachePath);
			bShowProgressView = true;
			// "0" means hidden and any other value shown; a missing key is written as "1" and
			// saved so later EditValue calls have an entry to change.
			if (plistFile.IsKeyExist(ShowProgressViewKey))
			{
				var value = plistFile.GetValue(ShowProgressViewKey);
				if (!string.IsNullOrEmpty(value) && value.CompareTo("0") == 0)
				{
					bShowProgressView = false;
				}
			}
			else
			{
				plistFile.AddValue(ShowProgressViewKey, "1");
				plistFile.SaveFile();
			}
			progressViewPostponeMinutes = 0;
			progressViewPostponeDate = NSDate.Now;
		}

		public void AddItem(TransferItem item)
		{
			bool bFind = false;
			lock (storeItems)
			{
				// The trim runs before adding, so with a limit of 100 the list holds up to 101
				// entries after an insert; the entry removed is the oldest.
				if (storeItems.Count > maxItemsCount)//删除最后一行数据
				{
					storeItems.RemoveAt(storeItems.Count - 1);
				}
				int index = storeItems.FindIndex(checkItem => checkItem.TransferItemID == item.TransferItemID);
				if (index >= 0)
				{
					// A download whose Precentage is 404 removes every stored and queued entry
					// with its ID and raises no events.
					if(item.Action == TransferAction.Download && item.Precentage == 404)
					{
						Console.WriteLine($"--remove 404,path:{item.ObjPath}, donesize:{item.ObjDoneSize}, percent:{item.Precentage}, filesize:{item.ObjSize}, speed:{item.Speed}, leftTime:{item.TransferTime}");
						storeItems.RemoveAll(checkItem => checkItem.TransferItemID == item.TransferItemID);
						updateItems.RemoveAll(checkItem => checkItem.TransferItemID == item.TransferItemID);
						return;
					}

					// A known ID replaces the stored entry in place, keeping its position, and
					// handlers receive bOnlyUpdate false.
					storeItems[index] = item;
					Console.WriteLine($"--Downloading exit,path:{item.ObjPath}, donesize:{item.ObjDoneSize}, percent:{item.Precentage}, filesize:{item.ObjSize}, speed:{item.Speed}, leftTime:{item.TransferTime}");
				}
				else
				{
					if (item.Action == TransferAction.Download && item.Precentage == 404)
					{
						Console.WriteLine($"--skip add 404,path:{item.ObjPath}, donesize:{item.ObjDoneSize}, percent:{item.Precentage}, filesize:{item.ObjSize}, speed:{item.Speed}, leftTime:{item.TransferTime}");
						return;
					}
					// Without an ID match, a download with no message folds into a stored download
					// of the same path with no message whose time is at most 60 seconds earlier,
					// or any later time, since the difference is then negative.
					index = storeItems.FindIndex(checkItem => checkItem.ObjPath == item.ObjPath && string.IsNullOrEmpty(item.Message) && string.IsNullOrEmpty(checkItem.Message) && item.Action == TransferAction.Download && checkItem.Action == TransferAction.Download
							&& item.TransferTime.Subtract(checkItem.TransferTime).TotalSeconds <= 60);

					if (index >= 0)
					{
						var lastItem = storeItems[index];
						// The stored entry takes the new figures only when the new one reached 100
						// and it had not, or both are at 100 and the new size is not smaller; e.g.
						// stored 40% then new 100% updates it, while new 60% leaves it unchanged
						// but is still reported.
						if ((item.Precentage == 100 && lastItem.Precentage < 100) || (item.Precentage == 100 && lastItem.Precentage == 100 && item.ObjSize >= lastItem.ObjSize))
						{
							lastItem.ObjDoneSize = item.ObjDoneSize;
							lastItem.ObjSize = item.ObjSize;
							lastItem.Precentage = item.Precentage;
							lastItem.Speed = item.Speed;
							lastItem.TransferTime = item.TransferTime;
							lastItem.RemainingTime = item.RemainingTime;
							lastItem.Status = item.Status;

							storeItems[index] = lastItem;
						}
						Console.WriteLine($"--Downloading, path:{lastItem.ObjPath}, donesize:{lastItem.ObjDoneSize}, percent:{lastItem.Precentage}, filesize:{lastItem.ObjSize}, speed:{lastItem.Speed}, leftTime:{lastItem.TransferTime}");
						// The merged stored entry, not the incoming one, is queued and sent to
						// handlers with bOnlyUpdate true.
						item = lastItem;
						bFind = true;
					}
					else
					{
						Console.WriteLine($"--Downloading insert,path:{item.ObjPath}, donesize:{item.ObjDoneSize}, percent:{item.Precentage}, filesize:{item.ObjSize}, speed:{item.Speed}, leftTime:{item.TransferTime}");
						// Inserting at index 0 keeps the newest first, so trimming from the end
						// drops the oldest.
						storeItems.Insert(0, item);
					}
				}

				if (bSupportUpdate)
				{
					updateItems.Add(item);
				}
			}
			lock (updateDataHandleLock)
			{
				if (updateDataHandle != null)
				{
					updateDataHandle(item, bFind);
					Console.WriteLine("-----updateDataHandle");
				}
			}
			lock (updateProgressHandleLock)
			{
				if (updateProgressHandle != null)
				{
					updateProgressHandle(item);
					Console.WriteLine("-----updateProgressHandle");
				}
			}
		}

		public void AdjustItems(int limitCount)
		{
			lock (storeItems)
			{
				if (storeItems.Count > limitCount)
				{
					// Keeps the first limitCount entries, the newest; e.g. 120 entries with a
					// limit of 100 remove 20 starting at index 100.
					int index = limitCount;
					int count = storeItems.Count - limitCount;
					storeItems.RemoveRange(index, count);
				}
			}
		}

		public void SetUpdateHandle(UpdateDataHandle updateHandle)
		{
			lock (updateDataHandleLock)
			{
				if (updateHandle != null)
				{
					// Each non-null call adds another subscriber, so the same handler passed twice
					// runs twice; null removes all subscribers.
					updateDataHandle += updateHandle;
				}
				else
				{
					updateDataHandle = null;
				}
			}
		}

		public void SetUpdateProgressHandle(UpdateProgressHandle updateHandle)
		{
			lock (updateProgressHandleLock)
			{
				if (updateHandle != null)
				{
					updateProgressHandle += updateHandle;
				}
				else
				{
					updateProgressHandle = null;
				}
			}
		}

		public void SetSupportUpdate(bool bSupport)
		{
			bSupportUpdate = bSupport;
		}

		public List<TransferItem> GetUpdateItems()
		{
			// Returns the live list rather than a copy, so it reflects later AddItem calls, and
			// ClearAllUpdateItems empties this same instance.
			lock (storeItems)
			{
				return updateItems;
			}
		}

		public void ClearAllUpdateItems()
		{
			lock (storeItems)
			{
				updateItems.Clear();
			}
		}

		public void ClearAllStoreItems()
		{
			lock (storeItems)
			{
				storeItems.Clear();
			}
		}

		public List<TransferItem> GetStoreItems()
		{
			lock (storeItems)
			{
				return storeItems;
			}
		}

		public void SetMaxNumberCount(int count)
		{
			lock (storeItems)
			{
				// A lower limit does not trim existing entries; AddItem removes at most one per
				// call, while AdjustItems trims at once.
				maxItemsCount = count;
			}
		}

		public int GetMaxNumberCount()
		{
			lock (storeItems)
			{
				return maxItemsCount;
			}
		}

		public bool IsDisplayProgressView()
		{
			return bShowProgressView;
		}

		public bool IsPostponeProgressView()
		{
			// Zero or fewer minutes never postpone; otherwise this is true until the current time
			// passes the date set by SetProgressViewPostponeMinutes.
			if (progressViewPostponeMinutes > 0)
			{
				NSDate now = NSDate.Now;
				var passTime = now.GetSecondsSince(progressViewPostponeDate);
				if (passTime < 0)
				{
					return true;
				}
			}
			return false;
		}

		public void SetDisplayProgressView(bool bShow)
		{
			bShowProgressView = bShow;
			if (bShow)
			{
				plistFile.EditValue(ShowProgressViewKey, "1");
			}
			else
			{
				plistFile.EditValue(ShowProgressViewKey, "0");
			}
			plistFile.SaveFile();
		}

		public void SetProgressViewPostponeMinutes(int postpone)
		{
			progressViewPostponeMinutes = postpone;
			// Example: 30 minutes puts the end of the window 1800 seconds from now.
			progressViewPostponeDate = NSDate.Now.AddSeconds(postpone * 60);
		}

		/// <summary>
		/// True means drop the item: null, a name starting with a dot, a match with any stored
		/// entry by one of the three checks below, or a ".sb-" path while nothing is stored.
		/// </summary>
		public bool FilterTransmissionInfo(TransferItem item)
		{
			if (item == null)
			{
				return true;
			}
			if (FilterName(item))
			{
				return true;
			}
			lock (storeItems)
			{
				foreach (TransferItem checkItem in storeItems)
				{
					if (FilteSameErrorInfo(item, checkItem) || FilterTemporaryFileInfo(item, checkItem) || FilterSameNormalInfo(item, checkItem))
					{
						return true;
					}
				}

				if (storeItems.Count == 0 && item.ObjPath.Contains(".sb-"))
				{
					Console.WriteLine("--------FilterTransmissionInfo exclude:" + item.ObjPath + "--------");
					return true;
				}
			}
			return false;
		}

		private bool FilterName(TransferItem item)
		{
			if (item == null)
			{
				return true;
			}
			Console.WriteLine("--------FilterName:" + item.ObjPath + "--------");
			String name = "";
			if (string.IsNullOrEmpty(item.ObjName))
			{
				// Falls back to a backslash when no slash is found; with neither, index is -1 and
				// the whole path is the name. E.g. "/docs/.hidden" gives ".hidden" and is
				// excluded.
				int index = item.ObjPath.LastIndexOf('/');
				if (index == -1)
				{
					index = item.ObjPath.LastIndexOf("\\");
				}
				int length = item.ObjPath.Length;
				name = item.ObjPath.Substring(index + 1, length - index - 1);
			}
			else
			{
				name = item.ObjName;
			}

			if (string.IsNullOrEmpty(name) == false)
			{
				if (name[0].CompareTo('.') == 0)
				{
					Console.WriteLine("--------FilterName exclude:" + item.ObjPath + "--------");
					return true;
				}
			}

			return false;
		}

		private bool FilteSameErrorInfo(TransferItem item, TransferItem checkItem)
		{
			if (item == null || checkItem == null)
			{
				return true;
			}
			Console.WriteLine("--------FilteSameErrorInfo:" + item.ObjPath + "--------");
			// The same path with the same non-empty message counts as a repeat of an error already
			// listed.
			if (checkItem.ObjPath == item.ObjPath && !string.IsNullOrEmpty(checkItem.Message) && !string.IsNullOrEmpty(item.Message) &&
					string.Compare(checkItem.Message, item.Message) == 0)
			{
				Console.WriteLine("--------FilteSameErrorInfo exclude:" + item.ObjPath + "--------");
				return true;
			}
			return false;
		}

		private bool FilterTemporaryFileInfo(TransferItem item, TransferItem checkItem) {
			if (item == null || checkItem == null)
			{
				return true;
			}
			Console.WriteLine("--------FilterTemporaryFileInfo:" + item.ObjPath + "--------");
			// Example: a stored "/a/doc.txt" drops an incoming "/a/doc.txt.sb-1234".
			if (item.ObjPath.Contains(checkItem.ObjPath + ".sb-"))
			{
				Console.WriteLine("--------FilterTemporaryFileInfo exclude:" + item.ObjPath + "--------");
				return true;
			}
			return false;
		}

		private bool FilterSameNormalInfo(TransferItem item, TransferItem checkItem)
		{
			if (item == null || checkItem == null)
			{
				return true;
			}
			Console.WriteLine("--------FilterSameNormalInfo:" + item.ObjPath + "--------");
			TimeSpan timeSpan = item.TransferTime.Subtract(checkItem.TransferTime);
			// Flags a different ID with the same path, action and sizes, both without a message,
			// at most 3 seconds after the stored one; earlier times also pass, as the difference
			// is then negative.
			if (item.TransferItemID != checkItem.TransferItemID && item.ObjPath == checkItem.ObjPath && item.Action == checkItem.Action && item.ObjSize == checkItem.ObjSize &&
					item.ObjDoneSize == checkItem.ObjDoneSize && string.IsNullOrEmpty(item.Message) && string.IsNullOrEmpty(checkItem.Message) && timeSpan.TotalSeconds <= 3)
			{
				Console.WriteLine("--------FilterSameNormalInfo exclude:" + item.ObjPath + "--------");
				return true;
			}
			return false;
		}
	}
}
