/*
 * Base window for a file encryption-key prompt. Init stores the request and notify client and
 * takes the request's file name. On load, the window centres itself and fills lv from the
 * enterDesc format, with the path as argument {0}. Closing while _encKeyMsg is set sends a reply
 * with Result "_CANCELLED_" on the request's session. Derived windows must assign lv and enterDesc
 * before Loaded fires.
 */
using DataContract;
using DataContract.Command;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TALRORO.DriveMapping.Code.EncryptionDialog
{
    public class EncryptionKeyWindowBase : WindowBase
    {
        protected EncryptionKeyMessage _encKeyMsg;
        protected NotifyClient _notifyClient;
        protected string filePath = "";
        protected string enterDesc;
        protected TextBlock lv;
        public EncryptionKeyWindowBase()
        {
            this._enableMin = false;
            filePath = "\\My Documents\\My Encrypted Data\\";
            this.Loaded += w_Loaded;
        }
        protected void w_Loaded(object sender, RoutedEventArgs e)
        {
            this.ShowInCenter();

            string disp = filePath;
            // Paths longer than 130 characters are cut to their first 130 plus "...", so a
            // 200-character path displays as 133 characters.
            int dispLength = 130;
            if(disp.Length > dispLength)
            {
                disp = disp.Substring(0, dispLength) + "...";
            }
            this.lv.Text = String.Format(enterDesc, disp);
        }

        protected override void OnClosed(EventArgs e)
        {
            if (_encKeyMsg != null)
            {
                EncryptionKeyMessage errMsg = new EncryptionKeyMessage();
                errMsg.Result = "_CANCELLED_";
                _encKeyMsg.NotifyClient.SendMessageWithSession(errMsg, _encKeyMsg.SesID, 0);
            }

            base.OnClosed(e);
        }

        public void Init(EncryptionKeyMessage encKeyMsg, NotifyClient notifyClient)
        {
            _encKeyMsg = encKeyMsg;
            this._notifyClient = notifyClient;

            this.filePath = encKeyMsg.FileName;
        }

        protected void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
