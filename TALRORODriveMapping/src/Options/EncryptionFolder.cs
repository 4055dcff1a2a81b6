/*
 * Lets the user set or change the main encryption key held by the EncKeyManager singleton. The
 * constructor shows the history container only when a main key already exists. The save handler
 * collects every validation message into one string, shows them together and stops. Otherwise it
 * writes the new key, first asking for confirmation when an existing key is being replaced. The
 * three password boxes are cleared only after a save that goes through.
 */
using TALRORO.Common.Encryption;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.Control;
using System.Windows;
using System.Windows.Controls;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for EncryptionFolder.xaml
    /// </summary>
    public partial class EncryptionFolder : OptionControlBase
    {
        public EncryptionFolder()
        {
            InitializeComponent();
            // Checked once at construction; the save handler does not touch historyContainer, so a
            // first save does not show the history section on this instance.
            var encKey = TALRORO.Common.Util.Singleton<EncKeyManager>.Instance.GetMainKey();
            historyContainer.Visibility = !string.IsNullOrEmpty(encKey) ? Visibility.Visible : Visibility.Collapsed;
        }

        public override OptionControlBase NewInstance()
        {
            return new EncryptionFolder();
        }

        string oldPws = "";
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string currentPassword = this.txtCurrentPassword.Password;
            string newPassword = this.txtNewPassword.Password;
            string confirmNewPassword = this.txtConfirmNewPassword.Password;

            var encMan = TALRORO.Common.Util.Singleton<EncKeyManager>.Instance;
            string mainKey = encMan.GetMainKey();

            // Each failed check appends its message and a CRLF, so all problems come up in one
            // box; e.g. a 5-character new key that differs from its confirmation adds two lines,
            // plus any old-key lines.
            var errors = "";
            // With no main key yet this comparison is skipped; the CheckIfIsMainKey test below
            // runs in either case.
            if (!string.IsNullOrEmpty(mainKey) && mainKey != currentPassword)
            {
                errors += "Old encryption key is not correct.\r\n";
            }

            if (!encMan.CheckIfIsMainKey(currentPassword))
            {
                errors += "Old encryption key is not correct.\r\n";
            }

            // Minimum length is 8 characters: "abcdefg" (7) fails and "abcdefgh" passes.
            if (newPassword.Length < 8)
            {
                errors += GetResString("EncKeyLength") + "\r\n";
            }

            if (newPassword != confirmNewPassword)
            {
                errors += "Encryption keys do not match.\r\n";
            }

            if (!string.IsNullOrEmpty(errors))
            {
                CustomMsgBox.Show(errors, _windowBase);
                return;
            }

            // An existing key means this is a change, which needs an explicit Yes; answering
            // Cancel leaves the key and the boxes as they are.
            if (!string.IsNullOrEmpty(mainKey))
            {
                var confirm = CustomMsgBox.ShowYesOrNo(GetResString("EncKeyChangeBefore"), _windowBase, "Yes, change", "Cancel");
                if (confirm.Value)
                {
                    encMan.GetMainKey();
                    encMan.SetMainKey(newPassword);
                    CustomMsgBox.Show(GetResString("EncKeyChanged"), _windowBase);

                    ClearBox();
                }
            }
            else
            {
                encMan.GetMainKey();
                encMan.SetMainKey(newPassword);

                CustomMsgBox.Show(GetResString("EncKeySaved"), _windowBase);
                ClearBox();

            }
        }

        private void ClearBox()
        {
            this.txtCurrentPassword.Password = "";
            this.txtNewPassword.Password = "";
            this.txtConfirmNewPassword.Password = "";
        }


    }
}
