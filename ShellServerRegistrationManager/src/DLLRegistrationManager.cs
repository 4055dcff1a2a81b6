/*
 * Registers and unregisters SharpShell shell extension DLLs found in an install folder whose path
 * is read from a per-user registry value. RegisterDll and UnRegisterDll join that path with a file
 * name and pick the registration type from OS bitness. They hand off to InstallServer or
 * UninstallServer, which load the first ISharpShellServer export through a MEF catalog and call
 * SharpShell's ServerRegistrationManager. After an uninstall the DLL is moved, not deleted, into a
 * temp folder under local application data; DeleteFileInUsing later tries to delete everything
 * there. RestartExplorer closes and restarts the shell.
 */
using System;
using System.Linq;

using SharpShell;
using System.IO;
using System.ComponentModel.Composition.Hosting;
using SharpShell.ServerRegistration;
using SharpShell.Interop;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;


namespace ShellServerRegistrationManager
{
    /// <summary>
    /// Holds no instance state, so callers create a fresh instance per operation and
    /// RestartExplorer is static.
    /// </summary>
    internal class DLLRegistrationManager
    {
        // Needed to tell explorer to restart
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        /// <summary>
        /// FindWindow and PostMessage are used only by RestartExplorerFun to ask the taskbar window
        /// to close.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Start of the private window message range; RestartExplorerFun posts a fixed offset from
        /// it.
        /// </summary>
        const int WM_USER = 1024;



        /// <summary>
        /// Returns the first export whose Value can be created; an export that throws is logged and
        /// the next one is tried. Null means the file is missing, the assembly failed to load, or
        /// no export resolved.
        /// </summary>
        private ISharpShellServer GetShellServer(string path)
        {
            if (!File.Exists(path))
            {
                LogWriterHelper.logWriter.SaveLog("File:" + path + " does not exist.", false);

                return null;
            }

            //  Create a catalog referring to the path.
            try
            {
                LogWriterHelper.logWriter.SaveLog("Using " + path + " to load dll server.");

                // GetFullPath resolves a relative name, such as a bare file name when the install
                // path is missing, against the current directory.
                var catalog = new AssemblyCatalog(Path.GetFullPath(path));
                var container = new CompositionContainer(catalog);

                //  Get all exports from the server.
                foreach (var export in container.GetExports<ISharpShellServer>())
                {
                    //  Return the server
                    try
                    {
                        //  return the first server
                        return export.Value;
                    }
                    catch (Exception ex)
                    {
                        LogWriterHelper.logWriter.SaveLog("An exception occurred loading a server: $" + ex.ToString(), false);
                        //  Log the error, but carry on with other servers.
                    }
                }

            }
            catch (Exception ex)
            {
                LogWriterHelper.logWriter.SaveLog("Failed to load dll server: $" + ex.ToString(), false);
            }

            //  Return null.
            return null;
        }

        /// <summary>
        /// Checks if register/unregister requires an explorer restart
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        private bool CheckIfRegisterOrUnregisterRequiresExplorerRestart(ISharpShellServer server)
        {
            // Icon overlay handlers are only picked up after an explorer restart.
            if (server.ServerType == ServerType.ShellIconOverlayHandler)
            {
                return true;
            }

            return false;
        }



       /// <summary>
       /// Returns true only for context menu and icon overlay servers. Any other server type is
       /// still installed and registered but is logged as a failure and returns false.
       /// </summary>
       private bool InstallServer(string path, RegistrationType registrationType, bool codeBase)
        {


            // Checked again here as well as in the callers, so a direct call also gets a logged
            // false rather than an exception.
            if (!File.Exists(path))
            {
                LogWriterHelper.logWriter.SaveLog("InstallServer--File:" + path + " does not exist.", false);
                return false;
            }

            //  Get the server from the path.
            var server = GetShellServer(path);

            if (server != null)
            {
                try
                {
                    
                    // Install runs before register. An exception from either call is caught below,
                    // logged, and gives false.
                    ServerRegistrationManager.InstallServer(server, registrationType, true);
                    ServerRegistrationManager.RegisterServer(server, registrationType);

                    if (server.ServerType == ServerType.ShellContextMenu)
                    {
                        LogWriterHelper.logWriter.SaveLog(path + " installed and registered.");
                        return true;
                        
                    }


                    if (CheckIfRegisterOrUnregisterRequiresExplorerRestart(server))
                    {
                        LogWriterHelper.logWriter.SaveLog(path + " installed and registered.");
                        return true;
                    }
                    else
                    {
                        LogWriterHelper.logWriter.SaveLog(path+ " failed to register.", false);

                    }
                }
                catch (Exception ex)
                {
                    LogWriterHelper.logWriter.SaveLog(path + " failed to register. excpetion:" + ex.Message, false);
                    return false;
                }

            }
            else
            {
                LogWriterHelper.logWriter.SaveLog(path + " failed to load shell server.", false);


            }

            return false;
        }



