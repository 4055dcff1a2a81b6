/*
 * Shows the names under one local folder whose full paths are too long, and offers two remedies.
 * The user can rename the selected entry, or map a drive letter to a deeper point of the cloud
 * path so the paths get shorter. UpdateLongPathMessage must fill the message before the window
 * loads, because Window_Loaded derives the cloud and local paths from it and then builds the list,
 * the tree and the drive-letter choices. The window closes once every entry is at most 260
 * characters after a rename, or once a mapped drive's root appears; either case sets bDone. bDone
 * also decides whether closing asks for confirmation.
 */
using DataContract;
using DataContract.Command;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Code.WebDAV.Windows;
using TALRORO.DriveMapping.Control;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WebDAV.SQLiteClient;
using WebDAVProxyCore.Util;
using LogUtil = TALRORO.Common.Util.LogUtil;

namespace TALRORO.DriveMapping.MainUI.PathLengthExceedsLimit
{
    /// <summary>
    /// PathLengthExceedsLimitWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PathLengthExceedsLimitWindow : WindowBase
    {
        /// <summary>
        /// Filled in place by UpdateLongPathMessage and read when the window loads. NameList must
        /// then hold at least one name, because InitListView reads the first one unconditionally.
        /// </summary>
        LongPathMessage _longPathMessage = new LongPathMessage();
        /// <summary>
        /// Upper bound applied to _maxNameLength in UpdateNameTextbox, whatever the parent path
        /// length is.
        /// </summary>
        private int _Max_Input_Length = 247;

        private int _maxNameLength = 1;
        /// <summary>
        /// Set when a rename leaves no path over the limit, or when a mapped drive appears.
        /// OnClosing skips its confirmation prompt while it is true.
        /// </summary>
        private bool bDone = false;
        private string _localParentPath = "";
        private string _cloudPath = "";

        /// <summary>
        /// Length of the longest name in the list. InitListView computes it, and InitTreeView uses
        /// it to decide how much of the cloud path goes into the root node.
        /// </summary>
        private int _maxConflictNameLength = 0;

        private ObservableCollection<LongPathItem> LongPathItems = new ObservableCollection<LongPathItem>();
        public PathLengthExceedsLimitWindow()
        {
            InitializeComponent();
            this._closeWindow = false;
            this._enableMin = false;
            this._bSupportResizeWindow = false;
            // The window binds to itself. All loading work waits for Loaded, so a message passed
            // to UpdateLongPathMessage after construction is already in place.
            this.DataContext = this;
            this.Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var value = PathLengthExceedsLimitHelper.Instance.GetCloudPathAndLocalPath(_longPathMessage);
            _cloudPath = value.Item1;
            _localParentPath = value.Item2;
            // Registers the local parent path with the shared helper. A successful rename removes
            // it again before closing.
            PathLengthExceedsLimitHelper.Instance.AddPath(_localParentPath);
            // The list must be built before the tree, because InitTreeView relies on the
            // longest-name length that InitListView computes.
            InitListView();
            InitTreeView();
            UpdateDriveLetters();
        }

        private void InitListView()
        {
            for (int i = 0; i < _longPathMessage.NameList.Count; i++)
            {
                // For example, C:\data and report.docx give C:\data\report.docx, a PathLength of
                // 19.
                string filePath = System.IO.Path.Combine(_localParentPath, _longPathMessage.NameList[i]);
                LongPathItem item = new LongPathItem();
                item.Path = filePath;
                item.PathLength = filePath.Length;
                item.Name = _longPathMessage.NameList[i];
                LongPathItems.Add(item);

                // The first name seeds the maximum, and later names replace it only when they are
                // longer, so the result is the longest name length.
                if (_maxConflictNameLength == 0)
                {
                    _maxConflictNameLength = item.Name.Length;
                }
                else
                {
                    if (item.Name.Length > _maxConflictNameLength)
                    {
                        _maxConflictNameLength = item.Name.Length;
                    }
                }
            }
            PathsListView.ItemsSource = LongPathItems;
            PathsListView.SelectedIndex = 0;
            // The first entry is selected and its name is loaded into the rename box, so the form
            // starts filled in.
            UpdateNameTextbox(_longPathMessage.NameList[0]);
        }

        private void UpdateNameTextbox(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            string extension = System.IO.Path.GetExtension(name);
            // Worked values with parent C:\data (7 characters): report.docx has the extension
            // .docx, giving 259 - 7 - 5 - 1 = 246. The box shows report and the extension is shown
            // separately. A name without an extension would get 259 - 7 - 1 = 251, which is later
            // capped to 247. The 1 accounts for the separating backslash.
            if (string.IsNullOrEmpty(extension))
            {
                _maxNameLength = 259 - _localParentPath.Length - 1;
                renameTextBox.Text = name;
                extensionTextBlock.Visibility = Visibility.Collapsed;
                extensionTextBlock.Text = "";
            }
            else
            {
                try
                {
                    _maxNameLength = 259 - _localParentPath.Length - extension.Length - 1;
                    renameTextBox.Text = name.Substring(0, name.Length - extension.Length);
                    extensionTextBlock.Text = extension;
                    extensionTextBlock.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex.Message);
                }
            }

            // Clamped to 0 when the parent path alone uses up the room, and to _Max_Input_Length
            // at the top.
            if (_maxNameLength < 0)
            {
                _maxNameLength = 0;
            }
            if (_maxNameLength > _Max_Input_Length)
            {
                _maxNameLength = _Max_Input_Length;
            }
        }

