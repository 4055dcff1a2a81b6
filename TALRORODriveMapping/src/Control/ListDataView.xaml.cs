/*
 * Shows transfer progress entries in a list box, newest first, and keeps a parallel
 * ObservableCollection in step with the control's Items. Callers pass each TransferItem update to
 * CountAdd. Once the count passes a limit, CountAdd first trims the oldest row that is not an
 * unfinished download. It then calls AddItem, which inserts a new row or refreshes the row with
 * the same TransferItemID. Downloads in progress are recorded by real cloud path in the shared
 * DownloadFileTrackerHelper.downloadTracker and dropped from it at 100 or 404.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Monitor;
using DataContract.Command;
using TALRORO.DriveMapping.MainUI;
using TALRORO.DriveMapping.MainUI.Search;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// Interaction logic for ListDataView.xaml
    /// </summary>
    public partial class ListDataView : System.Windows.Controls.ListBox
    {
        /// <summary>
        /// Once Items.Count exceeds this value, CountAdd drops the oldest entry that is not an
        /// unfinished download before adding. Only
        /// one entry is dropped per call, so lowering it later trims the list gradually.
        /// </summary>
        int _limitQuntity = 100;

        /// <summary>
        /// Set by every CountAdd call and passed to each row constructed after that call.
        /// </summary>
        EditedTransferWindow _EditWindow;

        /// <summary>
        /// Mirrors Items in the same order. Every insert and remove below touches both, and AddItem
        /// searches only this collection, so the two must stay in step.
        /// </summary>
        ObservableCollection<DataItems> DataItemList = new ObservableCollection<DataItems>();

        public ListDataView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Inserts a new row or updates the existing row with the same TransferItemID. A Download
        /// with Precentage 404 is never added and removes a matching row.
        /// </summary>
        private void AddItem(DataContract.Command.TransferItem listitem)
        {
            if (string.IsNullOrEmpty(listitem.ObjName))
            {
                // Takes the text after the last '/'. For "a/b/c.txt" the index is 3 and the length
                // 9, giving Substring(4, 5) = "c.txt". With no '/', the index is -1 and the whole
                // path is used.
                int index = listitem.ObjPath.LastIndexOf('/');
                int length = listitem.ObjPath.Length;
                string fileName = listitem.ObjPath.Substring(index + 1, length - index - 1);
                listitem.ObjName = fileName;
            }            
            DataItems dicitem = null;
            try
            {
                // A lookup failure is only logged, which leaves dicitem null, so the item is
                // handled as new.
                dicitem = DataItemList
                 .Where(a => a._listItem.TransferItemID == listitem.TransferItemID)
                 .FirstOrDefault();
            }
            catch(Exception ex)
            {
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
            }
            
            if (dicitem == null)
            {
                //add
                if (!(listitem.Action == DataContract.Command.TransferAction.Download && listitem.Precentage == 404d))
                {
                    DataItems dataitem = null;
                    // Box and folder operations get a plain DataItems row, and every other action
                    // gets the file-related row type.
                    if (listitem.Action == DataContract.Command.TransferAction.NEW_CLOUD_BOX
                        || listitem.Action == DataContract.Command.TransferAction.NEW_CLOUD_FOLDER 
                        || listitem.Action == DataContract.Command.TransferAction.RENAME_BOX
                        || listitem.Action == DataContract.Command.TransferAction.RENAME_FOLDER
                        || listitem.Action == DataContract.Command.TransferAction.DELETE_BOX
                        || listitem.Action == DataContract.Command.TransferAction.DELETE_FOLDER
                        || listitem.Action == DataContract.Command.TransferAction.MOVE_FOLDER)
                    {
                        dataitem = new DataItems(listitem, _EditWindow);
                    }
                    else
                    {
                        dataitem = new DataItemsFileRelated(listitem, _EditWindow);
                    }                   
					dataitem.Height = 40;
                    dataitem.Width = 675;
                    dataitem.Margin = new Thickness(0, 0, 0, 5);
                    // Index 0 keeps the newest entry at the top, which is why CountAdd trims from
                    // the end.
                    this.Items.Insert(0, dataitem);
                    DataItemList.Insert(0, dataitem);

                    // Only downloads still in progress are tracked, keyed by the real cloud path
                    // rather than the mapped one.
                    if (listitem.Action == DataContract.Command.TransferAction.Download
                        && listitem.Precentage != 100d)
                    {
                        var realCloudPath = MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(listitem.ObjPath);
                        DownloadFileTrackerHelper.downloadTracker.Add(realCloudPath);
                    }
                }                              
            }
            else
            {
                try
                {
                    // A 404 on a known download stops tracking it and removes its row from both
                    // collections.
                    if (listitem.Action == DataContract.Command.TransferAction.Download &&
                        listitem.Precentage == 404d)
                    {
                        var realCloudPath = MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(listitem.ObjPath);
                        DownloadFileTrackerHelper.downloadTracker.Remove(realCloudPath);
                        this.Items.Remove(dicitem);
                        DataItemList.Remove(dicitem);
                    }
                    else
                    {
                        // An update with a lower percentage is ignored unless it carries a
                        // message, so out-of-order progress cannot move a row backwards.
                        if (listitem.Precentage >= dicitem._listItem.Precentage
                            || !string.IsNullOrEmpty(listitem.Message))
                        {
                            dicitem._listItem = listitem;
                            dicitem.LoadData(); 
                        }
                    }

                    // Reaching 100 ends tracking but leaves the row visible.
                    if (listitem.Action == DataContract.Command.TransferAction.Download &&
                        listitem.Precentage == 100d)
                    {
                        var realCloudPath = MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(listitem.ObjPath);
                        DownloadFileTrackerHelper.downloadTracker.Remove(realCloudPath);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex.Message + "---" + ex.Source);
                }
            }
        }

        public void CountAdd(DataContract.Command.TransferItem listitem, EditedTransferWindow editWindow)
        {

            _EditWindow = editWindow;

            // Rows run from newest to oldest, so scanning from the end finds the oldest row.
            // Unfinished downloads are skipped, and if every row is one, nothing is removed and
            // the list grows past the limit.
            if (this.Items.Count > _limitQuntity)
            {
                int lastIndex = this.Items.Count - 1;
                while (lastIndex >= 0 && IsUnfinishedDownload(this.Items[lastIndex] as DataItems))
                    lastIndex--;
                var dataitem = lastIndex >= 0 ? (DataItems)this.Items[lastIndex] : null;
                if (dataitem != null)
                {
                    try
                    {
                        this.Items.Remove(dataitem);
                        DataItemList.Remove(dataitem);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            AddItem(listitem);
        }


        /// <summary>
        /// Clears both collections together so AddItem finds no rows that are no longer shown. The
        /// download tracker is left as it is.
        /// </summary>
        public void Clear()
        {
            DataItemList.Clear();
            this.Items.Clear();
        }

        public void refresh()
        {
            this.Items.Refresh();
        }

        /// <summary>
        /// Only sets the threshold CountAdd compares against; no rows are removed here.
        /// </summary>
        public void SetLimitQutity(int qutity)
        {
            _limitQuntity = qutity;
        }

        /// <summary>
        /// A null item counts as finished, so the trim scan in CountAdd stops on it. A download is
        /// unfinished at any percentage other than exactly 100, including 404.
        /// </summary>
        private static bool IsUnfinishedDownload(DataItems item)
        {
            return item != null && item._listItem != null
                && item._listItem.Action == DataContract.Command.TransferAction.Download
                && item._listItem.Precentage != 100d;
        }
    }
}
