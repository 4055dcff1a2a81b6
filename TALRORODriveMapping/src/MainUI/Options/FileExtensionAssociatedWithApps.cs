/*
 * Lists the programs Windows associates with a file extension, and looks up the executable
 * registered to open a given file. GetAppNames asks the shell for the extension's recommended
 * handlers. It walks the returned COM enumerator one handler at a time, keeps the file-name part
 * of each handler's name, and releases each COM object as it finishes with it. A failure is logged
 * and the names gathered so far are returned, so the caller gets a list instead of an exception.
 */
using TALRORO.Common.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TALRORO.DriveMapping.MainUI.Options
{
    internal class FileExtensionAssociatedWithApps
    {
        [DllImport("shell32.dll")]
        static extern long FindExecutable(string lpFile, string lpDirectory, StringBuilder lpResult);

        /// <summary>
        /// application 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string FindExecutable(string path)
        {
            // The shell writes the executable path into this buffer, which holds up to 1024
            // characters. The result is read from the buffer alone, and the buffer starts empty.
            var outValue = new StringBuilder(1024);
            FindExecutable(path, string.Empty, outValue);
            return outValue.ToString();
        }

        /// <summary>
        /// for each file extension, to find the associated applications.
        /// </summary>
        /// <param name="fileExtension"></param>
        /// <returns></returns>
        public List<string> GetAppNames(string fileExtension)
        {
            var appNames = new List<string>();

            // A null or empty extension returns an empty list without calling the shell.
            if (string.IsNullOrEmpty(fileExtension))
            {
                return appNames;
            }

            try
            {
                // Enumerate the recommended handlers for the extension
                int hr = SHAssocEnumHandlers(fileExtension, ASSOC_FILTER.ASSOC_FILTER_RECOMMENDED, out var associatedApplications);
                // A non-zero HRESULT means no enumerator was produced. It is thrown as a
                // Win32Exception so the catch below logs it and the empty list is returned.
                if (hr != 0)
                {
                    throw new Win32Exception(hr);
                }
                while (true)
                {
                    // Handlers are fetched one at a time. The loop does not read Next's own result
                    // code; it stops as soon as the fetched count is not 1, which is how the end
                    // of the enumeration shows.
                    associatedApplications.Next(1, out var handler, out var appCount);
                    if (appCount != 1)
                    {
                        break;
                    }

                    handler.GetName(out var sName);
                    if (!string.IsNullOrEmpty(sName))
                    {
                        // Only the last path segment is kept, so a handler name of
                        // C:\Tools\viewer.exe is stored as viewer.exe. A name without a separator
                        // is stored unchanged.
                        appNames.Add(Path.GetFileName(sName));
                    }

                    // Each handler is released right after use, so its native reference is dropped
                    // at once rather than when the runtime wrapper is collected.
                    if (handler != null && Marshal.IsComObject(handler))
                    {
                        Marshal.ReleaseComObject(handler);
                    }
                }

                if (associatedApplications != null && Marshal.IsComObject(associatedApplications))
                {
                    Marshal.ReleaseComObject(associatedApplications);
                }

                return appNames;
            }
            catch (Exception ex)
            {
                // The message and stack trace are logged. Names added before the failure stay in
                // the list returned below.
                LogUtil.LogError("FileExtensionAssociatedWithApps:" + ex.Message + " " + ex.StackTrace);
            }
            return appNames;
        }

        #region COM interop

        [DllImport("shell32", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            [In] System.Runtime.InteropServices.ComTypes.IBindCtx pbc,
            [In] [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [Out][MarshalAs(UnmanagedType.Interface, IidParameterIndex = 2)]
             out IShellItem ppv);

        [Flags]
        public enum ASSOC_FILTER : int
        {
            ASSOC_FILTER_NONE = 0x00,
            /// <summary>
            /// GetAppNames passes this value so that only the handlers the shell marks as
            /// recommended are enumerated.
            /// </summary>
            ASSOC_FILTER_RECOMMENDED = 0x01,
        }

        [ComImport(), Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            System.Runtime.InteropServices.ComTypes.IDataObject BindToHandler(System.Runtime.InteropServices.ComTypes.IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, [MarshalAs(UnmanagedType.LPStruct)] Guid riid);
        }

        [DllImport("shell32", CharSet = CharSet.Unicode)]
        static extern int SHAssocEnumHandlers(string pszExtra, ASSOC_FILTER afFilter, out IEnumAssocHandlers ppEnumHandler);

        [Guid("973810ae-9599-4b88-9e4d-6ee98c9552da")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IEnumAssocHandlers
        {
            /// <summary>
            /// PreserveSig makes Next return its HRESULT as an int instead of turning failure codes
            /// into exceptions.
            /// </summary>
            [PreserveSig]
            int Next(int celt, out IAssocHandler rgelt, out int pceltFetched);
        }

        [Guid("f04061ac-1659-4a3f-a954-775aa57fc083")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IAssocHandler
        {
            void GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

            void GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

            void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)]out string ppszPath, out int pIndex);

            [PreserveSig]
            int IsRecommended();

            void MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string pszDescription);

            void Invoke(System.Runtime.InteropServices.ComTypes.IDataObject pdo);

            void CreateInvoker(System.Runtime.InteropServices.ComTypes.IDataObject pdo, out object invoker);
        }

        #endregion
    }
}
