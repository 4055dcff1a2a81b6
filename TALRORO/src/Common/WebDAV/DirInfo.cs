namespace TALRORO.Common.WebDAV
{
    /// <summary>
    /// One mapped drive as recorded in the customer's DriveRecord.xml.
    /// </summary>
    public class DirInfo
    {
        public string driveLetter { get; set; }

        public string driveName { get; set; }

        /// <summary>
        /// Cloud folder the drive shows, e.g. "\My Storage" or "/wellanoshare/bob".
        /// </summary>
        public string cloudPath { get; set; }
    }
}
