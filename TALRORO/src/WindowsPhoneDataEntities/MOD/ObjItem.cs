namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    using System;
    using System.IO;
    using System.Windows.Media.Imaging;
    using Common.Util;

    /// <summary>
    /// file item, another important data entity for the business
    /// ; used to represent a cloud file or cloud folder;
    /// </summary>
    public class ObjItem : ObjItemBase
    {
        /// <summary>
        /// Both paths start as empty strings rather than null.
        /// </summary>
        private string cloudPath = "";

        private string localPath = "";

        // the bitmall img icon of this file/folder; 
        // will be null when it is first created; 
        private BitmapImage objIcon;

        // used for synchronous file io;
        private FileStream fileStream;

        private FileMode fileMode;

        private FileAccess fileAccess;

        private FileShare fileShare;

        private int fileBufferSize;

        private FileOptions fileOptions;

        private Guid newGuid;

        /// <summary>
        ///    little speading up in scanning cloud folder structure;
        /// </summary>
        private int operationType;

        private long endOfFileLength;

        /// <summary>
        ///   update this attribute to file name in cloud;
        /// </summary>
        private DateTime? lastAccessTime;

        /// <summary>
        /// update this attribute to file name in cloud;
        /// </summary>
        private DateTime? updateCreateTime;

        /// <summary>
        /// update this attribute to file name in cloud;
        /// </summary>
        private DateTime? updateModifyTime;

        /// <summary>
        /// update this attribute to file name in cloud;
        /// </summary>
        private bool isHidden;

        /// <summary>
        /// update this attribute to file name in cloud;
        /// </summary>
        private bool isExclusive;

        private bool localFileExist;

        /// <summary>
        ///  processid that created this file item; created for prevent from locking the file by current process itself;
        /// </summary>
        private int processId;

        /// <summary>
        /// Public field behind AllowToLock. Like most members below, it raises no change
        /// notification.
        /// </summary>
        public bool allowToLock;

        /// <summary>
        ///     bitmap icon of this file, should be set after entity is downloaded
        ///   from cloud; if it is the first time to create the entity , the icon 
        ///   will be empty;
        /// </summary>
        public BitmapImage ObjIcon
        {
            get {
                // Never returns null. While no icon is set, each read returns a new empty
                // BitmapImage, and the field itself stays null.
                if (this.objIcon == null) {
                    return new BitmapImage();
                }
                return this.objIcon;
            }
            set {
                this.SetProperty(ref this.objIcon, value);
            }
        }

        /// <summary>
        ///     Windows C# FileStream for the file item ; created for C# standalone io operations; only used on local files;
        ///   used to open/control stream for the file item;
        /// </summary>
        public FileStream FileStream
        {
            get {
                return this.fileStream;
            }
            set {
                this.SetProperty(ref this.fileStream, value);
            }
        }

        /// <summary>
        ///    FileMode for C# io operations; no use now;
        /// </summary>
        public FileMode FileMode
        {
            get {
                return this.fileMode;
            }
            set {
                this.SetProperty(ref this.fileMode, value);
            }
        }

        /// <summary>
        ///    FileAccess for C#  io operations;    no use now;
        /// </summary>
        public FileAccess FileAccess
        {
            get {
                return this.fileAccess;
            }
            set {
                this.SetProperty(ref this.fileAccess, value);
            }
        }

        /// <summary>
        ///    FileShare for C#  io operations;    no use now;
        /// </summary>
        public FileShare FileShare
        {
            get {
                return this.fileShare;
            }
            set {
                this.SetProperty(ref this.fileShare, value);
            }
        }

        /// <summary>
        ///    file buffer for C#  io operations;    no use now;
        /// </summary>
        public int FileBufferSize
        {
            get {
                return this.fileBufferSize;
            }
            set {
                this.SetProperty(ref this.fileBufferSize, value);
            }
        }

        /// <summary>
        ///    FileOptions for C#  io operations;    no use now;
        /// </summary>
        public FileOptions FileOptions
        {
            get {
                return this.fileOptions;
            }
            set {
                this.SetProperty(ref this.fileOptions, value);
            }
        }

        /// <summary>
        ///   unique id for file item / folder item; all the detailed information
        /// is stored in the cloud; the item in the cloud should have two part of 
        /// information: 1. the norroria system information;2. this file item itself;
        ///  therefore a unqiue id is required for them toidentify the relationship 
        ///  between two parts.
        /// </summary>
        public Guid ItemGuid
        {
            get {
                return this.newGuid;
            }
            set {
                // Plain assignment: ItemGuid raises no change notification, and neither do the
                // properties below that also assign their fields directly.
                this.newGuid = value;
            }
        }

        /// <summary>
        /// one of the bellowing value:
        /// 0 = normal file item; 1= new created folder (make it easier to process batch of new created folders and files);
        /// 2= new deleted file item; 3= renaming file item; 4 = uploading file;
        /// 5= downloading file; 6= file item that user request share (not used now);
        /// 7= file item that user request sunc with another machine(not used now); 8= object key req; do not use it;9 = object del req; do not use it;
        /// 10= new object req;  do not use it;11 = obj key ack;  do not use it;12 = obj del ok; do not use it;13 obj new ok;  do not use it;
        /// 14= obj move;15= a new created file item;  do not use it;
        /// 16= pose id_req, do not use it;17 pose id ok;  do not use it; 18 a file item has been shared with this current user;
        /// 19 = file item that current user requested to share to another person;
        /// 20= file item that current user requested to make it a dropbox folder item ;
        /// 21 = file item that current user requested to cancel dropbox for the folder item;
        /// 22 = file item  that upload file from sdcard and delete the orginal file; 
        /// 23 = mail attachment archive;
        /// 24 = engineering archive;!
        /// 25 = file item  that decoded from an order; 
        /// 26 - file item that upload file , recalculate MD5  , and delete the orginal file;
        /// 
        /// Now ,the operation type will be also specified with a prefix when they are requests insterted by another thread and
        /// only allow to be  consumered inside the same thread.
        /// </summary>
        public int OperationType
        {
            get {
                return this.operationType;
            }
            set {
                // OperationType raises a change notification through SetProperty, unlike the plain
                // fields around it.
                this.SetProperty(ref this.operationType, value);
            }
        }

        /// <summary>
        ///     specify the length of file, used for caluclate percentage of operations;
        /// </summary>
        public long EndOfFileLength
        {
            get {
                return this.endOfFileLength;
            }
            set {
                this.endOfFileLength = value;
            }
        }

        public DateTime? LastAccessTime
        {
            get {
                return this.lastAccessTime;
            }
            set {
                this.lastAccessTime = value;
            }
        }

        public DateTime? UpdateCreateTime
        {
            get {
                return this.updateCreateTime;
            }
            set {
                this.updateCreateTime = value;
            }
        }

        public DateTime? UpdateModifyTime
        {
            get {
                return this.updateModifyTime;
            }
            set {
                this.updateModifyTime = value;
            }
        }

        public bool IsHidden
        {
            get {
                return this.isHidden;
            }
            set {
                this.isHidden = value;
            }
        }

        public bool IsExclusive
        {
            get {
                return this.isExclusive;
            }
            set {
                this.isExclusive = value;
            }
        }

        /// <summary>
        ///     relative cloudpath for file /folder items;
        /// </summary>
        public string CloudPath
        {
            get {
                return this.cloudPath;
            }
            set {
                this.cloudPath = value;
            }
        }

        /// <summary>
        ///      relativ local path for file/ folder items;
        /// </summary>
        public string LocalPath
        {
            get {
                return this.localPath;
            }
            set {
                this.localPath = value;
            }
        }

        public bool LocalFileExist
        {
            get {
                return this.localFileExist;
            }
            set {
                this.localFileExist = value;
            }
        }

        /// <summary>
        ///    id of the process that created this file item;
        /// </summary>
        public int ProcessId
        {
            get {
                return this.processId;
            }
            set {
                this.processId = value;
            }
        }

        /// <summary>
        /// Auto-property; like most members below, it raises no change notification.
        /// </summary>
        public bool HasDataBeenWritten
        {
            get;

            set;
        } = false;

        public bool AllowToLock
        {
            get {
                return this.allowToLock;
            }

            set {
                this.allowToLock = value;
            }
        }

        /// <summary>
        ///     Output obj item
        /// </summary>
        /// <param name="outItem"></param>
        public void CopyTo(out ObjItem outItem)
        {
            // An out parameter must be assigned before the method returns, hence the null first.
            // CopyTo does not copy IsHidden, IsExclusive, LocalFileExist, AllowToLock or
            // HasDataBeenWritten. The copy keeps their defaults.
            outItem = null;
            if (this != null) {
                // Each member is copied one by one, so any member added to this class or to
                // ObjItemBase must be added here as well to reach the copy.
                outItem = new ObjItem();
                outItem.ObjCaption = this.ObjCaption;
                outItem.ObjDescr = this.ObjDescr;
                outItem.ObjID = this.ObjID;
                outItem.ObjName = this.ObjName;
                outItem.ObjPath = this.ObjPath;
                outItem.ObjType = this.ObjType;
                outItem.ObjSize = this.ObjSize;
                outItem.SubFilesCount = this.SubFilesCount;
                outItem.SubFolderCount = this.SubFolderCount;
                outItem.ModifyTime = this.ModifyTime;
                outItem.CreateTime = this.CreateTime;
                outItem.CustomerID = this.CustomerID;
                outItem.Permission = this.Permission;
                outItem.PhotoHeight = this.PhotoHeight;
                outItem.PhotoWidth = this.PhotoWidth;
                outItem.ShareID = this.ShareID;
                outItem.Md5Code = this.Md5Code;
                outItem.RefTime = this.RefTime;
                outItem.CreatorID = this.CreatorID;
                outItem.SourceType = this.SourceType;
                outItem.SyncStatus = this.SyncStatus;

                try {
                    // Reading ObjIcon on a source with no icon yields a new empty BitmapImage. The
                    // copy therefore stores a non-null icon even where the source field is null.
                    outItem.ObjIcon = this.ObjIcon;
                }
                catch(Exception e) {
                    // A failure here is logged and the copy continues without an icon.
                    LogUtil.Trace(e);
                }
                outItem.Uid = this.Uid;
                // FileStream is a reference type, so the copy shares the same stream object.
                // Closing or moving it through one item affects the other.
                outItem.FileStream = this.FileStream;
                outItem.FileMode = this.FileMode;
                outItem.FileAccess = this.FileAccess;
                outItem.FileShare = this.FileShare;
                outItem.FileBufferSize = this.FileBufferSize;
                outItem.FileOptions = this.FileOptions;
                outItem.OperationType = this.OperationType;
                outItem.ProcessId = this.ProcessId;
                outItem.RowId = this.RowId;
                outItem.ItemGuid = this.ItemGuid;
                outItem.CloudPath = this.CloudPath;
                outItem.LocalPath = this.LocalPath;
                outItem.EndOfFileLength = this.EndOfFileLength;
                outItem.LastAccessTime = this.LastAccessTime;
                outItem.UpdateCreateTime = this.UpdateCreateTime;
                outItem.UpdateModifyTime = this.UpdateModifyTime;
            }
        }
    }
}
