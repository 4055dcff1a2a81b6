/*
 * Runs the session after logon. The constructor records the window in _mainW, readies the tray
 * icon and forces a window handle. On Loaded, the proxy is checked or started, WebDAVURL is
 * fetched and missing drives are mapped again in the background; then, on the UI thread, the drive
 * list is rebuilt, notifyClient is connected and any pending Explorer command runs. MapDriveExtend
 * and MapDisappearedDrives both go through MapOne, which registers the cloud URL with the proxy,
 * installs the drive and rewrites the XML drive record that Preview and later remaps read. Proxy
 * notices reach notifyClient's handlers and are passed to the dispatcher, and only Exit sets the
 * flag that lets closing really close the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using DataContract;
using DataContract.Command;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.ActivatorClass;
using TALRORO.DriveMapping.Code.EncryptionDialog;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Code.WebDAV.Windows;
using TALRORO.DriveMapping.Control;
using TALRORO.DriveMapping.MainUI;
using TALRORO.DriveMapping.MainUI.PathLengthExceedsLimit;
using TALRORO.DriveMapping.MainUI.Search;
using TALRORO.DriveMapping.Monitor;
using TALRORO.DriveMapping.NotifyTrayIcon;
using TALRORO.DriveMapping.Options;
using TALRORO.DriveMapping.PopupDialog;
using TALRORO.DriveMapping.ViewModel;
using StringUtil = TALRORO.DriveMapping.Code.StringUtil;

namespace TALRORO.DriveMapping
{
    /// <summary>
    /// The tray app's main window, opened after logon. It holds the tray icon and its menu, the
    /// list of mapped drives with map, repair and disconnect, the link to the proxy (start,
    /// NotifyClient and its notices) and the receiver of WM_COPYDATA from a second instance
    /// (dwData 39170) and the Explorer menu (ids 1-22), which find it by its title. Closing only
    /// hides it.
    /// </summary>
    public partial class MainWindow : WindowBase
    {
        /// <summary>
        /// WndProc treats a WM_COPYDATA with this dwData as the second instance's command line and
        /// any other dwData as an Explorer menu command id.
        /// </summary>
        private const int MSG_SECOND_INSTANCE = 39170;

        /// <summary>
        /// Set by the constructor. Exit clears it only while it still points at this window, so a
        /// window created later keeps its reference.
        /// </summary>
        public static MainWindow _mainW;
        /// <summary>
        /// The client connected to the proxy's NOTIFY channel (by InitConnectionCommand); the
        /// transfer rows' StopTransfer and the key answers go through it.
        /// </summary>
        public static NotifyClient notifyClient = new NotifyClient();
        /// <summary>
        /// Makes InitConnectionCommand assign the notice handlers only once, however often it
        /// reconnects.
        /// </summary>
        private bool _notifyHandlersSet;
        /// <summary>
        /// Static, so it outlives this window: after a log off and a new logon, DealDrive is not
        /// started a second time.
        /// </summary>
        private static bool _dealDriveStarted;
        /// <summary>
        /// The account's cloud WebDAV URL, fetched at logon.
        /// </summary>
        public static string WebDAVURL;

        /// <summary>
        /// Together with now: once at least five minutes have passed since now, the next transfer
        /// notice clears this flag, saves the balloon setting as off and calls SyncData.
        /// </summary>
        public bool isHideBalloon5mins;
        public DateTime now;
        /// <summary>
        /// True only while MapDisappearedDrives runs; it is reset even when that remap throws,
        /// because the catch swallows the error.
        /// </summary>
        public bool isBeginMapDisappearedDrive;
        /// <summary>
        /// Told the result of MapDriveExtend (PathLengthExceedsLimitWindow).
        /// </summary>
        public Action<bool> MapDriveRetAtion { get; set; }

        /// <summary>
        /// Cached by SyncData from the IsHideBalloon setting; while true, transfer rows still reach
        /// the transfer list but no balloon is shown.
        /// </summary>
        private bool _hideBalloon;
        /// <summary>
        /// Kept so that further transfer rows go into the balloon that is already on screen; a new
        /// balloon is made only after this one has gone.
        /// </summary>
        private EditedTransferBalloon _transferBalloon;
        private EditedTransferWindow _transferWindow;
        private SearchWindow _searchWindow;
        /// <summary>
        /// Reused by OnLongPath to add messages, unless the helper reports that no window has been
        /// shown yet.
        /// </summary>
        private PathLengthExceedsLimitWindow _longPathWindow;

        public MainWindow()
        {
            _mainW = this;
            // False means OnClosing only hides the window; Exit sets it before really closing.
            _closeWindow = false;
            InitializeComponent();
            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Icon.ico");
            // Falls back to the system application icon when Icon.ico is missing from the program
            // folder.
            taskbarIcon.Icon = File.Exists(icon) ? new System.Drawing.Icon(icon) : System.Drawing.SystemIcons.Application;
            // The tray commands find this window from the TaskbarIcon they are given.
            taskbarIcon.DoubleClickCommandParameter = taskbarIcon;
            // Only the top-level menu items get the icon as their command parameter; items in
            // nested submenus are not touched here.
            foreach (object item in trayMenu.Items)
            {
                if (item is MenuItem)
                    ((MenuItem)item).CommandParameter = taskbarIcon;
            }
            taskbarIcon.ForceCreate(false);
            // A window handle exists from now on, so Explorer's messages reach the window even
            // while it is hidden.
            new WindowInteropHelper(this).EnsureHandle();
            // Startup work waits for Loaded, which needs the tray icon and the handle set up
            // first.
            Loaded += MainWindow_Loaded;
        }

        #region Start
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook on the window's own handle is what lets WM_COPYDATA from Explorer and from
            // a second instance reach WndProc.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Customer c = WebDAVSystem.Instance.CurrentCustomer;
            tbUser.Text = c != null ? "Logged on as " + c.Username : "";
            // The balloon setting is read before any transfer notice can arrive.
            SyncData();
            StaticView.InitialAll((s, a) => { }, (s, a) => { });
            // Shows the drives that exist now; the list is built again at the end, after any
            // missing drives have been mapped.
            InitDriveList();

            ShowLoading("Connecting to the WebDAV service...", true);
            // Order matters here. The proxy must be running before drives are mapped again,
            // because MapOne registers each cloud URL with it; if it is still down after a start
            // attempt, the remap is skipped.
            AsyncUI.AsyncRun(() =>
            {
                bool running = ProxyServer.CheckProxyServiceByOtherClass();
                if (!running)
                {
                    ProxyServer.CheckService(false);
                    // After trying to start the service, the proxy is asked again whether it
                    // answers; that answer decides the remap and the balloon.
                    running = ProxyServer.TryToSendMsgToProxy();
                }
                // WebDAVURL is static and fetched only when empty, so a value already held in this
                // process is reused.
                if (string.IsNullOrEmpty(WebDAVURL))
                    WebDAVURL = APIUtil.Instance.GetWebDAVURL(true);
                if (c != null)
                    WebDavDealDriveIssue.CheckAndUninstallDrives(c.CustomerID);
                if (running)
                    MapDisappearedDrives();
                return running;
            }, running =>
            {
                HideLoading();
                InitDriveList();
                // Connects to the proxy only after the start attempt above, so the notice channel
                // has a listener to reach.
                InitConnectionCommand();
                if (!_dealDriveStarted)
                    WebDavDealDriveIssue.DealDrive();
                _dealDriveStarted = true;
                // The welcome balloon appears only when the proxy answered; otherwise the
                // service-no-response text is shown.
                if (!running)
                    ShowBalloon(new WelcomeBalloon(400, "", ResManager.GetResString("MapDriveSvcNoResponse"), this));
                else if (c != null)
                    ShowBalloon(new WelcomeBalloon(600, "", "Welcome, " + c.Username, this));

                ShellMenuCommand pending = ShellMenuCommand.Pending;
                // Cleared before it runs, so a command that throws or re-enters is not run twice.
                ShellMenuCommand.Pending = null;
                if (pending != null)
                    RunShellCommand(pending);
            });
        }

        /// <summary>
        /// Maps again the saved drives of this customer that are no longer there.
        /// </summary>
        private void MapDisappearedDrives()
        {
            isBeginMapDisappearedDrive = true;
            try
            {
                // Letters are compared in upper case, so "e" in the saved record matches a present
                // "E".
                List<string> present = new WindowsWebDAV().ScanDrive().Select(d => d.driveLetter.ToUpper()).ToList();
                foreach (DirInfo d in XMLHelper.ReadXML())
                {
                    string error;
                    // Only saved drives whose letter is not present now are mapped, with the subst
                    // flag taken from the saved type; the error text from MapOne is not used.
                    if (!present.Contains(d.driveLetter.ToUpper()) && !string.IsNullOrEmpty(d.driveLetter))
                        MapOne(d.driveLetter[0], d.driveName, d.cloudPath, d.driveType == DirInfo.DirType.Subst, out error);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining remaps; it is logged without telling the user.
                LogUtil.LogError(ex);
            }
            isBeginMapDisappearedDrive = false;
        }
        #endregion

        #region Window messages
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Win32.NativeMethods.WM_COPYDATA)
            {
                // lParam points to a COPYDATASTRUCT owned by the sender.
                Win32.COPYDATASTRUCT cds = (Win32.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.COPYDATASTRUCT));
                // cbData counts bytes and the text is UTF-16, so it is halved into characters, for
                // example 10 bytes read 5 characters, "E:\a" plus a NUL, which TrimEnd removes.
                string data = cds.cbData > 0 ? Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2).TrimEnd('\0') : "";
                // The text and the type are copied out now, because the sender's buffer is valid
                // only while this message is being handled.
                int type = cds.dwData.ToInt32();
                // The sender waits for this message to return, so the work runs afterwards.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (type == MSG_SECOND_INSTANCE)
                        ReceiveSecondInstance(data);
                    else
                        RunShellCommand(ShellMenuCommand.Parse(type.ToString(), data));
                }));
                // Returning 1 with handled set tells the sender the data was taken; any other
                // message falls through with handled left false.
                handled = true;
                return new IntPtr(1);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// data is the second instance's command line, one argument per line.
        /// </summary>
        private void ReceiveSecondInstance(string data)
        {
            // Empty data gives no arguments, and with fewer than two arguments the window is
            // shown.
            string[] args = string.IsNullOrEmpty(data) ? new string[0] : data.Split('\n');
            global::DriveMapping.App.MyReceive(args);
            // A bare launch of a second copy, with at most one argument, brings this window
            // forward instead.
            if (args.Length < 2)
                ShowMainWCommand();
        }

        /// <summary>
        /// Opens the window or does the action of one Explorer menu command.
        /// </summary>
        public void RunShellCommand(ShellMenuCommand cmd)
        {
            LogUtil.LogInfo("Shell command " + cmd.Id + " (" + cmd.Action + "): " + cmd.Path);
            // Paths outside any mapped drive convert to empty, and then the raw local path is used
            // as the cloud path.
            string cloudPath = MapPathConversionHelper.ConvertLocalPathToCloudPath(cmd.Path);
            if (string.IsNullOrEmpty(cloudPath))
                cloudPath = cmd.Path;
            // Only the synchronous part is covered: errors from the dialogs are logged and shown,
            // while failures in the background callbacks are handled by the callbacks themselves.
            try
            {
                switch (cmd.Action)
                {
                    case ShellMenuAction.Lock:
                    case ShellMenuAction.Unlock:
                    case ShellMenuAction.ForceUnlock:
                        LockUnlock(cmd, cloudPath);
                        break;
                    case ShellMenuAction.ManageLocks:
                    case ShellMenuAction.ManageDropBoxes:
                        // the advanced page holds the links to the lock list and the cloud options
                        OptionWindow.Show(5, this);
                        break;
                    case ShellMenuAction.ManageShares:
                    case ShellMenuAction.ManagePublishes:
                        new SelectShareWindow(cloudPath, false, 0) { Owner = this }.Show();
                        break;
                    case ShellMenuAction.Search:
                        // SearchCommand creates the search window when needed, so _searchWindow is
                        // set before the path is passed on.
                        SearchCommand();
                        _searchWindow.SetSearchPath(cmd.Path);
                        break;
                    case ShellMenuAction.Publish:
                        Publish(cloudPath, cmd.IsFolder);
                        break;
                    case ShellMenuAction.ShowPublishURL:
                        new ShowPublishURLWindow(cloudPath, cmd.IsFolder) { Owner = this }.Show();
                        break;
                    case ShellMenuAction.Share:
                        // A new share starts from permission value 7; a reshare below passes on
                        // the permission the menu command carried.
                        Share(cloudPath, cmd.IsFolder, false, 7);
                        break;
                    case ShellMenuAction.EditShare:
                    case ShellMenuAction.Reshare:
                        SelectShareWindow select = new SelectShareWindow(cloudPath, cmd.Action == ShellMenuAction.Reshare, cmd.ObjID) { Owner = this };
                        // Modal, so bAdd is final when it is read on the next line.
                        select.ShowDialog();
                        if (select.bAdd)
                            Share(cloudPath, cmd.IsFolder, cmd.Action == ShellMenuAction.Reshare, cmd.Action == ShellMenuAction.Reshare ? cmd.Permission : 7);
                        break;
                    case ShellMenuAction.GetALink:
                        new GetALinkWindow(cloudPath, cmd.IsFolder) { Owner = this }.Show();
                        break;
                    case ShellMenuAction.DropBoxLink:
                        DropBoxLink(cmd, cloudPath);
                        break;
                    case ShellMenuAction.Preview:
                        Preview(cmd.Path, cloudPath);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
                CustomMsgBox.Show(ex.Message, this);
            }
        }
        #endregion

        #region Shell command flows
        /// <summary>
        /// Locks or unlocks the file on the cloud, records the result for the Explorer badges and
        /// tells the user.
        /// </summary>
        private void LockUnlock(ShellMenuCommand cmd, string cloudPath)
        {
            bool bLock = cmd.Action == ShellMenuAction.Lock;
            ShowLoading(bLock ? "Locking..." : "Unlocking...", true);
            // The request runs in the background; the callback runs afterwards with its reply.
            AsyncUI.AsyncRun(() => APIUtil.Instance.APIEditLockUnlockFile(bLock ? "lock" : "unlock", cloudPath, "W", "E", 0, "", ""), ret =>
            {
                HideLoading();
                // A null reply or a false Result counts as failure. The server's description, or a
                // generic text, is shown together with the lock owner when the reply names one.
                if (ret == null || !ret.Result)
                {
                    string who = ret != null && ret.ObjValue != null ? " (locked by " + ret.ObjValue.LockOwner + ")" : "";
                    CustomMsgBox.Show((ret != null && !string.IsNullOrEmpty(ret.Description) ? ret.Description : "The request failed.") + who, this);
                    return;
                }
                // the Explorer badges look the file up by the server path the shell extension derives
                long custID = WebDAVSystem.Instance.CurrentCustomer.CustomerID;
                // Falls back to the cloud path when the local path cannot be turned into a server
                // path.
                string serverPath = global::WebDAV.SQLiteClient.UtilitySQLiteCommands.ConvertLocalPathtToServerPath(cmd.Path, custID) ?? cloudPath;
                global::WebDAV.SQLiteClient.LockCloudFileDB db = global::WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance;
                // The row is always deleted first: a lock then leaves exactly one new row, and an
                // unlock leaves none.
                db.DeletePath(serverPath, custID);
                string user = WebDAVSystem.Instance.CurrentCustomer.Username;
                // Uses the server's lock time when the reply has one, otherwise the current time.
                DateTime lockTime = ret.ObjValue != null ? ret.ObjValue.LockTime : DateTime.Now;
                if (bLock)
                {
                    // Without server lock details, the lock is recorded as never expiring.
                    db.Insert(new global::WebDAV.SQLiteClient.LockFileInfo { ServerPath = serverPath, LockOwner = user, LockBy = user, LockTime = lockTime, ExpirationTime = ret.ObjValue != null ? ret.ObjValue.ExpirationTime : DateTime.MaxValue, CusID = custID });
                }
                // Labels and values are both pipe-separated, in the same order; an unlock shows
                // who held the lock, as the menu reported it.
                CustomMsgBox.ShowLockUnlockDetailMessage("File Name:|File Path:|Locked by:|Lock Time:",
                    Path.GetFileName(cmd.Path) + "|" + cmd.Path + "|" + (bLock ? user : cmd.LockBy) + "|" + lockTime,
                    this, ResManager.GetResString(bLock ? "LockNotifyDlgTitle" : "UnlockNotifyDlgTitle"), bLock, cmd.Path, DateTime.Now);
            });
        }

        /// <summary>
        /// The share dialog, then the cloud call that creates the share.
        /// </summary>
        private void Share(string cloudPath, bool bFolder, bool bReshare, double permission)
        {
            ShareFolderWindow win = new ShareFolderWindow(cloudPath, bFolder, bReshare, permission) { Owner = this };
            // Modal, so bCreate and shareListDetail are final when they are read.
            win.ShowDialog();
            if (win.bCreate)
                CreateShare(win.shareListDetail, cloudPath, false, bFolder);
        }

        /// <summary>
        /// The publish dialog, the cloud call, then the window with the links.
        /// </summary>
        private void Publish(string cloudPath, bool bFolder)
        {
            PublishFolderWindow win = new PublishFolderWindow(cloudPath, bFolder) { Owner = this };
            win.ShowDialog();
            if (win.bCreate)
                CreateShare(win.shareListDetail, cloudPath, true, bFolder);
        }

        private void CreateShare(TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail detail, string cloudPath, bool publish, bool bFolder)
        {
            ShowLoading(publish ? "Publishing..." : "Sharing...", true);
            AsyncUI.AsyncRun(() =>
            {
                // An empty string means success; the share list cache is refreshed in the
                // background before the UI step runs.
                string error = TraySession.CreateShare(detail, cloudPath);
                if (error == "")
                    global::WebDAV.SQLiteClient.DBShareFileWriterHelper.InstanceShareFileWriter.RefreshShareList(WebDAVSystem.Instance.CurrentCustomer.CustomerID);
                return error;
            }, error =>
            {
                HideLoading();
                // Errors are shown first; a successful publish opens the window with the links,
                // and a share only confirms.
                if (error != "")
                    CustomMsgBox.Show(error, this);
                else if (publish)
                    new ShowPublishURLWindow(cloudPath, bFolder) { Owner = this }.Show();
                else
                    CustomMsgBox.Show("The share \"" + detail.ShareName + "\" was created.", this);
            });
        }

        /// <summary>
        /// 19 creates the drop box link of the folder, 20 copies the one the menu already knows.
        /// </summary>
        private void DropBoxLink(ShellMenuCommand cmd, string cloudPath)
        {
            // With a URL already known, id 20 copies it without a server call; an id 20 that has
            // no URL falls through and creates a link like id 19.
            if (cmd.Id == 20 && !string.IsNullOrEmpty(cmd.Url))
            {
                NativeClipboard.SetText(cmd.Url);
                new ExtensionMenusMessageBox(cmd.Url, COPYDATASTRUCT_TYPE_OF_DATA.CTOD_COPY_FILE_DROP_BOX_URL, cmd.Path) { Owner = this }.Show();
                return;
            }
            // No wait dialog is shown while the link is created.
            AsyncUI.AsyncRun(() => TraySession.CreateDropBoxLink(cmd.Path, cloudPath), ret =>
            {
                // A missing reply, a false Result or a reply without link data all count as
                // failure.
                if (ret == null || !ret.Result || ret.ObjValue == null)
                {
                    CustomMsgBox.Show(ret != null && !string.IsNullOrEmpty(ret.Description) ? ret.Description : "The link could not be created.", this);
                    return;
                }
                NativeClipboard.SetText(ret.ObjValue.ShareURL);
                new ExtensionMenusMessageBox(ret.ObjValue.ShareURL, COPYDATASTRUCT_TYPE_OF_DATA.CTOD_CREATE_FILE_DROP_BOX_URL, cmd.Path) { Owner = this }.Show();
            });
        }

        /// <summary>
        /// Previews the file through its mapped drive's local URL.
        /// </summary>
        private void Preview(string localPath, string cloudPath)
        {
            string url = "";
            // The drive record is matched by the path's first character, case-insensitively; paths
            // of two characters or fewer match none, and the URL then stays empty.
            DirInfo drive = XMLHelper.ReadXML().FirstOrDefault(d => localPath.Length > 2 && string.Compare(d.driveLetter, localPath.Substring(0, 1), true) == 0);
            if (drive != null)
                url = drive.driveURL.TrimEnd('/') + "/" + string.Join("/", localPath.Substring(3).Split('\\').Select(Uri.EscapeDataString));
            // The preview opens even with an empty URL, as when no mapped drive matched.
            new PreviewDlg(url, Path.GetDirectoryName(localPath), cloudPath) { Owner = this }.Show();
        }
        #endregion

        #region Drive list
        public void InitDriveList()
        {
            List<DirInfo> drives = new List<DirInfo>();
            // A failed scan is logged and leaves the list empty, so the window then shows no
            // drives.
            try
            {
                drives = new WindowsWebDAV().ScanDrive();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            // The view-model list and the panel are rebuilt from the same scan so they stay in
            // step.
            MainWindowViewModel.GetInstance.MappedDriveList.Clear();
            spDrives.Children.Clear();
            foreach (DirInfo d in drives)
            {
                MainWindowViewModel.GetInstance.MappedDriveList.Add(d);
                DriveInfoItem item = new DriveInfoItem(d.driveLetter, d.cloudPath);
                // Each row's callbacks capture their own drive's letter, and FinishDisconnect and
                // FinishRepair use it.
                item.finish = (i, msg) => FinishDisconnect(d.driveLetter, msg);
                item.repairFinish = (i, dir) => FinishRepair(d.driveLetter, dir);
                spDrives.Children.Add(item);
            }
            cbDriveLetter.Items.Clear();
            // Offers only letters that are free now; the last of them is preselected.
            foreach (char letter in DriveLetter.GetAvailableDriveLetter())
                cbDriveLetter.Items.Add(letter + ":");
            if (cbDriveLetter.Items.Count > 0)
                cbDriveLetter.SelectedIndex = cbDriveLetter.Items.Count - 1;
        }

        private void FinishDisconnect(string letter, string msg)
        {
            // The drive record is forgotten before the list is rebuilt, so the drive is not mapped
            // again at the next start.
            TraySession.ForgetDrive(letter);
            InitDriveList();
            CustomMsgBox.Show(msg, this);
        }

        private void FinishRepair(string letter, DirInfo dir)
        {
            // A null record means the drive is no longer there; the user is told, with the letter,
            // and the list is refreshed instead of repairing.
            if (dir == null)
            {
                CustomMsgBox.Show(string.Format(ResManager.GetResString("DriveDisconnectByYourself"), letter), this);
                InitDriveList();
                return;
            }
            ShowLoading("Repairing...", true);
            // The repair result is not shown; the list is rebuilt either way so it reflects what
            // now exists.
            AsyncUI.AsyncRun(() => NewWebDAV(dir.driveURL).Repair(dir.driveLetter[0]), ok =>
            {
                HideLoading();
                InitDriveList();
            });
        }

        private void btnMap_Click(object sender, RoutedEventArgs e)
        {
            // No selection means no free letter was offered.
            if (cbDriveLetter.SelectedItem == null)
            {
                CustomMsgBox.Show(ResManager.GetResString("NoAvaliableLetterWarnMsg"), this);
                return;
            }
            string letter = cbDriveLetter.SelectedItem.ToString();
            // A single entry keyed by the chosen letter; with isAutoMap false, the entry's
            // automatic-mapping setting is ignored.
            Dictionary<char, WebDAVSettings> items = new Dictionary<char, WebDAVSettings>();
            items[letter[0]] = new WebDAVSettings() { Drive_Letter = letter[0], RemotePath = tbRemotePath.Text.Trim(), DriveName = tbDriveName.Text.Trim(), UserType = DriveMappingSettingUser.AllUser };
            MapDriveExtend(false, letter, tbDriveName.Text.Trim(), items, tbRemotePath.Text.Trim());
        }

        /// <summary>
        /// Maps each entry (letter -> cloud path) through the proxy, in the background; the result
        /// goes to MapDriveRetAtion, failures also to a message.
        /// </summary>
        public void MapDriveExtend(bool isAutoMap, string driveLetter, string driveName, Dictionary<char, WebDAVSettings> items, string remotePath)
        {
            ShowLoading("Mapping drive...", true);
            // The subst setting is read once on the UI thread, before the background work, and
            // applies to every entry.
            bool subst = StaticView.vmSettings != null && StaticView.vmSettings.IsEnableSubst;
            AsyncUI.AsyncRun(() =>
            {
                string error = "";
                // Mapping stops at the first failure, so entries mapped before it stay mapped and
                // those after it are not tried; error then holds that failure, or "" when all
                // succeeded or were skipped.
                foreach (WebDAVSettings s in items.Values)
                {
                    if (isAutoMap && !s.MapDefaultDrivesAutomatically)
                        continue;
                    if (!MapOne(s.Drive_Letter, string.IsNullOrEmpty(s.DriveName) ? driveName : s.DriveName, s.RemotePath, subst, out error))
                        break;
                }
                return error;
            }, error =>
            {
                HideLoading();
                InitDriveList();
                // The callback is always told the outcome; the message is shown only on failure.
                if (error != "")
                    CustomMsgBox.Show(error, this);
                MapDriveRetAtion?.Invoke(error == "");
            });
        }

        /// <summary>
        /// One drive: check the cloud path, register it with the proxy, map the proxy's local URL
        /// to the letter and save it in the drive record.
        /// </summary>
        private bool MapOne(char letter, string driveName, string remotePath, bool subst, out string error)
        {
            error = "";
            // The URL must have been fetched and must not be one of the two failure markers; in
            // these cases the proxy is never contacted.
            if (string.IsNullOrEmpty(WebDAVURL) || WebDAVURL == "NORESPONSE" || WebDAVURL.StartsWith("ERR101"))
            {
                error = ResManager.GetResString("MapDriveSvcNoResponse");
                return false;
            }
            string path = StringUtil.FormatPath(remotePath);
            // The cloud URL is the account URL with any trailing slash removed, followed by the
            // formatted path.
            string cloudURL = WebDAVURL.TrimEnd('/') + path;
            if (!APIUtil.Instance.CheckPath(cloudURL))
            {
                error = string.Format(ResManager.GetResString("MapDrivePathInvalid"), letter, remotePath);
                return false;
            }
            string code = "";
            // The proxy fills code, which becomes part of the local URL that the drive is mapped
            // to.
            if (!ProxyServer.RegistryMappingToken(cloudURL, ref code))
            {
                error = ResManager.GetResString("MapDriveSvcNoResponse");
                return false;
            }
            if (string.IsNullOrEmpty(driveName))
                driveName = path == "/" ? "My Cloud Storage" : path.Substring(path.LastIndexOf('/') + 1);
            string localURL = ProxyServer.GetLocalMappingURL(path, code);
            try
            {
                // A false result and an exception both produce the mapdriveFailed text; only the
                // exception adds its message as the third value.
                if (!NewWebDAV(localURL).Install(driveName, letter, subst))
                {
                    error = string.Format(ResManager.GetResString("mapdriveFailed"), letter, remotePath, "");
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = string.Format(ResManager.GetResString("mapdriveFailed"), letter, remotePath, ex.Message);
                return false;
            }
            // The saved record keeps one entry per letter: an old entry for the letter, in any
            // case, is removed before the new one is added.
            List<DirInfo> saved = XMLHelper.ReadXML();
            saved.RemoveAll(d => string.Compare(d.driveLetter, letter.ToString(), true) == 0);
            saved.Add(new DirInfo { driveLetter = letter.ToString(), driveName = driveName, driveURL = localURL, cloudPath = path, driveType = subst ? DirInfo.DirType.Subst : DirInfo.DirType.WebDAV, customerID = WebDAVSystem.Instance.CurrentCustomer.CustomerID.ToString() });
            XMLHelper.WriteXML(saved);
            return true;
        }

        /// <summary>
        /// Repairs every mapped drive (WebDavDealDriveIssue calls it when all its drives are down).
        /// </summary>
        public void RepairAllDrives()
        {
            // Queued on the window's dispatcher so the question is asked on the UI thread from
            // whatever thread calls.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Confirming repairs without asking again; declining clears WebDavDealDriveIssue's
                // busy flag here.
                if (CustomMsgBox.ShowYesOrNo(ResManager.GetResString("DriveRepairAskMsg").Replace("{0}", "all"), this, "Repair", "Cancel") == true)
                    RepairtWithoutConfirmation(null);
                else
                    WebDavDealDriveIssue.isBusy = false;
            }));
        }

        public void RepairtWithoutConfirmation(Action done)
        {
            ShowLoading("Repairing...", true);
            AsyncUI.AsyncRun(() =>
            {
                // The proxy check's result is not used; RepairAll's result is passed to a callback
                // that does not read it.
                ProxyServer.CheckProxyServiceByOtherClass();
                return new WindowsWebDAV().RepairAll();
            }, ok =>
            {
                HideLoading();
                // The busy flag is cleared after the repair as well, so later drive checks can run
                // again.
                WebDavDealDriveIssue.isBusy = false;
                InitDriveList();
                done?.Invoke();
            });
        }

        /// <summary>
        /// Maps every mapped WebDAV drive again as a subst drive; returns the letters that failed.
        /// </summary>
        public List<string> ConvertToSubstDrive()
        {
            List<string> failed = new List<string>();
            foreach (DirInfo d in new WindowsWebDAV().ScanDrive().Where(x => x.driveType != DirInfo.DirType.Subst))
            {
                IWebDAV webDAV = NewWebDAV(d.driveURL);
                // If the uninstall fails the install is not tried; either failure records the
                // letter.
                if (!(webDAV.Uninstall() && webDAV.Install(d.driveName, d.driveLetter[0], true)))
                    failed.Add(d.driveLetter);
            }
            return failed;
        }

        /// <summary>
        /// Maps every subst drive again; returns the letters that failed.
        /// </summary>
        public List<string> RepairAllSubstDrive()
        {
            List<string> failed = new List<string>();
            foreach (DirInfo d in new WindowsWebDAV().ScanDrive().Where(x => x.driveType == DirInfo.DirType.Subst))
            {
                // Repairs each subst drive at its own letter and collects the letters that failed.
                if (!NewWebDAV(d.driveURL).Repair(d.driveLetter[0]))
                    failed.Add(d.driveLetter);
            }
            return failed;
        }

        private static IWebDAV NewWebDAV(string url)
        {
            IWebDAV webDAV = new WindowsWebDAV();
            webDAV.SetupWebDAVURL(url);
            // Every drive carries the customer id followed by ";" as its extension string, so
            // creating one needs a logged-on customer.
            webDAV.SetupExtensionStr(WebDAVSystem.Instance.CurrentCustomer.CustomerID + ";");
            return webDAV;
        }
        #endregion

        #region Proxy notices
        /// <summary>
        /// Connects (once) to the proxy's NOTIFY channel and routes its messages to the balloons and
        /// dialogs.
        /// </summary>
        public void InitConnectionCommand()
        {
            // Handlers are assigned only on the first call; later calls check the proxy first, and
            // every call connects again.
            if (!_notifyHandlersSet)
            {
                _notifyHandlersSet = true;
                // The client calls these handlers off the UI thread, so each one queues its work
                // onto the window's dispatcher.
                notifyClient.NewTransferItemHandler = item => Dispatcher.BeginInvoke(new Action(() => OnTransferItem(item)));
                notifyClient.EnterEncKeyHandler = msg => Dispatcher.BeginInvoke(new Action(() => OnEncryptionKey(msg)));
                notifyClient.LockUnlockMessageHandler = msg => Dispatcher.BeginInvoke(new Action(() => OnLockUnlock(msg)));
                // The watchers scan as they start, so they start off the message loop.
                notifyClient.ServiceMonitoringMessageHandler = msg => System.Threading.Tasks.Task.Run(() => ActivatorObjectHelper.Instance.StartScan(msg.processIDs, msg.ServerPaths));
                notifyClient.LongPathMessageHandler = msg => Dispatcher.BeginInvoke(new Action(() => OnLongPath(msg)));
                // Runs directly on the calling thread, because refreshing Explorer does not touch
                // this window.
                notifyClient.RefreshExplorerMessageHandler = msg => ShellRefresh.RefreshThisPC();
            }
            else
            {
                ProxyServer.CheckProxyServiceByOtherClass();
            }
            notifyClient.ConnectToProxy(APIUtil.NotifyHost, ProxyServer.port);
        }

        private void OnTransferItem(TransferItem item)
        {
            // the transfer list collects every row, shown or not
            if (_transferWindow == null)
                _transferWindow = new EditedTransferWindow();
            // The transfer list gets every row, even while balloons are hidden.
            _transferWindow.AddTransferItem(item);
            // Once five minutes have passed since now, the balloon setting is saved as off and
            // re-read with SyncData before the hide check below.
            if (isHideBalloon5mins && DateTime.Now.Subtract(now).TotalMinutes >= 5)
            {
                isHideBalloon5mins = false;
                if (StaticView.vmSettings != null)
                    StaticView.vmSettings.SaveDataBalloon(false);
                SyncData();
            }
            if (_hideBalloon)
                return;
            // A new balloon is made when there is none or the last one has been closed; otherwise
            // rows are added to the one already showing.
            if (_transferBalloon == null || !_transferBalloon.IsVisible)
            {
                _transferBalloon = new EditedTransferBalloon(this);
                ShowBalloon(_transferBalloon);
            }
            _transferBalloon.AddBalloonTransferItem(item);
        }

        private void OnEncryptionKey(EncryptionKeyMessage msg)
        {
            // Action 0 asks for the key to encrypt an upload, 1 for the key of a download.
            EncryptionKeyWindowBase win = msg.Action == 0 ? (EncryptionKeyWindowBase)new EnterEncryptionKey() : new EnterDecryptionKey();
            // The window answers the proxy through notifyClient.
            win.Init(msg, notifyClient);
            win.Show();
            win.Activate();
        }

        private void OnLockUnlock(LockUnlockMessage msg)
        {
            // Reopen notices are always shown, whatever the lock or unlock notice settings say.
            if (msg.Action == TransferAction.NeedReopenFile)
            {
                CustomMsgBox.ShowNeedReopen(msg.Message, this, ResManager.GetResString("NeedToReopenFileTitle"));
                return;
            }
            // The three lock actions are checked against the lock setting; every other action
            // counts as an unlock.
            bool bLock = msg.Action == TransferAction.Lock || msg.Action == TransferAction.LockByOther || msg.Action == TransferAction.LockOwner;
            if (bLock && !UnlockFileNotifyHelper.unlockFileNotifySetting.IsShowLockMessage)
                return;
            if (!bLock && !UnlockFileNotifyHelper.unlockFileNotifySetting.IsShowUnlockMessage)
                return;
            // The checkbox starts from the stored per-path notify choice for this UNC path.
            CustomMsgBox.ShowLockUnlockByOtherWithCheckBox(msg.LableNames, msg.LabelDetails, this, msg.UNCPath, msg.ExpirationTime, "", UnlockFileNotifyHelper.unlockFileNotifySetting.IsNotify(msg.UNCPath), bLock);
        }

        private void OnLongPath(LongPathMessage msg)
        {
            // A fresh window is made when there is none or the helper says none has been shown;
            // otherwise the message goes into the window already open.
            if (_longPathWindow == null || !PathLengthExceedsLimitHelper.Instance.HasShownWindow())
            {
                _longPathWindow = new PathLengthExceedsLimitWindow();
                _longPathWindow.UpdateLongPathMessage(msg);
                PathLengthExceedsLimitHelper.Instance.SetHasShowWindow(true);
                _longPathWindow.Show();
            }
            else
            {
                _longPathWindow.UpdateLongPathMessage(msg);
            }
        }

        private void ShowBalloon(UIElement balloon)
        {
            taskbarIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, null);
        }

        /// <summary>
        /// Re-reads the balloon setting after the balloon's hide options changed it.
        /// </summary>
        public void SyncData()
        {
            // The setting is stored as text and turned into a bool here; it is read once and
            // cached in _hideBalloon.
            _hideBalloon = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsHideBalloon"));
        }

        public void MyaccountRefresh()
        {
            // The profile status is not checked; the user line and the basic info are refreshed
            // anyway.
            AsyncUI.AsyncRun(() => APIUtil.Instance.ApiGetMyProfile(), status =>
            {
                Customer c = WebDAVSystem.Instance.CurrentCustomer;
                tbUser.Text = c != null ? "Logged on as " + c.Username : "";
                StaticView.InitialvmBasicInfo((s, a) => { });
            });
        }
        #endregion

        #region Tray commands
        public void ShowMainWCommand()
        {
            Show();
            // Restores a minimized window so that Activate brings it forward.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        public void MapDiveCommand()
        {
            ShowMainWCommand();
            // Focuses the remote path box, where a new mapping starts.
            tbRemotePath.Focus();
        }

        public void SearchCommand()
        {
            if (_searchWindow == null)
            {
                // its title bar's close button closes it for good: the next search opens a new one
                _searchWindow = new SearchWindow();
                // Re-creating the window after it has closed also keeps SetSearchPath from
                // reaching a closed window.
                _searchWindow.Closed += (s, e) => _searchWindow = null;
            }
            _searchWindow.Show();
            // Show makes the window visible; ShowWindow is then called on it as well.
            _searchWindow.ShowWindow();
        }

        public void ShowTransferListCommand()
        {
            if (_transferWindow == null)
                _transferWindow = new EditedTransferWindow();
            // The same window that collects transfer rows in OnTransferItem is reused here, so
            // earlier rows are still there.
            _transferWindow.Show();
            _transferWindow.Activate();
        }

        public void AdvanceCommand()
        {
            OptionWindow.Show(5, this);
        }

        public void IntroductionCommand()
        {
            new Introduction { OpenLogonWhenDone = false }.Show();
        }

        public void LogOffCommand()
        {
            // The delete-password checkbox starts from the saved setting; only an explicit yes
            // goes on.
            if (CustomMsgBox.ShowYesOrNoAndCheckBox(ResManager.GetResString("MsgAreSureLogOff"), this, "Delete my saved password", StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsDeleteUserInfo"))) != true)
                return;
            ShowLoading("Logging off...", true);
            AsyncUI.AsyncRun(() =>
            {
                // Stops the scanning that ServiceMonitoringMessageHandler starts, before the
                // session ends.
                ActivatorObjectHelper.Instance.StopScanAndClear();
                TraySession.LogOff();
                return true;
            }, x =>
            {
                HideLoading();
                CloseChildren();
                // The logon window opens before this one closes, so a window stays open
                // throughout.
                new Logon().Show();
                Exit();
            });
        }

        public void ExitCommand()
        {
            if (CustomMsgBox.ShowYesOrNo(ResManager.GetResString("MsgDoYouWantToExit"), this) != true)
                return;
            CloseChildren();
            // The shutdown flags are set before the window closes and the application shuts down.
            TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown = true;
            WebDavDealDriveIssue.isShoutingdown = true;
            Exit();
            Application.Current.Shutdown();
        }

        private void CloseChildren()
        {
            // Child windows are closed and disposed and their fields cleared, so a later command
            // creates new ones.
            if (_transferWindow != null)
                _transferWindow.CloseAndDispose();
            if (_searchWindow != null)
                _searchWindow.CloseAndDispose();
            _transferWindow = null;
            _searchWindow = null;
        }

        /// <summary>
        /// Closes this window for good and removes the tray icon.
        /// </summary>
        private void Exit()
        {
            // Lets OnClosing pass instead of cancelling and hiding.
            _closeWindow = true;
            // Removes the tray icon before the window closes.
            taskbarIcon.Dispose();
            if (_mainW == this)
                _mainW = null;
            Close();
        }
        #endregion

        #region Buttons
        protected override void OnClosing(CancelEventArgs e)
        {
            // Until Exit has run, closing is cancelled and the window is only hidden, so the tray
            // icon and the message hook stay alive.
            if (!_closeWindow)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }
        #endregion
    }
}