        /// <summary>
        /// Unregisters every loaded server. Only context menu and icon overlay types are then
        /// uninstalled and moved; other types are logged with a register-failure message. The
        /// return value is false on every path.
        /// </summary>
        bool UninstallServer(string path, RegistrationType registrationType, bool bRenameAndDelete = true)
        {
             

            if (!File.Exists(path))
            {
                LogWriterHelper.logWriter.SaveLog("UninstallServer--File:" + path + " does not exist.", false);
                return false;
            }

            //  Get the server from the path.
            var server = GetShellServer(path);


            if (server != null)
            {
                bool bSuccess = false;
                // Unregister comes before uninstall, the reverse of InstallServer's order.
                ServerRegistrationManager.UnregisterServer(server, registrationType);


                if (server.ServerType == ServerType.ShellContextMenu)
                {
                    ServerRegistrationManager.UninstallServer(server, registrationType);
                    LogWriterHelper.logWriter.SaveLog(path + " uninstalled and unregistered.", true);
                    bSuccess = true;

                }

                else if (CheckIfRegisterOrUnregisterRequiresExplorerRestart(server))
                {
                    ServerRegistrationManager.UninstallServer(server, registrationType);
                    LogWriterHelper.logWriter.SaveLog(path + " uninstalled and unregistered.", true);
                    bSuccess = true;
                }
                else
                {
                    LogWriterHelper.logWriter.SaveLog(path + " failed to register.", false);

                }

                if (bSuccess == true && bRenameAndDelete == true)
                {
                    // bOnlyMove is true, so only this DLL is moved; purging the temp folder is
                    // left to the deleteAllFiesType verb.
                    DeleteFileInUsing(path, true);
                    
                }
            }
            else
            {
                LogWriterHelper.logWriter.SaveLog(path+ " failed to load shell server.", false);

            }

            return false;
        }

        /// <summary>
        /// Moves path, if non-empty, into the temp folder and then, unless bOnlyMove, tries to
        /// delete every file in that folder. Returns true on every path; failures show only in the
        /// log. Folder creation is outside any try, so its exceptions reach the caller.
        /// </summary>
        public bool DeleteFileInUsing(string path, bool bOnlyMove = false)
        {
            String baseTmpPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            baseTmpPath += "\\WellaNo";
            if (!System.IO.Directory.Exists(baseTmpPath))
            {
                System.IO.Directory.CreateDirectory(baseTmpPath);
            }

            baseTmpPath += "\\tmpShellDLLs";
            if (!System.IO.Directory.Exists(baseTmpPath))
            {
                System.IO.Directory.CreateDirectory(baseTmpPath);
            }


            // An empty path skips the move; DeleteAllFiles relies on this to run only the purge.
            if (!string.IsNullOrEmpty(path))
            {
                //step1 rename dll
                String parent = System.IO.Directory.GetParent(path).FullName;
                String newFileName = System.IO.Path.GetFileNameWithoutExtension(path);

                String strTimeDate = System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");

                // Foo.dll becomes Foo_yyyy-MM-dd HH-mm-ss.tmp with the current local time filled
                // in. Two moves of the same name within one second produce the same target, and
                // the second File.Move throws.
                newFileName += "_" + strTimeDate;


                newFileName += ".tmp";


                String newPath = System.IO.Path.Combine(baseTmpPath, newFileName);


                try
                {
                    // A failed move leaves the file where it was and is only logged.
                    System.IO.File.Move(path, newPath);
                    LogWriterHelper.logWriter.SaveLog("UninstallServer(), src=" + path + ", new dst=" + newPath + ", successfully.");

                }
                catch (Exception ex)
                {
                    LogWriterHelper.logWriter.SaveLog("Failed to rename " + path + ", new filepath=" + newPath + ", Exception:" + ex.Message, false);
                }

            }

            if (bOnlyMove == true)
            {
                return true;
            }

            //step2 Try to delete move dll that in using

            String[] allTempFileToBeDeleted = System.IO.Directory.GetFiles(baseTmpPath);

            // A file still in use fails to delete, is logged, and stays in the folder for a later
            // purge.
            foreach (String path2 in allTempFileToBeDeleted)
            {
                try
                {
                    System.IO.File.Delete(path2);
                    LogWriterHelper.logWriter.SaveLog("Temp file deleted, " + path2 + ".");
                }
                catch (Exception ex)
                {
                    LogWriterHelper.logWriter.SaveLog("Failed to delete the temp file, " + path2 + ", " + ex.Message, false);
                }
            }



            return true;

        }

