/*
 * Lets the user get the desktop-edition installer: the button copies it from a folder beside the
 * app's base directory into a fresh folder under the user's documents, then opens that folder in
 * Explorer. The copy runs in the first delegate passed to AsyncUI.AsyncRun, which reports failure
 * as a message string instead of throwing. The second delegate receives that string and re-enables
 * the button, hides the loading overlay, and either shows the error or opens the folder and closes
 * the dialog. dstFolder is assigned inside the first delegate and read in the second.
 */
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace TALRORO.DriveMapping.MainUI
{
    /// <summary>
    /// UpgradeToDesktop.xaml
    /// </summary>
    public partial class UpgradeToDesktop : WindowBase
    {
        public UpgradeToDesktop()
        {
            _enableMin = false;
            InitializeComponent();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ShowLoading("Preparing the tool for upgrade...", true, null, false);

                string fileName = "DriveMappingDesktopInstaller.exe";
                string dstFolder = "";

                // Disabled while the copy is pending so repeated clicks cannot start overlapping
                // copies, and re-enabled in the completion delegate.
                button1.IsEnabled = false;
                AsyncUI.AsyncRun<string>(() =>
                {
                    try
                    {
                        // The source is found by a relative step up from the app's base directory
                        // into a sibling installer folder.
                        string sourceFile = AppDomain.CurrentDomain.BaseDirectory + "..\\DriveMappingStoreEditionUpgradeInstaller\\" + fileName;

                        dstFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        dstFolder += "\\OBRAZOUpgrade";

                        // Existing top-level files are deleted so the File.Copy below, which does
                        // not overwrite, cannot fail on an older installer. Subfolders are left in
                        // place.
                        if (!Directory.Exists(dstFolder))
                        {
                            Directory.CreateDirectory(dstFolder);
                        }
                        else
                        {
                            //clear all files under dstFolder
                            var files = Directory.GetFiles(dstFolder);
                            if (files != null && files.Length > 0)
                            {
                                foreach (var item in files)
                                {
                                    if (File.Exists(item))
                                    {
                                        File.Delete(item);
                                    }
                                }
                            }
                        }

                        string dstFile = dstFolder + "\\" + fileName;

                        File.Copy(sourceFile, dstFile);

                        return string.Empty;
                    }
                    catch (System.Exception ex)
                    {
                        // An empty string means success, and any other value is shown to the user
                        // as the error text.
                        return ex.Message;
                    }
                }, (string errMsg) =>
                {
                    button1.IsEnabled = true;
                    HideLoading();

                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        MessageBox.Show(this, "An error occurred. " + errMsg);
                    }
                    else
                    {
                        MessageBox.Show(this, "The upgrade tool has been downloaded.\r\n\r\nPlease click OK to open the folder, then double click \"DriveMappingDesktopInstaller.exe\" to upgrade.", "Upgrade to Desktop Edition");

                        //open folder
                        Process process = new Process();
                        process.StartInfo.FileName = "Explorer.exe";
                        process.StartInfo.Arguments = dstFolder;
                        process.Start();

                        // The dialog closes with DialogResult true only on success. After an error
                        // it stays open with the button enabled so the user can try again.
                        this.DialogResult = true;
                        this.Close();
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches only exceptions thrown while starting the work. Failures during the copy
                // arrive as errMsg in the completion delegate instead.
                MessageBox.Show("An error occurred. " + ex.Message);
            }

        }
    }
}
