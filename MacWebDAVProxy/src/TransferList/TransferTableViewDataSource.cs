/*
 * Holds the transfer items shown in the table, newest first, and reports what its last change did.
 * AddItem caps the list, replaces an item with a matching ID or inserts it at the top. It records
 * the deleted, updated and added rows so the window controller can replay them into the table.
 * List changes lock on the list itself; the limit has its own lock.
 */
using System;
using AppKit;
using Foundation;
using DataContract.Command;
using System.Collections.Generic;

namespace MacWebDAVProxy.TransferList
{
    public class TransferTableViewDataSource : NSTableViewDataSource
    {
        /// <summary>
        /// Index 0 holds the newest item, and table rows map directly to indexes.
        /// </summary>
        private List<TransferItem> transferItems = new List<TransferItem> ();
        /// <summary>
        /// Static, so one lock guards the limit of every instance; it protects only maxItemsCount.
        /// </summary>
        private static object _itemCountLock = new object();
        private int maxItemsCount;

        /// <summary>
        /// Row markers from the last AddItem or OnlyUpdateItem; −1 means no change of that kind.
        /// </summary>
        private int updateRow;
        private int addRow;
        private int deleteRow;
        private bool bHasInited;

        public TransferTableViewDataSource()
        {
            this.maxItemsCount = 100;

            ReInit ();
            bHasInited = false;
        }

        public override nint GetRowCount (NSTableView tableView)
        {
            return transferItems.Count;
        }

        private void ReInit()
        {
            updateRow = -1;
            addRow = -1;
            deleteRow = -1;
        }

        public void AddItem(TransferItem item)
        {
            lock (transferItems)
            {
                ReInit ();
                // The cap is checked before inserting, so the list can hold one item more than the
                // limit. With a limit of 100 and 100 items nothing is removed and the add makes
                // 101; the next add removes row 100 first.
                if (transferItems.Count > maxItemsCount)
                {
                    deleteRow = transferItems.Count - 1;
                    transferItems.RemoveAt (transferItems.Count - 1);
                }
                    
                // Items match by ID: a match is replaced in place and only updateRow is set,
                // otherwise the item goes to row 0.
                updateRow = transferItems.FindIndex (checkItem => {
                    return checkItem.TransferItemID == item.TransferItemID;
                });

                if (updateRow >= 0)
                {
                    transferItems[updateRow] = item;
                }
                else
                {
                    addRow = 0;
                    transferItems.Insert (0, item);
                }
            }
        }

        /// <summary>
        /// Replaces an item matched by path, but only when both are uploads without a message; an
        /// unmatched item is not added.
        /// </summary>
        public void OnlyUpdateItem(TransferItem item)
        {
            lock (transferItems)
            {
                ReInit ();
                updateRow = transferItems.FindIndex (checkItem => {
                    return checkItem.ObjPath == item.ObjPath &&
                        string.IsNullOrEmpty (item.Message) &&
                        string.IsNullOrEmpty (checkItem.Message) &&
                        item.Action == TransferAction.Upload &&
                        checkItem.Action == TransferAction.Upload;
                });

                if (updateRow >= 0)
                {
                    transferItems[updateRow] = item;
                }
            }
        }

        /// <summary>
        /// Keeps the first limitCount items and drops the rest: 120 items with a limit of 50 lose
        /// indexes 50 to 119, and a negative limit removes all. Row markers are left as they were,
        /// so callers reload the whole table.
        /// </summary>
        public void AdjustItems(int limitCount)
        {
            lock (transferItems)
            {
                if (transferItems.Count > limitCount)
                {
                    int adjustIndex = Math.Max (limitCount, 0);
                    int adjustCount = transferItems.Count - adjustIndex;
                    transferItems.RemoveRange (adjustIndex, adjustCount);
                }
            }
        }

        /// <summary>
        /// Appends to any items already held rather than replacing them.
        /// </summary>
        public void InitItems(List<TransferItem> items)
        {
            lock (transferItems)
            {
                transferItems.AddRange (items);
                bHasInited = true;
            }
        }

        public TransferItem GetItemAtIndex (int index)
        {
            lock (transferItems)
            {
                // Out-of-range rows give null rather than throwing.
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

        public int GetUpdateRow ()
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
                transferItems.Clear ();
            }    
        }

        public int GetMaxItemsCount()
        {
            lock (_itemCountLock) {
                return maxItemsCount;
            }
        }

        public void SetMaxItemsCount(int count)
        {
            lock (_itemCountLock) {
                maxItemsCount = count;
            }
        }

        public string GetErrorMsg(int row)
        {
            lock (transferItems)
            {
                // Row −1, as reported when nothing is selected, and any other out-of-range row
                // give an empty string, as does an item without a message.
                if (row >= transferItems.Count || row < 0)
                {
                    return "";
                }

                TransferItem item = transferItems[row];

                if (!string.IsNullOrEmpty (item.Message))
                {
                    return item.Message;
                }
            }

            return "";
        }
    }
}