        /// <summary>
        /// Returns the value's string form, or null when the key or value is missing or any
        /// exception is thrown.
        /// </summary>
        public string GetStringValue(RegistryKey hiveKey,
 String strSubKey, String strValue)
        {
            Object objKeyValue = null;
            RegistryKey registrykey = null;
            try
            {
                registrykey = hiveKey.OpenSubKey(strSubKey);
                //if key doesn't exist then return null
                if (registrykey == null) return null;
                //If key value doesn't exist then return null
                objKeyValue = registrykey.GetValue(strValue);
                if (objKeyValue == null) return null;

                registrykey.Close();
                hiveKey.Close();
            }
            catch (Exception)
            {
                return null;
            }
            //if the key value exists then return it
            return objKeyValue.ToString();
        }


        /// <summary>
        /// Logs and returns on a null or empty name. The path is joined by plain concatenation, so
        /// the stored install path must end with a separator: "C:\App\" + "Foo.dll" gives
        /// C:\App\Foo.dll, but "C:\App" gives C:\AppFoo.dll.
        /// </summary>
        public void RegisterDll(string fileName)
        {
            LogWriterHelper.logWriter.SaveLog("Start to register dll.", true);
            if (string.IsNullOrEmpty(fileName))
            {
                LogWriterHelper.logWriter.SaveLog("Register file " + fileName + " is null.", false);
                return;
            }


            string strInstallPath = GetStringValue(Registry.CurrentUser, @"SOFTWARE\WellaNo\MapDrive", "InstallPath");
            // A missing value is only logged. Concatenating null with fileName yields fileName
            // alone, which File.Exists then checks against the current directory.
            if (string.IsNullOrEmpty(strInstallPath))
            {
                LogWriterHelper.logWriter.SaveLog("InstallPath value not found from registry.", false);

            }

            string filePath = strInstallPath + fileName;

            if (File.Exists(filePath) == true)
            {
                LogWriterHelper.logWriter.SaveLog("Path:" + filePath + " exists.", true);
                // The registration type follows the OS, not the process; Application's
                // AllowToRegistryDll checks the process side.
                var registrationType = System.Environment.Is64BitOperatingSystem ? RegistrationType.OS64Bit : RegistrationType.OS32Bit;

                if (registrationType == RegistrationType.OS64Bit)
                {
                    LogWriterHelper.logWriter.SaveLog("OS64Bit", true);
                }
                else
                {
                    LogWriterHelper.logWriter.SaveLog("32Bit", true);
                }
                // The bool result is not used; the outcome is visible only in the log.
                InstallServer(filePath, registrationType, false);
                
            }
            else
            {
                LogWriterHelper.logWriter.SaveLog(filePath + " invalid path.", false);
                return;
            }

        }


        /// <summary>
        /// Resolves the path the same way as RegisterDll. bRenameAndDelete passes to
        /// UninstallServer and decides whether a successfully uninstalled DLL is moved to the temp
        /// folder.
        /// </summary>
        public void UnRegisterDll(string fileName,bool bRenameAndDelete=true)
        {
            LogWriterHelper.logWriter.SaveLog("Start to unregister dll.", true);
            if (string.IsNullOrEmpty(fileName))
            {
                LogWriterHelper.logWriter.SaveLog("Unregister file " + fileName + " is null.", false);
                return;
            }


            string strInstallPath = GetStringValue(Registry.CurrentUser, @"SOFTWARE\WellaNo\MapDrive", "InstallPath");
            if (string.IsNullOrEmpty(strInstallPath))
            {
                LogWriterHelper.logWriter.SaveLog("InstallPath value not found from registry.", false);

            }

            string filePath = strInstallPath + fileName;

            if (File.Exists(filePath) == true)
            {
                LogWriterHelper.logWriter.SaveLog(filePath + " exists; bRenameAndDelete="+ bRenameAndDelete, true);
              
                var registrationType = System.Environment.Is64BitOperatingSystem ? RegistrationType.OS64Bit : RegistrationType.OS32Bit;

                if (registrationType == RegistrationType.OS64Bit)
                {
                    LogWriterHelper.logWriter.SaveLog("OS64Bit", true);
                }
                else
                {
                    LogWriterHelper.logWriter.SaveLog("32Bit", true);
                }
                UninstallServer(filePath, registrationType, bRenameAndDelete);

            }
            else
            {
                LogWriterHelper.logWriter.SaveLog(filePath + " invalid path.", false);
                return;
            }

        }

