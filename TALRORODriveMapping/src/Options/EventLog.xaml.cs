/*
 * Options page that reads five log files: service info, error and perf logs, plus UI info and
 * error logs. It shows all but the perf log, and lets the user reload, clear, open the log
 * folders, toggle logging or email the logs. loadLog resets the boxes and starts five AsyncUI
 * loads. Each load reads its file through getBtyes, which keeps the last 5 MB starting after a
 * line break, and decodes it as ASCII. It then shows at most the last 128K characters and caches
 * up to the last 512K for the email. btnSendEmail_Click builds its body only from those cached
 * strings, so it depends on loads having completed.
 */
using System;
using System.Windows.Controls;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.ViewModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Navigation;
using System.Diagnostics;
using TALRORO.Common.Util;
using TALRORO.Common;
using TALRORO.DriveMapping.Control;
using System.Windows.Input;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for EventLog.xaml
    /// </summary>
    public partial class EventLog : OptionControlBase
    {
        //返回内容的长度限制，1024 * 128=128kb
        private int sizeFlag = 1024 * 128;
        /// <summary>
        /// Number of characters kept for the email. The check is length / sendSizeLimit &gt; 1, so
        /// a text is only cut once it holds at least twice this many. The display cap sizeFlag
        /// follows the same pattern.
        /// </summary>
        private int sendSizeLimit = 524288;// 1024 * 512=512kb;
        /// <summary>
        /// These five cached texts are filled by the load callbacks and read only by
        /// btnSendEmail_Click. Each stays empty until its own callback has run.
        /// </summary>
        private string serviceLog = "";
        private string serviceErr = "";
        private string servicePerf = "";
        private string uiLog = "";
        private string uiErr = "";
        //变更状态判断，避免多次调用
        private bool isloadLoging;

        /// <summary>
        /// Loading starts as soon as the control is constructed, before it is placed in a window.
        /// </summary>
        public EventLog()
        {
            InitializeComponent();
                        
            this.toIntitilizeData = true;
            loadLog();
        }



        #region override------------
        public override OptionControlBase NewInstance()
        {
            return new EventLog();
        }

        /// <summary>
        /// Binding is queued through the dispatcher. Any exception is swallowed and leaves the grid
        /// without a DataContext.
        /// </summary>
        protected override void Settings_Loaded(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(
                new TALRORO.DriveMapping.DelegateDispatcher(
                    () =>
                    {
                        try
                        {
                            gridEventLog.DataContext = StaticView.vmSettings;
                        }
                        catch (Exception ex)
                        {
                        }
                    }));
        } 
        #endregion
                
        #region 加载数据--------------      
        /// <summary>
        /// 加载数据source内容
        /// </summary>
        private void loadLog()
        {
            // Guards against re-entry. The flag is cleared in finally right after the five loads
            // are started, not when their callbacks finish, so it only covers this method's own
            // run.
            if (isloadLoging)
            {
                return;
            }
            isloadLoging = true;

            // The cached email strings are cleared as well, so a send made before the new loads
            // complete carries empty sections.
            this.txtErrorLog.Text = "";
            this.txtInfoLog.Text = "";
            this.txtUIErrorLog.Text = "";
            this.txtUIInfoLog.Text = "";
            this.servicePerf = "";
            this.serviceLog = "";
            this.serviceErr = "";
            this.uiLog = "";
            this.uiErr = "";

            try
            { 
                this.txtInfoLog.Text = "Loading...";
                this.txtErrorLog.Text = "Loading...";
                this.txtUIErrorLog.Text = "Loading...";
                this.txtUIInfoLog.Text = "Loading...";

                // Each load fills only its own text box and cached field, so the loads do not
                // depend on one another.
                this.loadServiceLog();
                this.loadServiceErr();
                this.loadServicePerf();

                this.loadUILog();
                this.loadUIErr();
            }
            catch(Exception ex)
            {
                LogUtil.LogError(ex);
            }
            finally
            {
                isloadLoging = false;
            }
        }

        /// <summary>
        /// 异步加载info内容，以免卡死主线程
        /// </summary>
        private void loadServiceLog()
        {            
            AsyncUI.AsyncRun(new Func<string>(() =>
            {                              
                // GetLogPath creates any missing folders, so only a missing or unreadable file
                // reaches the null case below.
                string path = GetLogPath();
                string filename = "\\info.log";

                // A null from getBtyes becomes an empty array. That decodes to an empty string,
                // which turns into the placeholder.
                byte[] byteinfoLog = getBtyes(path + filename);
                if (byteinfoLog == null)
                    byteinfoLog = new byte[0];
                // ASCII decoding maps every byte above 127 to '?', and the display below strips
                // runs of "???".
                string strinfoLog = Encoding.ASCII.GetString(byteinfoLog);

                if (string.IsNullOrEmpty(strinfoLog))
                {
                    strinfoLog = "No Information";
                }
                return strinfoLog;
                }), result => 
                {                  
                    // length / sizeFlag is integer division, so the cut starts at 2 × 131072 =
                    // 262144 characters. A 200000-character log is shown whole; a 300000-character
                    // one shows only its last 131072 characters.
                    long length = result.Length;
                    // 取结果的最后1个flag
                    if (Convert.ToInt32(length / sizeFlag) > 1)
                    {
                        this.txtInfoLog.Text = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                    }
                    else
                    {
                        this.txtInfoLog.Text = result.Replace("???", "");
                    }
                    //尾部大于flag时，取最后512kb
                    if (Convert.ToInt32(length / sendSizeLimit) > 1)
                    {
                        // Only texts of 1048576 characters or more are cut to their last 524288.
                        // Unlike the display copy, the email copy keeps its "???" runs.
                        this.serviceLog = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                    }
                    else
                    {
                        this.serviceLog = result;
                    }
                 });
        }

        /// <summary>
        /// 异步加载error内容，以免卡死主线程
        /// </summary>
        private void loadServiceErr()
        {
            // Same display and cache rules as loadServiceLog, applied to err.log with the "No
            // Error" placeholder.
            AsyncUI.AsyncRun(new Func<string>(() =>
            {
                string path = GetLogPath();
                string filename = "\\err.log";
                byte[] byteerrLog = getBtyes(path + filename);
                if (byteerrLog == null)
                    byteerrLog = new byte[0];
                string strerrLog = Encoding.ASCII.GetString(byteerrLog);
                if (string.IsNullOrEmpty(strerrLog))
                {
                    strerrLog = "No Error";
                }
                return strerrLog;
            }), result => 
            {
                long length = result.Length;
                // 取结果的最后1个flag
                if (Convert.ToInt32(length / sizeFlag) > 1)
                {
                    this.txtErrorLog.Text = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                }
                else
                {
                    this.txtErrorLog.Text = result.Replace("???", "");
                }
                //尾部大于flag时，取最后512kb
                if (Convert.ToInt32(length / sendSizeLimit) > 1)
                {
                    this.serviceErr = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                }
                else
                {
                    this.serviceErr = result;
                }
            });
        }

        private void loadServicePerf()
        {
            // perf.log has no text box; its result only feeds servicePerf for the email. The
            // second if/else assigns servicePerf in both branches, so the final value follows the
            // 512K rule and keeps any "???" runs.
            AsyncUI.AsyncRun(new Func<string>(() =>
            {
                string path = GetLogPath();
                string filename = "\\perf.log";
                byte[] byteerrLog = getBtyes(path + filename);
                if (byteerrLog == null)
                    byteerrLog = new byte[0];
                string strerrLog = Encoding.ASCII.GetString(byteerrLog);
                if (string.IsNullOrEmpty(strerrLog))
                {
                    strerrLog = "No Perf";
                }
                return strerrLog;
            }), result =>
            {
                long length = result.Length;
                // 取结果的最后1个flag
                if (Convert.ToInt32(length / sizeFlag) > 1)
                {
                    this.servicePerf = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                }
                else
                {
                    this.servicePerf = result.Replace("???", "");
                }
                //尾部大于flag时，取最后512kb
                if (Convert.ToInt32(length / sendSizeLimit) > 1)
                {
                    this.servicePerf = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                }
                else
                {
                    this.servicePerf = result;
                }
            });
        }

        private void loadUILog()
        {
            AsyncUI.AsyncRun(new Func<string>(() =>
            {
                // Reads UILog\info.log with the same placeholder, display and email rules as
                // loadServiceLog.
                string path = GetLogPath("UILog");
                string filename = "\\info.log";
                byte[] byteinfoLog = getBtyes(path + filename);
                if (byteinfoLog == null)
                    byteinfoLog = new byte[0];
                string strinfoLog = Encoding.ASCII.GetString(byteinfoLog);
                if (string.IsNullOrEmpty(strinfoLog))
                {
                    strinfoLog = "No Information";
                }
                return strinfoLog;
            }), result =>
            {
                long length = result.Length;
                // 取结果的最后1个flag
                if (Convert.ToInt32(length / sizeFlag) > 1)
                {
                    this.txtUIInfoLog.Text = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                }
                else
                {
                    this.txtUIInfoLog.Text = result.Replace("???", "");
                }
                //尾部大于flag时，取最后512kb
                if (Convert.ToInt32(length / sendSizeLimit) > 1)
                {
                    this.uiLog = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                }
                else
                {
                    this.uiLog = result;
                }
            });
        }

        private void loadUIErr()
        {
            AsyncUI.AsyncRun(new Func<string>(() =>
            {
                // Reads UILog\err.log with the same rules as loadServiceErr.
                string path = GetLogPath("UILog");
                string filename = "\\err.log";
                byte[] byteerrLog = getBtyes(path + filename);
                if (byteerrLog == null)
                    byteerrLog = new byte[0];
                string strerrLog= Encoding.ASCII.GetString(byteerrLog);
                if (string.IsNullOrEmpty(strerrLog))
                {
                    strerrLog = "No Error";
                }
                return strerrLog;
            }), result =>
            {
                long length = result.Length;
                // 取结果的最后1个flag
                if (Convert.ToInt32(length / sizeFlag) > 1)
                {
                    this.txtUIErrorLog.Text = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                }
                else
                {
                    this.txtUIErrorLog.Text = result.Replace("???", "");
                }
                //尾部大于flag时，取最后512kb
                if (Convert.ToInt32(length / sendSizeLimit) > 1)
                {
                    this.uiErr = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                }
                else
                {
                    this.uiErr = result;
                }
            });
        }

        /// <summary>
        /// 获取日志文件内容
        /// </summary>
        /// <param name="filepath">文件全路径</param>
        /// <returns>byte[]</returns>
        private byte[] getBtyes(string filepath)
        {
            // Returns the file's tail, or null on any failure; every caller treats null as an
            // empty log.
            Stream stream = null;
            try
            {
                // Sharing Read, Write and Delete lets the file be opened while another process
                // still has it open for writing or deletion.
                stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                //判断读取的位置索引
                long offset = 0;
                //返回内容的长度限制，i* 2^20 = 1MB，即取5MB
                long fixlength = 1024 * 1024 * 5;
                //文件长度
                long length = stream.Length;
                //取长度大于5mb的
                if (length > fixlength)
                {
                    //文件流Postion置为最后5mb位置
                    offset = length - fixlength;
                    stream.Seek(offset, SeekOrigin.Begin);
                    // Moves forward from the 5 MB mark to just past the first CR LF pair, so the
                    // text starts on a whole line. A CR followed by any other byte still consumes
                    // both bytes. For a 6291456-byte file, offset starts at 1048576.
                    while (offset < length)
                    {
                        int i = stream.ReadByte();
                        offset++;
                        if ((UInt16)i == 0x0d)
                        {
                            int j = stream.ReadByte();
                            offset++;
                            if ((UInt16)j == 0x0a)
                            {
                                break;
                            }
                        }
                    }
                }
                
                // The buffer runs from offset to one byte short of length. If the CR LF in a
                // 6291456-byte file ends at offset 1048600, that gives 5242855 bytes. An empty
                // file gives a size of -1, which throws and is caught, so it returns null like a
                // missing file.
                byte[] array = new byte[length - offset - 1];
                stream.Read(array, 0, array.Length);
                return array;
            }
            catch (Exception e)
            {
                return null;
            }
            finally
            {
                // Close and Dispose run on every path, including the null return from catch.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// 初始化日志文件夹目录
        /// </summary>
        /// <param name="cases">""=service, other=ui</param>
        /// <returns>日志路径文件夹目录</returns>
        private string GetLogPath(string cases = "")
        {
            // Builds CommonApplicationData\WellaNo\WebDAVcache\Log or \UILog and creates each
            // missing level, so the file reads that follow fail only on a missing file and not on
            // a missing folder.
            string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WellaNo");
            if (!Directory.Exists(logFilePath))
            {
                Directory.CreateDirectory(logFilePath);
            }
            logFilePath = Path.Combine(logFilePath, "WebDAVcache");
            if (!Directory.Exists(logFilePath))
            {
                Directory.CreateDirectory(logFilePath);
            }
            // Any non-empty cases value, not only "UILog", selects the UILog folder.
            if (string.IsNullOrEmpty(cases))
            {
                logFilePath = Path.Combine(logFilePath, "Log");
            }
            else
            {
                logFilePath = Path.Combine(logFilePath, "UILog");
            }
            if (!Directory.Exists(logFilePath))
            {
                Directory.CreateDirectory(logFilePath);
            }
            return logFilePath;
        }
        #endregion

        #region 事件------------------
        private void Hyperlink_OpenCacheFolder(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's folder in the shell only when it exists. Otherwise the event is
            // left unhandled.
            DirectoryInfo dir = new DirectoryInfo(e.Uri.LocalPath);
            if (dir.Exists)
            {
                Process.Start(new ProcessStartInfo(e.Uri.LocalPath));
                e.Handled = true;
            }
        }

        private void chbEventLog_Checked(object sender, RoutedEventArgs e)
        {
            // SaveData receives the new checkbox state, and logging is enabled and started only
            // after that state is persisted.
            if (this.chbEventLog.IsChecked == true)
            {
                StaticView.vmSettings.SaveData(chbEventLog.IsChecked.Value);
                LogUtil.IsEnabled = true;
                LogUtil.Start();
            }
        }

        private void chbEventLog_Unchecked(object sender, RoutedEventArgs e)
        {
            // Mirrors the checked handler: it persists false, then disables and stops logging.
            if (this.chbEventLog.IsChecked == false)
            {
                StaticView.vmSettings.SaveData(chbEventLog.IsChecked.Value);
                LogUtil.IsEnabled = false;
                LogUtil.Stop();
            }
        }

        private void btnSendEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A non-empty supportEmail setting replaces the default recipient, and the user is
                // warned before sending.
                string toEmail = "support@vendor.example";
                string testEmail = DictUtil.GetValueWithDefault("supportEmail","");
                if(!string.IsNullOrEmpty(testEmail))
                {
                    toEmail = testEmail;
                    MessageBox.Show("You are in test mode, your logs will send to your test email (" + testEmail + ")!\r" + "If you want to quit test mode, just remove the 'supportEmail' in your settings.");
                }
                string subject = "WebDAV Drive Mapping Event Log  -- ";
                // Store-edition installs get a different subject prefix; the username from config
                // is appended in both cases.
                if (Code.Singleton<WebDAVSystem>.Instance.IsStoreApp)
                {
                    subject = "WebDAV Drive Mapping Store Edition Event Log  -- ";
                }
                subject = subject + WebDAVConfigHelper.Singleleton.GetValue("Username");
                //邮件body的头
                string desEvnLog = "This is the event log of "+WebDAVConfigHelper.Singleleton.GetValue("Username");
                //加载info
                    desEvnLog = desEvnLog + "\r\n------------------Service Info log-----------------------------\r\n";
                    // The body holds the cached fields in the order service info, error, perf, UI
                    // info and UI error. A section is empty if its load has not finished.
                    desEvnLog = desEvnLog + this.serviceLog;
                    desEvnLog = desEvnLog + "\r\n------------------Service Error log-----------------------------\r\n";
                    desEvnLog = desEvnLog + this.serviceErr;
                    desEvnLog = desEvnLog + "\r\n------------------Service Perf log-----------------------------\r\n";
                    desEvnLog = desEvnLog + this.servicePerf;
                    desEvnLog = desEvnLog + "\r\n------------------UI info log---------------------------- -\r\n";
                    desEvnLog = desEvnLog + this.uiLog;
                    desEvnLog = desEvnLog + "\r\n------------------UI Error log-----------------------------\r\n";
                    desEvnLog = desEvnLog + this.uiErr;

                // Collapses doubled line breaks; for example, "a\n\nb" becomes "a\nb".
                desEvnLog = desEvnLog.Replace("\r\n\n\r\n", "\r\n").Replace("\n\n", "\n");
                // ShowDialog blocks until the send page closes. The page is owned by this page's
                // window and centred on it.
                new SendEmailPage(toEmail, subject, desEvnLog)
                {
                    Owner = this._windowBase,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures are only logged; the user sees no message.
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
            }
        }       

        private void tbSysLogFolder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Uri uri;
            // Tag "0" picks the UI log link and any other tag picks the service log link. A null
            // Tag throws a NullReferenceException here.
            string tag = (sender as TextBlock).Tag.ToString();
            if (tag == "0")
            {
                uri = this.hlUILogDir.NavigateUri;
            }
            else
            {
                uri = this.hlLogDir.NavigateUri;
            }
            // The folder is opened and the event marked handled only if the folder exists.
            DirectoryInfo dir = new DirectoryInfo(uri.LocalPath);
            if(dir.Exists)
            {
                Process.Start(new ProcessStartInfo(uri.LocalPath));
                e.Handled = true;
            }
        }

        private void btnReload_Click(object sender, RoutedEventArgs e)
        {
            this.loadLog();
        }
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // .Value assumes the dialog gives a definite yes or no.
            if (CustomMsgBox.ShowYesOrNo(GetResString("MsgClearLogAsk"), this._windowBase).Value)
            {
                string serPath = GetLogPath();
                string uiPath = GetLogPath("UILog");
                try
                {
                    // Deletes info.log and err.log from both folders but leaves perf.log.
                    // File.Delete does not throw for a missing file, so only failures such as a
                    // locked file or denied access reach the catch.
                    foreach (string file in new string[] { "\\info.log", "\\err.log" })
                    {
                        File.Delete(serPath + file);
                        File.Delete(uiPath + file);
                    }
                }
                catch (Exception)
                {
                    string re;
                    try
                    {
                        // The fallback removes both whole folders, not just the two files, through
                        // an elevated command. GetLogPath recreates them on its next call.
                        re = CMDDelete("\"" + serPath + "\" \"" + uiPath + "\"");
                    }
                    catch (Exception ex)
                    {
                        re = ex.Message;
                    }
                    // A non-empty result means the command failed or could not be started. It is
                    // logged together with both paths.
                    if (!string.IsNullOrEmpty(re))
                    {
                        LogUtil.LogError("\"" + serPath + "\" \"" + uiPath + "\" --- " + re);
                    }
                }

                // Placeholders are set even if deletion failed. The cached email strings keep
                // their old contents until the next load.
                this.txtInfoLog.Text = "No Information";
                this.txtErrorLog.Text = "No Error";
                this.txtUIInfoLog.Text = "No Information";
                this.txtUIErrorLog.Text = "No Error";
            }
        }

        /// <summary>
        /// Runs cmd /c RD /S /Q on the quoted paths with the runas verb, which requests elevation,
        /// and waits for it to exit. Exit code 0 yields an empty string and anything else a
        /// permission message. If Start throws, btnClear_Click logs that exception's message
        /// instead.
        /// </summary>
        private string CMDDelete(string path)
        {
            Process p1 = new Process();
            p1.StartInfo.UseShellExecute = true;
            p1.StartInfo.FileName = "cmd.exe";
            p1.StartInfo.Arguments = "/c RD /S /Q " + path;
            p1.StartInfo.Verb = "runas";
            p1.Start();
            p1.WaitForExit();
            if (p1.ExitCode == 0)
            {
                return "";
            }
            else
            {
                return "You do not have permission to delete the file";
            }
        }

        #endregion
    }
}
