/*
 * Fills the result list from cloud search results, translating each hit's cloud path into its path
 * under the mapped local folder, and binds that list to the list view. A header click stores the
 * sort column and direction in _sortBy and _sortDescending, and ApplySort installs a matching
 * comparer on the collection's default view; Reload applies the stored sort again after it refills
 * the list. On a double-click, a background check looks for the row's local file or folder while
 * the loop dialog is shown. A missing hit is removed and the count event is raised; otherwise
 * Explorer opens on the hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TALRORO.APILibrary.MOD;

namespace TALRORO.DriveMapping.MainUI.Search
{
    /// <summary>
    /// The search result list: hits shown with their folder on the mapped drive, sortable by
    /// column (a second click reverses), opened in Explorer on double-click. A hit whose file is
    /// gone is dropped from the list when opened.
    /// </summary>
    public partial class SearchResultUserControl : UserControl
    {
        /// <summary>
        /// Raised before the background existence check starts, and OnHideLoopDlgEvent once it has
        /// finished, so the host can show a wait dialog in between.
        /// </summary>
        public event EventHandler OnShowLoopDlgEvent;
        public event EventHandler OnHideLoopDlgEvent;
        /// <summary>
        /// Raised only after a missing hit has been removed, so the host can read GetItmesCount
        /// again.
        /// </summary>
        public event EventHandler UpdateItemsCountEvent;

        /// <summary>
        /// The one collection behind the list view; sorting is done on its default view, so the
        /// items themselves keep their insertion order.
        /// </summary>
        private readonly ObservableCollection<FileItem> _items = new ObservableCollection<FileItem>();
        /// <summary>
        /// Null means unsorted. It is cleared only by clearAllAfterLogoff, so a chosen sort carries
        /// over to later searches.
        /// </summary>
        private CompareBy? _sortBy;
        private bool _sortDescending;

        public SearchResultUserControl()
        {
            InitializeComponent();
            // Binding the collection once here lets Clear and Add update the view directly.
            listView.ItemsSource = _items;
        }

        /// <summary>
        /// Shows the hits of a search of cloudPath (the folder mapped at localPath).
        /// </summary>
        public void Reload(List<SearchResultInfo> results, string cloudPath, string localPath, bool includeSub, bool isCloud)
        {
            // The list is cleared before the null check, so a null result list leaves the control
            // empty.
            _items.Clear();
            if (results == null)
                return;
            foreach (SearchResultInfo info in results)
            {
                // When this yields an empty path, InFolder falls back to the cloud folder path and
                // a double-click on the row does nothing.
                string objLocalPath = MapPathConversionHelper.ConvertCloudPathToMappedLocalPath(info.ObjPath, cloudPath, localPath);
                _items.Add(new FileItem
                {
                    Name = info.ObjName,
                    InFolder = string.IsNullOrEmpty(objLocalPath) ? info.FolderPath : Path.GetDirectoryName(objLocalPath),
                    Type = info.IsFolder ? "Folder" : FileTypeDescription.GetFileTypeDescription(info.ObjName),
                    Size = info.IsFolder ? "" : Code.StringUtil.FormatSize(info.ObjSize, "B"),
                    DateModified = info.ModifyTime,
                    DateCreated = info.CreateTime,
                    SearchType = isCloud ? "Cloud" : "Local",
                    LocalPath = objLocalPath,
                    IsFolder = info.IsFolder
                });
            }
            // Reinstalls the stored column and direction, so new results appear sorted the same
            // way as the previous ones.
            if (_sortBy.HasValue)
                ApplySort();
        }

        public void ClearWithDifferentPath()
        {
            // Unlike clearAllAfterLogoff, this keeps the chosen sort for the next Reload.
            _items.Clear();
        }

        public void clearAllAfterLogoff()
        {
            _items.Clear();
            // Forgetting the sort column means the next Reload does not sort.
            _sortBy = null;
        }

        public int GetItmesCount()
        {
            return _items.Count;
        }

        /// <summary>
        /// Hits still listed (ones found gone when opened are removed).
        /// </summary>
        public int GetValidCount()
        {
            return _items.Count;
        }

        private void ListView_HeaderClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var header = e.OriginalSource as GridViewColumnHeader;
            // Clicks on the header area beyond the last column have no Column and are ignored.
            if (header == null || header.Column == null)
                return;
            // The column's position is cast to CompareBy, so the GridView's column order must
            // match that enum's order.
            int index = ((GridView)listView.View).Columns.IndexOf(header.Column);
            CompareBy by = (CompareBy)index;
            // A repeated click on the same column flips the direction, and a new column always
            // starts ascending. For example, Name then Name gives descending, and a third Name
            // click gives ascending again.
            _sortDescending = _sortBy == by && !_sortDescending;
            _sortBy = by;
            ApplySort();
        }

        private void ApplySort()
        {
            // Size is text such as "12 KB", so it needs its own comparer that turns it back into
            // bytes; every other column uses SearchDataComparer.
            IComparer comparer = _sortBy == CompareBy.Size ? (IComparer)new SizeComparer() : new SearchDataComparer(_sortBy.Value);
            if (_sortDescending)
                comparer = new ReverseComparer(comparer);
            // Setting CustomSort re-sorts the view at once and keeps later additions in order.
            var view = (ListCollectionView)CollectionViewSource.GetDefaultView(_items);
            view.CustomSort = comparer;
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = listView.SelectedItem as FileItem;
            // Hits without a local path cannot be opened, so no wait dialog is shown for them.
            if (item == null || string.IsNullOrEmpty(item.LocalPath))
                return;
            OnShowLoopDlgEvent?.Invoke(this, EventArgs.Empty);
            // The disk check runs off the UI thread, and the second delegate receives its result
            // afterwards; folders are tested with Directory.Exists and files with File.Exists.
            TALRORO.Common.Util.AsyncUI.AsyncRun<bool>(() =>
                item.IsFolder ? Directory.Exists(item.LocalPath) : File.Exists(item.LocalPath),
                (exists) =>
                {
                    OnHideLoopDlgEvent?.Invoke(this, EventArgs.Empty);
                    if (!exists)
                    {
                        // The stale hit is dropped so it cannot be opened again; the list is not
                        // searched again.
                        _items.Remove(item);
                        UpdateItemsCountEvent?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    TALRORO.Common.Util.ExplorerHelper.OpenAndSelect(item.LocalPath);
                });
        }
    }
}
