/*
 * Models one folder or file entry, with extra camera status fields, as a bindable object. Each
 * setter goes through SetProperty so bound UI is told of every change, and a few setters also
 * announce derived properties that read the same field. Display strings such as size, counts,
 * shortened names and the empty-state visibility are computed on every read from the stored
 * fields. CopyTo clones the stored data into a new ObjItemBase or ObjItem, and
 * ChildrenObjItemsList uses the ObjItem form to turn the children collection into fresh copies.
 * Two comparers at the end let collections treat items as equal by name or by numeric ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using TALRORO.Common.Util;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Basic class of folder & file
    /// </summary>
    public class ObjItemBase : BindableBase
    {
        #region Build dependency
        /// <summary>
        /// Name passed to NotifyPropertyChange when FolderFileVisibility changes; it must match the
        /// EmptyVisibility property name so bindings to that derived value refresh.
        /// </summary>
        private const string strEmptyVisibility = "EmptyVisibility";

        #endregion


        #region Overridden BindableBase Methods

        /// <summary>
        /// Returns at once when the inherited isDisposed flag is already set, so a repeated call
        /// skips the base cleanup once the flag has been set; otherwise it defers entirely to
        /// BindableBase.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.isDisposed)
                return;

            base.Dispose(disposing);
        }
        #endregion

        #region Root Property
        private bool isSelected;
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                // SetProperty returns true only when the value actually changed, and only then is
                // RefreshCamNameColor raised. No property of this class has that name, so it
                // serves purely as a refresh signal for bindings.
                if (this.SetProperty(ref this.isSelected, value, "IsSelected"))
                {
                    this.NotifyPropertyChange("RefreshCamNameColor");
                }
            }
        }

        private bool ispast;
        public bool Ispast
        {
            get
            {
                return this.ispast;
            }
            set
            {
                // Same pattern as IsSelected: a real change also raises RefreshCashColor, a name
                // no property here declares, as a signal for bindings.
                if (this.SetProperty(ref this.ispast, value, "Ispast"))
                {
                    this.NotifyPropertyChange("RefreshCashColor");
                }
            }
        }
      

        private string objCaption;
        public string ObjCaption
        {
            get
            {
                return this.objCaption;
            }
            set
            {
                this.SetProperty(ref this.objCaption, value);
            }
        }
        private string objDescr;
        public string ObjDescr
        {
            get
            {
                return this.objDescr;
            }
            set
            {
                this.SetProperty(ref this.objDescr, value);
            }
        }
        private long objID;
        public long ObjID
        {
            get
            {
                return this.objID;
            }
            set
            {
                this.SetProperty(ref this.objID, value);
            }
        }
        string objUserName = string.Empty;
        public string ObjUserName
        {
            get
            {
                return this.objUserName;
            }
            set
            {
                this.SetProperty(ref this.objUserName, value);
            }
        }
        /// <summary>
        /// Starts empty, like objPath, so FormatedShortNameForDetail and the extension lookup in
        /// GetLocalCacheFilePath get a string on a fresh item.
        /// </summary>
        string objName = string.Empty;
        public string ObjName
        {
            get
            {
                return this.objName;
            }
            set
            {
                // On a real change the two shortened-name properties are re-announced, because
                // both read objName; setting the same name again raises nothing.
                if(this.SetProperty(ref this.objName, value))
                {
                    this.NotifyPropertyChange("FormatedShortNameForList");
                    this.NotifyPropertyChange("FormatedShortNameForDetail");
                }
            }
        }
        public bool IsEncrypted
        {
            get
            {
                // Ordinal, case-insensitive prefix test on the stored path. An item counts as
                // encrypted only if its path lies under this fixed folder prefix, trailing
                // backslash included, so the folder path itself without that backslash does not
                // match.
                return this.objPath.StartsWith(@"\My Documents\My Encrypted Data\", StringComparison.OrdinalIgnoreCase);
            }
        }
        public long ObjDecryptedSize
        {
            get
            {
                // Encrypted items report 128 bytes less than the stored size, e.g. ObjSize 1000
                // gives 872; other items return ObjSize unchanged. Nothing clamps the result, so a
                // stored size under 128 yields a negative value.
                if (IsEncrypted)
                {
                    return this.objSize - 128;
                }
                else
                {
                    return this.objSize;
                }
            }
        }
        /// <summary>
        /// Starts empty so the path-based getters (IsEncrypted, FormatedSize,
        /// FormatedShortNameForList, IsChildof) can call string methods on a new item before any
        /// path is assigned.
        /// </summary>
        private string objPath = string.Empty;
        public string ObjPath
        {
            get
            {
                return objPath;
            }
            set
            {
                this.SetProperty(ref objPath, value);
            }
        }
        /// <summary>
        /// Builds the cache path from ImageUtil.CacheDirectory, a size prefix, the numeric ObjID
        /// and the extension FileSystemUtil derives from objName, so each image size of one item
        /// maps to its own file. Original uses no prefix, Preview uses pv_, and every other
        /// ImageSize value falls through to th_. For ObjID 42 at Preview size the file name is
        /// pv_42 followed by that extension. The name comes from the ID, not objName, so renaming
        /// an item keeps the same cache file apart from the extension.
        /// </summary>
        public string GetLocalCacheFilePath(ImageSize imageSize)
        {
            // ObjType 0, which the count properties below treat as an entry with sub-items, gets
            // an empty string instead of a cache path.
            if (ObjType == 0)
            {
                return "";
            }
            string cacheFileName;
            if (imageSize == ImageSize.Original)
            {
                cacheFileName = ImageUtil.CacheDirectory + @"\" + this.ObjID.ToString() + FileSystemUtil.GetFileExtension(objName);
            }
            else if (imageSize == ImageSize.Preview)
            {
                cacheFileName = ImageUtil.CacheDirectory + @"\" + "pv_" + this.ObjID.ToString() + FileSystemUtil.GetFileExtension(objName);
            }
            else
            {
                cacheFileName = ImageUtil.CacheDirectory + @"\" + "th_" + this.ObjID.ToString() + FileSystemUtil.GetFileExtension(objName);
            }

            return cacheFileName;
        }
        private int objType;
        public int ObjType
        {
            get
            {
                return objType;
            }
            set
            {
                this.SetProperty(ref objType, value);
            }
        }
        private string hourtime;
        public string Hourtime
        {
            get
            {
                return hourtime;
            }
            set
            {
                this.SetProperty(ref hourtime, value);
            }
        }
        private bool localFile;
        public bool LocalFile
        {
            get
            {
                return localFile;
            }
            set
            {
                this.SetProperty(ref localFile, value);
            }
        }
        /// <summary>
        /// Raw stored size; ObjDecryptedSize and FormatedSize both derive their values from it.
        /// </summary>
        private long objSize;
        public long ObjSize
        {
            get
            {
                return objSize;
            }
            set
            {
                this.SetProperty(ref objSize, value);
            }
        }
        private int subFilesCount;
        public int SubFilesCount
        {
            get
            {
                return subFilesCount;
            }
            set
            {
                this.SetProperty(ref subFilesCount, value);
            }
        }
        private int subFolderCount;
        public int SubFolderCount
        {
            get
            {
                return subFolderCount;
            }
            set
            {
                this.SetProperty(ref subFolderCount, value);
            }
        }
        private DateTime modifyTime;
        public DateTime ModifyTime
        {
            get
            {
                return modifyTime;
            }
            set
            {
                this.SetProperty(ref modifyTime, value);
            }
        }
        private DateTime createTime;
        public DateTime CreateTime
        {
            get
            {
                return createTime;
            }
            set
            {
                this.SetProperty(ref createTime, value);
            }
        }
        private long customerID;
        public long CustomerID
        {
            get
            {
                return customerID;
            }
            set
            {
                this.SetProperty(ref customerID, value);
            }
        }
        private double permission;
        public double Permission
        {
            get
            {
                return permission;
            }
            set
            {
                this.SetProperty(ref permission, value);
            }
        }

        public PermissionLevel PermLevel
        {
            get 
            {
                // Scales the fractional permission by ten and truncates toward zero to pick the
                // enum value, e.g. 0.5 becomes level 5; any digits beyond the first decimal place
                // are dropped.
                return (PermissionLevel)(int)(permission * 10);
            }
            set
            {
                // Reverse mapping divides the enum's integer value by ten (level 5 gives 0.5) and
                // assigns the field directly, so unlike the Permission setter it raises no change
                // notification.
                permission = (int)value / 10.0;
            }
        }
       
        private long parentID;
        public long ParentID
        {
            get
            {
                return parentID;
            }
            set
            {
                this.SetProperty(ref parentID, value);
            }
        }
        private long photoWidth;
        public long PhotoWidth
        {
            get
            {
                return photoWidth;
            }
            set
            {
                this.SetProperty(ref photoWidth, value);
            }
        }
        private long photoHeight;
        public long PhotoHeight
        {
            get
            {
                return photoHeight;
            }
            set
            {
                this.SetProperty(ref photoHeight, value);
            }
        }
        private string md5Code;
        public string Md5Code
        {
            get
            {
                return md5Code;
            }
            set
            {
                this.SetProperty(ref md5Code, value);
            }
        }
        private long shareID;
        public long ShareID
        {
            get
            {
                return shareID;
            }
            set
            {
                this.SetProperty(ref shareID, value);
            }
        }
        private long creatorID;
        public long CreatorID
        {
            get
            {
                return creatorID;
            }
            set
            {
                this.SetProperty(ref creatorID, value);
            }
        }

        /// <summary>
        /// Starts at the Unix epoch rather than DateTime.MinValue.
        /// </summary>
        private DateTime refTime = new DateTime(1970, 1, 1);
        public DateTime RefTime
        {
            get { return refTime; }
            set { this.SetProperty(ref refTime, value); }
        }
        private string fileFormat;
        public string FileFormat
        {
            get { return fileFormat; }
            set { this.SetProperty(ref fileFormat, value); }
        }
        #endregion
        #region Camera attribute
        private string cameraStatus;
        public string CameraStatus
        {
            get
            {
                return cameraStatus;
            }
            set
            {
                this.SetProperty(ref cameraStatus, value);
            }
        }
        private string cameraStatusShortDesc;
        public string CameraStatusShortDesc
        {
            get
            {
                return cameraStatusShortDesc;
            }
            set
            {
                this.SetProperty(ref cameraStatusShortDesc, value);
            }
        }
        private string cameraStatusDesc;
        public string CameraStatusDesc
        {
            get
            {
                return cameraStatusDesc;
            }
            set
            {
                this.SetProperty(ref cameraStatusDesc, value);
            }
        }
        private string camStatus;
        /// <summary>
        /// online ,  offline, unauthorized
        /// </summary>
        public string CamStatus
        {
            get { return camStatus; }
            set
            {
                this.SetProperty(ref camStatus, value);
            }
        }
        private string camLiveViewing;
        public string CamLiveViewing
        {
            get { return camLiveViewing; }
            set
            {
                this.SetProperty(ref camLiveViewing, value);
            }
        }
        private string isLocalFilePlayBackSupported;
        public string IsLocalFilePlayBackSupported
        {
            get { return isLocalFilePlayBackSupported; }
            set
            {
                this.SetProperty(ref isLocalFilePlayBackSupported, value);
            }
        }
        private string liveViewURL;
        public string LiveViewURL
        {
            get { return liveViewURL; }
            set
            {
                this.SetProperty(ref liveViewURL, value);
            }
        }

        #endregion

        public string FormatedSize
        {
            get
            {
                // Returns a single space, not an empty string, in three cases: a path made of the
                // two leading backslashes plus one name with no further backslash (e.g. \\name), a
                // negative size, or a Local item of size zero. Every other case goes to
                // StringUtil.FormatSize with the unit B.
                if (objPath.StartsWith(@"\\") && !objPath.Substring(2).Contains(@"\"))
                {
                    return " ";
                }

                if (ObjSize < 0)
                {
                    return " ";
                }

                if (this.SourceType == DataSourceType.Local && ObjSize == 0)
                {
                    return " ";
                }

                return StringUtil.FormatSize(ObjSize, "B");
            }
        }

        public string Win8FolderAndFilesCount
        {
            get
            {
                // Only ObjType 0 shows counts, labelled folders first and then files; other types
                // get a single space.
                if (ObjType == 0)
                {
                    return String.Format("Folders:{0}, Files:{1}", this.SubFolderCount, this.SubFilesCount);
                }

                return " ";
            }
        }
        public string FolderAndFilesCount
        {
            get
            {
                if (ObjType == 0)
                {
                    // The order here is files first, then folders, e.g. 3 files and 2 folders give
                    // 3/2, the reverse of Win8FolderAndFilesCount.
                    return String.Format("{0}/{1}", this.SubFilesCount, this.SubFolderCount);
                }

                return " ";
            }
        }

        public string FormatedCreatedTime
        {
            // Uses the current culture's default DateTime format, as does FormatedModifyTime.
            get { return this.CreateTime.ToString(); }
        }
        public string FormatedModifyTime
        {
            get { return this.ModifyTime.ToString(); }
        }

        public string FormatedShortNameForList
        {
            get
            {
                 string fileName = objName;
                                          
                 // For a path starting with two backslashes, other than the bare \\ itself, the
                 // shown name is the last path segment from FileSystemUtil rather than objName;
                 // either way the result is then shortened to 18 characters by
                 // StringUtil.GetShortString.
                 if(objPath.StartsWith(@"\\") 
                    && objPath.CompareTo(@"\\") != 0)
                 {
                     fileName = FileSystemUtil.GetFileNameFromPath(objPath);
                 }

                return StringUtil.GetShortString(fileName, 18);
            }
        }
        public string FormatedShortNameForDetail
        {
            get
            {
                // Same shortening as the list form but with a 26-character limit, and always taken
                // from objName, never from the path.
                return StringUtil.GetShortString(objName, 26);
            }
        }

        private DataSourceType sourcetype;
        public DataSourceType SourceType
        {
            get
            {
                return this.sourcetype;
            }
            set
            {
                this.SetProperty(ref this.sourcetype, value);
            }
        }


        private string url;
        public string Url
        {
            get
            {
                return url;
            }
            set
            {
                this.SetProperty(ref this.url, value);
            }
        }

        private ImageSource _image;

        public ImageSource image
        {
            get
            {
                return _image;
            }
            set
            {
                this.SetProperty(ref this._image, value);
            }
        }

        private long uid;

        public long Uid
        {
            get
            {
                return this.uid;
            }
            set
            {
                this.SetProperty(ref this.uid, value);
            }
        }
        /// <summary>
        /// Link to the containing item; it is not filled by either CopyTo overload.
        /// </summary>
        private ObjItemBase parentItem;

        public ObjItemBase ParentItem
        {
            get
            {
                return parentItem;
            }
            set
            {
                this.SetProperty(ref this.parentItem, value);
            }
        }


        private ObservableCollection<ObjItemBase> childrenItems = new ObservableCollection<ObjItemBase>();

        public string LockToken
        {
            get;
            set;
        }
        public string LockOwner
        {
            get;
            set;
        }

        /// <summary>
        /// The setter swaps the whole collection with no change notification, and
        /// ChildrenObjItemsList reads whichever instance is current.
        /// </summary>
        public ObservableCollection<ObjItemBase> ChildrenItems
        {
            get { return childrenItems; }
            set { childrenItems = value; }
        }


        /// <summary>
        /// 供UI层显示的列表数据
        /// </summary>
        public ObservableCollection<ObjItem> ChildrenObjItemsList
        {
            get
            {
                // A new collection of fresh ObjItem copies is built on every read, so edits to the
                // returned items do not reach childrenItems, and later changes to childrenItems
                // appear only when the property is read again. The cost grows with the number of
                // children on each access.
                ObservableCollection<ObjItem> _childrenOjbItemsList = new ObservableCollection<ObjItem>();
                foreach (var i in childrenItems)
                {
                    ObjItem item;
                    i.CopyTo(out item);
                    _childrenOjbItemsList.Add(item);
                }
                return _childrenOjbItemsList;
            }
        }

        #region File Folder Visibility
        private Visibility folderFileVisibility;
        public Visibility FolderFileVisibility
        {
            get
            {
                return folderFileVisibility;
            }
            set
            {
                // On a real change EmptyVisibility is re-announced through the constant name,
                // since it is computed from this value.
                if (SetProperty(ref folderFileVisibility, value))
                {
                    NotifyPropertyChange(strEmptyVisibility);
                }
            }
        }

        public Visibility EmptyVisibility
        {
            get 
            {
                // Inverse of FolderFileVisibility: visible exactly when the folder/file view is
                // collapsed, collapsed for any other value.
                if (FolderFileVisibility == Visibility.Collapsed)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        private bool isContainPicture;
        public bool IsContainPicture
        {
            get { return isContainPicture; }
            set { this.SetProperty(ref isContainPicture, value); }
        }

        private bool publishCameraVisibility;
        public bool PublishCameraVisibility
        {
            get { return publishCameraVisibility; }
            set { this.SetProperty(ref publishCameraVisibility, value); }
        }
        
        bool liveIconVisiblity;
        public bool LiveIconVisiblity
        {
            get { return liveIconVisiblity; }
            set { this.SetProperty(ref liveIconVisiblity, value); }
        }

        private bool lastUploadTimeVisibility;
        public bool LastUploadTimeVisibility
        {
            get { return lastUploadTimeVisibility; }
            set { this.SetProperty(ref lastUploadTimeVisibility, value); }
        }

        private bool createTimeVisibility;
        /// <summary>
        /// camera create time 
        /// </summary>
        public bool CreateTimeVisibility
        {
            get { return createTimeVisibility; }
            set { this.SetProperty(ref createTimeVisibility, value); }
        }
        #endregion

        
        /// <summary>
        /// Copies the stored identity, size, time, permission, photo, format, sync and attribute
        /// fields into a new ObjItemBase. It does not copy SourceType, RowId, selection, camera
        /// fields, Url, image, lock fields, ParentItem or the children, so those keep their
        /// defaults on the copy. parentID, attributes and fileMask are written straight to the
        /// copy's fields, so no notifications fire for them on the new object.
        /// </summary>
        public void CopyTo(out ObjItemBase outItem)
        {
            outItem = null;
            if (null != this)
            {
                outItem = new ObjItemBase();
                outItem.ObjCaption = ObjCaption;
                outItem.ObjDescr = ObjDescr;
                outItem.ObjID = ObjID;
                outItem.ObjName = ObjName;
                outItem.ObjPath = ObjPath;
                outItem.ObjType = ObjType;
                outItem.ObjSize = ObjSize;
                outItem.SubFilesCount = SubFilesCount;
                outItem.SubFolderCount = SubFolderCount;
                outItem.ModifyTime = ModifyTime;
                outItem.CreateTime = CreateTime;
                outItem.CustomerID = CustomerID;
                outItem.parentID = ParentID;
                outItem.Permission = Permission;
                outItem.PhotoHeight = PhotoHeight;
                outItem.PhotoWidth = PhotoWidth;
                outItem.ShareID = ShareID;
                outItem.Md5Code = Md5Code;
                outItem.RefTime = RefTime;
                outItem.CreatorID = CreatorID;
                outItem.FileFormat = FileFormat;
                outItem.Uid = Uid;

                outItem.attributes = this.attributes ;
                outItem.fileMask = this.fileMask ;
                outItem.SyncStatus = this.SyncStatus;
            }
        }
        /// <summary>
        /// Same copy into a new ObjItem, but it also carries SourceType and RowId across, which the
        /// ObjItemBase overload leaves out; ChildrenObjItemsList relies on this overload to build
        /// each list entry.
        /// </summary>
        public void CopyTo(out ObjItem outItem)
        {
            outItem = null;
            if (null != this)
            {
                outItem = new ObjItem();
                outItem.ObjCaption = ObjCaption;
                outItem.ObjDescr = ObjDescr;
                outItem.ObjID = ObjID;
                outItem.ObjName = ObjName;
                outItem.ObjPath = ObjPath;
                outItem.ObjType = ObjType;
                outItem.ObjSize = ObjSize;
                outItem.SubFilesCount = SubFilesCount;
                outItem.SubFolderCount = SubFolderCount;
                outItem.ModifyTime = ModifyTime;
                outItem.CreateTime = CreateTime;
                outItem.CustomerID = CustomerID;
                outItem.parentID = ParentID;
                outItem.Permission = Permission;
                outItem.PhotoHeight = PhotoHeight;
                outItem.PhotoWidth = PhotoWidth;
                outItem.ShareID = ShareID;
                outItem.Md5Code = Md5Code;
                outItem.RefTime = RefTime;
                outItem.CreatorID = CreatorID;

                outItem.SourceType = this.SourceType;
                outItem.FileFormat = FileFormat;
                outItem.Uid = Uid;
                outItem.SyncStatus = this.SyncStatus;
                outItem.attributes = this.attributes ;
                outItem.fileMask = this.fileMask ;

                outItem.RowId = this.RowId;
            }
        }
        /// <summary>
        /// 是否是父功能的孩子
        /// </summary>
        /// <param name="parentpath"></param>
        /// <param name="bcontainSelf"></param>
        /// <returns></returns>
        public bool IsChildof(string parentpath, bool bcontainSelf = true)
        {
            // Appending a backslash when bcontainSelf is true lets an item whose path equals
            // parentpath minus its trailing separator match itself. With objPath \A\B and
            // parentpath \A\B\ the result is true by default and false when bcontainSelf is false,
            // while \A\BC never matches \A\B\. The prefix test uses current-culture,
            // case-insensitive rules.
            string strname = this.objPath;
            if (bcontainSelf)
            {
                strname = strname + @"\";
            }
            return strname.StartsWith(parentpath, StringComparison.CurrentCultureIgnoreCase);
        }

        private SyncStatus syncStatus;

        public SyncStatus SyncStatus
        {
            get
            {
                return this.syncStatus;
            }

            set
            {
                this.SetProperty(ref this.syncStatus, value);
            }
        }

        private long rowId;
        public long RowId
        {
            get
            {
                return this.rowId;
            }
            set
            {
                this.SetProperty(ref this.rowId, value);
            }
        }

        int attributes;
        public int Attributes
        {
            get
            {
                return this.attributes;
            }

            set
            {
                this.SetProperty(ref this.attributes, value);
            }
        }
      
        long fileMask;
        public long FileMask
        {
            get
            {
                return this.fileMask;
            }

            set
            {
                this.SetProperty(ref this.fileMask, value);
            }
        }
    }

    public class ObjItemNameCompare : IEqualityComparer<ObjItemBase>
    {
        public bool Equals(ObjItemBase x, ObjItemBase y)
        {
            // Items are equal when their names match under current-culture, case-insensitive
            // rules; x, y and x.ObjName must be non-null, or a NullReferenceException is thrown.
            return x.ObjName.Equals(y.ObjName, StringComparison.CurrentCultureIgnoreCase);
        }

        public int GetHashCode(ObjItemBase obj)
        {
            // Hashes with the same culture and case rule as Equals, so names differing only in
            // case land in the same bucket, as HashSet or Distinct require.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.ObjName);
        }
    }

    public class ObjItemIDCompare : IEqualityComparer<ObjItemBase>
    {
        public bool Equals(ObjItemBase x, ObjItemBase y)
        {
            // Identity is the numeric ObjID alone; items with different names or paths but the
            // same ID compare equal.
            return x.ObjID == y.ObjID;
        }

        public int GetHashCode(ObjItemBase obj)
        {
            return obj.ObjID.GetHashCode();
        }
    }
}