        /// <summary>
        /// Works in three stages: ask the taskbar window to close and wait, kill any explorer
        /// process still running, then start %WINDIR%\explorer.exe. Exceptions in the first two
        /// stages are logged and do not stop the restart.
        /// </summary>
        public static void RestartExplorer()
        {

            // Restart explorer
            try
            {
                LogWriterHelper.logWriter.SaveLog("RestartExplorer - step1", true);
                RestartExplorerFun();


                LogWriterHelper.logWriter.SaveLog("RestartExplorer - step2", true);
                // Runs whether or not the close request worked; each failed kill is logged and the
                // loop goes on.
                foreach (Process p in Process.GetProcessesByName("explorer"))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch(Exception ex)
                    {
                        LogWriterHelper.logWriter.SaveLog("Error:" + ex.Message, true);
                    }
                }

                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                LogWriterHelper.logWriter.SaveLog("Error:" + ex.Message, true);
            }

            //  Get the path for restarting explorer.
            LogWriterHelper.logWriter.SaveLog("Restarting the shell.", true);
            var explorerPath = string.Format("{0}\\{1}", Environment.GetEnvironmentVariable("WINDIR"), "explorer.exe");

            //  Start explorer and detach.
            var process = new Process
            {
                StartInfo = { FileName = explorerPath, UseShellExecute = true }
            };
            process.Start();
            // WaitForExit(2000) returns after two seconds if the new process is still running, so
            // this is a short pause, not a wait for the shell.
            process.WaitForExit(2000);
        }

        /// <summary>
        /// Posts a message to the taskbar window and polls for that window to disappear: up to 10
        /// checks one second apart, then one more second. If no taskbar window exists at the start,
        /// the handle is zero and the first check ends the loop.
        /// </summary>
        public static void RestartExplorerFun()
        {
           

            IntPtr Ptr = FindWindow("Shell_TrayWnd", null);
            LogWriterHelper.logWriter.SaveLog(string.Format("INIT PTR: {0}", Ptr.ToInt32()),true);
            PostMessage(Ptr, WM_USER + 436, (IntPtr)0, (IntPtr)0);

            // Ensure the process has terminated by checking for 10 seconds.
            int N = 0;
            while (N < 10)
            {
                Ptr = FindWindow("Shell_TrayWnd", null);
                LogWriterHelper.logWriter.SaveLog(string.Format("PTR: {0}", Ptr.ToInt32()),true);
                if (Ptr.ToInt32() == 0)
                {
                    // A zero handle means FindWindow found no taskbar window.
                    LogWriterHelper.logWriter.SaveLog("Success. Breaking out of loop.", true);
                    break;
                }
                else
                {
                    N++;
                    System.Threading.Thread.Sleep(1000);
                }
            }
            System.Threading.Thread.Sleep(1000);

        }



        /// <summary>
        /// Moves every *.dll directly in the install folder into the temp folder, except the four
        /// names also listed in Application, compared case-insensitively. A missing install path
        /// moves nothing and is only logged.
        /// </summary>
        public void RenameAllDllFiles()
        {
            string strInstallPath = GetStringValue(Registry.CurrentUser, @"SOFTWARE\WellaNo\MapDrive", "InstallPath");

            if (!string.IsNullOrEmpty(strInstallPath))
            {
                LogWriterHelper.logWriter.SaveLog("Start to rename dll name", true);

                String[] allDllFiles = System.IO.Directory.GetFiles(strInstallPath, "*.dll");

                foreach (String path2 in allDllFiles)
                {
                    string strFileName = Path.GetFileName(path2);

                    if (string.Compare(strFileName, "TelnoVo.dll", true) == 0 || 
                        string.Compare(strFileName, "CloudDropBoxIconOverlay.dll", true) == 0 ||
                        string.Compare(strFileName, "CloudDriveLockByOwner.dll", true) == 0 ||
                        string.Compare(strFileName, "CloudDriveLockByOther.dll", true) == 0)
                    {
                        LogWriterHelper.logWriter.SaveLog("Skip to rename dll file:"+ path2, true);
                        continue;
                    }
                    else
                    {
                        LogWriterHelper.logWriter.SaveLog("Try to rename dll file:" + path2, true);
                        
                        // bOnlyMove is true, so each DLL is moved without purging the temp folder.
                        DeleteFileInUsing(path2, true);
 

                    }
                }
            }
            else
            {
                LogWriterHelper.logWriter.SaveLog("failed to rename dll name", true);
            }
        }
   

    }


}
