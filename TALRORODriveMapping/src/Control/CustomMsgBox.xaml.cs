/*
 * Provides one WPF message window that shows plain text, a single hyperlink, or lock and unlock
 * details in lblMsg's flow document, with either an OK button or Yes/No buttons. The static
 * factory methods build an instance through the private constructor, fill the content, fix the
 * width at 545 and show it modally with ShowDialog or modelessly with Show. The content helpers
 * work on the document's first Paragraph, which GetParagraph and ClearContent create when it is
 * missing. The button handlers close the window and set DialogResult as the result. Modeless
 * dialogs set three shared notification flags back to true instead, and the checkbox handlers
 * write the user's choice to UnlockFileNotifyHelper or WebDAVConfigHelper, using the key held in
 * StrCheckBox. Unless the constructor is told otherwise, a change of network address probes a host
 * and, if it can connect, closes the dialog as if No was pressed.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.MainUI;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using StringUtil = TALRORO.DriveMapping.Code.StringUtil;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// Interaction logic for CustomMsgBox.xaml
    /// </summary>
    public partial class CustomMsgBox : WindowBase
    {
        /// <summary>
        /// Chooses what the cbxChoice handlers write. "NotifyUnlockCheckBox", compared without
        /// case, goes to the unlock-notify setting for Path. Any other non-empty value is used as a
        /// WebDAVConfigHelper key. Set it before IsChecked is assigned so that the events raised by
        /// that assignment use it.
        /// </summary>
        string strCheckBox = "";
        public string StrCheckBox
        {
            get { return strCheckBox; }
            set { strCheckBox = value; }
        }

        /// <summary>
        /// File path that the cbxChoice handlers pass to AddModify.
        /// ShowLockUnlockByOtherWithCheckBox sets it for lock notices and empties it for unlock
        /// notices.
        /// </summary>
        string path = "";
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// Setting DialogResult on a window opened with Show throws in WPF. For that reason
        /// OK_Click sets it only when this is false, and otherwise sets the three notification
        /// flags to true. Factories that call Show set this to true.
        /// </summary>
        bool bModeless = false; //是否为非模式对话框
        public bool IsModeless
        {
            get { return bModeless; }
            set { bModeless = value; }
        }

        /// <summary>
        /// While true, Yes_Click, No_Click and CloseBox call Owner.Activate, so Owner must be set
        /// before any of them runs.
        /// </summary>
        public bool IsActivateMainWindow { get; set; } = true;
        Regex regex = new Regex(@"(?<text1>.*?)\<a\s+href='(?<link>[^']+)'\>(?<textLink>.*?)\</a\>(?<text2>.*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Private, so instances come only from the factories, which set content, size and Owner
        /// after it returns. InitializeComponent must run before the buttons are touched, because
        /// the named controls exist only after it.
        /// </summary>
        private CustomMsgBox(bool isShowYesNo, int ifNeedAutoCloseDialogue = 0)
        {
            this._enableMin = false;
            IsActivateMainWindow = true;
            InitializeComponent();

            //基础操作
            if (isShowYesNo)
            {
                btnYes.Visibility = Visibility.Visible;
                btnNo.Visibility = Visibility.Visible;
            }
            else
            {
                btnOK.Visibility = Visibility.Visible;
                
            }

            // Enter runs OK_Click even on Yes/No dialogs. That closes with DialogResult true, the
            // same result as Yes, but it skips the IsActivateMainWindow check.
            this.KeyDown += (e, args) =>
            {
                if (args.Key == Key.Enter)
                {
                    OK_Click(null,null);
                }
            };
            // The constructor always starts modal. The modeless factories overwrite this
            // afterwards.
            IsModeless = false;

            // A dialog built with the default second argument subscribes to the static
            // NetworkAddressChanged event until it closes. A nonzero value is the only way to
            // skip the subscription.
            if (ifNeedAutoCloseDialogue == 0)
            {               
                NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
                // The static event keeps a reference to this window, so the handler is removed on
                // Closed and does not run for a closed dialog.
                this.Closed += (s, a) => NetworkChange.NetworkAddressChanged -= AddressChangedCallback;
            }
        }
        /// <summary>
        /// Resolves the host and makes a blocking TCP connection to its first address on port 80.
        /// Any failure leaves flag2 false and the dialog open, whether DNS fails, the address list
        /// is empty or the connection is refused. On success the close is posted to the UI
        /// dispatcher, because this handler may run off the UI thread. No_Click then ends the
        /// dialog with DialogResult false, and its exceptions are swallowed.
        /// </summary>
        private void AddressChangedCallback(object sender, EventArgs e)
        {
            bool flag2 = false;
            try
            {
                IPEndPoint remoteEP = new IPEndPoint(Dns.GetHostEntry("webdav.storage.example").AddressList[0], 80);
                TcpClient client = new TcpClient();
                client.Connect(remoteEP);
                flag2 = client.Connected;
                client.Close();
            }
            catch
            {
            }
            if (flag2)
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        No_Click(null, null);
                    }
                    catch { }
                }));
        }

        /// <summary>
        /// Makes the first block a Paragraph and returns it. If the document is empty, or its first
        /// block is some other kind, every block is discarded and one empty paragraph is added. All
        /// inline helpers share this paragraph.
        /// </summary>
        private Paragraph GetParagraph()
        {
            if (lblMsg.Document.Blocks.Count == 0 || !(lblMsg.Document.Blocks.FirstBlock is Paragraph))
            {
                lblMsg.Document.Blocks.Clear();
                lblMsg.Document.Blocks.Add(new Paragraph());
            }
            return lblMsg.Document.Blocks.FirstBlock as Paragraph;
        }

        /// <summary>
        /// Always resets the document to a single empty paragraph. The content builders call it
        /// first so that a second call replaces the content rather than appending to it.
        /// </summary>
        private void ClearContent()
        {
            lblMsg.Document.Blocks.Clear();
            lblMsg.Document.Blocks.Add(new Paragraph());
        }

        /// <summary>
        /// Replaces the paragraph's inlines with one Run. Any later blocks are left as they are.
        /// </summary>
        private void SetText(string text)
        {
            Paragraph para = GetParagraph();
            para.Inlines.Clear();
            para.Inlines.Add(new Run(text));
        }

        /// <summary>
        /// Reads the text of the whole document, not only the first paragraph. It trims the
        /// trailing CR/LF that TextRange.Text adds after the last paragraph, so reading a message
        /// back gives it without a final line break. Calling GetParagraph first can replace
        /// non-paragraph content.
        /// </summary>
        private string GetText()
        {
            Paragraph para = GetParagraph();
            var textRange = new TextRange(lblMsg.Document.ContentStart, lblMsg.Document.ContentEnd);
            string strValue = textRange.Text;
            string texts = strValue.TrimEnd(new[] { '\r', '\n' });
            return texts;
        }

        private InlineCollection GetInlines()
        {
            return GetParagraph().Inlines;
        }

        /// <summary>
        /// The setter turns the literal four-character sequence backslash-r-backslash-n, as stored
        /// in resource text, into a real CRLF. For example "A\r\nB" written with literal
        /// backslashes becomes two lines. The value must not be null, since Replace is called on
        /// it.
        /// </summary>
        public string Message
        {
            get { return GetText(); }
            set
            {
                string strValue = value.Replace("\\r\\n", "\r\n");
                SetText(strValue);
            }
        }

        /// <summary>
        /// Recursively splits at the literal backslash-r-backslash-n sequence and adds a Run for
        /// each piece, with a Run of two newlines between pieces. For example A, the sequence, then
        /// B gives Runs "A", "\n\n", "B". The recursion depth equals the number of separators, and
        /// a trailing separator ends with "\n\n". Null or empty input adds nothing, and exceptions
        /// are swallowed.
        /// </summary>
        private void InlinesToNewLineInRichTextBox(string text)
        {
            if (String.IsNullOrEmpty(text))
                return;
            try
            {
                // A verbatim string, so this is the four characters backslash, r, backslash, n,
                // not a CR/LF pair.
                string spliter = @"\r\n";
                int newLineIndex = text.IndexOf(spliter);
               
                if (newLineIndex != -1)
                {
                    string running = text.Substring(0, newLineIndex);
                    GetInlines().Add(new Run(running));
                    GetInlines().Add(new Run("\n\n"));
                    string nextText = text.Substring(newLineIndex + spliter.Length);
                    InlinesToNewLineInRichTextBox(nextText);
                }
                else
                {
                    GetInlines().Add(new Run(text));
                }
               
            }
            catch (Exception e1)
            {

            }
        }

        /// <summary>
        /// Builds content from each regex match. text1 goes through InlinesToNewLineInRichTextBox,
        /// so escaped line breaks become blank lines, while text2 is added as one plain Run. If
        /// nothing matches, the whole string is shown through Message instead. A relative or
        /// malformed href makes new Uri throw, and the exception is logged with the content left
        /// half built.
        /// </summary>
        public void SetHyperLinkMessage(string stringContainingLinks)
        {
            try
            {
                bool bfind = false;
                foreach (Match m in regex.Matches(stringContainingLinks))
                {
                    bfind = true;
                    ClearContent();

                    string text = m.Groups["text1"].Value;
                    if (text.Length > 0)
                    {
                        InlinesToNewLineInRichTextBox(text);
                    }

                    string link = m.Groups["link"].Value;
                    string textLink = m.Groups["textLink"].Value;

                    var hyperLink = new Hyperlink();
                    hyperLink.NavigateUri = new Uri(link);
                    hyperLink.TextDecorations = TextDecorations.Underline;
                    hyperLink.Foreground = Brushes.Blue;
                    hyperLink.RequestNavigate += Hyperlink_RequestNavigate;
                    hyperLink.Cursor = Cursors.Hand;
                    // A left click opens the link with the shell's default handler through
                    // Process.Start.
                    hyperLink.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
                    {
                        System.Diagnostics.Process.Start(link); 
                    };

                    hyperLink.Inlines.Add(textLink);
                    GetInlines().Add(hyperLink);

                    string text2 = m.Groups["text2"].Value;
                    if (text2.Length > 0)
                    {
                        GetInlines().Add(new Run(text2));
                    }
                }
                if (!bfind)
                {
                    this.Message = stringContainingLinks;
                }
            }
            catch (Exception e)
            {
                LogUtil.LogError(e);
            }
        }

        /// <summary>
        /// labels and labelDetails are parallel lists split on "|". Row i shows label i in a bold
        /// 105-wide cell next to detail i, except that a "File Path:" label, compared without case,
        /// shows localPath. For example labels "File Path:|Owner:" with details "-|u1" gives rows
        /// localPath and "u1". An unlock needs at least three details, for the " by" text at index
        /// 2. A short list throws, and the catch leaves the content empty.
        /// </summary>
        public void SetLockUnlockDetailMessage(string labels, string labelDetails, bool bLock, string localPath, DateTime unlockTime)
        {
            try
            {
                ClearContent();

                string textLocked = DriveMapping.Code.ResManager.GetResString("LockFileDescribe");
                if (!bLock)
                {
                    textLocked = DriveMapping.Code.ResManager.GetResString("UnlockFileDescribe");
                }

                GetInlines().Add(new InlineUIContainer() { Child = new TextBlock() { Text = textLocked, FontWeight = FontWeights.Bold, FontSize = 15 } });

                // The heading and the optional unlock suffix are added before the rows, so they
                // share the first line.
                string[] LabelArray = StringUtil.StrToStrArray(labels, "|");
                string[] LabelDetailArray = StringUtil.StrToStrArray(labelDetails, "|");
                if (!bLock)
                {
                    string textUnlocked = " by " + LabelDetailArray[2] + " at " + unlockTime.ToString() + ".";
                    GetInlines().Add(new Run(textUnlocked));
                }
                GetInlines().Add(new Run("\n\n"));

                for (int i = 0; i < LabelArray.Length; i++)
                {
                    string label = LabelArray[i];
                    GetInlines().Add(new InlineUIContainer() { Child = new TextBlock() { Text = label, Width = 105, FontWeight = FontWeights.Bold } });
                    if (String.Compare("File Path:", label, true) == 0)
                    {
                        GetInlines().Add(new Run(localPath + "\n"));
                    }
                    else
                    {
                        GetInlines().Add(new Run(LabelDetailArray[i] + "\n"));
                    }
                }
            }
            catch (Exception ex)
            {
                ClearContent();
            }
        }

        /// <summary>
        /// Uses the same row layout as SetLockUnlockDetailMessage, followed by a red bold wrapped
        /// warning and a description from resources. Building this content has a side effect: a
        /// "Locked by:" row records localPath and its detail in NeedReopenFileNotificationHelper.
        /// Any exception clears the content.
        /// </summary>
        public void SetLockUnlockByOtherPopMessage(string labels, string labelDetails, bool bLock, string localPath, DateTime unlockTime)
        {
            try
            {
                ClearContent();
                // The margin stays on this instance for as long as it lives.
                lblMsg.Margin = new Thickness(15, 15, 5, 15);
                string textLocked = DriveMapping.Code.ResManager.GetResString("LockFileDescribe");
                if (!bLock)
                {
                    textLocked = DriveMapping.Code.ResManager.GetResString("UnlockFileDescribe");
                }

                GetInlines().Add(new InlineUIContainer() { Child = new TextBlock() { Text = textLocked, FontWeight = FontWeights.Bold, FontSize = 15 } });

                string[] LabelArray = StringUtil.StrToStrArray(labels, "|");
                string[] LabelDetailArray = StringUtil.StrToStrArray(labelDetails, "|");
                if (!bLock)
                {
                    string textUnlocked = " by " + LabelDetailArray[2] + " at " + unlockTime.ToString() + ".";
                    GetInlines().Add(new Run(textUnlocked));
                }             

                GetInlines().Add(new Run("\n\n"));

                int exceptEndIndex = 2;    //mark ,  locked by   start
               
                for (int i = 0; i < LabelArray.Length; i++)
                {

                    // For an unlock only rows 0 and 1 are built, so any row from index 2 onward,
                    // including a "Locked by:" row there, is neither shown nor recorded.
                    if (!bLock && exceptEndIndex == i)
                    {
                        break;
                    }
                        
                    string label = LabelArray[i];
                    GetInlines().Add(new InlineUIContainer() { Child = new TextBlock() { Text = label, Width = 105, FontWeight = FontWeights.Bold } });
                    if (String.Compare("File Path:", label, true) == 0)
                    {
                        GetInlines().Add(new Run(localPath + "\n"));
                    }
                    else
                    {
                        GetInlines().Add(new Run(LabelDetailArray[i] + "\n"));
                    }

                    if (String.Compare("Locked by:", label, true) == 0)
                    {
                        LogUtil.LogInfo("NeedReopenFileNotificationHelper path:" + localPath + ", lock by:" + LabelDetailArray[i]);
                        NeedReopenFileNotificationHelper.reopenNotification.AddOrModify(localPath, LabelDetailArray[i]);
                    }
                }
                // One more newline separates the rows from the warning block. The fixed 460x50
                // size of the warning wraps long resource text within that box.
                GetInlines().Add(new Run("\n"));
                if (bLock)
                {                                      
                    GetInlines().Add(new InlineUIContainer() { Child = new TextBlock() { Text = WindowBase.GetResString("lockByOtherRedDesc"), Width = 460, Height = 50, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red) } });                    
                    GetInlines().Add(new Run("\n"));                    
                    GetInlines().Add(new Run(WindowBase.GetResString("lockByOtherDesc")));
                }
                else
                {                                        
                    GetInlines().Add(new InlineUIContainer() { Child = new TextBlock() { Text = WindowBase.GetResString("unlockByOtherRedDesc"), Width = 460, Height = 50, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red) } });
                    GetInlines().Add(new Run("\n"));                                      
                    GetInlines().Add(new Run(WindowBase.GetResString("unlockByOtherDesc")));
                }
            }
            catch (Exception ex)
            {
                ClearContent();
            }
        }

        /// <summary>
        /// In the modeless case this sets the same three shared flags to true as OK_Click does, so
        /// the base close path and OK leave them in the same state. A modal dialog changes nothing
        /// here.
        /// </summary>
        public override void closeButtonEvent()
        {
            if (IsModeless)
            {

                UnlockFileNotifyHelper.unlockFileNotifySetting.IsShowLockMessage = true;
                NeedReopenFileNotificationHelper.reopenNotification.IsShowMessage = true;
                UnlockFileNotifyHelper.unlockFileNotifySetting.IsShowUnlockMessage = true;

            }



        }

        /// <summary>
        /// Opens the target's absolute URI with the shell's default handler.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
        }

        /// <summary>
        /// Wraps the text in a TextBlock in the WPF presentation namespace and parses it with
        /// XamlReader. The text must therefore be well-formed XAML inline content, and anything
        /// else throws. ToList copies the parsed inlines into a list.
        /// </summary>
        private IEnumerable<Inline> ParseInlines(string text)
        {
            string xaml = "<TextBlock xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + text + "</TextBlock>";
            var inlines = ((TextBlock)XamlReader.Parse(xaml)).Inlines;
            return inlines.ToList();
        }

        /// <summary>
        /// Shows a modal, topmost OK-only box. owner must not be null, because Activate is called
        /// on it first. An empty title keeps the window's default title.
        /// </summary>
        public static bool? Show(string msg, Window owner, string title = "")
        {
            owner.Activate();            
            CustomMsgBox messageBox = new CustomMsgBox(false);
            messageBox.Owner = owner;
            messageBox.Message = msg;
            messageBox.Width = 545;
            if (!String.IsNullOrEmpty(title))
            {
                messageBox.Title = title;
            }
            messageBox.Topmost = true;
            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Modal without an owner, for start-up and the command-line verbs, when no window is open.
        /// </summary>
        public static bool? Show(string msg)
        {
            CustomMsgBox messageBox = new CustomMsgBox(false);
            messageBox.Message = msg;
            messageBox.Width = 545;
            // With no Owner there is nothing to centre on, so the dialog is centred on the screen.
            messageBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            messageBox.Topmost = true;
            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Returns at once because Show is used. Setting bModeless makes OK set the notification
        /// flags instead of DialogResult.
        /// </summary>
        public static void ShowNeedReopen(string msg, Window owner, string title = "")
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(false);
            messageBox.Owner = owner;
            messageBox.Message = msg;
            messageBox.Width = 545;
            if (!String.IsNullOrEmpty(title))
            {
                messageBox.Title = title;
            }
            messageBox.Topmost = true;
            messageBox.bModeless = true;
            messageBox.Show();
        }

        /// <summary>
        /// Sets the title through SetCurrentTitle, and only when one is given. The button setup and
        /// ShowDialog are left to the CustomMsgBox overload.
        /// </summary>
        public static bool? ShowYesOrNo(string msg, Window owner, string yesBtnStr = "", string noBtnStr = "", int okBtnWidth = 0, string title = "")
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(true);
            messageBox.Owner = owner;
            if (!String.IsNullOrEmpty(title))
            {
                messageBox.SetCurrentTitle(title);
            }
            return ShowYesOrNo(msg, messageBox, yesBtnStr, noBtnStr, okBtnWidth);
        }

        /// <summary>
        /// Registers the box with PopupClosesShare.Instance under typeName before the modal loop
        /// starts, then shows it like ShowYesOrNo.
        /// </summary>
        public static bool? ShowYesOrNoByPopupClosed(string msg, Window owner, string typeName, string yesBtnStr = "", string noBtnStr = "", int okBtnWidth = 0)
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(true);
            messageBox.Owner = owner;
            PopupClosesShare.Instance.AddPopupWindow(messageBox, typeName);            
            return ShowYesOrNo(msg, messageBox, yesBtnStr, noBtnStr, okBtnWidth);
        }

        /// <summary>
        /// Shared tail of the Yes/No factories. Empty captions keep the captions from the XAML and
        /// an okBtnWidth of 0 keeps the Yes button's width, while the window width is always set to
        /// 545. Returns true for Yes or Enter, and false for No or an automatic close.
        /// </summary>
        public static bool? ShowYesOrNo(string msg, CustomMsgBox msgBox, string yesBtnStr = "", string noBtnStr = "", int okBtnWidth = 0)
        {
            msgBox.Message = msg;
            if (!String.IsNullOrEmpty(yesBtnStr))
            {
                msgBox.btnYes.Content = yesBtnStr;
            }
            if (!String.IsNullOrEmpty(noBtnStr))
            {
                msgBox.btnNo.Content = noBtnStr;
            }
            if (okBtnWidth != 0)
            {
                msgBox.btnYes.Width = okBtnWidth;
            }
            msgBox.Width = 545;
            return msgBox.ShowDialog();
        }

        /// <summary>
        /// Shows a modal OK-only box with hyperlink content. Unlike Show, it does not set Topmost.
        /// </summary>
        public static bool? ShowHyperlinkMessage(string msg, Window owner)
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(false) { Owner = owner };
            messageBox.SetHyperLinkMessage(msg);
            messageBox.Width = 545;

            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Does not activate the owner first. Passing bActivateMainWindow false stops Yes and No
        /// from activating Owner when they close.
        /// </summary>
        public static bool? ShowHyperlinkMessageWithYesOrNo(string msg, Window owner, bool bActivateMainWindow = true, string yesBtnStr = "", string noBtnStr = "", int okBtnWidth = 0)
        {
            CustomMsgBox messageBox = new CustomMsgBox(true){Owner = owner, Topmost=true , IsActivateMainWindow = bActivateMainWindow};
            messageBox.SetHyperLinkMessage(msg);
            if (!String.IsNullOrEmpty(yesBtnStr))
            {
                messageBox.btnYes.Content = yesBtnStr;
            }
            if (!String.IsNullOrEmpty(noBtnStr))
            {
                messageBox.btnNo.Content = noBtnStr;
            }
            if (okBtnWidth != 0)
            {
                messageBox.btnYes.Width = okBtnWidth;
            }
            messageBox.Width = 545;
            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Shows a modal OK-only box with the lock or unlock rows built by
        /// SetLockUnlockDetailMessage.
        /// </summary>
        public static bool? ShowLockUnlockDetailMessage(string labels, string labelDetails, Window owner, string title, bool bLock, string localPath, DateTime unlockTime)
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(false);
            messageBox.Owner = owner;
            messageBox.SetLockUnlockDetailMessage(labels, labelDetails, bLock, localPath, unlockTime);
            messageBox.Width = 545;
            if (!String.IsNullOrEmpty(title))
            {
                messageBox.Title = title;
            }
            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Returns a Yes/No box that has not been shown and has no Owner. While
        /// IsActivateMainWindow is true, Yes and No call Owner.Activate, so the caller must set
        /// Owner, or clear that flag, before showing it.
        /// </summary>
        public static CustomMsgBox GetYesOrNoDialog(string msg, string yesBtnStr = "", string noBtnStr = "", int okBtnWidth = 0)
        {
            CustomMsgBox messageBox = new CustomMsgBox(true);
            messageBox.Message = msg;
            if (!String.IsNullOrEmpty(yesBtnStr))
            {
                messageBox.btnYes.Content = yesBtnStr;
            }
            if (!String.IsNullOrEmpty(noBtnStr))
            {
                messageBox.btnNo.Content = noBtnStr;
            }
            if (okBtnWidth != 0)
            {
                messageBox.btnYes.Width = okBtnWidth;
            }
            messageBox.Width = 545;
            return messageBox;
        }

        /// <summary>
        /// ifNeedAutoCloseDialogue is passed to the constructor, so a nonzero value keeps this
        /// dialog out of the network-change close.
        /// </summary>
        public static bool? ShowYesOrNoWithCloseOption(string msg, Window owner, string yesBtnStr = "", string noBtnStr = "", int okBtnWidth = 0, int ifNeedAutoCloseDialogue = 0)
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(true, ifNeedAutoCloseDialogue);
            messageBox.Owner = owner;
            messageBox.Message = msg;
            if (!String.IsNullOrEmpty(yesBtnStr))
            {
                messageBox.btnYes.Content = yesBtnStr;
            }
            if (!String.IsNullOrEmpty(noBtnStr))
            {
                messageBox.btnNo.Content = noBtnStr;
            }
            if (okBtnWidth != 0)
            {
                messageBox.btnYes.Width = okBtnWidth;
            }
            messageBox.Width = 545;
            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Fixes StrCheckBox to the config key "IsDeleteUserInfo", so toggling the box writes
        /// "True" or "False" under it through WebDAVConfigHelper.
        /// </summary>
        public static bool? ShowYesOrNoAndCheckBox(string msg, Window owner, string CheckBoxText = "", bool isCheckBoxChecked = true, bool isVisible = true)
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(true);
            messageBox.Owner = owner;
            messageBox.Message = msg;
            messageBox.StrCheckBox = "IsDeleteUserInfo"; //==用户信息
            if (isVisible)
            {
                messageBox.cbxChoice.Visibility = Visibility.Visible;
            }
            else
            {
                messageBox.cbxChoice.Visibility = Visibility.Collapsed;
            }
            messageBox.Width = 545;

            if (!String.IsNullOrEmpty(CheckBoxText))
            {
                messageBox.cbxChoiceTips.Text = CheckBoxText;
            }
            // This assignment comes after StrCheckBox is set, so any Checked or Unchecked event it
            // raises already writes under the chosen key.
            messageBox.cbxChoice.IsChecked = isCheckBoxChecked;

            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Shows an ownerless, modeless, topmost notice centred on the screen, and returns without
        /// waiting. A lock notice shows both checkboxes and ties cbxChoice to the unlock-notify
        /// setting for path. An unlock notice hides cbxChoice, clears Path and switches to the
        /// unlock title.
        /// </summary>
        public static void ShowLockUnlockByOtherWithCheckBox(string lables, string labelDetails, Window owner, string path
            , DateTime unlockTime, string CheckBoxText = "", bool isCheckBoxChecked = true, bool bLock = true)
        {
            CustomMsgBox pop = new CustomMsgBox(false);
            pop.Width = 545;

            pop.SetLockUnlockByOtherPopMessage(lables, labelDetails, bLock, path, unlockTime);

            pop.Path = path;
            if (!bLock)
            {
                pop.Path = ""; //unlock 
            }

            pop.Topmost = true;
            pop.Title = DriveMapping.Code.ResManager.GetResString("LockNotifyDlgTitle");
            if (bLock)
            {
                pop.StrCheckBox = "NotifyUnlockCheckBox";
                pop.cbxChoice.Visibility = Visibility.Visible;
                pop.cbxChoice.Margin = new Thickness(30, 0, 0, 40);
                pop.cbxDisplayMessage.Visibility = Visibility.Visible;
                pop.cbxDisplayMessage.Margin = new Thickness(30, 0, 0, 0);
            }
            else
            {
                pop.cbxChoice.Visibility = Visibility.Collapsed;

                pop.Title = DriveMapping.Code.ResManager.GetResString("UnlockNotifyDlgTitle");
            }


            if (!String.IsNullOrEmpty(CheckBoxText))
            {
                pop.cbxChoiceTips.Text = CheckBoxText;
            }
            // Runs after Path and StrCheckBox are set, so a change event here updates the right
            // entry.
            pop.cbxChoice.IsChecked = isCheckBoxChecked;
            pop.IsModeless = true;
            pop.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            pop.Show();
        }
        /// <summary>
        /// Handler supplied to ShowDialogueWithCustomBtn. btnCustom_Click invokes it before
        /// closing.
        /// </summary>
        RoutedEventHandler rtEvent;
        /// <summary>
        /// Shows a modal Yes/No box with a third, custom button in between. The three margins are
        /// set together for that layout. The default captions are used exactly as written when the
        /// caller passes nothing. Clicking the custom button runs CustomBtnClick and then returns
        /// false, the same as No.
        /// </summary>
        public static bool? ShowDialogueWithCustomBtn(string title, string msg, Window owner, RoutedEventHandler CustomBtnClick, string yesBtnStr = "TOK", string noBtnStr = "TCancel", string customBtnStr = "TSkip", int okBtnWidth = 0, int customBtnWidth = 0)
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(true);
            messageBox.Owner = owner;
            messageBox.Message = msg;

            if (!String.IsNullOrEmpty(yesBtnStr))
            {
                messageBox.btnYes.Content = yesBtnStr;
            }
            if (!String.IsNullOrEmpty(noBtnStr))
            {
                messageBox.btnNo.Content = noBtnStr;
            }
            if (okBtnWidth != 0)
            {
                messageBox.btnYes.Width = okBtnWidth;
            }
            messageBox.Width = 545;
            if (!String.IsNullOrEmpty(title))
            {
                messageBox.Title = title;
            }

            // With the default customBtnWidth of 0, the custom button keeps its own width.
            if (customBtnWidth != 0)
                messageBox.btnCustom.Width = customBtnWidth;
            messageBox.btnCustom.Visibility = Visibility.Visible;
            messageBox.rtEvent = CustomBtnClick;
            messageBox.btnCustom.Content = customBtnStr;

            messageBox.btnCustom.Margin = new Thickness(0, 0, 0, 0);
            messageBox.btnYes.Margin = new Thickness(0, 0, 350, 0);
            messageBox.btnNo.Margin = new Thickness(350, 0, 0, 0);

            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Hides the normal message grid and shows PathExampleGrid instead. No message text is set.
        /// </summary>
        public static bool? ShowExamplePath(Window owner, string title = "")
        {
            owner.Activate();
            CustomMsgBox messageBox = new CustomMsgBox(false);
            messageBox.NormalDialogueGrid.Visibility = Visibility.Collapsed;
            messageBox.PathExampleGrid.Visibility = Visibility.Visible;

            messageBox.Owner = owner;
            messageBox.Width = 545;
            if (!String.IsNullOrEmpty(title))
            {
                messageBox.Title = title;
            }
            return messageBox.ShowDialog();
        }

        /// <summary>
        /// Also reached from the Enter key with null arguments. Owner is checked for null here,
        /// unlike in the Yes/No handlers. A modal box returns true, while a modeless one only sets
        /// the flags and closes.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (this.Owner != null)
            {
                this.Owner.Activate();
            }
            if (!IsModeless)
            {
                this.DialogResult = true;
            }
            else
            {
                UnlockFileNotifyHelper.unlockFileNotifySetting.IsShowLockMessage = true;
                NeedReopenFileNotificationHelper.reopenNotification.IsShowMessage = true;
                UnlockFileNotifyHelper.unlockFileNotifySetting.IsShowUnlockMessage = true;
            }
            this.Close();
        }

        /// <summary>
        /// Activates Owner when IsActivateMainWindow is true, then closes with DialogResult true.
        /// </summary>
        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            if (IsActivateMainWindow)
            {
                base.Owner.Activate();
            }
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Also used by the network-change callback and by btnCustom_Click, so every one of those
        /// closes returns false from ShowDialog.
        /// </summary>
        private void No_Click(object sender, RoutedEventArgs e)
        {
            if (IsActivateMainWindow)
            {
                base.Owner.Activate();
            }
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Public way to dismiss the box from code, with the same effect as No: ShowDialog returns
        /// false.
        /// </summary>
        public void CloseBox()
        {
            if (IsActivateMainWindow)
            {
                base.Owner.Activate();
            }
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// 选择
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbxChoice_Checked(object sender, RoutedEventArgs e)
        {
            // An empty StrCheckBox writes nothing when checked.
            if (!String.IsNullOrEmpty(StrCheckBox))
            {
                if (String.Compare(StrCheckBox, "NotifyUnlockCheckBox", true) == 0)
                {
                    UnlockFileNotifyHelper.unlockFileNotifySetting.AddModify(Path, true);
                }
                else
                {
                    WebDAVConfigHelper.Singleleton.SetValue(StrCheckBox, true.ToString());
                }
            }
           
        }

        /// <summary>
        /// Writes the unchecked state through the same routing as cbxChoice_Checked, but without
        /// the empty-key check.
        /// </summary>
        private void cbxChoice_Unchecked(object sender, RoutedEventArgs e)
        {
            if (String.Compare(StrCheckBox, "NotifyUnlockCheckBox", true) == 0)
            {
                UnlockFileNotifyHelper.unlockFileNotifySetting.AddModify(Path, false);
            }
            else
            {
                WebDAVConfigHelper.Singleleton.SetValue(StrCheckBox, false.ToString());
            }
        }

        /// <summary>
        /// Sets a single shared flag that is not tied to Path, unlike cbxChoice, which is stored
        /// per path.
        /// </summary>
        private void cbxDisplayMessage_Checked(object sender, RoutedEventArgs e)
        {
            UnlockFileNotifyHelper.unlockFileNotifySetting.NotDisplayThisMessage = true;
        }

        private void cbxDisplayMessage_Unchecked(object sender, RoutedEventArgs e)
        {
            UnlockFileNotifyHelper.unlockFileNotifySetting.NotDisplayThisMessage = false;
        }

        /// <summary>
        /// The caller's handler runs first and gets the click's arguments. The box then closes as
        /// No, so ShowDialog returns false.
        /// </summary>
        private void btnCustom_Click(object sender, RoutedEventArgs e)
        {
            if (rtEvent != null)
            {
                rtEvent(sender, e);
            }
            No_Click(sender, e);
        }
    }           
}
