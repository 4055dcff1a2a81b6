/*
 * Command-line dispatcher that registers or unregisters shell extension DLLs through
 * DLLRegistrationManager. Run reads a verb and an optional argument. The single-file verbs pass
 * the argument straight through as a file name. The type verbs fill two fixed name lists and walk
 * them, registering only when AllowToRegistryDll approves. Uninstall paths also unregister two
 * further DLLs and restart explorer. The all-types uninstall first removes a Windows service and
 * finally moves the other DLLs out of the install folder.
 */
using System;
using System.Collections.Generic;
using SharpShell;
using System.IO;
using SharpShell.ServerRegistration;
using SharpShell.Interop;
using Microsoft.Win32;


namespace ShellServerRegistrationManager
{
    public class Application
    {
         /// <summary>
         /// Icon overlay DLL file names, relative to the install path that DLLRegistrationManager
         /// reads from the registry; the list stays empty until InitList runs.
         /// </summary>
         List<string> iconOverlaylist = new List<string>();

         /// <summary>
         /// Context menu DLL file names, resolved the same way as iconOverlaylist and also filled
         /// by InitList.
         /// </summary>
         List<string> shellContentMenuList = new List<string>();

        /// <summary>
        /// The install verb.
        /// </summary>
        private const string VerbInstall = "install";

        /// <summary>
        /// The uninstall verb.
        /// </summary>
        private const string VerbUninstall = "uninstall";

        /// <summary>
        /// Verb whose argument names a group (IconVerlayTypes, ShellDropBoxContentMenuType or
        /// AllTypes) rather than a single file.
        /// </summary>
        private const string VerbInstallType = "installType";

        private const string VerbUninstallType = "uninstallType";

        /// <summary>
        /// Verb that only purges the temp folder of previously moved DLLs; any argument is ignored.
        /// </summary>
        private const string VerDeleteAllFiles = "deleteAllFiesType";

        private const string AllTypes = "AllTypes";

        private const string IconVerlayTypes = "IconVerlayTypes";

        private const string ShellDropBoxContentMenuType = "ShellDropBoxContentMenuType";

     

        /// <summary>
        /// Appends rather than replaces, so a second call on one instance would duplicate every
        /// entry; InstallOrUninstallTypes is its only caller, and Run reaches that at most once.
        /// </summary>
        void InitList()
        {
            iconOverlaylist.Add("CloudDriveLockByOther.dll");
            iconOverlaylist.Add("CloudDriveLockByOwner.dll");
            iconOverlaylist.Add("CloudDropBoxIconOverlay.dll");

            shellContentMenuList.Add("TelnoVo.dll");
        }

