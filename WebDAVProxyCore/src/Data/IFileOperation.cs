/*
 * Declares file and folder operations on remote paths. Each reports completion through a callback
 * carrying a FuncResult rather than a return value. Listings and searches yield lists of
 * ObjItemBase, downloads and detail lookups yield a single item, and deletes, edits, copies and
 * shares yield only a bool.
 */
using System;
using System.Collections.Generic;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Data
{
    public interface IFileOperation
    {
        /// <summary>
        /// The permission comes back as a double, the same type APIShare takes for permissionID.
        /// </summary>
        void APIGetFolderPermission(string strPath,
            Action<FuncResult<double>> completeCallBack);
        /// <summary>
        /// pageSize and offset let a caller request a listing one page at a time rather than all at
        /// once.
        /// </summary>
        void APIGetFolderFileList(string strParentPath, bool bGetFromAPI, bool bVirtualGroup,
            int pageSize, int offset, Action<FuncResult<List<ObjItemBase>>> completeCallBack);

        void APIDownloadFile(ObjItemBase cloudItem, string localFile, string size,
            Action<FuncResult<ObjItemBase>> completeCallBack);
        void APIGetFileDetail(string path, Action<FuncResult<ObjItemBase>> completeCallBack);
        void APIGetFolderDetail(string path, Action<FuncResult<ObjItemBase>> completeCallBack);
        void APIDelete(string path, bool isFolder, Action<FuncResult<bool>> completeCallBack);
        void APIEditFile(ObjItemBase obj, string newName, Action<FuncResult<bool>> completeCallBack);
        void APIEditFolder(ObjItemBase obj, string newName, Action<FuncResult<bool>> completeCallBack);
        void APIRenameFolder(ObjItemBase obj, string newName, Action<FuncResult<bool>> completeCallBack);
        /// <summary>
        /// isMove chooses between copying and moving in a single call.
        /// </summary>
        void APICopy(string filePath, string folderPath, string destFolderPath, bool isMove, Action<FuncResult<bool>> completeCallBack);
        void APIShare(Int64 folderID, string shareName, string shareDescription, double permissionID,
            string sharePassword,
            string folderPath, string sendChgNotification, string users, string shareToGroup,
            string isShareToAllMembers, Action<FuncResult<bool>> completeCallBack);
        void APISearch(string parentPath, string objName, Action<FuncResult<List<ObjItemBase>>> completeCallBack);
    }
}
