using DataContract.Command;
using TALRORO.Common.Encryption;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.Util.Encryption;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Asks the desktop app of a Windows session for the key of an encrypted file through the
    /// notify channel. The dialog stays open on a wrong key, so each wrong answer is replied to
    /// and the next answer awaited, until a key matches, the user cancels or no answer comes.
    /// </summary>
    public class EncryptionKeyExchange
    {
        public const string RESULT_OK = "OK";
        public const string RESULT_INCORRECT = "INCORRECT";
        public const string RESULT_CANCELLED = "_CANCELLED_";
        private const int AnswerTimeout = 5 * 60 * 1000;

        private string ssid;
        private string path;
        private int action;

        /// <summary>
        /// action 0 = encrypt (upload), 1 = decrypt (download).
        /// </summary>
        public EncryptionKeyExchange(string ssid, string path, int action)
        {
            this.ssid = ssid;
            this.path = path;
            this.action = action;
        }

        /// <summary>
        /// keyCheckSum is the CRC32 stored in the file header; 0 means there is nothing to check
        /// (encrypting).
        /// </summary>
        public string RequireNewKey(uint keyCheckSum)
        {
            string sesID = Utility.GetGUIDString();
            EncryptionKeyMessage request = new EncryptionKeyMessage() { FileName = path, Action = action, SesID = sesID };
            bool triedWrongKey = false;
            while (true)
            {
                EncryptionKeyMessage answer = null;
                try
                {
                    answer = NotifyManager.Instance.SendwithAnswer(request, ssid, AnswerTimeout) as EncryptionKeyMessage;
                }
                catch (System.TimeoutException)
                {
                    // nobody answered in time: as if no key was entered
                }
                if (answer == null && triedWrongKey)
                    throw new EncKeyIncorrectException("The encryption key is incorrect. " + path);
                if (answer == null || answer.Result == RESULT_CANCELLED || string.IsNullOrEmpty(answer.NewKey))
                    throw new EnterEncKeyCancelException("No encryption key was entered. " + path);

                if (keyCheckSum == 0 || (uint)CRC32Util.GetCheckSum(answer.NewKey) == keyCheckSum)
                {
                    NotifyManager.Instance.SendwithAnswer(new EncryptionKeyMessage() { Result = RESULT_OK, SesID = sesID }, ssid, 0);
                    return answer.NewKey;
                }
                triedWrongKey = true;
                request = new EncryptionKeyMessage() { Result = RESULT_INCORRECT, SesID = sesID };
            }
        }
    }
}
