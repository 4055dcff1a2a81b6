/*
 * Collects a problem description from the user, emails it to a support address, and uploads local
 * log, database and settings files to a server folder named after the user, the version and the
 * time. Typing text enables the send button. Clicking it switches to the upload view and sends the
 * email synchronously. A thread-pool worker then copies files from the cache root into an Upload
 * folder, uploads each one with retries, and reports progress through the dispatcher. One
 * CancellationTokenSource, tripped by the close or cancel buttons, is checked between files and
 * retries and is handed to each upload request.
 */
using TALRORO.APILibrary;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Util;
using LogUtil = TALRORO.Common.Util.LogUtil;
using StringUtil = TALRORO.DriveMapping.Code.StringUtil;
using APIUtil = TALRORO.DriveMapping.Code.APIUtil;
using Action = System.Action;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// SendEmailPage.xaml 的交互逻辑
    /// </summary>
    public partial class SendEmailPage : WindowBase
    {
        /// <summary>
        /// Recipient, subject and body passed by the caller; _body is rebuilt with environment
        /// details and the user's text before sending.
        /// </summary>
        string _supportemail, _subject, _body;

        /// <summary>
        /// Destination paths of files copied into the Upload folder; CopyFiles fills it and the
        /// upload worker walks it in order.
        /// </summary>
        List<string> uploadFileList;
        CancellationToken uploadCancellation;
        /// <summary>
        /// Linked to a default token, so only a Cancel on this source ever sets
        /// IsCancellationRequested; the copy loop, the upload loop, the retry loop and each upload
        /// request all read its token.
        /// </summary>
        CancellationTokenSource uploadCancellationSource;
        /// <summary>
        /// Sum of the copied files' sizes, the denominator of the overall progress bar; it stays 0
        /// when nothing was copied.
        /// </summary>
        long totalSize = 0;
        /// <summary>
        /// Bytes of files already uploaded in full; progressbarAction adds the current file's
        /// DoneSize to it for the overall figure.
        /// </summary>
        long totalDoneSize = 0;
        Progress progress;
        /// <summary>
        /// Set by the upload worker after each attempt, so once the loop ends it holds the outcome
        /// of the last attempt made; it stays true when there were no files to upload.
        /// </summary>
        bool bSendSuccessfully = false;

        public SendEmailPage(string supportemail, string subject, string body)
        {
            InitializeComponent();

            // Turns off minimising for this dialog.
            _enableMin = false;

            _supportemail = supportemail;
            _subject = subject;
            _body = body;

            txtDescription.Focus();
            // The send button starts grey and disabled; txtDescription_TextChanged enables it once
            // non-blank text is typed.
            btnSendEmail.Foreground = new SolidColorBrush(Colors.LightGray);
            btnSendEmail.IsEnabled = false;

            uploadFileList = new List<string>();
            uploadCancellation = new CancellationToken();
            // A linked source over a fresh default token behaves like a plain source here, because
            // the default token never cancels.
            uploadCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(uploadCancellation);
        }

        public override void closeButtonEvent()
        {
            // In the description view the window just closes. In the upload view the close button
            // only requests cancellation, and the worker in UploadFiles closes the window when it
            // stops.
            if (eventContentUI.IsVisible)
            {
                this.Close();
            }
            else if (eventUploadUI.IsVisible)
            {  // 上传界面
                // A second click after cancellation has been requested does nothing.
                if (uploadCancellationSource.Token.IsCancellationRequested) return;

                uploadCancellationSource.Cancel();
            }
        }

        private void btnSendEmail_Click(object sender, RoutedEventArgs e)
        {
            // The view switch comes first so the progress controls are visible before UploadFiles
            // starts the email and the worker.
            SwitchUI(true);
            UploadFiles();
        }

        /// <summary>
        /// Sends the email without attachments through AsyncUI. The body is prefixed with the user
        /// agent, the framework version and the user's text, and the success test requires both
        /// Result and ObjValue. On failure with a description, that text is shown and the window
        /// stays open. With no description, the success message is shown and the window closes.
        /// </summary>
        private void SendEamilWithLog()
        {
            try
            {
                // Any loading overlay already shown is replaced by a fresh one.
                this.HideLoading();
                this.ShowLoading("Please wait", true);

                btnSendEmail.IsEnabled = false;

                // _body is reassigned here, so a second call would wrap the already-prefixed body
                // again.
                _body = "Environment: " + APIConfigBase.UserAgent + "\r" + "Framework version: " + APIConfig.XDotNetVersion + "\r\r" + "User Comments: " + txtDescription.Text + "\r\r" + _body;

                AsyncUI.AsyncRun<FuncResult<bool>>(() =>
                {
                    return Code.Singleton<APIUtil>.Instance.SendEmailToServer(_supportemail, _subject, _body);
                },
                (result) =>
                {
                    this.HideLoading();
                    btnSendEmail.IsEnabled = true;

                    if (result.Result && result.ObjValue)
                    {
                        CustomMsgBox.Show(GetResString("MsgSenEmailSuccess"), MainWindow._mainW);
                        this.Close();
                    }
                    else
                    {
                        string des = result.Description;
                        if (!string.IsNullOrEmpty(des))
                        {
                            CustomMsgBox.Show(des, MainWindow._mainW);
                        }
                        else
                        {
                            CustomMsgBox.Show(GetResString("MsgSenEmailSuccess"), MainWindow._mainW);
                            this.Close();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions thrown while starting the send are only logged; the user sees no
                // message.
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnCancelUpload_Click(object sender, RoutedEventArgs e)
        {

            // Same guard as closeButtonEvent: cancellation is requested once, and the worker
            // notices it at its next check.
            if (uploadCancellationSource.Token.IsCancellationRequested) return;
            uploadCancellationSource.Cancel();
        }

        private void txtDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only input counts as empty, so the button stays disabled until at least
            // one non-space character exists.
            if (txtDescription.Text.Trim().Length > 0)
            {
                btnSendEmail.Foreground = new SolidColorBrush(Colors.Black);
                btnSendEmail.IsEnabled = true;
            }
            else
            {
                btnSendEmail.Foreground = new SolidColorBrush(Colors.LightGray);
                btnSendEmail.IsEnabled = false;
            }
        }

        private void cbxLogFiles_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void cbxLogFiless_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Hidden keeps each panel's layout space; only one of the two panels is visible at a time.
        /// </summary>
        void SwitchUI(bool bUpload)
        {
            if (bUpload)
            {
                eventContentUI.Visibility = Visibility.Hidden;
                eventUploadUI.Visibility = Visibility.Visible;
            }
            else
            {
                eventContentUI.Visibility = Visibility.Visible;
                eventUploadUI.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Deletes only the files directly inside parentPath; subfolders are left alone. The first
        /// failure stops the remaining deletions and is logged.
        /// </summary>
        void DeleteFiles(string parentPath)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(parentPath);
                FileInfo[] files = di.GetFiles();
                foreach (FileInfo fi in files)
                {
                    fi.Delete();
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Shows the total size of the Log, DB and UILog folders in the checkbox label and checks
        /// the box. The configured CachePathRoot is used when set, otherwise the default cache
        /// root.
        /// </summary>
        void CalculatLogFileSize()
        {
            logFilesCheckBox.IsChecked = true;
            string root = "";

            root = WebDAVConfigHelper.Singleleton.GetValue("CachePathRoot");
            if (string.IsNullOrEmpty(root))
            {
                root = WebDAVCacheDir.GetCacheRootPath();
            }

            string sourceLogPath = System.IO.Path.Combine(root, "Log");
            // DirSize is not guarded: a missing folder makes GetFiles throw and the exception goes
            // to this method's caller.
            long LogFileSize = DirSize(new DirectoryInfo(sourceLogPath));

            string dbpath = System.IO.Path.Combine(root, "DB");
            LogFileSize += DirSize(new DirectoryInfo(dbpath));

            string uipath = System.IO.Path.Combine(root, "UILog");
            LogFileSize += DirSize(new DirectoryInfo(uipath));

            string sizelable = GetResString("SupportLogFilesSize");
            // The localized label is a format string whose {0} receives the formatted byte count.
            logFilesCheckBox.Content = string.Format(sizelable, StringUtil.FormatSize(LogFileSize, "B"));
        }

        /// <summary>
        /// Recursive total of all file lengths under d, including every nested subfolder. An empty
        /// tree gives 0.
        /// </summary>
        long DirSize(DirectoryInfo d)
        {
            long size = 0;
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                size += DirSize(di);
            }
            return size;
        }

        /// <summary>
        /// Stages everything to upload in &lt;cache root&gt;\Upload, which is created if missing or
        /// emptied of its top-level files otherwise. Unlike CalculatLogFileSize, this always uses
        /// WebDAVCacheDir.GetCacheRootPath and ignores the CachePathRoot setting.
        /// </summary>
        void CopyLogFilesToUploadFolder()
        {
            string root="";
            root = WebDAVCacheDir.GetCacheRootPath();
            if (!Directory.Exists(root))
            {
                LogUtil.LogError("SendEmailPage, Cache folder is empty");
                return;
            }

            string uploadPath = System.IO.Path.Combine(root, "Upload"); 
            if (!Directory.Exists(uploadPath))
            {
                Directory.CreateDirectory(uploadPath);
            }
            else
            {
                DeleteFiles(uploadPath);
            }

            string sourceLogPath = System.IO.Path.Combine(root, "Log");
            // The prefix keeps sources apart in the flat Upload folder. For example, Log\a.log
            // becomes Upload\proxy_a.log and UILog\a.log becomes Upload\UI_a.log.
            CopyFiles(sourceLogPath, uploadPath, "proxy_"); 

            string UILogPath = System.IO.Path.Combine(root, "UILog");
            CopyFiles(UILogPath, uploadPath, "UI_");

            string dbpath = System.IO.Path.Combine(root, "DB");
            // DB files keep their own names, so a DB file named like an earlier prefixed copy
            // would overwrite it.
            CopyFiles(dbpath, uploadPath);

            // "MapSetting" acts as both the name prefix and a filter flag: only root files ending
            // in .bin.ini or .reg are copied, renamed e.g. x.reg to MapSettingx.reg.
            CopyFiles(root, uploadPath, "MapSetting");

        }

        /// <summary>
        /// Copies the top-level files of parentFolder only; a missing folder is logged and skipped.
        /// </summary>
        void CopyFiles(string parentFolder, string uploadPath, string namePrefix = "")
        {
            if (!Directory.Exists(parentFolder))
            {
                LogUtil.LogError("SendEmailPage, CopyFiles(); parentFolder=" + parentFolder + " does not exist.");
                return;
            }

            string[] logFiles = Directory.GetFiles(parentFolder);
            CopyFiles(logFiles, uploadPath, namePrefix);
        }

        /// <summary>
        /// For each file, copies it with resumable chunked reads and registers the copy for upload.
        /// Cancellation is checked before each file.
        /// </summary>
        void CopyFiles(string[] fileArray, string uploadPath, string namePrefix = "")
        {
            try
            {
                foreach (string fileName in fileArray)
                {
                    if (uploadCancellationSource.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    // The prefix check ignores case, but the extension checks use EndsWith with
                    // its default culture-sensitive, case-sensitive comparison.
                    if (string.Compare(namePrefix, "MapSetting", true) == 0 &&
                        !fileName.EndsWith(".bin.ini") && !fileName.EndsWith(".reg"))
                    {
                        continue;
                    }

                    string destinationPath = System.IO.Path.Combine(uploadPath, namePrefix + System.IO.Path.GetFileName(fileName));

                    // Up to 30 attempts, one second apart. Each retry resumes at the offset the
                    // previous attempt reached, so bytes already written are not copied again.
                    int outOffset = 0;
                    for (int i = 0; i < 30; i++)
                    {
                        bool ret = ReadAndSaveFile(fileName, destinationPath, outOffset, out outOffset);
                        if (ret) break;

                        System.Threading.Thread.Sleep(1000);
                    }

                    // A file is counted and queued even if all 30 attempts failed, as long as some
                    // part of it reached the destination. Its size is whatever was written.
                    if(System.IO.File.Exists(destinationPath) == true)
                    {
                        long filesize = new FileInfo(destinationPath).Length;
                        totalSize += filesize;
                        uploadFileList.Add(destinationPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + ", " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Opens the destination for each chunk with OpenOrCreate, so existing bytes beyond the
        /// written range are not truncated. Returns false and logs on any I/O error, always closing
        /// the stream.
        /// </summary>
        bool WriteFile(string destinationPath, byte[] bytes, int bytesLength, int offset)
        {
            bool ret = true;
            FileStream tofs = null;
            try
            {
                tofs = new FileStream(destinationPath, FileMode.OpenOrCreate, FileAccess.Write);
                tofs.Seek(offset, SeekOrigin.Begin);
                tofs.Write(bytes, 0, bytesLength);
            }
            catch (Exception exx)
            {
                TALRORO.Common.Util.LogUtil.LogError(destinationPath + ":" + exx.Message + ", " + exx.StackTrace);
                ret = false;
            }
            finally
            {
                if (tofs != null)
                {
                    tofs.Close();
                    tofs.Dispose();
                }
            }

            return ret;
        }

        /// <summary>
        /// Copies filePath from inputOffset to the end in 4 MiB chunks. For a 10 MiB file starting
        /// at 0, it writes 4, 4 and 2 MiB and returns outOffset = 10 MiB. If reading fails after
        /// the first chunk, outOffset is 4 MiB and the method returns false.
        /// </summary>
        bool ReadAndSaveFile(string filePath, string destinationPath, int inputOffset, out int outOffset)
        {
            Stream fs = null;
            int offset = inputOffset;
            bool bRet = true;
            int chunksize = 4 * 1024 * 1024;

            try
            {
                // The share flags let the file be read while another writer still has it open or
                // is deleting it.
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                long size = fs.Length;

                // Remaining byte count. A 10 MiB file resumed at 4 MiB gives 6 MiB to go.
                if (offset > 0) size -= offset;

                while (size > 0)
                {
                    byte[] bytes = new byte[chunksize];

                    fs.Seek(offset, SeekOrigin.Begin);
                    int bytesLength = fs.Read(bytes, 0, bytes.Length);
                    // A zero-length read means the file got shorter than the length read at open,
                    // so the loop stops early instead of spinning.
                    if (bytesLength == 0) break;

                    WriteFile(destinationPath, bytes, bytesLength, offset);

                    offset += bytesLength;
                    size -= bytesLength;
                }
            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError(filePath + ":" + ex.Message + ", " + ex.StackTrace);
                // Together with the caller's own one-second sleep, a failed attempt waits about
                // two seconds before the next one.
                System.Threading.Thread.Sleep(1000);

                bRet = false;

            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }

                // Set in finally so the caller learns how far the copy got even when an exception
                // cut it short.
                outOffset = offset;
            }

            return bRet;
        }

        /// <summary>
        /// Progress callback from the upload request. It runs its body synchronously on the UI
        /// dispatcher, adds this step's bytes to the speed tracker and refreshes both bars and the
        /// labels.
        /// </summary>
        void progressbarAction(ProgressInfo p)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                progress.Increase(p.DoneThisTime);

                fileProgressBar.Value = p.Precent * 100;

                try
                {
                    // Overall fraction = (bytes of finished files + bytes of current file) /
                    // totalSize. With 3 MB finished, 1 MB done of the current file and totalSize 8
                    // MB, this gives 0.5, shown as 50.
                    float allPrecent = (float)((totalDoneSize + p.DoneSize) * 1.0 / totalSize * 1.0);

                    totalProgressBar.Value = allPrecent * 100;
                    long timeleft = progress.GetRemainingTime();
                    // Values of int.MaxValue or more are treated as unknown and leave the previous
                    // text in place.
                    if (timeleft < int.MaxValue)
                    {
                        string timeRemainingStr = StringUtil.FormatedTime((long)timeleft);
                        // A zero remaining time is shown as one second while the transfer is still
                        // running.
                        if (timeRemainingStr == "00:00:00")
                        {
                            timeRemainingStr = "00:00:01";
                        }
                        timeLeftTextBlock.Text = timeRemainingStr;
                    }
                    TransferRateTextBlock.Text = progress.GetSpeed("");
                    TotalSizeTextBlock.Text = StringUtil.FormatSize(totalDoneSize + p.DoneSize, "B") + " / " + StringUtil.FormatSize(totalSize, "B");
                }
                catch (Exception)
                {

                }

            }));
        }

        /// <summary>
        /// Uploads the first entry of files into parentpath and blocks the calling thread on a
        /// ManualResetEvent until the request's callback delivers a result. It must therefore run
        /// off the UI thread, as UploadFiles does. The shared cancellation token is attached to the
        /// request.
        /// </summary>
        public FuncResult<long> APIUpload(string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite)
        {
            UploadFileInfo ufi = files[0];

            // The URL carries the first file's offset and compression flag; UploadFiles always
            // passes a one-element list with offset left unset and compression false.
            string URL = GetDropboxURL("YOUR_DROPBOX_ID", "YOUR_DROPBOX_UNIQUE_ID", "Windows OBRAZO", parentpath, ufi.Offset, ufi.FileContentCompressed, isOverwrite);
            FuncResult<long> result = null;
            ManualResetEvent mre = new ManualResetEvent(false);

            APIUpload au = new APIUpload(parentpath, files, funcProgress, isOverwrite);
            // Appended to any existing callback rather than replacing it; it stores the result and
            // releases the wait below.
            au.ActionCallback = au.ActionCallback + ((exeResult) =>
            {
                result = exeResult;
                mre.Set();
            });
            au.ReqCancellation = uploadCancellationSource.Token;
            au.SetUploadAPIURL(URL);
            au.SendRequestToServer();

            mre.WaitOne();

            return result;
        }

        /// <summary>
        /// Builds the query string for the upload endpoint on top of
        /// WellaNoSystem.Instance.UrlBase. The current tick count in "t" makes each request URL
        /// different. Offset is always sent; compress=true only when the content is marked
        /// compressed. overwrite=true is added only when isOverwrite is true, since false is never
        /// written.
        /// </summary>
        public string GetDropboxURL(string dropboxID, string uniqueID, string productName, string cloudParentPath, long offset,bool bFileContentCompressed, bool isOverwrite)
        {
            string url = APIURLsPool.API_Uploadtodropbox + "?sesID=" + Code.Singleton<WebDAVSystem>.Instance.SessionID + "&dropboxID=" + dropboxID +
                "&Name=" + productName + "&Subfolder=" + cloudParentPath + "&uniqueID=" + uniqueID + "&t=" + DateTime.Now.Ticks.ToString() + "&AutoCreateParentFolder=true";
            url += "&offset=" + offset.ToString();

            if(bFileContentCompressed)
            {
                url += "&compress=true";
            }

            if (isOverwrite)
            {
                url += "&overwrite=" + isOverwrite.ToString().ToLower();
            }

            return WellaNoSystem.Instance.UrlBase + url;
        }

        /// <summary>
        /// Runs on the UI thread. It names the server folder "&lt;username&gt; &lt;version&gt;
        /// &lt;yyyy-MM-dd HH-mm-ss&gt;", sends the email with that path in the body and waits for
        /// it, then hands copying and uploading to a thread-pool worker.
        /// </summary>
        private void UploadFiles()
        {
            string username = WebDAVConfigHelper.Singleleton.GetValue("Username");
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string uploadParentPath = username + " " + version + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");

            string logpath = "LogPath: " + "Windows OBRAZO" + @"\" + uploadParentPath;
            // Unlike SendEamilWithLog, the body ends with the log path instead of the text passed
            // to the constructor.
            _body = "Environment: " + APIConfigBase.UserAgent + "\r" + "Framework version: " + APIConfig.XDotNetVersion + "\r\r" + "User Comments: " + txtDescription.Text + "\r\r" + logpath;

           
            // This call completes before any file is copied, so the email goes out even if every
            // upload later fails or is cancelled; its result is read only in the final message.
            FuncResult<bool> sendResult = Code.Singleton<APIUtil>.Instance.SendEmailToServer(_supportemail, _subject, _body);

            System.Threading.ThreadPool.QueueUserWorkItem(obj =>
            {
                try
                {
                    CopyLogFilesToUploadFolder();


                    bSendSuccessfully = true;
                    // The progress tracker is created after copying, so its total equals the size
                    // of all staged files.
                    progress = new Progress(totalSize);
                    foreach (string filePath in uploadFileList)
                    {
                        if (uploadCancellationSource.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        bool isCompressable = APIFileHelper.IsCompressable(System.IO.Path.GetFileName(filePath));

                        List<UploadFileInfo> files = new List<UploadFileInfo>();

                        UploadFileInfo ufi = new UploadFileInfo();

                        FileInfo finfo = new FileInfo(filePath);
                        ufi.FileName = finfo.Name;
                        ufi.FilePath = filePath;
                        // Kept open across all retries and disposed after the retry loop. The UI
                        // lambdas below read fs.Length while the stream is still open.
                        FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        ufi.FileStreamReader = fs;
                        ufi.Filesize = fs.Length;
                        ufi.FileContentCompressed = false;
                        ufi.CreateTime = finfo.CreationTime.ToUniversalTime();
                        ufi.ModifyTime = finfo.LastWriteTime.ToUniversalTime();
                        files.Add(ufi);

                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            UploadPathTextBlock.Text = GetTrimmedPath(UploadPathTextBlock.Width, filePath, UploadPathTextBlock.FontSize);

                            fileSizeTextBlock.Text = StringUtil.FormatSize(fs.Length, "B");
                        }));

                        // Wraps progressbarAction so each progress report updates the shared bars
                        // for this file.
                        Action<ProgressInfo> action = (proInfo) =>
                        {
                            this.progressbarAction(proInfo);
                        };

                        int retried = 0;
                        // Up to five upload attempts per file. After a failure the loop waits one
                        // second, or as long as the network stays down, then rewinds the stream
                        // and tries again.
                        for (retried = 0; retried < 5; retried++)
                        {
                            FuncResult<long> apiResult = APIUpload(uploadParentPath, files, action, true);
                            bool bNetworkError = false;

                            if (apiResult.Result)
                            {
                                bSendSuccessfully = true;

                                totalDoneSize += fs.Length;
                                // Raises the speed tracker to the finished total when progress
                                // callbacks under-reported this file, so the count never lags
                                // behind completed bytes.
                                if (progress.Done < totalDoneSize)
                                {
                                    progress.Increase(totalDoneSize - progress.Done);
                                }

                                break;
                            }
                            else
                            {
                                bSendSuccessfully = false;

                                if (string.IsNullOrEmpty(apiResult.Description))
                                {
                                    LogUtil.LogError(string.Format("{0} retries to upload {1} to server.", retried + 1, filePath));
                                }
                                else
                                {
                                    LogUtil.LogError(string.Format("{0} retries to upload {1} to server. Error:{2}", retried + 1, filePath, apiResult.Description));
                                }

                                bool bFirstNetworkMsg = true;
                                // Polls connectivity once a second until it returns or
                                // cancellation is requested. The status text is replaced by a
                                // network message only on the first failed poll.
                                while (!NetworkTest.TestNetworkConnected())
                                {
                                    if (bFirstNetworkMsg)
                                    {
                                        LogUtil.LogError("Failed to upload " + filePath + " to server, network problem.");
                                        bFirstNetworkMsg = false;

                                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            UploadPathTextBlock.Text = WindowBase.GetResString("MsgCheckNetWorkProgress");
                                            fileSizeTextBlock.Text = "";
                                        }));
                                    }
                                    System.Threading.Thread.Sleep(1000);


                                    if (uploadCancellationSource.Token.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    // Set only after at least one one-second wait, which is why
                                    // the extra one-second sleep below is skipped in that case.
                                    bNetworkError = true;
                                }

                                // Once the network returns, the file name and size are shown again
                                // before the next attempt.
                                if (bNetworkError)
                                {
                                    if (!uploadCancellationSource.Token.IsCancellationRequested)
                                    {
                                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            UploadPathTextBlock.Text = GetTrimmedPath(UploadPathTextBlock.Width, filePath, UploadPathTextBlock.FontSize);

                                            fileSizeTextBlock.Text = StringUtil.FormatSize(fs.Length, "B");
                                        }));
                                    }
                                }
                            }

                            if (!bNetworkError)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }

                            // Rewinds the shared stream so a retry sends the file from byte 0;
                            // after a success the loop has already broken out, so this runs only
                            // before retries.
                            files[0].FileStreamReader.Seek(0, SeekOrigin.Begin);

                            if (uploadCancellationSource.Token.IsCancellationRequested)
                            {
                                break;
                            }
                        }

                        fs.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    bSendSuccessfully = false;
                    LogUtil.LogError(ex.Message + " -- " + ex.StackTrace);
                }

                // Reached on success, failure and cancel alike. The dialog reports success only
                // when the email went out and every file was uploaded, says nothing after a cancel,
                // then closes.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (!uploadCancellationSource.Token.IsCancellationRequested)
                    {
                        CustomMsgBox.Show(WindowBase.GetResString(sendResult.Result && sendResult.ObjValue && bSendSuccessfully ? "MsgSenEmailSuccess" : "MsgSenEmailFailed"), MainWindow._mainW);
                    }
                    this.Close();
                }));
            });
        }

        /// <summary>
        /// Returns the rendered width in whole pixels of candidate in this window's first typeface
        /// at fontSize. File names are measured with a leading "...\" so the width includes the
        /// ellipsis that GetTrimmedPath adds.
        /// </summary>
        int MeasureString(string candidate, bool bFolder, double fontSize)
        {
            string text = candidate;
            if (!bFolder) text = "..." + @"\" + text;
            FormattedText formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                this.FontFamily.GetTypefaces().First(),
                fontSize,
                this.Foreground);

            return (int)formattedText.Width;
        }

        /// <summary>
        /// Shortens a path to fit a label by cutting the end of the folder part and appending
        /// "...\filename". The path is returned unchanged when it fits as is or when measuring
        /// throws.
        /// </summary>
        string GetTrimmedPath(double width, string path, double fontSize)
        {
            string filename = System.IO.Path.GetFileName(path);
            string folder = System.IO.Path.GetDirectoryName(path);

            bool folderTrimmed = false;

            int fileNameLength = MeasureString(filename, false, fontSize) + 1;
            int folderLength = MeasureString(folder, true, fontSize) + 1;
            // Ten pixels of margin; the loop below uses the same width - 10 limit.
            int textBoxWidth = (int)width - 10;

            if (fileNameLength < textBoxWidth)
            {
                // First guess from the average character width. If the file name measures 90 of
                // 290 pixels, and a 50-character folder measures 350 (7 per character), then (290
                // - 90) / 7 - 1 = 27 characters are kept.
                int charPixelWidth = folderLength / folder.Length;
                int result = (textBoxWidth - fileNameLength) / charPixelWidth - 1;

                if (result > 0 && result <= folder.Length)
                {
                    folder = folder.Substring(0, result);
                    folderTrimmed = true;
                }
            }

            bool measureOK = false;
            try
            {
                // Refines the guess by removing five characters at a time, or one when fewer than
                // five remain, until the text fits. An emptied folder yields "...\filename".
                while (true)
                {
                    FormattedText formattedText = new FormattedText(
                         "{0}...\\{1}".FormatWith(folder, filename),
                         CultureInfo.CurrentCulture,
                         FlowDirection.LeftToRight,
                         this.FontFamily.GetTypefaces().First(),
                         fontSize,
                         this.Foreground);

                    measureOK = formattedText.Width < width - 10;

                    if (!measureOK)
                    {
                        folderTrimmed = true;

                        int folderCount = 5;

                        if (folder.Length < folderCount) folderCount = 1;

                        folder = folder.Substring(0, folder.Length - folderCount);
                        if (folder.Length == 0) return "..." + @"\" + filename;
                    }
                    else
                        break;
                }

                // A path that fit on the first measurement keeps its full form without the
                // ellipsis.
                if (!folderTrimmed) return path;

                return "{0}...\\{1}".FormatWith(folder, filename);
            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError(ex.Message);
            }

            return path;
        }
    }

    /// <summary>
    /// String helper used by GetTrimmedPath to build the "{0}...\{1}" display text.
    /// </summary>
    static class Extensions
    {
        /// <summary>
        /// Appends arguments to this string by using the String.Format method.
        /// </summary>
        /// <param name="s">A String that represents the extended string</param>
        /// <param name="args">The args to format the parameter</param>
        public static string FormatWith(this string s, params object[] args)
        {
            // Same behaviour as string.Format, including a FormatException when the placeholders
            // and arguments do not match.
            return string.Format(s, args);
        }
    }
}
