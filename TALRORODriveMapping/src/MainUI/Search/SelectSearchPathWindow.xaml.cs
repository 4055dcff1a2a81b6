/*
 * Lets the user pick a folder on a mapped drive to search in, and returns it through
 * selectPathNode. The constructor builds one root node per mapped drive. A node gets its children
 * only when it is expanded: RefreshPath blocks until the server returns the folder list, and
 * ParsePathList turns that list into child nodes and marks the node as loaded. When a start path
 * is given, ExplandInputPathThread walks it one part at a time on a background run, loading each
 * missing level and sending tree edits to the dispatcher, then selects the last folder. OK keeps
 * the selection, while Cancel or the title-bar close clears it; UpdateDrives brings an existing
 * instance back in line with the current drive mapping.
 */
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Control;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TALRORO.DriveMapping.MainUI.Search
{
    /// <summary>
    /// Interaction logic for SelectSearchPathWindow.xaml
    /// </summary>
    public partial class SelectSearchPathWindow : WindowBase
    {
        // 窗口关闭事件
        public event EventHandler WindowClosing = null;

        private bool bLoaded = false;

        /// <summary>
        /// Set only by SelectionChanged. While nothing has been clicked it stays null, so OK skips
        /// the virtual-folder check and returns whatever selectPathNode already holds.
        /// </summary>
        TreeViewWithIcons selectedTreeItem;

        /// <summary>
        /// The path given to the constructor; InitTreeRoot expands toward it, and an empty value
        /// makes the first drive's path the one shown instead.
        /// </summary>
        string selectedSearchPath = "";

        // 选择的路径节点
        public SelectPathNode selectPathNode = new SelectPathNode();

        // 是否点击了 OK按钮
        private bool bOKClick = false;

        // 构造函数
        public SelectSearchPathWindow(string path)
        {
            // The path is stored before InitTreeRoot, which reads it to decide whether to expand
            // toward it.
            InitializeComponent();
            this.selectedSearchPath = path;

            // 点击右上角叉按钮 不关闭窗口 只隐藏
            _closeWindow = false;

            _enableMin = false;
            this.Title = ResManager.GetResString("SelectPathToSearchTitle");

            // Roots are built in the constructor, so each new window asks the server for the drive
            // list again.
            InitTreeRoot();
        }

        /// <summary>
        /// If the user never clicks, selectPathNode still holds the first drive set by
        /// InitTreeRoot, or the last node expanded, and that is what the caller gets.
        /// </summary>
        private void tbnOK_Click(object sender, RoutedEventArgs e)
        {
            // 如何遇到virtual folder， 提示然后返回
            if (this.selectedTreeItem != null && MapPathConversionHelper.IsVirtualFolder(this.selectedTreeItem.ServerPath))
            {
                // "不能选择虚拟文件夹"
                CustomMsgBox.Show(ResManager.GetResString("VirtualFolderCannotSelect"), this, "");
                // Returning without closing keeps bOKClick false and the window open, so the user
                // can pick another folder.
                return;            
            }

            // Undoes the red strikethrough that CreateParentTreeForInputPath applies to an invalid
            // start path.
            textBlockPath.Foreground = System.Windows.Media.Brushes.Black;
            textBlockPath.TextDecorations = null;
            // Must be set before Close, because OnClosing calls CancelSelect and would clear the
            // selection otherwise.
            bOKClick = true;
            this.Close();
        }

        /// <summary>
        /// The paths are cleared here, and OnClosing clears them again through CancelSelect; both
        /// clears lead to the same empty result.
        /// </summary>
        private void tbnCancel_Click(object sender, RoutedEventArgs e)
        {
            // 点击取消时 清空选择的文件夹
            this.bOKClick = false;
            textBlockPath.Foreground = System.Windows.Media.Brushes.Black;
            textBlockPath.TextDecorations = null;
            selectPathNode.LocalPath = "";
            selectPathNode.CloudPath = "";

            this.Close();
        }

        /// <summary>
        /// Empties selectPathNode unless OK set bOKClick, so every way of closing other than OK
        /// hands the caller empty paths.
        /// </summary>
        private void CancelSelect()
        {
            if (!bOKClick)
            {
                selectPathNode.LocalPath = "";
                selectPathNode.CloudPath = "";
            }
        }

        /// <summary>
        /// Closing with the title bar button leaves bOKClick false, so it clears the selection just
        /// as Cancel does.
        /// </summary>
        override protected void OnClosing(CancelEventArgs e)
        {
            // The owner is activated first, so focus goes back to the parent window whether this
            // one closes or is only hidden.
            if (this.Owner != null)
            {
                this.Owner.Activate();
            }
            CancelSelect();
            base.OnClosing(e);
            // With _closeWindow false, closing is cancelled and the window is only hidden;
            // WindowClosing still fires in both cases.
            if (!_closeWindow)
            {
                // The tree that has already been loaded and selectPathNode both survive the hide,
                // so UpdateDrives can bring the same instance up to date later.
                e.Cancel = true;
                this.Hide();
            }

            // By this point CancelSelect has run, so handlers read a selectPathNode that is
            // already final, either cleared or kept.
            if (WindowClosing != null)
            {
                WindowClosing(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Keeps the shown text and selectPathNode in step and clears any invalid-path styling. It
        /// touches textBlockPath, so it has to run on the UI thread, which is why
        /// CreateTreeNodeForLastFolder calls it inside a dispatcher Invoke.
        /// </summary>
        private void UpdateTextBoxPath(string localPath, string cloudPath)
        {
            textBlockPath.Foreground = System.Windows.Media.Brushes.Black;
            textBlockPath.Text = localPath;
            textBlockPath.TextDecorations = null;
            selectPathNode.CloudPath = cloudPath;
            selectPathNode.LocalPath = localPath;
        }

        /// <summary>
        /// The first drive becomes the default selection, so OK with no click returns that drive's
        /// root.
        /// </summary>
        private void InitTreeRoot()
        {
            // The empty string means no drive has been handled yet; the first drive's local path
            // replaces it.
            string firstDrivePath = "";

            // On a null list the tree stays empty, selectPathNode keeps its blank defaults, and
            // the start path is not expanded.
            List<DirInfo> driverList = MapPathConversionHelper.GetMappedDrives();
            if(driverList == null)
            {
                return;
            }

            foreach(DirInfo dir in driverList)
            {
                TreeViewWithIcons newTreeItem = new TreeViewWithIcons();
                // For example, drive letter Z gives the header "Z:".
                newTreeItem.HeaderText  = dir.driveLetter + ":";
                // ServerPath is the key for every server request on this node, and ParsePathList
                // uses it to work out the children's local paths.
                newTreeItem.ServerPath = MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath( dir.cloudPath);
                // Every root begins marked as having children, so it can be expanded before
                // anything is known about its contents.
                newTreeItem.HasChildren = true;

                // The bundled logo is used as the drive icon when present; otherwise the system
                // icon of C: stands in.
                string logoPath = AppDomain.CurrentDomain.BaseDirectory + "Resources\\en-us\\AboutLogo.png";
                if(File.Exists(logoPath))
                {
                    newTreeItem.Icon = IconReader.LoadPngImage(logoPath, 0, 0);
                }
                else
                {
                    System.Drawing.Icon driveIcon = IconReader.GetDriveIcon("C:\\", false);
                    newTreeItem.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(driveIcon.Handle, System.Windows.Int32Rect.Empty,
                                                                      System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }


                // MappedLocalPath is what FindRootTreeItem, IsNewDrive and DeleteRootItem compare
                // against, always without regard to case.
                newTreeItem.MappedLocalPath = MapPathConversionHelper.GetDrivePathFromDriveLetter(dir.driveLetter);

                treeView.Items.Add(newTreeItem);

                if(string.IsNullOrEmpty(firstDrivePath))
                {
                    firstDrivePath = newTreeItem.MappedLocalPath;

                    selectPathNode.CloudPath      = newTreeItem.ServerPath;
                    selectPathNode.LocalPath      = newTreeItem.MappedLocalPath;
                }

                // The handler is attached after the item is added, and ParsePathList removes it
                // once the children are loaded, so each node asks the server at most once.
                newTreeItem.Expanded += new RoutedEventHandler(treeNode_Expanded);
            }

            // 展开指定的路径
            if (!string.IsNullOrEmpty(selectedSearchPath))
            {
                // Until this walk selects the target, selectPathNode keeps the first drive that
                // was set above.
                ExplandInputPathThread(selectedSearchPath);
            }
            else
            {
                //设置文本路径为第一个挂载盘的路径
                this.textBlockPath.Text = firstDrivePath;
            }
        }

        // 需要展开指定路径
        private void ExplandInputPathThread(string selectedSearchPath)
        {
            // 更新文本类
            textBlockPath.Text = selectedSearchPath;

            // The short sleep lets the window finish showing before the loading overlay and the
            // blocking server calls begin.
            AsyncUI.AsyncRun(
                () =>
                {
                    Thread.Sleep(100);

                    return true;
                },
                (bool res) =>
                {
                    ShowLoading(WindowBase.GetResString("loopWaitingMsg") + "...", true, null,false);

                    // 异步 查找路径对应的节点
                    AsyncUI.AsyncRun(
                        () =>
                        {
                            // Runs on a worker thread, so every tree change inside must go through
                            // the dispatcher.
                            ExplandInputPath(selectedSearchPath);
                            // The result is not used: HideLoading runs after the walk whether or
                            // not the path was found.
                            return true;
                        },
                        (bool dictRes) =>
                        {
                            HideLoading();
                        }
                        );
                }
                );
        }

        // 指数inputpath展开  inputPath是绝对路径
        private void ExplandInputPath(string inputPath)
        {
            // 从根目录开始创建
            TreeViewWithIcons parentTreeItem = CreateParentTreeForInputPath(inputPath);

            // 查找输入路径的节点
            CreateTreeNodeForLastFolder(parentTreeItem, inputPath);
        }

        // 为输入本地路径创建树
        private TreeViewWithIcons CreateParentTreeForInputPath(string inputPath)
        {
            // The match below compares this value with driveLetter plus ":", so it has to come
            // back in that same form, for example "Z:", for any drive to match.
            string inputDrive =  MapPathConversionHelper.GetDriveFromPath(inputPath);
            string clodPath = "";
            string localPath = "";

            // 1. 查找应该展开的驱动器
            List<DirInfo> driverList = MapPathConversionHelper.GetMappedDrives();

            // The application dispatcher is captured once. Each tree or text change below first
            // asks CheckAccess, then runs directly or through Invoke.
            Dispatcher d = Application.Current.Dispatcher;

            // A null parentTreeItem tells FindChildTreeViewItem to look among the roots. Each loop
            // step moves it one level deeper toward the parent of the last folder.
            TreeViewWithIcons parentTreeItem = null;
            TreeViewWithIcons inputTreeItem = null;

            // 标识查找中间文件夹节点 失败
            bool bFailed = false;

            // 标识路径合法性
            bool bInValidPath = false;

            // 标记是否找到了所在的驱动节点
            bool bDriveFound = false;

            // GetMappedDrives is not null-checked here, unlike the other callers.
            foreach (DirInfo dir in driverList)
            {
                // 3. 如果找到了驱动器，逐级展开子路径
                if (string.Equals(dir.driveLetter + ":", inputDrive, StringComparison.OrdinalIgnoreCase) && (!bFailed))
                {
                    // If no drive matches, bDriveFound stays false and the invalid-path message is
                    // shown even though no lookup was tried.
                    bDriveFound = true;

                    // 获取驱动器对应的节点
                    clodPath = MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(dir.cloudPath);
                    localPath = MapPathConversionHelper.GetDrivePathFromDriveLetter(dir.driveLetter);

                    // 设置挂载路径的子路径
                    string[] subPaths = MapPathConversionHelper.ParsePath(inputPath);

                    // 逐级展开中间文件夹
                    foreach (string path in subPaths)
                    {
                        // 1. 是驱动
                        if (string.Equals(path, inputDrive, StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, with parts Z:, A and B, the drive part is skipped. A
                            // finds the root by its local path, builds root\A, and if the root is
                            // not loaded yet, loads it and moves on. B then finds A inside the
                            // loaded root and loads A if needed. If every part is the drive,
                            // parentTreeItem stays null and null is returned.
                            continue;
                        }

                        // 2. 查找parentTreeItem的子节点
                        parentTreeItem = this.FindChildTreeViewItem(parentTreeItem, localPath);
                        if (parentTreeItem == null)
                        {
                            // This break sets no flag, so the method returns null with no message,
                            // and nothing gets selected.
                            break;
                        }


                        // Lookups use exact, case-insensitive string equality, so the combined
                        // path has to match the form of MappedLocalPath that ParsePathList stored,
                        // down to the separators.
                        localPath = Path.Combine(localPath, path);

                        // 3. 是否已经在本地树中存在
                        inputTreeItem = this.FindChildTreeViewItem(parentTreeItem, localPath);
                        if (inputTreeItem == null)
                        {
                            // 注意： parentTreeItem有可能为null
                            if ((parentTreeItem != null) && (!parentTreeItem.IsInit))
                            {
                                // 如果在本地树中都未发现， 访问服务器查询
                                FuncResult<List<ObjItemBase>> res = RefreshPath(parentTreeItem.ServerPath);

                                // 查询失败，直接退出
                                if (res.status != 0 || res.ObjValue == null)
                                {
                                    // bFailed also keeps any later drive from matching, because of
                                    // the !bFailed test in the drive condition.
                                    bFailed = true;
                                }

                                // CheckAccess is true only when already on the UI thread;
                                // otherwise Invoke blocks until the tree update is done, so the
                                // flags are set before they are read.
                                if (d.CheckAccess())
                                {
                                    if (!bFailed)
                                    {
                                        // If ParsePathList rejects the result, IsInit stays false
                                        // and no invalid flag is set, so the walk just moves on to
                                        // the next part.
                                        ParsePathList(res, parentTreeItem);

                                        // 如果已经init过了，但还是找不到该节点， 则输入的路径非法
                                        if (parentTreeItem.IsInit)
                                        {
                                            if (this.FindChildTreeViewItem(parentTreeItem, localPath) == null)
                                            {
                                                // The node was loaded just now and the part is still
                                                // missing from it, so the folder does not exist on
                                                // the server.
                                                bInValidPath = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // 更新页面操作必须在主线程进行
                                    d.Invoke(() =>
                                    {
                                        if (!bFailed)
                                        {
                                            ParsePathList(res, parentTreeItem);

                                            // 如果已经init过了，但还是找不到该节点， 则输入的路径非法
                                            if (parentTreeItem.IsInit)
                                            {
                                                if (this.FindChildTreeViewItem(parentTreeItem, localPath) == null)
                                                {
                                                    bInValidPath = true;
                                                }
                                            }
                                        }
                                    }
                                    );
                                }

                                if (bFailed || bInValidPath)
                                {
                                    // Both stop the walk. bInValidPath leads to the message below,
                                    // while bFailed alone returns null without one.
                                    break;
                                }

                                // After loading, the next part is looked for again from the top of
                                // the loop, starting from the node just loaded.
                                continue;
                            }
                            else  // 如果已经init过了, 但路径未找到， 则提示合法性，退出
                            {
                                // 如果还未找到， 则提示是非法
                                if (parentTreeItem != null)
                                {
                                    if (parentTreeItem.IsInit)
                                    {
                                        // The parent's children were already loaded and none
                                        // matched, so the part cannot be found without another
                                        // server call.
                                        bInValidPath = true;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }

            // 5. 如果路径非法或者查询中间子节点失败， 结束查找
            if (bInValidPath || (!bDriveFound))
            {
                if (d.CheckAccess())
                {
                    // The text keeps the wrong path but shows it in red with a strikethrough. OK
                    // and UpdateTextBoxPath put the normal look back.
                    textBlockPath.TextDecorations = TextDecorations.Strikethrough;
                    textBlockPath.Foreground = System.Windows.Media.Brushes.Red;

                    // 请输入合法的挂载路径
                    CustomMsgBox.Show(ResManager.GetResString("InvalidSearchPathInMappedDrive"), this, "");
                }
                else
                {
                    // 更新页面操作必须在主线程进行
                    d.Invoke(() =>
                    {
                    textBlockPath.TextDecorations = TextDecorations.Strikethrough;
                    textBlockPath.Foreground = System.Windows.Media.Brushes.Red;

                    // 请输入合法的挂载路径
                    CustomMsgBox.Show(ResManager.GetResString("InvalidSearchPathInMappedDrive"), this, "");
                    
                    }
                    );
                }

                // A null return makes CreateTreeNodeForLastFolder do nothing, so no node gets
                // selected.
                return null;
            }

            if (bFailed)
            {
                // A server failure with no invalid flag ends here without a message; the text
                // keeps showing the start path.
                return null;
            }

            // This is the loaded node whose children should hold the last folder of the start
            // path.
            return parentTreeItem;
        }

        // 展开输入路径最后一级文件夹的节点
        private void CreateTreeNodeForLastFolder(TreeViewWithIcons parentTreeItem, string inputPath)
        {
            // 如果失败 直接退出
            TreeViewWithIcons inputTreeItem;

            // When parentTreeItem is null nothing is selected, and selectPathNode keeps whatever
            // it already had.
            if (parentTreeItem != null)
            {
                // The lookup also returns the parent itself when its path equals inputPath, and it
                // searches down through loaded descendants.
                inputTreeItem = this.FindChildTreeViewItem(parentTreeItem, inputPath);

                bool bFailed = false;

                if (inputTreeItem != null)
                {
                    // A node that is not loaded has its children fetched first, so it opens with
                    // contents when it is selected.
                    if (!inputTreeItem.IsInit)
                    {
                        Dispatcher d = Application.Current.Dispatcher;

                        // 获取子节点列表
                        FuncResult<List<ObjItemBase>> res = RefreshPath(inputTreeItem.ServerPath);

                        if (res.status != 0 || res.ObjValue == null)
                        {
                            // When the fetch fails, nothing is selected and no message is shown.
                            bFailed = true;
                        }

                        if (d.CheckAccess())
                        {
                            if (!bFailed)
                            {
                                ParsePathList(res, inputTreeItem);

                                // Selecting it fires SelectionChanged, which updates the text and
                                // selectPathNode to this folder.
                                inputTreeItem.IsSelected = true;
                                // BringIntoView scrolls the tree so the selected folder is
                                // visible.
                                inputTreeItem.BringIntoView();

                                treeView.Focus();
                            }
                        }
                        else
                        {
                            // 更新页面操作必须在主线程进行
                            d.Invoke(() =>
                            {
                                if (!bFailed)
                                {
                                    ParsePathList(res, inputTreeItem);

                                    inputTreeItem.IsSelected = true;
                                    inputTreeItem.BringIntoView();

                                    treeView.Focus();
                                }
                            }
                            );
                        }
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The text is set directly here, so it is right even when the item was
                            // already selected and setting IsSelected raises no selection change.
                            UpdateTextBoxPath(inputTreeItem.MappedLocalPath, inputTreeItem.ServerPath);
                            inputTreeItem.IsSelected = true;
                            inputTreeItem.BringIntoView();

                            treeView.Focus();
                        }
                        );
                    }
                }
            }
        }

        // 选择项变化 选中的值变化 包括编辑框  触发该方法
        private void SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Each selection updates the text at once, then expands the node after a short delay.
            try
            {
                // A null or foreign item throws here and is only logged, leaving the previous text
                // in place.
                selectedTreeItem = (TreeViewWithIcons)e.NewValue;

                // 更新界面的文本框的值
                UpdateTextBoxPath(selectedTreeItem.MappedLocalPath, selectedTreeItem.ServerPath);

                // 再异步展开和收叠该节点
                AsyncUI.AsyncRun(
                    () =>
                    {
                        Thread.Sleep(100);
                        return true;
                    },
                    (bool res) =>
                    {
                        // Expanding triggers treeNode_Expanded while its handler is still
                        // attached, which loads the children.
                        if (selectedTreeItem.HasChildren == true)
                        {
                            selectedTreeItem.IsExpanded = true;
                        }
                    }
                );
            }
            catch (Exception ex)
            {
                // Only the message is logged; selectPathNode keeps its earlier values.
                LogUtil.LogError(ex.Message);
            }
        }

        // 展开
        private void treeNode_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanding a node also makes it the chosen path, even without a click.
            TreeViewWithIcons node = sender as TreeViewWithIcons;

            // 更新界面的文本框的值
            UpdateTextBoxPath(node.MappedLocalPath, node.ServerPath);

            //展开的时候自动查询目录结构
            ShowLoading(WindowBase.GetResString("loopWaitingMsg") + "...", true, null, false);

            // 异步查询该节点的子文件夹列表
            AsyncUI.AsyncRun(
            () =>
            {
                // The blocking server call runs as the async work, so the UI is not held up while
                // the server answers.
                return RefreshPath(node.ServerPath);

            },
            (FuncResult<List<ObjItemBase>> res) =>
            {
                if (res.status != 0 || res.ObjValue == null)
                {
                    // On failure the Expanded handler is still attached, because only a successful
                    // ParsePathList detaches it, so the next expand asks the server again.
                    RestoreTreeItem(node);
                }
                else
                {
                    ParsePathList(res, node);
                }

                // The loading overlay is hidden on both the success path and the failure path.
                HideLoading();
            }
            );
        }

        // 刷新指定的路径，从服务器获取子文件夹列表
        private static FuncResult<List<ObjItemBase>> RefreshPath(string path)
        {
            DateTime dtStart = DateTime.Now;

            // The event turns the callback-based API into a blocking call. WaitOne has no timeout,
            // so the calling thread waits until the callback runs.
            System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

            FuncResult<List<ObjItemBase>> result = new FuncResult<List<ObjItemBase>>();
            APIGetFileFolderList getListAPI = new TALRORO.APILibrary.API.APIGetFileFolderList(path, 0, false, 0, 3000);
            getListAPI.ActionCallback = (FuncResult<List<ObjItemBase>> ret) =>
            {
                // The result is stored before Set, so the code after WaitOne reads the server's
                // answer rather than the empty default.
                result = ret;
                mre.Set();
            };
            getListAPI.SendRequestToServer();

            mre.WaitOne();
            DateTime dtEnd = DateTime.Now;
            TimeSpan ts1 = dtEnd.Subtract(dtStart);
            return result;
        }

        // 解析查询返回的结果
        private void ParsePathList(FuncResult<List<ObjItemBase>> result, TreeViewWithIcons parentNode)
        {
            // 成功得到结果，而且没有超出范围
            if ((result.status == (int)Defobjstatus.OK) && (result.ObjValue != null))
            {
                // 清空该节点下的子文件夹列表， 防止在重入的时候重复
                parentNode.Expanded -= new RoutedEventHandler(treeNode_Expanded);
                // The handler is removed before IsExpanded is set, so expanding here does not run
                // treeNode_Expanded again and repeat the query.
                parentNode.IsExpanded = true;
                // Clear drops any earlier children, so loading the same node twice does not list a
                // folder twice.
                parentNode.Items.Clear();
                // IsInit is what makes FindChildTreeViewItem search into this node, and what makes
                // CreateParentTreeForInputPath skip asking the server again.
                parentNode.IsInit = true;

                foreach (ObjItemBase item in result.ObjValue)
                {
                    string strObjPath = item.ObjPath;
                    // The listing can include the folder itself, which is skipped so it does not
                    // appear as its own child.
                    if (string.Compare(parentNode.ServerPath, strObjPath, true) == 0)
                    {
                        continue;
                    }

                    string strObjName = item.ObjName;

                    TreeViewWithIcons newTreeItem = new TreeViewWithIcons();
                    newTreeItem.HeaderText = strObjName;
                    newTreeItem.ServerPath = strObjPath;
                    newTreeItem.FolderPermission = item.Permission;
                    // Every child starts out expandable, because whether it has subfolders is only
                    // known after its own query.
                    newTreeItem.HasChildren = true;

                    // 计算枚举后的路径
                    newTreeItem.MappedLocalPath = MapPathConversionHelper.ConvertCloudPathToMappedLocalPath(strObjPath, parentNode.ServerPath, parentNode.MappedLocalPath);

                    // Each new child gets the handler, so it loads lazily the first time it is
                    // expanded.
                    newTreeItem.Expanded += new RoutedEventHandler(treeNode_Expanded);
                    parentNode.Items.Add(newTreeItem);
                }

                // 添加WellaNoShare文件夹
                AddWellaNoShareFolder(parentNode);
            }
        }

        /// <summary>
        /// Only the storage root "\\" gets this extra entry; it points to the server path "\\\\"
        /// and is given permission value 7.
        /// </summary>
        private void AddWellaNoShareFolder(TreeViewWithIcons storageNode)
        {
            // In C# literals the root test matches a single backslash, and the added entry's
            // server path is two backslashes.
            if ((storageNode!= null) && (storageNode.ServerPath == "\\"))
            {
                string strObjName = "WellaNoShare";

                TreeViewWithIcons newTreeItem = new TreeViewWithIcons();
                newTreeItem.HeaderText = strObjName;
                newTreeItem.ServerPath = "\\\\";
                newTreeItem.FolderPermission = 7L;
                newTreeItem.HasChildren = true;
                // Its local path is the storage node's local path plus the folder name, for
                // example root\WellaNoShare.
                newTreeItem.MappedLocalPath = Path.Combine(storageNode.MappedLocalPath, strObjName);

                newTreeItem.Expanded += new RoutedEventHandler(treeNode_Expanded);
                storageNode.Items.Add(newTreeItem);
            }
        }

        // 移除节点中的占位符 实际上置为空 不可展开
        private void RemoveEmptyNode(TreeViewWithIcons node)
        {
            // Runs only when the node has items and is marked as expandable; it removes the first
            // item and then marks the node as not expandable.
            if (node != null)
            {
                if (node.Items.Count > 0)
                {
                    if (node.HasChildren == true)
                    {
                        RemoveTreePlaceholderItem(node);
                        node.HasChildren = false;
                    }
                }
            }
        }

        // 还原节点改变的状态
        private void RestoreTreeItem(TreeViewWithIcons item)
        {
        }

        // 移除节点中的占位符
        private void RemoveTreePlaceholderItem(TreeViewWithIcons item)
        {
            if (item != null)
            {
                // Assumes the placeholder is always the first child.
                item.Items.RemoveAt(0);
            }
        }

        // 找到根的子节点 
        private TreeViewWithIcons FindRootTreeItem(string localPath)
        {
            foreach (TreeViewWithIcons root in treeView.Items)
            {
                // The first root whose local path matches, ignoring case, is returned; roots are
                // not searched below their top level here.
                if (string.Equals(localPath, root.MappedLocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    return root;
                }
            }

            return null;
        }

        // 找到指定路径的子节点
        private TreeViewWithIcons FindChildTreeViewItem(TreeViewWithIcons parent, string localPath)
        {
            if (parent == null)
            {
                // With no parent, only the roots are compared; no recursion takes place at that
                // level.
                return FindRootTreeItem(localPath);
            }

            // 如果是自己
            if (string.Equals(parent.MappedLocalPath, localPath, StringComparison.OrdinalIgnoreCase))
            {
                return parent;
            }

            // Depth-first search. It goes down only into children already loaded, so a lookup
            // never triggers a server call and never finds a folder that has not been fetched.
            foreach (var item in parent.Items)
            {
                TreeViewWithIcons childTreeItem = item as TreeViewWithIcons;

                if (childTreeItem != null)
                {
                    if (string.Equals(childTreeItem.MappedLocalPath, localPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return childTreeItem;
                    }

                    // 本地
                    if (childTreeItem.IsInit)
                    {
                        // 递归在子孙节点中查找
                        TreeViewWithIcons child = FindChildTreeViewItem(childTreeItem, localPath);

                        if (child != null)
                        {
                            return child;
                        }
                    }
                }
            }

            return null;
        }

        // 更新选择使用的boinding source
        public void UpdateDrives(string inputPath)
        {
            // A reopened window clears its result on close unless OK is clicked again. Stale roots
            // are removed before new ones are added: if Z is remapped to another cloud path,
            // DeleteRootItem drops the old Z, and only then does IsNewDrive, which compares local
            // paths alone, see Z as missing and add it again.
            this.bOKClick = false;

            // 清除已经不存在的盘符
            DeleteRootItem();
            // 检查新增加的磁盘节点
            CheckNewDrive();

            // 展开指定的路径
            if (!string.IsNullOrEmpty(inputPath))
            {
                // The walk reuses the nodes that are already loaded, so only the levels not yet
                // fetched cost a server call.
                ExplandInputPathThread(inputPath);
            }
        }

        // 检查新增加的节点 插入
        private void CheckNewDrive()
        {
            List<DirInfo> driverList = MapPathConversionHelper.GetMappedDrives();
            if (driverList == null)
            {
                // On a null list no roots are added; DeleteRootItem has already run by then.
                return;
            }

            foreach (DirInfo dir in driverList)
            {
                // 判断是否找到
                if (IsNewDrive(dir))
                {
                    AddRootItem(dir);
                }
            }
        }

        // 添加根的节点
        private void AddRootItem(DirInfo item)
        {
            // Built the same way as in InitTreeRoot, but it leaves selectPathNode and the text
            // unchanged.
            if (item == null)
            {
                return;
            }

            TreeViewWithIcons newTreeItem = new TreeViewWithIcons();
            newTreeItem.HeaderText = item.driveLetter + ":";
            newTreeItem.ServerPath = MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(item.cloudPath);
            newTreeItem.HasChildren = true;

            string logoPath = AppDomain.CurrentDomain.BaseDirectory + "Resources\\en-us\\AboutLogo.png";
            if (File.Exists(logoPath))
            {
                newTreeItem.Icon = IconReader.LoadPngImage(logoPath, 0, 0);
            }
            else
            {
                System.Drawing.Icon driveIcon = IconReader.GetDriveIcon("C:\\", false);
                newTreeItem.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(driveIcon.Handle, System.Windows.Int32Rect.Empty,
                                                                  System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }


            newTreeItem.MappedLocalPath = MapPathConversionHelper.GetDrivePathFromDriveLetter(item.driveLetter);

            this.treeView.Items.Add(newTreeItem);

            newTreeItem.Expanded += new RoutedEventHandler(treeNode_Expanded);
        }

        // 判断是否是新增加的路径
        private bool IsNewDrive(DirInfo driveInfo)
        {
            if (driveInfo == null)
            {
                // A null entry counts as new, but AddRootItem returns at once on null, so nothing
                // is added for it.
                return true;
            }

            string driveLetterPath = MapPathConversionHelper.GetDrivePathFromDriveLetter(driveInfo.driveLetter);

            foreach (TreeViewWithIcons rootTree in treeView.Items)
            {
                // Only the local path is compared, which is why DeleteRootItem has to remove a
                // remapped root first.
                if (string.Equals(driveLetterPath, rootTree.MappedLocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        // 删除树中无效节点 查找所有映射盘中对应的节点 然后判断驱动号和路径是否相同 不同则删除 删除映射盘后 资源管理器可以自动删除对应的根节点
        private void DeleteRootItem()
        {
            bool hasInvalidDrive = false;
            List<TreeViewWithIcons> removeList = new List<TreeViewWithIcons>();

            foreach (TreeViewWithIcons treeItem in this.treeView.Items)
            {
                // IsValidDeleteDrive returns true when the root still matches a mapped drive, so
                // false marks the root for removal. A null drive list makes every root fail this
                // test.
                if (!this.IsValidDeleteDrive(treeItem.MappedLocalPath, treeItem.ServerPath))
                {
                    removeList.Add(treeItem);

                    hasInvalidDrive = true;
                }
            }

            // The selection handler is detached while roots are removed, so removing the selected
            // root does not run SelectionChanged on a dead item.
            if(hasInvalidDrive)
            {
                this.treeView.SelectedItemChanged -= new RoutedPropertyChangedEventHandler<object>(SelectionChanged);
            }

            // 逐项删除无效的节点
            foreach (TreeViewWithIcons treeItem in removeList)
            {
                // Removal happens in a second pass because the Items collection cannot change
                // while the loop above is enumerating it.
                this.treeView.Items.Remove(treeItem);
            }

            if (hasInvalidDrive)
            {
                this.treeView.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(SelectionChanged);
            }
        }

        // 判断是否是该删除的根， 查找所有映射盘中对应的节点 然后判断驱动号和路径是否相同 不同则删除 删除映射盘后 资源管理器可以自动删除对应的根节点
        private bool IsValidDeleteDrive(string drive, string cloudPath)
        {
            // The drive list is fetched again for each root that is checked.
            List<DirInfo> driverList = MapPathConversionHelper.GetMappedDrives();
            if (driverList == null)
            {
                return false;
            }

            foreach (DirInfo dir in driverList)
            {
                string driveLetterPath = MapPathConversionHelper.GetDrivePathFromDriveLetter(dir.driveLetter);
                string dirCloudPath = MapPathConversionHelper.ConvertMappedCloudPathToRealCloudPath(dir.cloudPath);
                // 驱动盘和云盘路径相同
                if (string.Equals(drive, driveLetterPath, StringComparison.OrdinalIgnoreCase) && string.Equals(dirCloudPath, cloudPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;

        }

        // 登出需要清除旧的数据
        public void clearAllAfterLogoff()
        {
            // The selection handler is detached around Clear for the same reason as in
            // DeleteRootItem; selectPathNode itself is not reset here.
            this.treeView.SelectedItemChanged -= new RoutedPropertyChangedEventHandler<object>(SelectionChanged);
            this.treeView.Items.Clear();
            this.treeView.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(SelectionChanged);
        }

        // 静态的调对话框接口 这样就不用每次都初始化对象了
        public static SelectPathNode ShowSelectSearchPathDialog(Window parentWindow, string path)
        {
            // Each call builds a new window, and its constructor queries the mapped drives again.
            SelectSearchPathWindow dialog = new SelectSearchPathWindow(path);
            dialog.Owner = parentWindow;
            dialog.Activate();
            dialog.ShowDialog();
            // After Cancel or a title-bar close the paths are empty. After OK they hold the chosen
            // folder, or the first drive if nothing was picked.
            return dialog.selectPathNode;
        }
    }
}