        private void InitTreeView()
        {
            try
            {
                string[] allPaths = new string[] { };

                TreeViewWithIcons treeViewItem = new TreeViewWithIcons();
                bool SharePath = UtilitySQLiteCommands.IsSharePath(_cloudPath);
                int extentionLenth = 0;

                // A share path's leading \\ and a plain path's leading \ are stripped before the
                // path is split. extentionLenth records what remains: \a\b\c gives the segments a,
                // b, c and a length of 5. A path that is only the prefix becomes a single segment
                // equal to that prefix.
                if (SharePath)
                {
                    if (_cloudPath.CompareTo(@"\\") == 0)
                    {
                        allPaths = new string[] { @"\\" };
                    }
                    else
                    {
                        allPaths = SplitPathToArray(_cloudPath.Substring(2));
                        extentionLenth = _cloudPath.Substring(2).Length;
                    }
                }
                else
                {
                    if (_cloudPath.CompareTo(@"\") == 0)
                    {
                        allPaths = new string[] { @"\" };
                    }
                    else
                    {
                        allPaths = SplitPathToArray(_cloudPath.Substring(1));
                        extentionLenth = _cloudPath.Substring(1).Length;
                    }
                }

                //local path: c:\
                //control treeview display path with avaliable space < 100.
                int localPathLength = "c:\\".Length;

                int totalDirLength = 0;

                //control treeview display path with avaliable space + _maxConflictNameLength < 200.
                int index = 0;
                int splitIndex = 0;

                //1 is the length of '\'
                int splitCharLen = 1;

                // Segments are consumed from the front, counting one extra per separator, until 3
                // plus the remaining length is below 100 and that plus the longest name is below
                // 200. Each failing segment moves splitIndex one past it, and the root holds
                // segments 0 through splitIndex. Example with segments of 50, 60 and 40 (length
                // 152) and a longest name of 30: after the first segment, 3 + 152 - 50 = 105
                // fails, so splitIndex becomes 1. After the second, 3 + 152 - 111 = 44 and 74 both
                // pass. The root joins the first two segments and the third becomes a child.
                foreach (string s in allPaths)
                {
                    int currentLenth = s.Length;
                    totalDirLength += currentLenth;

                    if (index > 0)
                    {
                        totalDirLength += splitCharLen;
                    }

                    if (localPathLength + extentionLenth - totalDirLength < 100 && localPathLength + extentionLenth - totalDirLength + _maxConflictNameLength < 200)
                    {
                        break;
                    }
                    else
                    {
                        //more cloud path
                        splitIndex = index + 1;
                    }
                    index += 1;
                }

                string enoughDisplayPath = "";
                // If no segment ever passes the test, splitIndex equals the segment count. The
                // bounds check below stops the join at the last segment, and no child nodes are
                // created.
                for (int i = 0; i <= splitIndex; i++)
                {
                    if (i == 0)
                    {
                        enoughDisplayPath = allPaths[i];
                    }
                    else
                    {
                        if (i < allPaths.Count())
                        {
                            enoughDisplayPath += @"\" + allPaths[i];
                        }
                    }
                }

                // The stripped prefix is put back on the root's header and server path, unless the
                // root already is the bare prefix.
                if (SharePath)
                {
                    if (enoughDisplayPath.CompareTo(@"\\") != 0)
                    {
                        enoughDisplayPath = @"\\" + enoughDisplayPath;
                    }
                }
                else
                {
                    if (enoughDisplayPath.CompareTo(@"\") != 0)
                    {
                        enoughDisplayPath = @"\" + enoughDisplayPath;
                    }
                }

                treeViewItem.HeaderText = enoughDisplayPath;
                treeViewItem.ServerPath = enoughDisplayPath;
                treeViewItem.HasChildren = true;
                treeViewItem.FolderPermission = 0;
                treeViewItem.IsExpanded = true;

                treeView.Items.Add(treeViewItem);

                // Segments after splitIndex become a chain of expanded children, each nested under
                // the previous one, and the deepest child is selected.
                if (splitIndex + 1 <= allPaths.Count() - 1)
                {
                    TreeViewWithIcons parentTreeViewItem = treeViewItem;
                    for (int i = splitIndex + 1; i < allPaths.Count(); i++)
                    {
                        string s = allPaths[i];
                        // Before a real child is attached, RemoveEmptyNode drops any first item
                        // the parent already holds and clears the parent's children flag.
                        RemoveEmptyNode(parentTreeViewItem);
                        //subitem
                        TreeViewWithIcons subitem = new TreeViewWithIcons();
                        parentTreeViewItem.Items.Add(subitem);
                        subitem.HeaderText = s;
                        // Under a root that is only \ or \\, no extra separator is added. A child
                        // a of root \ therefore gets \a, not \\a.
                        if (parentTreeViewItem.ServerPath.CompareTo(@"\") == 0 || parentTreeViewItem.ServerPath.CompareTo(@"\\") == 0)
                        {
                            subitem.ServerPath = parentTreeViewItem.ServerPath + s;
                        }
                        else
                        {
                            subitem.ServerPath = parentTreeViewItem.ServerPath + @"\" + s;
                        }

                        subitem.HasChildren = true;
                        subitem.IsExpanded = true;
                        parentTreeViewItem = subitem;
                    }

                    parentTreeViewItem.IsSelected = true;
                }
                // The box starts with the full cloud path. Selecting a tree node replaces it with
                // that node's path.
                mapPathTextBox.Text = _cloudPath;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        private void SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                // A null NewValue, as when the selection is cleared, makes the ServerPath read
                // throw; the catch logs it.
                TreeViewWithIcons selectedTreeItem = (TreeViewWithIcons)e.NewValue;
                mapPathTextBox.Text = selectedTreeItem.ServerPath;
                // After a 100 ms wait run through AsyncUI, the node is expanded if it is flagged
                // as having children.
                AsyncUI.AsyncRun<bool>(() =>
                {
                    System.Threading.Thread.Sleep(100);
                    return true;
                },
                (res) =>
                {
                    if (selectedTreeItem.HasChildren)
                    {
                        selectedTreeItem.IsExpanded = true;
                    }
                });
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message);
            }
        }

        private void RemoveEmptyNode(TreeViewWithIcons node)
        {
            // Acts only on a node that is flagged as having children and actually holds items. It
            // removes the first item and clears the flag.
            if (node != null && node.Items.Count > 0 && node.HasChildren)
            {
                node.Items.RemoveAt(0);
                node.HasChildren = false;
            }
        }

        private string[] SplitPathToArray(string path)
        {
            char[] separator = new char[] { '\\' };
            // Empty entries are dropped, so doubled or trailing backslashes produce no empty
            // segment.
            return path.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        }

        private void PathListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PathsListView.SelectedItem != null)
            {
                LongPathItem selectedPathItem = (LongPathItem)PathsListView.SelectedItem;
                // Selecting another entry recomputes the name limit for that entry and shows its
                // current path length.
                UpdateNameTextbox(selectedPathItem.Name);
                string msg = TALRORO.DriveMapping.Code.ResManager.GetResString("SelectedLongPathLength");
                renameMSGTextBlock.Text = string.Format(msg, selectedPathItem.PathLength);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            Key k = e.Key;
        }

        public void UpdateLongPathMessage(LongPathMessage item)
        {
            // A null message leaves the current one unchanged. Otherwise both lists are cleared
            // and refilled with the incoming elements rather than taking the caller's lists. This
            // must run before the window loads for the new names to appear.
            if (item == null)
            { return; }
            _longPathMessage.NameList.Clear();
            _longPathMessage.PathList.Clear();
            _longPathMessage.Name = item.Name;
            _longPathMessage.MapPath = item.MapPath;
            _longPathMessage.IsFolder = item.IsFolder;
            _longPathMessage.HostWithPort = item.HostWithPort;
            _longPathMessage.NameList.AddRange(item.NameList);
            _longPathMessage.PathList.AddRange(item.PathList);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            //if owner is not the current window, when the owner window is  deactivated, cannot deactivated current window
            if (this.Owner != null)
            {
                this.Owner.Activate();
            }
            base.OnClosing(e);

            // After a completed rename or mapping, the helper is told the window is no longer
            // shown and the close goes ahead without asking.
            if (bDone)
            {
                PathLengthExceedsLimitHelper.Instance.SetHasShowWindow(false);
                return;
            }
            {
                // Otherwise the user must confirm leaving. Answering no cancels the close and
                // leaves the helper's state as it was.
                var ret = CustomMsgBox.ShowYesOrNo(TALRORO.DriveMapping.Code.ResManager.GetResString("ExitShortenLongName"), this);
                if (!ret.Value)
                {
                    e.Cancel = true;
                    return;
                }
            }
            PathLengthExceedsLimitHelper.Instance.SetHasShowWindow(false);
        }

        private void UpdateInputPath(string str)
        {
            string msg = TALRORO.DriveMapping.Code.ResManager.GetResString("SelectedLongPathLength");
            // Shows the length the full path would have after the rename: parent, one backslash,
            // typed text and extension. For report.docx under C:\data that is 7 + 1 + 6 + 5 = 19.
            renameMSGTextBlock.Text = string.Format(msg, _localParentPath.Length + 1 + str.Length + extensionTextBlock.Text.Length);
        }

        private void RenameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateInputPath(renameTextBox.Text);

            // The rename button is enabled only for a non-empty name no longer than
            // _maxNameLength. Otherwise the length message stays visible.
            if (renameTextBox.Text.Length > _maxNameLength)
            {
                renameButton.IsEnabled = false;
                renameMSGTextBlock.Visibility = Visibility.Visible;
            }
            else if (renameTextBox.Text.Length == 0)
            {
                renameButton.IsEnabled = false;
                renameMSGTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                renameButton.IsEnabled = true;
                renameMSGTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        private string NameWrapping(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            try
            {
                int ELLIPSIS_LENGTH = 3;
                string extension = System.IO.Path.GetExtension(name);
                int availableLength = _maxNameLength - extension.Length - ELLIPSIS_LENGTH;
                int halfLength = availableLength / 2;
                int startLength = availableLength - halfLength;
                int startLengthTemp = Math.Min(halfLength, name.Length);
                string start = name.Substring(0, startLengthTemp);
                string nameWithoutExtention = name.Substring(0, name.Length - extension.Length);
                int endLength = Math.Min(startLength, nameWithoutExtention.Length);
                int index = nameWithoutExtention.Length - endLength;
                if (index < 0)
                {
                    index = 0;
                }
                string end = nameWithoutExtention.Substring(index, endLength);
                return start + "..." + end + extension;
            }
            catch (Exception ex)
            {
            }
            return name;
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            LongPathItem selectedPathItem = (LongPathItem)PathsListView.SelectedItem;
            if (selectedPathItem == null)
            {
                return;
            }

            string oldFile = selectedPathItem.Name;
            // Both paths carry the \\?\ extended-length prefix, so the move accepts a source
            // longer than the normal path limit. The list entries below store paths without the
            // prefix, so PathLength counts the plain path.
            string sourceFile = "\\\\?\\" + _localParentPath + "\\" + oldFile;
            string destinationFile = "\\\\?\\" + _localParentPath + "\\" + renameTextBox.Text + extensionTextBlock.Text;
            try
            {
                // A file is moved with File.Move and a folder with Directory.Move. When neither
                // exists, nothing moves, yet the rename is still logged and the length check below
                // still runs.
                if (System.IO.File.Exists(sourceFile))
                {
                    System.IO.File.Move(sourceFile, destinationFile);
                    int selectIndex = PathsListView.SelectedIndex;
                    if (selectIndex != -1)
                    {
                        // The entry at the selected index is updated in place, and its change
                        // notifications refresh the list row.
                        if (LongPathItems.Count > selectIndex)
                        {
                            var pItem = LongPathItems[selectIndex];
                            pItem.Name = renameTextBox.Text + extensionTextBlock.Text;
                            pItem.Path = _localParentPath + "\\" + pItem.Name;
                            pItem.PathLength = pItem.Path.Length;
                            string msg = TALRORO.DriveMapping.Code.ResManager.GetResString("SelectedLongPathLength");
                            renameMSGTextBlock.Text = string.Format(msg, pItem.PathLength);
                        }
                    }
                }
                else if (System.IO.Directory.Exists(sourceFile))
                {
                    // For a folder, the extension label is part of the target name as well.
                    destinationFile = "\\\\?\\" + _localParentPath + "\\" + renameTextBox.Text + extensionTextBlock.Text;
                    System.IO.Directory.Move(sourceFile, destinationFile);
                    int selectIndex = PathsListView.SelectedIndex;
                    if (selectIndex != -1)
                    {
                        var pItem = LongPathItems[selectIndex];
                        pItem.Name = renameTextBox.Text + extensionTextBlock.Text;
                        pItem.Path = _localParentPath + "\\" + pItem.Name;
                        pItem.PathLength = pItem.Path.Length;
                        string msg = TALRORO.DriveMapping.Code.ResManager.GetResString("SelectedLongPathLength");
                        renameMSGTextBlock.Text = string.Format(msg, pItem.PathLength);
                    }
                }
                LogUtil.LogInfo("Rename \"" + sourceFile + "\" to \"" + destinationFile + "\"");

                //any path length <= 260
                bool ret = true;
                // The problem counts as resolved only when every entry is at most 260 characters.
                // A single longer entry keeps the window open for further renames.
                foreach (LongPathItem pItem in LongPathItems)
                {
                    if (pItem.PathLength > 260)
                    {
                        ret = false;
                        break;
                    }
                }

                if (ret)
                {
                    // bDone is set before the delayed close, so OnClosing will not ask for
                    // confirmation.
                    bDone = true;
                    AsyncUI.AsyncRun<bool>(() =>
                    {
                        System.Threading.Thread.Sleep(300);
                        return true;
                    },
                            (res) =>
                            {
                                CustomMsgBox.Show(TALRORO.DriveMapping.Code.ResManager.GetResString("NoPathExceedLimit"), this);

                                string localPathWithProxyStyle = ProxyServer.ConvertExplorerPathToProxyPath(_localParentPath);
                                // The folder view is refreshed through FileExplorerMgr first. Only
                                // if that reports failure is the proxy contacted directly, using
                                // the host and port that serve the local path. This happens only
                                // when both the encoded path and the host are non-empty.
                                if (!FileExplorerMgr.RefreshItem(_localParentPath))
                                {
                                    TALRORO.Common.Util.LogUtil.LogError("Failed to refresh " + _localParentPath);
                                    string encodePath = Utility.EncodingURLPath(localPathWithProxyStyle);
                                    Tuple<string, int> hostAndPort = ProxyServer.GetHostWithLocalPath(_localParentPath);
                                    //refresh directly
                                    if (!string.IsNullOrEmpty(encodePath) &&
                                        !string.IsNullOrEmpty(hostAndPort.Item1))
                                    {
                                        ProxyServer.TryToSendMsgToProxyProfind(encodePath, hostAndPort.Item1, hostAndPort.Item2);
                                    }
                                }

                                // The parent path registered in Window_Loaded is removed before
                                // the window closes.
                                PathLengthExceedsLimitHelper.Instance.RemovePath(_localParentPath);
                                this.Close();
                            });
                }
                else
                {
                    bDone = false;
                }
            }
            catch (System.Exception ex)
            {
            }
        }
        private void UpdateDriveLetters()
        {
            List<char> result = GetAvaliabledLetters();
            driveLetterComBox.Items.Clear();
            foreach (char letter in result)
            {
                driveLetterComBox.Items.Add(letter.ToString() + ":");
            }
            // Each free letter is listed as X:, and the first one is preselected; Map_Click reads
            // that selection.
            driveLetterComBox.SelectedIndex = 0;
        }

        IWebDAV webDAV;
        private List<char> GetAvaliabledLetters()
        {
            List<DirInfo> list = null;
            try
            {
                // The WebDAV object is created on first use and reused for later scans.
                if (webDAV == null)
                {
                    webDAV = new WindowsWebDAV();
                }
                list = webDAV.ScanDrive();
            }
            catch (System.Exception ex)
            {
            }

            // If scanning threw, list is still null here and the free letters are returned
            // unfiltered.
            List<char> result = DriveLetter.GetAvailableDriveLetter();
            if (list != null)
            {
                for (int i = 0; i < list.Count(); i++)
                {
                    char letter;
                    // TryParse succeeds only for a one-character string. Otherwise letter is '\0',
                    // and that value is passed to Remove.
                    Char.TryParse(list[i].driveLetter, out letter);

                    // Letters already used by mapped WebDAV drives are taken out of the free list.
                    result.Remove(letter);
                }
            }
            return result;
        }

        private void OtherOptions_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the drive-mapping panel between shown and collapsed.
            if (MapDriveBorder.Visibility == Visibility.Collapsed)
            {
                MapDriveBorder.Visibility = Visibility.Visible;
            }
            else
            {
                MapDriveBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void Map_Click(object sender, RoutedEventArgs e)
        {
            string remotePath = mapPathTextBox.Text;
            string driveLetter = (string)driveLetterComBox.SelectedValue;

            Dictionary<char, WebDAVSettings> items = new Dictionary<char, WebDAVSettings>();
            // Backslashes and pipes are stripped from the drive name. The letter is the part of a
            // value such as Z: before the colon.
            string driveName = driveLetterTextBox.Text.Trim().Replace("\\", "").Replace("|", "");
            string letter = (driveLetterComBox.SelectedValue.ToString().Split(':'))[0] ?? "";
            string remotePathTrimed = remotePath.Trim();
            // A single setting, keyed by the chosen letter, is passed with the trimmed remote path
            // and all-user scope.
            items[letter[0]] = new WebDAVSettings()
            {
                Drive_Letter = letter[0],
                RemotePath = remotePathTrimed,
                DriveName = driveName,
                UserType = DriveMappingSettingUser.AllUser
            };

            // The callback is registered on the main window before mapping starts, so the result
            // reaches MapDriveRetAtion.
            MainWindow._mainW.MapDriveRetAtion = new Action<bool>(this.MapDriveRetAtion);
            MainWindow._mainW.MapDriveExtend(false, driveLetter, driveLetterTextBox.Text, items, remotePath);

            LogUtil.LogInfo("Map \"" + remotePath + "\" to \"" + driveLetter + "\"");
        }

        private void MapDriveRetAtion(bool bRet)
        {
            // A failed mapping does nothing and leaves the callback registered.
            if (bRet)
            {
                AsyncUI.AsyncRun(() =>
                {
                    System.Threading.Thread.Sleep(100);
                    return true;
                },
                 (x) =>
                 {
                     // After a 100 ms wait the callback is unregistered. The window closes only if
                     // the root of the chosen drive, such as Z:\, now exists, and bDone is set
                     // first so the close asks nothing.
                     MainWindow._mainW.MapDriveRetAtion = null;
                     if (Directory.Exists((string)driveLetterComBox.SelectedValue + "\\"))
                     {
                         bDone = true;
                         Close();
                     }
                 }
                );
            }
        }
    }
}
