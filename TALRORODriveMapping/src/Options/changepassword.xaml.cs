/*
 * An options page that sets a first password or changes the existing one. On load it puts each of
 * the three password fields into masked mode and asks the server, in the background, to compare
 * the stored password; a reply with status 3 clears bSetSSOPassword and hides the current-password
 * row. Save branches on that flag: the change path validates all three fields, verifies the
 * current password with a compare request and then sends a change request, while the set path
 * sends an update request only. Each server call runs inside AsyncUI.AsyncRun, waits up to 10
 * seconds on a ManualResetEvent for the callback and passes the result to a completion delegate,
 * which on success stores the new password in WebDAVConfigHelper and WellaNoSystem.Instance. Each
 * field pairs a PasswordBox with a plain TextBox that mirrors it, capped at 40 characters.
 */
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.Control;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for ChangePassword.xaml
    /// </summary>
    public partial class ChangePassword : OptionControlBase
    {
        /// <summary>
        /// Each flag tells the next toggle call which mode to enter: true means reveal the text,
        /// false means mask it. Each starts false and is flipped on every toggle, so the load-time
        /// call masks the field and leaves the flag true for the first click.
        /// </summary>
        private bool _bShowSourcePassword ;
        private bool _bShowUpdatePassword ;
        private bool _bShowConfirmPassword;

        /// <summary>
        /// Set once, on the first PasswordChanged of the matching box, to show its peek button and
        /// narrow the box to 128; nothing resets them.
        /// </summary>
        private bool _bSupportPeekOldPSW;
        private bool _bSupportPeekNewPSW;
        private bool _bSupportPeekConfirmPSW;

        /// <summary>
        /// Only the status-3 branch of the load-time compare sets this to false, and nothing sets
        /// it back, so a page instance that enters first-password mode stays in it.
        /// </summary>
        bool bSetSSOPassword = true;

        public ChangePassword()
        {
            this.InitializeComponent();
            this.toIntitilizeData = true;            
        }

        /// <summary>
        /// Gives a new page whose flags start from their field defaults.
        /// </summary>
        public override OptionControlBase NewInstance()
        {
            return new ChangePassword();
        }

        protected override void MyAccount_Loaded(object sender, EventArgs e)
        {
            // Queued on the dispatcher rather than run inline; any exception from the toggles or
            // from starting the check is shown as a message box.
            this.Dispatcher.BeginInvoke(new DelegateDispatcher(() =>
            {
                try
                {
                    // With every show flag still false, these three calls mask each field, copy
                    // the text box contents into the PasswordBox and leave each flag true.
                    this.UpdateSourceShowHideButtonStatus();
                    this.UpdateShowHideNewPSWButtonStatus();
                    this.UpdateShowHideConfirmPSWButtonStatus();

                    this.checkSSOPasswordStatus();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }));
            
        }

        private void checkSSOPasswordStatus()
        {
            // The stored password is read here, before the background work starts, and the
            // background delegate compares this copy.
            string content = WellaNoSystem.Instance.password;

            ShowLoading(OptionControlBase.GetResString("loopWaitingMsg") + "...");
            AsyncUI.AsyncRun(() =>
            {                
                FuncResult<bool> resultReturn = new FuncResult<bool>();
                // The request reports through a callback, so the background delegate blocks on
                // this event until the callback sets it.
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);
                API_ComparePassword comparePassword = new API_ComparePassword(content, Common.Enums.EnumPasswordType.Password4WebDAV);
                comparePassword.ActionCallback += (exeResult) =>
                {
                    // Status 3 is the only case that both forces a false result and switches Save
                    // to first-password mode; any other status passes the server's Result through.
                    if (exeResult.status == 3)
                    {
                        resultReturn.Result = false;
                        bSetSSOPassword = false;
                    }
                    else
                    {
                        resultReturn.Result = exeResult.Result;
                    }
                    mre.Set();
                };
                comparePassword.SendRequestToServer();
                // After 10 seconds without the callback, the delegate returns Result without the
                // callback having set it.
                mre.WaitOne(10000);
                return resultReturn.Result;
            }, (result) =>
            {
                HideLoading();
                // A false result means the stored password did not match or no password exists.
                // The current-password row is hidden only when no password exists, and Save then
                // branches on bSetSSOPassword alone.
                if (!result && !bSetSSOPassword)
                {
                    this.CurrentPasswordTextBlock.Visibility = System.Windows.Visibility.Collapsed;
                    // The first-password prompt replaces the description text;
                    // changeSSOPasswordFun puts back DescriptionChangePassword after a successful
                    // save.
                    this.DescriptionChangePasswordTextBlock.Text = OptionControlBase.GetResString("NeedToSetPassword");
                    this.txtCurrentPassword.Visibility = System.Windows.Visibility.Collapsed;

                }
            });
        }

        /// <summary>
        /// Example: when the load-time compare got status 3, the flag is false and the click goes
        /// to changeSSOPasswordFun; in every other case it goes to changePasswordFun.
        /// </summary>
        private void btnSaveChange_Click(object sender, RoutedEventArgs e)
        {
            if (bSetSSOPassword)
            {
                changePasswordFun();
            }
            else
            {
                changeSSOPasswordFun();
            }
        }

        /// <summary>
        /// Sets a first password for an account that has none. No current password is sent, and only
        /// the new-password empty and match checks are applied here.
        /// </summary>
        private void changeSSOPasswordFun()
        {
            // Whitespace-only input passes the empty check below, since IsNullOrEmpty does not
            // trim.
            string updatePassword = this.txtNewPassword.Password;

            if (string.IsNullOrEmpty(updatePassword))
            {
                CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDEnterNewPWD"), this._windowBase, "");
                return;
            }

            if (updatePassword != this.txtConfirmNewPassword.Password)
            {
                CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDNotMatch"), this._windowBase, "");
                return;
            }

            // The button stays disabled until the completion delegate re-enables it on both
            // outcomes, so a second click cannot start a parallel request.
            this.btnSaveChange.IsEnabled = false;          

            this.ShowLoading(OptionControlBase.GetResString("btnSaveChange") + "...");

            // On reseller builds the host is switched to a fixed value for the request, and the
            // completion delegate sets it back to resellerInfo.WebSiteHost.
            if (Config.IsResellerVersion)
            {
                WellaNoSystem.Instance.Host = "www.filehost.example";
            }

            AsyncUI.AsyncRun(() =>
            {
                FuncResult<bool> resultReturn = new FuncResult<bool>();
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);
                // The empty second argument is the old-password value this request receives.
                API_UpdateAccountSecurityPassword API_ChangePassword = new API_UpdateAccountSecurityPassword(updatePassword, "", Common.Enums.EnumPasswordType.Password4WebDAV);
                API_ChangePassword.ActionCallback += (exeResult) =>
                {
                    resultReturn.Result = exeResult.Result;
                    mre.Set();
                };
                API_ChangePassword.SendRequestToServer();
                mre.WaitOne(10000);
                return resultReturn.Result;
            }, (result) =>
            {
                HideLoading();
                if (result)
                {
                    this.DescriptionChangePasswordTextBlock.Text = OptionControlBase.GetResString("DescriptionChangePassword");

                    // The new password is written to both the config store and the in-memory
                    // instance, so they agree. bSetSSOPassword stays false, so a later save on
                    // this page takes this path again.
                    WebDAVConfigHelper.Singleleton.SetValue("Password", updatePassword);
                    WellaNoSystem.Instance.password = updatePassword;
                    CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDSuccess"), this._windowBase, "");
                }
                else
                {
                    CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDFailed"), this._windowBase, "");
                }

                this.btnSaveChange.IsEnabled = true;

                if (Config.IsResellerVersion)
                {
                    WellaNoSystem.Instance.Host = Code.Singleton<WebDAVSystem>.Instance.resellerInfo.WebSiteHost;
                }
            });


        }

        /// <summary>
        /// Two stages, each with its own background run: the current password is verified first,
        /// and the change request is sent only if that returns true.
        /// </summary>
        private void changePasswordFun()
        {
            if (CheckPasswordState())
            {
                string sourcePassword = this.txtCurrentPassword.Password;
                string updatePassword = this.txtNewPassword.Password;

                // The request object carries the current user's name and the current password
                // typed into the field; WellaNoSystem.Instance.Customer is replaced with a blank
                // Customers object at the same time.
                var customer = new TALRORO.WindowsPhoneDataEntities.MOD.Customers();
                customer.Username = Code.Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
                WellaNoSystem.Instance.Customer = new TALRORO.WindowsPhoneDataEntities.MOD.Customers();
                customer.Password = sourcePassword;

                this.btnSaveChange.IsEnabled = false;

                
                this.ShowLoading(OptionControlBase.GetResString("btnSaveChange") + "...");

                if (Config.IsResellerVersion)
                {
                    WellaNoSystem.Instance.Host = "www.filehost.example";
                }

                AsyncUI.AsyncRun(() =>
                {
                    FuncResult<bool> resultReturn = new FuncResult<bool>();
                    System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);
                    // The first stage sends the typed current password, not the stored one, so a
                    // wrong entry stops here before any change is sent.
                    API_ComparePassword myPW = new API_ComparePassword(sourcePassword, Common.Enums.EnumPasswordType.Password4WebDAV);
                    myPW.ActionCallback += (exeResult) =>
                    {
                        resultReturn.Result = exeResult.Result;
                        mre.Set();
                    };
                    myPW.SendRequestToServer();
                    mre.WaitOne(10000);
                    return resultReturn.Result;
                }, (result) =>
                { 
                    HideLoading();
                    if (result)
                    {                      
                        ShowLoading(OptionControlBase.GetResString("ChangePassword"));
                      
                        // The second stage returns the whole FuncResult rather than just Result,
                        // so status and Description reach the completion delegate.
                        AsyncUI.AsyncRun(() =>
                        {
                            FuncResult<bool> resultReturn = new FuncResult<bool>();
                            System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);
                            APIChangePassword API_ChangePassword = new APIChangePassword(updatePassword, customer);
                            API_ChangePassword.ActionCallback += (exeResult) =>
                            {
                                resultReturn.Result = exeResult.Result;
                                resultReturn.status = exeResult.status;
                                resultReturn.Description = exeResult.Description;
                                mre.Set();
                            };
                            API_ChangePassword.SendRequestToServer();
                            mre.WaitOne(10000);
                            return resultReturn;
                        }, (returnResult) =>
                        {
                            HideLoading();
                            if (returnResult.Result)
                            {                                
                                WebDAVConfigHelper.Singleleton.SetValue("Password", updatePassword);
                                WellaNoSystem.Instance.password = updatePassword;
                                CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDSuccess"), this._windowBase, "");
                            }
                            else
                            {
                                // A non-empty server Description is shown instead of the generic
                                // failure message.
                                if (!string.IsNullOrEmpty(returnResult.Description))
                                {
                                    CustomMsgBox.Show(returnResult.Description, this._windowBase, "");
                                }
                                else
                                {
                                    CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDFailed"), this._windowBase, "");
                                }
                                
                            }
                            // All six fields are cleared after the second stage on success and on
                            // failure; a failed current-password check skips this and keeps the
                            // entries.
                            this.txtCurrentPassword.Password = string.Empty;
                            this.txtNewPassword.Password = string.Empty;
                            this.txtConfirmNewPassword.Password = string.Empty;
                            this.sourcePSWTextBox.Text = "";
                            this.updatePSWTextBox.Text = "";
                            this.confirmPSWTextBox.Text = "";

                            // Restores the reseller host that was switched earlier in this method.
                            // The failed-check path below restores it as well.
                            if (Config.IsResellerVersion)
                            {
                                WellaNoSystem.Instance.Host = Code.Singleton<WebDAVSystem>.Instance.resellerInfo.WebSiteHost;
                            }
                        });
                    }
                    else
                    {
                        CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDCurPWDWrong"), this._windowBase, "");

                        if (Config.IsResellerVersion)
                        {
                            WellaNoSystem.Instance.Host = Code.Singleton<WebDAVSystem>.Instance.resellerInfo.WebSiteHost;
                        }
                    }
                    // Runs when the compare stage completes, on both of its branches.
                    this.btnSaveChange.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported. Example: an empty
        /// current password and mismatched new passwords show only ChangePWDEnterCurPWD.
        /// </summary>
        private bool CheckPasswordState()
        {
            if (string.IsNullOrEmpty(this.txtCurrentPassword.Password))
            {
                CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDEnterCurPWD"), this._windowBase, "");
                return false;
            }

            if (string.IsNullOrEmpty(this.txtNewPassword.Password))
            {            
                CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDEnterNewPWD"), this._windowBase, "");
                return false;
            }

            if (string.IsNullOrEmpty(this.txtConfirmNewPassword.Password))
            {
                CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDEnterCFMPWD"), this._windowBase, "");
                return false;
            }

            if (this.txtNewPassword.Password != this.txtConfirmNewPassword.Password)
            {
                CustomMsgBox.Show(OptionControlBase.GetResString("ChangePWDNotMatch"), this._windowBase, "");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Input longer than 40 characters is cut to its first 40. The handler is detached while
        /// the trimmed value is assigned, so the assignment does not re-enter this method.
        /// </summary>
        private void SourcePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.txtCurrentPassword.Password.Length > 40)
            {
                string tempStr = this.txtCurrentPassword.Password.Substring(0, 40);
                this.txtCurrentPassword.PasswordChanged -= SourcePasswordBox_PasswordChanged;
                this.txtCurrentPassword.Password = tempStr;
                this.txtCurrentPassword.PasswordChanged += SourcePasswordBox_PasswordChanged;

            }

            // The first change reveals the peek button and narrows the box to make room for it;
            // later changes skip this.
            if (!_bSupportPeekOldPSW)
            {
                _bSupportPeekOldPSW = true;
                this.peekOldBtn.Visibility = Visibility.Visible;

                txtCurrentPassword.Width = 128;
            }
        }

        private void SourcePSWTextBox_TextChanged(object sender, RoutedEventArgs e)
        {
            // Mirrors the visible text into the PasswordBox on every edit, so Password holds the
            // value that the save paths and validation read.
            this.txtCurrentPassword.Password = this.sourcePSWTextBox.Text;
        }

        private void ShowHideSourcePassword_Click(object sender, RoutedEventArgs e)
        {
            this.UpdateSourceShowHideButtonStatus();
        }

        /// <summary>
        /// Example: on load the flag is false, so the field is masked and the flag becomes true;
        /// the first click then reveals the text and sets the flag back to false.
        /// </summary>
        private void UpdateSourceShowHideButtonStatus()
        {
            if (_bShowSourcePassword)
            {
                this.sourcePSWTextBox.Text = this.txtCurrentPassword.Password;
                this.sourcePSWTextBox.Visibility = Visibility.Visible;
                this.txtCurrentPassword.Visibility = Visibility.Collapsed;

                this.sourceShowHideImage.Source = new BitmapImage(new Uri("/Resources/en-us/show-password.png", UriKind.Relative));
            }
            else
            {    
                this.sourcePSWTextBox.Visibility = Visibility.Collapsed;
                this.txtCurrentPassword.Visibility = Visibility.Visible;
                // Copying the text back keeps edits made while the password was visible.
                this.txtCurrentPassword.Password = this.sourcePSWTextBox.Text;
                this.sourceShowHideImage.Source = new BitmapImage(new Uri("/Resources/en-us/Hide-password.png", UriKind.Relative));
            }
            _bShowSourcePassword = !_bShowSourcePassword;
        }

        private void ShowUpdatePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Same 40-character cap as the current-password box, with the handler detached during
            // the reassignment for the same reason.
            if (this.txtNewPassword.Password.Length > 40)
            {
                string tempStr = this.txtNewPassword.Password.Substring(0, 40);
                this.txtNewPassword.PasswordChanged -= ShowUpdatePasswordBox_PasswordChanged;
                this.txtNewPassword.Password = tempStr;
                this.txtNewPassword.PasswordChanged += ShowUpdatePasswordBox_PasswordChanged;

            }

            // One-time reveal of the new-password peek button, like the current-password field.
            if (!_bSupportPeekNewPSW)
            {
                _bSupportPeekNewPSW = true;
                this.peekNewPSWBtn.Visibility = Visibility.Visible;
                txtNewPassword.Width = 128;
            }

        }
        private void ShowUpdatePasswordTextBox_TextChanged(object sender, RoutedEventArgs e)
        {
            // Keeps txtNewPassword in step with the visible text, since both save paths read only
            // the PasswordBox.
            this.txtNewPassword.Password = this.updatePSWTextBox.Text;
        }

        private void ShowHideUpdatePassword_Click(object sender, RoutedEventArgs e)
        {
            this.UpdateShowHideNewPSWButtonStatus();
        }

        /// <summary>
        /// Same toggle as the current-password field; it has its own flag, so the fields can be
        /// revealed independently.
        /// </summary>
        private void UpdateShowHideNewPSWButtonStatus()
        {
            if(_bShowUpdatePassword)
            {
                this.updatePSWTextBox.Text = this.txtNewPassword.Password;
                this.updatePSWTextBox.Visibility = Visibility.Visible;
                this.txtNewPassword.Visibility = Visibility.Collapsed;

                this.updateShowHideImage.Source = new BitmapImage(new Uri("/Resources/en-us/show-password.png", UriKind.Relative));
            }
            else
            {
                this.updatePSWTextBox.Visibility = Visibility.Collapsed;
                this.txtNewPassword.Visibility = Visibility.Visible;
                // Writes back edits made while the new password was visible.
                this.txtNewPassword.Password = this.updatePSWTextBox.Text;
                this.updateShowHideImage.Source = new BitmapImage(new Uri("/Resources/en-us/Hide-password.png", UriKind.Relative));
            }
            _bShowUpdatePassword = !_bShowUpdatePassword;
        }

        private void ShowConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Same cap for the confirmation box, so a pasted long value is trimmed the same way as
            // the new password and the two can still match.
            if (this.txtConfirmNewPassword.Password.Length > 40)
            {
                string tempStr = this.txtConfirmNewPassword.Password.Substring(0, 40);
                this.txtConfirmNewPassword.PasswordChanged -= ShowConfirmPasswordBox_PasswordChanged;
                this.txtConfirmNewPassword.Password = tempStr;
                this.txtConfirmNewPassword.PasswordChanged += ShowConfirmPasswordBox_PasswordChanged;

            }

            // One-time reveal of the confirmation peek button.
            if (!_bSupportPeekConfirmPSW)
            {
                _bSupportPeekConfirmPSW = true;
                this.peekConfirmPSWBtn.Visibility = Visibility.Visible;
                txtConfirmNewPassword.Width = 128;
            }
        }
        private void ShowConfirmPasswordTextBox_TextChanged(object sender, RoutedEventArgs e)
        {
            // The match checks in both save paths compare this PasswordBox, so the mirrored text
            // is what is compared.
            this.txtConfirmNewPassword.Password = this.confirmPSWTextBox.Text;
        }

        private void ShowHideConfirmPassword_Click(object sender, RoutedEventArgs e)
        {
            this.UpdateShowHideConfirmPSWButtonStatus();
        }

        /// <summary>
        /// Same toggle pattern, driven by _bShowConfirmPassword.
        /// </summary>
        private void UpdateShowHideConfirmPSWButtonStatus()
        {
            if (_bShowConfirmPassword)
            {
                this.confirmPSWTextBox.Text = this.txtConfirmNewPassword.Password;
                this.confirmPSWTextBox.Visibility = Visibility.Visible;
                this.txtConfirmNewPassword.Visibility = Visibility.Collapsed;

                this.confirmShowHideImage.Source = new BitmapImage(new Uri("/Resources/en-us/show-password.png", UriKind.Relative));
            }
            else
            {
                this.confirmPSWTextBox.Visibility = Visibility.Collapsed;
                this.txtConfirmNewPassword.Visibility = Visibility.Visible;
                // Writes back edits made while the confirmation was visible, before the text box
                // is hidden.
                this.txtConfirmNewPassword.Password = this.confirmPSWTextBox.Text;
                this.confirmShowHideImage.Source = new BitmapImage(new Uri("/Resources/en-us/Hide-password.png", UriKind.Relative));
            }
            _bShowConfirmPassword = !_bShowConfirmPassword;
        }

    }
}
