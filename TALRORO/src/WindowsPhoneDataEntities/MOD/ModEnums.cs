namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Sync state of a cached item (stored as an integer): 0 synced, above 0 pending.
    /// </summary>
    public enum SyncStatus
    {
        Synced = 0,
        /// <summary>Created locally, not yet on the server (DBObjItem.SearchPendingFiles).</summary>
        Pending = 100
    }

    /// <summary>
    /// Where an item comes from.
    /// </summary>
    public enum DataSourceType
    {
        Cloud = 0,
        Local = 1
    }

    /// <summary>
    /// Size of a cached image (ObjItemBase.GetLocalCacheFilePath).
    /// </summary>
    public enum ImageSize
    {
        Original = 0,
        Preview = 1,
        Thumbnail = 2
    }

    /// <summary>
    /// Permission ID times 10 (ObjItemBase.PermLevel), so 6.5 becomes 65.
    /// </summary>
    public enum PermissionLevel
    {
        None = 0,
        ListOnly = 20,
        ReadOnly = 30,
        ViewComment = 40,
        Comment = 50,
        Upload = 60,
        AddEdit = 65,
        FullAccess = 70
    }

    public enum SearchFileType
    {
        All = 0,
        Folder = 1,
        File = 2
    }

    /// <summary>
    /// Who a share is given to: every member ("ALL_MEMBERS") or named users.
    /// </summary>
    public enum ShareType
    {
        Individuals = 0,
        AllMembers = 1
    }

    public static class QueryStatus
    {
        public const int API_ERROR = 99;
    }

    /// <summary>
    /// Status of a listing call, compared with FuncResult.status.
    /// </summary>
    public enum Defobjstatus
    {
        OK = 0,
        NotLogOn = 1,
        NotExist = 3
    }

    /// <summary>
    /// ObjItemBase.ObjType values (an int, so constants rather than an enum).
    /// </summary>
    public static class ObjItemType
    {
        public const int Folder = 0;
        public const int File = 1;
    }

    public static class ObjType
    {
        public const int Folder = ObjItemType.Folder;
        public const int File = ObjItemType.File;
    }
}
