/*
 * Holds the rows of the transfer table, newest first, and records which row each change touched so
 * the controller can apply it to the table. AddItem and OnlyUpdateItem set the updateRow, addRow
 * and deleteRow markers, which the getters return until the next change; -1 means no change of
 * that kind. Most list access locks the list itself, and the maximum count has its own lock.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using DataContract.Command;
using TALRORO.Common;
using Foundation;

namespace MacWebDAVProxy.TransferList
{
    public class TransferTableViewDataSource : NSTableViewDataSource
    {

        /// <summary>
        /// Static, so one lock is shared by every instance.
        /// </summary>
        private static Object _itemCountLock = new Object();

        private int maxItemsCount;

        List<TransferItem> transferItems = new List<TransferItem>();

        private int updateRow;

        private int addRow;

        private int deleteRow;

        private bool bHasInited;

        public TransferTableViewDataSource()
        {
            maxItemsCount = 100;
            ReInit();
            bHasInited = false;
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            return transferItems.Count;
        }

        void ReInit()
        {
            updateRow = -1;
            addRow = -1;
            deleteRow = -1;
        }

        public void AddItem(TransferItem item)
        {
            lock (transferItems)
            {
                ReInit();
                // The last row is dropped only when the count is already above the maximum: with a
                // maximum of 100, a list of 101 loses row 100 and deleteRow is 100, while a list
                // of 100 gets the new item and grows to 101.
                if (transferItems.Count > maxItemsCount)
                {
                    deleteRow = transferItems.Count - 1;
                    transferItems.RemoveAt(transferItems.Count - 1);
                }
                // Matched by TransferItemID after the removal, so updateRow indexes the trimmed
                // list; a match is replaced in place, otherwise the item is inserted at the top.
                updateRow = transferItems.FindIndex(checkItem => (checkItem.TransferItemID == item.TransferItemID));

                if (updateRow >= 0)
                {

                    transferItems[updateRow] = item;
                }
                else
                {
                    addRow = 0;
                    transferItems.Insert(0, item);
                }
            }
        }

        public void OnlyUpdateItem(TransferItem item)
        {
            lock (transferItems)
            {

                ReInit();
                // Matches by ObjPath only when both items are uploads without a message; only
                // updateRow can be set here.
                updateRow = transferItems.FindIndex(checkItem => (checkItem.ObjPath == item.ObjPath &&
                            string.IsNullOrEmpty(item.Message) &&
                            string.IsNullOrEmpty(checkItem.Message) &&
                            item.Action == TransferAction.UPLOAD &&
                            checkItem.Action == TransferAction.UPLOAD));

                if (updateRow >= 0){
                    transferItems[updateRow] = item;
                }
            }
        }

        public void AdjustItems(int limitCount)
        {
            lock (transferItems)
            {
                // Keeps the newest limitCount rows: 150 rows with a limit of 100 lose the 50 from
                // index 100; the markers are left unchanged.
                if (transferItems.Count > limitCount)
                {
                    int index = limitCount;
                    int count = transferItems.Count - limitCount;

                    transferItems.RemoveRange(index, count);
                }
            }
        }

        public void InitItems(List<TransferItem> items)
        {
            lock (transferItems)
            {
                // Appends, so calling it on a filled list keeps the existing rows.
                transferItems.AddRange(items);
                bHasInited = true;
            }
        }

        public TransferItem GetItemAtIndex(int index)
        {
            lock (transferItems)
            {
                if (transferItems.Count == 0 || index >= transferItems.Count || index < 0)
                {
                    return null;
                }
                return transferItems[index];
            }
        }

        public bool IsHasInited()
        {
            return bHasInited;
        }

        public int GetUpdateRow()
        {
            return updateRow;
        }

        public int GetAddRow()
        {
            return addRow;
        }

        public int GetDeleteRow()
        {
            return deleteRow;
        }

        public void ClearAll()
        {
            lock (transferItems)
            {
                transferItems.Clear();
            }
        }

        public int GetMaxItemsCount()
        {
            lock (_itemCountLock)
            {
                return maxItemsCount;
            }
        }

        public void SetMaxItemsCount(int count)
        {
            lock (_itemCountLock)
            {
                maxItemsCount = count;
            }
        }

        public String GetErrorMsg(int row)
        {
            lock (transferItems)
            {
                // Returns empty when nothing is selected, where the row is -1, and for items
                // without a message.
                if (row >= transferItems.Count || row < 0)
                {
                    return "";
                }
                TransferItem item = transferItems[row];
                if (!string.IsNullOrEmpty(item.Message))
                {
                    return item.Message;
                }
            }
            return "";
        }
    }
}
