/*
 * Keeps a newest-first list of transfer items, merging repeated reports of one transfer and
 * notifying subscribers. AddItem replaces an entry with the same ID, otherwise merges a repeated
 * download report for the same path, otherwise inserts at the front; it then optionally queues the
 * item in updateItems and raises the data and progress events. FilterTransmissionInfo reports
 * whether an item is hidden, temporary or a duplicate of a stored one. A plist in the cache
 * directory keeps whether the progress view is shown, while the postpone window lives only in
 * memory. The storeItems list is the lock for both lists and the cap, and each event has its own
 * lock.
 */
using System;
using System.Collections.Generic;
using TALRORO.Common.Util;
using DataContract.Command;
namespace MacWebDAVProxy.TransferList
{
	public class TransferListData
	{
		public delegate void UpdateDataHandle(TransferItem item, bool bOnlyUpdate);
		public delegate void UpdateProgressHandle(TransferItem item);
		public event UpdateDataHandle updateDataHandle;
		public event UpdateProgressHandle updateProgressHandle;
		private List<TransferItem> storeItems;
		/// <summary>
		/// Filled only while bSupportUpdate is set and kept until ClearAllUpdateItems.
		/// </summary>
		private List<TransferItem> updateItems;
		private int maxItemsCount;
		private readonly object updateDataHandleLock = new object();
		private readonly object updateProgressHandleLock = new object();
		private bool bSupportUpdate;
		private ManagePlistFile plistFile;
		private bool bShowProgressView;
		private int progressViewPostponeMinutes;
		/// <summary>
		/// End of the postpone window, compared with the current time in IsPostponeProgressView.
		/// </summary>
		private Foundation.NSDate progressViewPostponeDate;

		private static string ShowProgressViewKey = "ShowProgressViewKey";

