/*
 * Asks the Windows shell which applications are recommended handlers for a file extension and
 * returns their executable file names. GetAppNames calls SHAssocEnumHandlers with the recommended
 * filter and then pulls handlers one at a time from the COM enumerator. It keeps the file-name
 * part of each handler's name and releases each COM object once it is done with it. Failures are
 * logged and yield null instead of an exception. The static FindExecutable wrapper asks shell32
 * for the executable registered for a given file path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.IO;
using System.ComponentModel;
using WebDAVProxyCore.Util;
using System.Linq.Expressions;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    /// <summary>
    /// Lists the applications associated with a file extension
    /// </summary>
    class FileExtensionAssociatedWithApps
    {
        #region Definitions
        /// <summary>
        /// Values passed as afFilter; GetAppNames uses only the recommended filter.
        /// </summary>
        [Flags]
        public enum ASSOC_FILTER
        {
            ASSOC_FILTER_NONE = 0x00000000,
            ASSOC_FILTER_RECOMMENDED = 0x00000001

        }

        [ComImport, Guid("973810ae-9599-4B88-9E4D-6EE98C9552DA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IEnumAssocHandlers
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so the loop below ends on the
            /// fetched count.
            /// </summary>
            [PreserveSig]
            int Next([In] int celt, [Out] out IAssocHandler rgelt, [Out] out int pceltFetched);
        }

        [ComImport, Guid("f04061ac-1659-4a3f-a954-775aa57fc083"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IAssocHandler
        {
            /// <summary>
            /// Member order must follow the native interface's method order, because COM interop
            /// calls these by slot position, not by name.
            /// </summary>
            void GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
            void GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
            void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string ppszPath, out int pIndex);

            [PreserveSig]
            int IsRecommended();

            void MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
            void Invoke(IDataObject pdo);
            void CreateInvoker(IDataObject pdo, out object invoker);
        }

        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            IDataObject BindToHandler(IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, [MarshalAs(UnmanagedType.LPStruct)] Guid riid);
        }
        #endregion

        [DllImport("shell32.dll")]
        private static extern long FindExecutable(string lpFile, string lpDirectory, StringBuilder lpResult);

        [DllImport("shell32", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem ppv);

        [DllImport("shell32", CharSet = CharSet.Unicode)]
        private static extern int SHAssocEnumHandlers([MarshalAs(UnmanagedType.LPWStr)] string pszExtra, ASSOC_FILTER afFilter, out IEnumAssocHandlers ppEnumHandler);

        public static string FindExecutable(string path)
        {
            // The native call writes the path into this 1024-character buffer, and its return
            // value is not checked.
            StringBuilder executablePath = new StringBuilder(1024);
            FindExecutable(path, String.Empty, executablePath);
            return executablePath.ToString();
        }

        public List<string> GetAppNames(string fileExtension)
        {
            // A null or empty extension returns null without calling the shell.
            if (string.IsNullOrEmpty(fileExtension))
            {
                LogUtil.LogInfo("EnumerationProcessHelper GetAppNames null");
                return null;
            }
            List<string> appNames = new List<string>();
            try
            {
                int res = SHAssocEnumHandlers(fileExtension, ASSOC_FILTER.ASSOC_FILTER_RECOMMENDED, out IEnumAssocHandlers penum);
                // A nonzero HRESULT becomes a Win32Exception, which the catch below turns into a
                // null result.
                if (res != 0)
                    throw new Win32Exception(res); //File Type Not Found

                while (true)
                {
                    penum.Next(1, out IAssocHandler assocHandler, out int pceltFetched);
                    // Stops once a call fetches fewer than one handler.
                    if (pceltFetched != 1) break; // when pceltFetched is zero all the items have been iterated.

                    assocHandler.GetName(out string appPath);
                    if (!string.IsNullOrEmpty(appPath))
                    {
                        // Keeps only the file name, e.g. "C:\Program Files\App\app.exe" becomes
                        // "app.exe", which is the form EnumerationProcessHelper compares against
                        // process names.
                        appNames.Add(Path.GetFileName(appPath));
                    }
                    // Releases each handler's COM wrapper before the next one is fetched.
                    if (assocHandler != null && Marshal.IsComObject(assocHandler)) //Just in case
                        Marshal.ReleaseComObject(assocHandler);
                }
                if (penum != null && Marshal.IsComObject(penum))
                    Marshal.ReleaseComObject(penum);

                return appNames;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("FileExtensionAssociatedWithApps GetAppNames:" + ex.Message + " " + ex.StackTrace);
            }
            LogUtil.LogInfo("FileExtensionAssociatedWithApps GetAppNames return null");
            // Reached only after an exception; callers receive null rather than an empty list.
            return null;
        }
    }
}
