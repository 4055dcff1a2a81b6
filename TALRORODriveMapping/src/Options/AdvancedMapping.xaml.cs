/*
 * Options page for advanced drive-mapping settings. It binds its grid to the shared settings view
 * model and adds two web links that open account pages through a session-based auto-logon address.
 * It also lets the user convert or repair subst drives, or save the substitution and virtual-group
 * checkboxes. Convert and repair both ask for confirmation and persist the subst flag first. They
 * then run the drive work through AsyncUI, refresh the main window's drive list and name any
 * drives that failed.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.ViewModel;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Documents;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for AdvancedMapping.xaml
    /// </summary>
    public partial class AdvancedMapping : OptionControlBase
    {
        /// <summary>
        /// Builds both link texts in code. Each NavigateUri comes from a resource string, and new
        /// Uri throws if that text is not an absolute URI. The click handlers ignore it and build
        /// their own address.
        /// </summary>
        public AdvancedMapping()
        {
            InitializeComponent();
            this.toIntitilizeData = true;

            Hyperlink hyperLockListLink = new Hyperlink(new Run(GetResString("btManagerLockList")))
            { NavigateUri = new Uri(GetResString("DescriptionGroupAccount2")) };
            hyperLockListLink.TextDecorations = System.Windows.TextDecorations.Underline;
            hyperLockListLink.RequestNavigate += hyperLockListLink_RequestNavigate;
            this.btManagerLockList.Inlines.Add(hyperLockListLink);

            Hyperlink hyperFolderOptionstLink = new Hyperlink(new Run(GetResString("btSetCloudOptions")))
            { NavigateUri = new Uri(GetResString("DescriptionGroupAccount2")) };
            hyperFolderOptionstLink.TextDecorations = System.Windows.TextDecorations.Underline;
            hyperFolderOptionstLink.RequestNavigate += hyperFolderOptionstLink_RequestNavigate;
            this.btSetCloudOptions.Inlines.Add(hyperFolderOptionstLink);
        }  

        private void hyperLockListLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // sesID carries the session ID of the WebDAVSystem singleton, and gotoURL names the
            // page to land on. Process.Start with a URL hands it to the shell's default handler.
            Uri linkUrl = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/file/locklist.aspx", Code.Singleton<WebDAVSystem>.Instance.SessionID));
            Process.Start(linkUrl.AbsoluteUri);
        }

        private void hyperFolderOptionstLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Same auto-logon address as the lock-list link, with gotoURL pointing at the options
            // page instead.
            Uri linkUrl = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/secure/CustOption.aspx", Code.Singleton<WebDAVSystem>.Instance.SessionID));
            Process.Start(linkUrl.AbsoluteUri);
        }

        public override OptionControlBase NewInstance()
        {
            return new AdvancedMapping();
        }

        protected override void Settings_Loaded(object sender, EventArgs e)
        {
            // Binding is queued through the dispatcher rather than set inline. Any exception from
            // it is swallowed, which leaves the grid without a DataContext.
            this.Dispatcher.BeginInvoke(
                new TALRORO.DriveMapping.DelegateDispatcher(
                    () =>
                    {
                        try
                        {
                            gridAdvanceMapping.DataContext = StaticView.vmSettings;
                        }
                        catch (Exception ex)
                        {
                        }
                    }));
        }

        private void cbxEnableSubst_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void btnConvertToSubstDrive_Click(object sender, RoutedEventArgs e)
        {
            // .Value on the nullable result assumes the dialog returns true or false. Only an
            // explicit yes proceeds.
            if (CustomMsgBox.ShowYesOrNo(GetResString("ConvertToSubstDriveConfirmStr"), this._windowBase).Value)
            {
                // The subst flag is written to config and the view model before conversion starts,
                // so it stays set even if some drives fail.
                WebDAVConfigHelper.Singleleton.SetValue("IsSubst", "true");
                StaticView.vmSettings.IsEnableSubst = true;

                ShowLoading(GetResString("ConvertToSubstDriveAnimationStr"));
                // ConvertToSubstDrive returns the names of drives it could not convert, and the
                // callback receives that list.
                AsyncUI.AsyncRun(new Func<List<string>>(() =>
                {
                    return MainWindow._mainW.ConvertToSubstDrive();
                }), (List<string> res) =>
                {
                    HideLoading();
                    // The drive list is refreshed whether or not any conversion failed.
                    MainWindow._mainW.InitDriveList();
                    if (res.Count > 0)
                    {
                        // Joins the failed names with commas; for example, ["X:", "Y:"] becomes
                        // "X:, Y:".
                        string driveNames = "";
                        foreach (string str in res)
                        {
                            if (string.IsNullOrEmpty(driveNames))
                            {
                                driveNames += str;
                            }
                            else
                            {
                                driveNames = driveNames +  ", " + str;
                            }
                        }
                        CustomMsgBox.Show("Failed to convert " + driveNames + ", please convert again.", this._windowBase);
                    }
                });
            }
        }

        private void btnRepairSubstDrive_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMsgBox.ShowYesOrNo(GetResString("RepairSubstDriveConfirmStr"), this._windowBase).Value)
            {
                WebDAVConfigHelper.Singleleton.SetValue("IsSubst", "true");
                StaticView.vmSettings.IsEnableSubst = true;
                // The button stays disabled until the callback runs, so a second repair cannot be
                // started while one is pending.
                this.btnRepairSubstDrive.IsEnabled = false;
                ShowLoading(GetResString("RepairSubstDriveAnimationStr"));
                AsyncUI.AsyncRun(new Func<List<string>>(() =>
                {
                    return MainWindow._mainW.RepairAllSubstDrive();
                }), (List<string> res) =>
                {
                    MainWindow._mainW.InitDriveList();
                    this.btnRepairSubstDrive.IsEnabled = true;
                    HideLoading();
                    if (res.Count > 0)
                    {
                        string driveNames = "";
                        foreach (string str in res)
                        {
                            if (string.IsNullOrEmpty(driveNames))
                            {
                                driveNames += str;
                            }
                            else
                            {
                                driveNames = driveNames + ", " + str;
                            }
                        }
                        CustomMsgBox.Show("Failed to repair " + driveNames + ", please repair them again.", this._windowBase);
                    }
                });
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked.Value assumes two-state checkboxes. Both values are copied into the shared
            // view model before SaveData persists them.
            StaticView.vmSettings.IsEnableSubst = cbxEnableSubst.IsChecked.Value;
            StaticView.vmSettings.IsEnableVirtualGroup = cbxEnableVirtualGroup.IsChecked.Value;
            StaticView.vmSettings.SaveData();
            CustomMsgBox.Show(GetResString("SaveSettingsSuccess"), this._windowBase);
        }
    }
}
