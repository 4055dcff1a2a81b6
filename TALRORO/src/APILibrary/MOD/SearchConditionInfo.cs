/*
 * Describes a file search request and the result rows it returns, and each type can render itself
 * as HTML <p>KEY=value</p> lines. SearchConditionInfo carries paging, size and time filters, the
 * search scope and flags, and its ToHtmlBody writes the REQUEST_ fields. SearchResultInfo mirrors
 * one hit and writes RETURN_ fields in the same style.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Text;

namespace TALRORO.APILibrary.MOD
{
    public class SearchConditionInfo
    {
        string strSearchFolderPath;
        string strSearchName;
        int iPage;
        /// <summary>
        /// Pages hold 3000 entries unless the caller changes PageSize.
        /// </summary>
        int iPageSize=3000;
        /// <summary>
        /// The size and time filters each have an on/off flag kept separate from their bounds.
        /// </summary>
        bool bFilterSize;
        long minSize;
        long maxSize;
        bool bFilterTime;
        DateTime modifyTimeStart;
        DateTime modifyTimeEnd;
        SearchFileType type;
        /// <summary>
        /// Starts empty rather than null, unlike the other strings here.
        /// </summary>
        string strSearchContext = "";
        bool bHasInit;
        /// <summary>
        /// Defaults to 2, and ToHtmlBody does not write it.
        /// </summary>
        int localSearchPathType=2;
        bool bIncludeSubFolders;
        bool bCloud;

        public string SearchFolderPath
        {
            get { return strSearchFolderPath; }
            set { strSearchFolderPath = value; }
        }
        public string SearchName
        {
            get { return strSearchName; }
            set { strSearchName = value; }
        }
        public bool IsFilterSize
        {
            get { return bFilterSize; }
            set { bFilterSize = value; }
        }
        public long MinSize
        {
            get { return minSize; }
            set { minSize = value; }
        }
        public long MaxSize
        {
            get { return maxSize; }
            set { maxSize = value; }
        }
        public int Page
        {
            get { return iPage; }
            set { iPage = value; }
        }
        public int PageSize
        {
            get { return iPageSize; }
            set { iPageSize = value; }
        }

        public bool IsFilterTime
        {
            get { return bFilterTime; }
            set { bFilterTime = value; }
        }
        public DateTime ModifyTimeStart
        {
            get { return modifyTimeStart; }
            set { modifyTimeStart = value; }
        }
        public DateTime ModifyTimeEnd
        {
            get { return modifyTimeEnd; }
            set { modifyTimeEnd = value; }
        }

        public SearchFileType SearchType
        {
            get { return type; }
            set { type = value; }
        }

        public string StrSearchContext
        {
            get { return strSearchContext; }
            set { strSearchContext = value; }
        }
        public bool HasInit
        {
            get { return bHasInit; }
            set { bHasInit = value; }
        }
        public int LocalSearchPathType
        {
            get { return localSearchPathType; }
            set { localSearchPathType = value; }
        }
        public bool IsIncludeSubFolders
        {
            get { return bIncludeSubFolders; }
            set { bIncludeSubFolders = value; }
        }
        public bool IsCloudSearch
        {
            get { return bCloud; }
            set { bCloud = value; }
        }

        /// <summary>
        /// Emits one &lt;p&gt; line per request field, each ended by Environment.NewLine.
        /// SearchType, HasInit, LocalSearchPathType and IsCloudSearch are not written. String
        /// values are appended as they are, and a null one prints as nothing; for example, a null
        /// SearchName gives &lt;p&gt;REQUEST_SearchName=&lt;/p&gt;.
        /// </summary>
        public string ToHtmlBody()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<p>REQUEST_SearchFolderPath=" + SearchFolderPath + "</p>");
            sb.AppendLine("<p>REQUEST_SearchName=" + SearchName + "</p>");
            sb.AppendLine("<p>REQUEST_StrSearchContext=" + StrSearchContext + "</p>");
            sb.AppendLine(string.Format("<p>REQUEST_PageSize={0}</p>", PageSize));
            sb.AppendLine(string.Format("<p>REQUEST_Page={0}</p>", Page));
            // Times use yyyy-MM-dd HH:mm:ss.ffffff with six fraction digits, so 14:07:09.5 prints
            // as 14:07:09.500000; the : in the pattern is replaced by the current culture's time
            // separator.
            sb.AppendLine(string.Format("<p>REQUEST_ModifyTimeStart={0:yyyy-MM-dd HH:mm:ss.ffffff}</p>", ModifyTimeStart));
            sb.AppendLine(string.Format("<p>REQUEST_ModifyTimeEnd={0:yyyy-MM-dd HH:mm:ss.ffffff}</p>", ModifyTimeEnd));
            // Min and max are written even when IsFilterSize is false, and the flag lines below
            // carry 1 or 0.
            sb.AppendLine(string.Format("<p>REQUEST_MinSize={0}</p>", MinSize));
            sb.AppendLine(string.Format("<p>REQUEST_MaxSize={0}</p>", MaxSize));
            if (IsFilterSize)
                sb.AppendLine("<p>REQUEST_ISFILTERSIZE=1</p>");
            else
                sb.AppendLine("<p>REQUEST_ISFILTERSIZE=0</p>");
            if (IsFilterTime)
                sb.AppendLine("<p>REQUEST_ISFILTERTIME=1</p>");
            else
                sb.AppendLine("<p>REQUEST_ISFILTERTIME=0</p>");
            if (IsIncludeSubFolders)
                sb.AppendLine("<p>REQUEST_ISINCLUDESUBFOLDERS=1</p>");
            else
                sb.AppendLine("<p>REQUEST_ISINCLUDESUBFOLDERS=0</p>");
            return sb.ToString();
        }
       
    }

    public class SearchResultInfo
    {
        public int ITotal { get; set; }
        public long ObjID { get; set; }
        public string ObjName { get; set; }
        public string ObjPath { get; set; }
        public string FolderPath { get; set; }
        public bool IsFolder { get; set; }
        public long ObjSize { get; set; }
        public int SubFileCount { get; set; }
        public int SubFolderCount { get; set; }
        public DateTime ModifyTime { get; set; }
        public DateTime CreateTime { get; set; }
        public long ShareID { get; set; }
        public double FPermissionID { get; set; }

        /// <summary>
        /// Writes one result's fields as RETURN_ lines; FolderPath is not included.
        /// </summary>
        public string ToHtmlBody()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("<p>RETURN_TOTAL={0}</p>", ITotal));
            sb.AppendLine(string.Format("<p>RETURN_OBJID={0}</p>", ObjID));
            sb.AppendLine("<p>RETURN_OBJNAME=" + ObjName + "</p>");
            sb.AppendLine("<p>RETURN_OBJPATH=" + ObjPath + "</p>");
            // Folders are written as type 0 and files as type 1.
            if (IsFolder)
                sb.AppendLine("<p>RETURN_OBJTYPE=0</p>");
            else
                sb.AppendLine("<p>RETURN_OBJTYPE=1</p>");
            sb.AppendLine(string.Format("<p>RETURN_OBJSIZE={0}</p>", ObjSize));

            sb.AppendLine(string.Format("<p>RETURN_SUBFILESCOUNT={0}</p>", SubFileCount));
            sb.AppendLine(string.Format("<p>RETURN_SUBFOLDERSCOUNT={0}</p>", SubFolderCount));
            // Result times use MM/dd/yyyy order, unlike the yyyy-MM-dd request format, and the /
            // and : take the current culture's separators.
            sb.AppendLine(string.Format("<p>RETURN_MODIFYTIME={0:MM/dd/yyyy HH:mm:ss.ffffff}</p>", ModifyTime));
            sb.AppendLine(string.Format("<p>RETURN_CREATETIME={0:MM/dd/yyyy HH:mm:ss.ffffff}</p>", CreateTime));
            sb.AppendLine(string.Format("<p>RETURN_SHAREID={0}</p>", ShareID));
            // The double is formatted with the current culture, so 3 prints as 3, and 3.5 may
            // print with a comma as the decimal mark.
            sb.AppendLine(string.Format("<p>RETURN_PERMISSIONID={0}</p>", FPermissionID));
            return sb.ToString();
        }

    }
}