		public TransferListData()
		{
			maxItemsCount = 100;
			storeItems = new List<TransferItem>();
			updateItems = new List<TransferItem>();
			bSupportUpdate = false;
			updateDataHandle = null;
			updateProgressHandle = null;

			string path = TALRORO.Common.Util.WebDAVCacheDir.MacWebDAVCachePath();
			path = System.IO.Path.Combine(path, "TransferList.plist");
			plistFile = new ManagePlistFile(path);

			bShowProgressView = true;
			// Only a stored "0" hides the view; a missing key is written as "1" and saved, so the
			// next start finds it.
			if (plistFile.IsKeyExist(ShowProgressViewKey)){
				string value = plistFile.GetValue(ShowProgressViewKey);
				if (!string.IsNullOrEmpty(value) && value.CompareTo("0") == 0){
					bShowProgressView = false;
				}
			}else{
				plistFile.AddValue(ShowProgressViewKey,"1");
				plistFile.SaveFile();
			}

			progressViewPostponeMinutes = 0;
			progressViewPostponeDate = Foundation.NSDate.Now;
		}
		public void AddItem(TransferItem item)
		{
			bool bOnlyUpdate = false;
			lock (storeItems)
			{
				// Trimming runs before the new item is added and drops the last, oldest entry.
				if (storeItems.Count > maxItemsCount)
				{
					storeItems.RemoveAt(storeItems.Count - 1);
				}

				// update
				int index = storeItems.FindIndex(checkItem => (checkItem.TransferItemID == item.TransferItemID));
				// A matching ID replaces the entry in place and keeps its position.
				if (index >= 0)
				{
					storeItems[index] = item;
					Console.WriteLine(string.Format("--Downloading exit,path:{0}, donesize:{1}, percent:{2}, filesize:{3}, speed:{4}, leftTime:{5}", item.ObjPath, item.ObjDoneSize, item.Precentage, item.ObjSize, item.Speed, item.TransferTime));
				}
				else
				{
					// Merges a download with no message into a stored download of the same path
					// with no message when the new report is at most 60 s later, e.g. 45 s later
					// merges and 61 s later inserts a new entry; an earlier time also passes.
					index = storeItems.FindIndex(checkItem => ((checkItem.ObjPath == item.ObjPath) && string.IsNullOrEmpty(item.Message) && string.IsNullOrEmpty(checkItem.Message) && (item.Action == TransferAction.Download) && (checkItem.Action == TransferAction.Download) && item.TransferTime.Subtract(checkItem.TransferTime).TotalSeconds  <= 60));
					if (index >= 0)
					{
						TransferItem newItem = storeItems[index];
						// Fields are copied only when the new report is complete and the stored
						// one is not, or both are complete and the new size is at least the stored
						// one; e.g. stored 40% and new 100% copies, stored 100% and new 60% keeps
						// the stored values.
						if (item.Precentage == 100 && newItem.Precentage < 100 || ((item.Precentage == 100 && newItem.Precentage == 100) && item.ObjSize >=  newItem.ObjSize))
						{
							newItem.ObjDoneSize = item.ObjDoneSize;
							newItem.ObjSize = item.ObjSize;
							newItem.Precentage = item.Precentage;
							newItem.Speed = item.Speed;
							newItem.TransferTime = item.TransferTime;
							newItem.RemainingTime = item.RemainingTime;
							newItem.Status = item.Status;
							storeItems[index] = newItem;
						}
						Console.WriteLine(string.Format("--Downloading, path:{0}, donesize:{1}, percent:{2}, filesize:{3}, speed:{4}, leftTime:{5}", newItem.ObjPath, newItem.ObjDoneSize, newItem.Precentage, newItem.ObjSize, newItem.Speed, newItem.TransferTime));
						// Listeners then receive the stored entry with bOnlyUpdate true.
						item = newItem;
						bOnlyUpdate = true;
					}
					else
					{
						Console.WriteLine(string.Format("--Downloading insert,path:{0}, donesize:{1}, percent:{2}, filesize:{3}, speed:{4}, leftTime:{5}", item.ObjPath, item.ObjDoneSize, item.Precentage, item.ObjSize, item.Speed, item.TransferTime));
						storeItems.Insert(0, item);
					}
				}

				if (bSupportUpdate)
				{
					updateItems.Add(item);
				}
			}

			// Events fire after the list lock is released; each handler runs while holding its own
			// event lock, so handler changes on other threads wait for it.
			lock (updateDataHandleLock)
			{
				if (updateDataHandle != null)
				{
					updateDataHandle(item, bOnlyUpdate);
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
				// Afterwards the list holds exactly limitCount items, e.g. 10 items with a limit
				// of 5 leave 5.
				if (storeItems.Count > limitCount)
				{
					int index = limitCount - 1;
					int removeCount = storeItems.Count - limitCount;
					storeItems.RemoveRange(index, removeCount);
				}
			}
		}

		public void SetUpdateHandle(UpdateDataHandle updateHandle)
		{
			lock (updateDataHandleLock)
			{
				// A non-null handler is added to the multicast list, so passing the same one twice
				// calls it twice; null removes all subscribers.
				if (updateHandle != null)
				{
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
			lock (storeItems)
			{
				// Hands out the internal list itself, so later AddItem and ClearAllUpdateItems
				// calls change what the caller holds.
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

		public void ClearAllStoreItems(){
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
			// With 5 minutes postponed the end lies 300 s ahead; 120 s later GetSecondsSince gives
			// −180, so the view is still postponed.
			if (progressViewPostponeMinutes > 0)
			{
				Foundation.NSDate date = Foundation.NSDate.Now;

				double sepconds = date.GetSecondsSince(progressViewPostponeDate);
				if (sepconds < 0)
				{
					return true;
				}
			}
			return false;
		}

		public void SetDisplayProgressView(bool bShow){
			bShowProgressView = bShow;
			if (bShow){
				plistFile.EditValue(ShowProgressViewKey, "1");
			}else{
				plistFile.EditValue(ShowProgressViewKey, "0");
			}
			plistFile.SaveFile();
		}

		public void SetProgressViewPostponeMinutes(int postpone)
		{
			progressViewPostponeMinutes = postpone;
			// Minutes become seconds, e.g. 5 gives 300; 0 turns postponing off because
			// IsPostponeProgressView requires a positive count.
			progressViewPostponeDate = Foundation.NSDate.Now.AddSeconds((double)(postpone*60));
		}

		public bool FilterTransmissionInfo(TransferItem item)
		{
			// True means the item should be dropped.
			if (null == item)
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
					// One stored item matching any duplicate rule is enough to drop the new one.
					if ((FilteSameErrorInfo(item,checkItem) || FilterTemporaryFileInfo(item, checkItem)) || FilterSameNormalInfo(item, checkItem))
					{
						return true;
					}
				}

				if (storeItems.Count == 0)
				{
					// Temporary ".sb-" paths are caught here only while the list is empty, because
					// FilterTemporaryFileInfo needs a stored base path.
					if (item.ObjPath.Contains(".sb-"))
					{
						Console.WriteLine("--------FilterTransmissionInfo exclude:" + item.ObjPath + "--------");
						return true;
					}

				}
			}
			return false;
		}

		private bool FilterName(TransferItem item)
		{
			if (null == item)
			{
				return true;
			}
			Console.WriteLine("--------FilterName:" + item.ObjPath + "--------");
			string oldName = "";
			if (string.IsNullOrEmpty(item.ObjName))
			{
				// Without ObjName the name is the text after the last '/' or '\', e.g.
				// "/a/b/.hidden" gives ".hidden", which is dropped; with no separator the whole
				// path is used.
				int lastIndex = item.ObjPath.LastIndexOf('/');
				if (lastIndex == -1)
				{
					lastIndex = item.ObjPath.LastIndexOf("\\");
				}
				int length = item.ObjPath.Length;
				oldName = item.ObjPath.Substring(lastIndex + 1, length - lastIndex - 1);
			}
			else
			{
				oldName = item.ObjName;
			}
			if (!string.IsNullOrEmpty(oldName))
			{
				if (oldName[0].CompareTo('.') == 0)
				{
					Console.WriteLine("--------FilterName exclude:" + item.ObjPath + "--------");
					return true;
				}
			}
			return false;
		}

		//过滤相同的错误信息
		private bool FilteSameErrorInfo(TransferItem item, TransferItem checkItem)
		{
			if (null == item || null == checkItem)
			{
				return true;
			}
			Console.WriteLine("--------FilteSameErrorInfo:" + item.ObjPath + "--------");
			// Matches the same path with identical, non-empty message text, compared
			// case-sensitively.
			if ((checkItem.ObjPath == item.ObjPath) && (!string.IsNullOrEmpty(checkItem.Message)) && (!string.IsNullOrEmpty(item.Message)) && (String.Compare(checkItem.Message, item.Message) == 0))
			{
				Console.WriteLine("--------FilteSameErrorInfo exclude:" + item.ObjPath + "--------");
				return true;
			}
			return false;
		}

		//过滤冗余的临时文件传输信息
		private bool FilterTemporaryFileInfo(TransferItem item, TransferItem checkItem)
		{
			if (null == item || null == checkItem)
			{
				return true;
			}
			Console.WriteLine("--------FilterTemporaryFileInfo:" + item.ObjPath + "--------");

			// E.g. a stored "/x/doc" catches a new "/x/doc.sb-12".
			if (item.ObjPath.Contains(checkItem.ObjPath + ".sb-"))
			{
				Console.WriteLine("--------FilterTemporaryFileInfo exclude:" + item.ObjPath + "--------");
				return true;
			}
			return false;
		}

		private bool FilterSameNormalInfo(TransferItem item, TransferItem checkItem)
		{
			if (null == item || null == checkItem)
			{
				return true;
			}
			Console.WriteLine("--------FilterSameNormalInfo:" + item.ObjPath + "--------");
			TimeSpan dif = item.TransferTime.Subtract(checkItem.TransferTime);

			// Drops a report under another ID whose path, action and both sizes equal a stored
			// report with no messages and which arrives at most 3 s later, e.g. 2 s later is
			// dropped and 4 s later is kept.
			if ((item.TransferItemID != checkItem.TransferItemID) && (item.ObjPath == checkItem.ObjPath) && (item.Action == checkItem.Action) &&
				(item.ObjSize == checkItem.ObjSize) && (item.ObjDoneSize == checkItem.ObjDoneSize) && string.IsNullOrEmpty(item.Message) && string.IsNullOrEmpty(checkItem.Message) && (dif.TotalSeconds <= 3))
			{
				Console.WriteLine("--------FilterSameNormalInfo exclude:" + item.ObjPath + "--------");
				return true;
			}
			return false;
		}
	}
}