        public void Run(string[] args)
        {
            LogWriterHelper.logWriter.SaveLog("ShellServerRegistrationManager running.", true);

            //  Validate the args.
            if (args.Length == 0)
            {
                // With no arguments only this log line is written and nothing else happens.
                LogWriterHelper.logWriter.SaveLog("If we have no verb or target or our verb is help, show the help.", false);
                return;
            }

            //  Get the verb and target.
            var verb = args[0];
            // A missing argument becomes null; the DLL methods log and return on a null or empty
            // name, and InstallOrUninstallTypes returns early.
            var argument = args.Length > 1 ? args[1] : null;

            try
            {
                // Verbs are matched case-sensitively, and an unknown verb does nothing, not even a
                // log line.
                if (verb == VerbInstall)
                {
                    DLLRegistrationManager dLLRegistrationHelper = new DLLRegistrationManager();
                    // Reinstall unregisters first with bRenameAndDelete false so the file stays in
                    // place for the RegisterDll that follows. With the default true, a successful
                    // uninstall would move the DLL into the temp folder and RegisterDll would then
                    // find no file.
                    dLLRegistrationHelper.UnRegisterDll(argument, false);
                    dLLRegistrationHelper.RegisterDll(argument);
                }
                else if (verb == VerbUninstall)
                {
                    DLLRegistrationManager dLLRegistrationHelper = new DLLRegistrationManager();
                    // Plain uninstall uses the default, so a successfully uninstalled DLL is moved
                    // out of the install folder.
                    dLLRegistrationHelper.UnRegisterDll(argument);
                }
                else if (verb == VerbInstallType)
                {
                    InstallOrUninstallTypes(argument,true);
                }
                else if (verb == VerbUninstallType)
                {
                    InstallOrUninstallTypes(argument,false);
                }
                else if (verb == VerDeleteAllFiles)
                {
                    LogWriterHelper.logWriter.SaveLog("VerDeleteAllFiles",true);
                    DeleteAllFiles();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. An exception that escapes the DLL methods ends the
                // rest of the verb, including later DLLs in a group and the explorer restart.
                LogWriterHelper.logWriter.SaveLog("ver=" + verb + ", argument=" + argument + ", ex=" + ex.Message + ".",false);
            }
           
        }


        /// <summary>
        /// Returns true when process bitness matches OS bitness (64-bit on 64-bit, or 32-bit on
        /// 32-bit) and false for a 32-bit process on a 64-bit OS. In that case a group install only
        /// unregisters. RegisterDll itself picks the registration type from the OS alone.
        /// </summary>
        bool AllowToRegistryDll()
        {
            bool b32Process = System.Environment.Is64BitProcess;
            bool b64OS = System.Environment.Is64BitOperatingSystem;
            LogWriterHelper.logWriter.SaveLog((System.Environment.Is64BitProcess? "64bitProcess":"32bitProcess")+ " "+(System.Environment.Is64BitOperatingSystem?" 64bitOS":" 32bitOS"));

            if (b32Process == true && b64OS == true)
            {
                return true;
            }
            else if (b32Process == false && b64OS == false)
            {
                return true;
            }

            return false;

        }

        private void DeleteAllFiles()
        {
            DLLRegistrationManager dLLRegistrationHelper = new DLLRegistrationManager();
             // An empty path skips the move step, and bOnlyMove false makes it delete whatever is
             // already in the temp folder.
             dLLRegistrationHelper.DeleteFileInUsing("", false);
         }



       
        /// <summary>
        /// Group names are compared case-insensitively; an unknown group still fills the lists but
        /// changes nothing.
        /// </summary>
        void InstallOrUninstallTypes(string arg, bool bIntall )
        {
            if (string.IsNullOrEmpty(arg))
            {
                return;
            }

            InitList();

            if (string.Compare(arg,IconVerlayTypes,true) ==0)
            {
                InstallOrUninstallIconVerlayType(bIntall);
            }
            else if (string.Compare(arg, ShellDropBoxContentMenuType, true) == 0)
            {
                InstallOrUninstallDropBoxContentMenuType(bIntall);
            }
            else if (string.Compare(arg, AllTypes, true) == 0)
            {
                InstallOrUninstallAllType(bIntall);
            }
        }

        /// <summary>
        /// On install, each DLL is unregistered without being moved and then registered, as for the
        /// install verb. On uninstall, each DLL is unregistered and moved to the temp folder.
        /// </summary>
        void InstallOrUninstallIconVerlayType(bool bIntall)
        {
            DLLRegistrationManager dLLRegistrationHelper = new DLLRegistrationManager();
            foreach (string dll in iconOverlaylist)
            {
                if (bIntall)
                {
                    dLLRegistrationHelper.UnRegisterDll(dll, false);
                    if (AllowToRegistryDll() == true)
                    {
                         dLLRegistrationHelper.RegisterDll(dll);
                    }
                }
                else
                {
                    dLLRegistrationHelper.UnRegisterDll(dll);
                }
            }
            if (!bIntall)
            {
                // These two names are unregistered on uninstall but never registered here; if
                // their files are absent, UnRegisterDll only logs an invalid path.
                dLLRegistrationHelper.UnRegisterDll("CloudWellaNoLockUnlockMenu.dll");
                dLLRegistrationHelper.UnRegisterDll("CloudDriveDropBoxContentMenu.dll");
                // Explorer restarts only on uninstall, after every unregister call has run.
                DLLRegistrationManager.RestartExplorer();
            }
        }

        /// <summary>
        /// Same flow as the icon overlay group, applied to the context menu list.
        /// </summary>
        void InstallOrUninstallDropBoxContentMenuType(bool bIntall)
        {
            DLLRegistrationManager dLLRegistrationHelper = new DLLRegistrationManager();
            
            foreach (string dll in shellContentMenuList)
            {
                if (bIntall)
                {
                   dLLRegistrationHelper.UnRegisterDll(dll, false);
                    if (AllowToRegistryDll() == true)
                    {
                        dLLRegistrationHelper.RegisterDll(dll);
                    }
                }
                else
                {
                     dLLRegistrationHelper.UnRegisterDll(dll);
                }
            }
            if (!bIntall)
            {
                dLLRegistrationHelper.UnRegisterDll("CloudWellaNoLockUnlockMenu.dll");
                dLLRegistrationHelper.UnRegisterDll("CloudDriveDropBoxContentMenu.dll");
                DLLRegistrationManager.RestartExplorer();
            }
        }

        /// <summary>
        /// Unlike the single-group methods, install here registers without unregistering first.
        /// </summary>
        void InstallOrUninstallAllType(bool bIntall)
        {
             
            // Service removal runs first. An exception here is only logged, and the
            // unregistration below still runs.
            if (!bIntall)
            {
                try
                {
                //try to delete service
                File.Delete(@"C:\ProgramData\WellaNo\WebDAVcache\ShellServerRegistrationManagerLog\UninstallService.txt");

                // Create an instance for the ServiceInstaller with userservice name.

             
                System.ServiceProcess.ServiceInstaller Installer = new System.ServiceProcess.ServiceInstaller();

                // The InstallContext names the log file that the service uninstall writes to; the
                // File.Delete above clears that file first, so it holds only this attempt.
                System.Configuration.Install.InstallContext contex = new System.Configuration.Install.InstallContext(@"C:\ProgramData\WellaNo\WebDAVcache\ShellServerRegistrationManagerLog\UninstallService.txt", new string[0]);

                Installer.Context = contex;

                Installer.ServiceName = "WellaNoWebDAVSvc";

                // Removes the service named by ServiceName; a missing service ends in the catch
                // below, and unregistration continues.
                Installer.Uninstall(null);

                LogWriterHelper.logWriter.SaveLog("InstallOrUninstallAllType try to delete service", true);
                }
                catch (Exception ex)
                {
                    LogWriterHelper.logWriter.SaveLog("InstallOrUninstallAllType delete service ex=" + ex.Message + ".", false);
                }


            }
      

            DLLRegistrationManager dLLRegistrationHelper = new DLLRegistrationManager();

            foreach (string dll in iconOverlaylist)
            {
                if (bIntall)
                {
                    if (AllowToRegistryDll() == true)
                    {
                        dLLRegistrationHelper.RegisterDll(dll);
                    }
                }
                else
                {
                    dLLRegistrationHelper.UnRegisterDll(dll);
                }
            }

            foreach (string dll in shellContentMenuList)
            {
                if (bIntall)
                {
                    if (AllowToRegistryDll() == true)
                    {
                        dLLRegistrationHelper.RegisterDll(dll);
                    }
                }
                else
                {
                    dLLRegistrationHelper.UnRegisterDll(dll);
                }
            }
            if (!bIntall)
            {
                dLLRegistrationHelper.UnRegisterDll("CloudWellaNoLockUnlockMenu.dll");
                dLLRegistrationHelper.UnRegisterDll("CloudDriveDropBoxContentMenu.dll");
                DLLRegistrationManager.RestartExplorer();
                // Runs last, after explorer has restarted. It moves every other DLL in the install
                // folder into the temp folder and skips the four names in the lists above.
                dLLRegistrationHelper.RenameAllDllFiles();
            }
        }


    }
}
