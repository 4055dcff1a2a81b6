namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Values are explicit integers. enum_disk_full (local disk) and enum_no_space (the user's
    /// quota) are separate codes.
    /// </summary>
    public enum ENUM_QUEUE_ITEM_ERROR_STATUS
    {
        /// <summary>
        /// no error
        /// </summary>
        enum_no_error = 0,

        /// <summary>
        /// full disk, 4096 disk is full
        /// </summary>
        enum_disk_full = 1,

        /// <summary>
        /// network error
        /// </summary>
        enum_network = 2,

        /// <summary>
        /// copy error when back copied file to cached file
        /// </summary>
        enum_copy = 3,

        /// <summary>
        /// An item that has passed the maximum number of retries
        /// </summary>
        enum_APIUpload = 4,

        /// <summary>
        /// This code has no description of its own. Its meaning is set only by the code that
        /// assigns it.
        /// </summary>
        enum_UploadException = 5,

        /// <summary>
        /// user disk full，ERROR_CODE=4019
        /// </summary>
        enum_no_space = 6
    }
}
