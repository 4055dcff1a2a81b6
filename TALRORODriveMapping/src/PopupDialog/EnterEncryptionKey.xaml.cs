/*
 * Collects a new encryption key for a file being uploaded and sends it to the client linked
 * through the base class's _encKeyMsg. Before sending, the key must pass three checks: both fields
 * are filled, they match, and the trimmed key has at least 8 characters. The key manager is
 * consulted and may be updated before the send. On an OK reply the dialog shows an encrypting
 * message, waits 3 seconds, clears the pending message and closes. A missing reply shows a retry
 * message, and any other reply shows a wrong-key message.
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
    /// Interaction logic for EnterEncryptionKey.xaml
    /// </summary>
    public partial class EnterEncryptionKey : EncryptionKeyWindowBase
    {
        public EnterEncryptionKey()
        {
            InitializeComponent();
            // Gives the base class the upload-specific description text and the tbEnterKey
            // element.
            enterDesc = WindowBase.GetResString("EnterEncryptionKeyWhenUploading");
            lv = tbEnterKey;
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            var pwd = txtNewPassword.Password.Trim();
            // Both entries are trimmed, so padding around the key is ignored both when comparing
            // and when checking length.
            var repwd = txtConfirmNewPassword.Password.Trim();

            if (string.IsNullOrEmpty(pwd) || string.IsNullOrEmpty(repwd))
            {
                CustomMsgBox.Show("Encryption key and encryption confirmation are required.",this);
                return;
            }
            if (pwd != repwd)
            {
                CustomMsgBox.Show("Encryption key confirmation does not match.",this);
                return;
            }
            // The length check runs on the trimmed key; for example "  abcdefg " trims to seven
            // characters and is rejected.
            if (pwd.Length < 8)
            {
                CustomMsgBox.Show(WindowBase.GetResString("EncKeyLength"),this);
                return;
            }
            var keyMgr = TALRORO.Common.Util.Singleton<EncKeyManager>.Instance;
            // SetMainKey runs only when CheckIfIsMainKey returns true, and it runs before the
            // client has answered.
            if (keyMgr.CheckIfIsMainKey(pwd))
            {
                keyMgr.SetMainKey(pwd); 
            }

            var newKeyMsg = new EncryptionKeyMessage() { NewKey = pwd };

            ShowLoading("Saving encryption key... ");

            AsyncUI.AsyncRun(() =>
            {
                EncryptionKeyMessage keyMsg = null;
                 try
                {
                    // A send failure, a timeout or a reply of another type leaves keyMsg null, and
                    // exceptions are logged.
                    keyMsg =(EncryptionKeyMessage) _encKeyMsg.NotifyClient.SendMessageWithAnswer(newKeyMsg, _encKeyMsg.SesID, 15000);
                }
                catch (Exception ex)
                {
                     LogUtil.LogError(ex);
                }
                return keyMsg;
            }, (ret) =>
            {
                HideLoading();
                var keyMsg = ret as EncryptionKeyMessage;
                if (keyMsg == null)
                {
                    CustomMsgBox.Show("An error occurred, please try again.",this);
                }
                else if (keyMsg.Result == "OK")
                {
                    var file = FileSystemUtil.GetFileNameFromPath(_encKeyMsg.FileName);
                    ChangeLoadingText("The encryption key has been saved sucessfully. \r\nEncrypting the file '"+file+"'...");
                    // The pause keeps the success text visible for 3 seconds before the dialog
                    // closes.
                    Func<bool>bk = () =>
                    {
                        System.Threading.Thread.Sleep(3000);
                        return true;
                    };
                    AsyncUI.AsyncRun(bk,(retObj) =>
                    {
                        _encKeyMsg = null;
                        Close();
                    });
                   
                   
                }
                else
                {
                    CustomMsgBox.Show("Encryption key is incorrect.", this);
                }
            });
            
        }
    }
}
