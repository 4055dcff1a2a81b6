/*
 * Collects a decryption key for a file and checks it with the client linked through the base
 * class's _encKeyMsg. The key is sent over NotifyClient with the session id, and the dialog waits
 * for a reply. An OK reply stores the key, shows a decrypting message, pauses, and closes the
 * dialog. A missing reply leads to a retry message, and any other reply is reported as a wrong
 * key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DataContract.Command;
using TALRORO.Common.Encryption;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.EncryptionDialog;
using TALRORO.DriveMapping.Control;

namespace TALRORO.DriveMapping.PopupDialog
{
    /// <summary>
    /// Interaction logic for EnterDecryptionKey.xaml
    /// </summary>
    public partial class EnterDecryptionKey : EncryptionKeyWindowBase
    {
        public EnterDecryptionKey()
        {
            InitializeComponent();
           // Hands the base class its description text and the tbEnterKey element.
           enterDesc= WindowBase.GetResString("EnterDecryptionKey");
            lv = tbEnterKey;
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes a key of only spaces count as empty.
            var pwd = txtCurrentPassword.Password.Trim();

            if (string.IsNullOrEmpty(pwd))
            {
                CustomMsgBox.Show("Decryption key is required.",this);
                return;
            }

            var newKeyMsg = new EncryptionKeyMessage() { NewKey = pwd };

            ShowLoading("Verifiying decryption key... ");

            AsyncUI.AsyncRun(() =>
            {
                EncryptionKeyMessage keyMsg = null;
                try
                {
                    // The cast is inside the try as well, so a timeout, a send failure or a reply
                    // of another type all leave keyMsg null.
                    keyMsg =(EncryptionKeyMessage) _encKeyMsg.NotifyClient.SendMessageWithAnswer(newKeyMsg, _encKeyMsg.SesID, 15000);
                }
                catch (Exception ex)
                {
                }
                return keyMsg;
            },(ret) =>
            {
                HideLoading();
                var keyMsg = ret as EncryptionKeyMessage;
                // A null result covers every failure in the background step, so the user gets one
                // generic retry message.
                if (keyMsg == null)
                {
                    CustomMsgBox.Show("An error occurred, please try again.",this);
                }
                else if (keyMsg.Result == "OK")
                {
                    var file = FileSystemUtil.GetFileNameFromPath(_encKeyMsg.FileName);
                    ChangeLoadingText("The decryption key is correct.\r\nDecrypting the file '"+file+"'...");
                    var keyMgr = TALRORO.Common.Util.Singleton<EncKeyManager>.Instance;
                    // The first accepted key becomes the main key, and any key accepted after that
                    // goes into the history.
                    if (string.IsNullOrEmpty(keyMgr.GetMainKey()))
                    {
                        keyMgr.SetMainKey(pwd);
                    }
                    else
                    {
                        keyMgr.SaveHistoryKey(pwd);
                    }
                    
                    // The 3-second background pause keeps the decrypting message on screen before
                    // the dialog closes.
                    Func<bool>bk=() =>
                    {
                        System.Threading.Thread.Sleep(3000);
                        return true;
                    };
                    AsyncUI.AsyncRun(bk, (retObj) =>
                    {
                        // The pending message is cleared before Close, so the dialog holds no
                        // request once it is gone.
                        _encKeyMsg = null;
                        Close();
                    });
                }
                else
                {
                    CustomMsgBox.Show("Decryption key is incorrect.", this);
                }
            });
           
        }
    }
}
