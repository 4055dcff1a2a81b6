using System;

namespace TALRORO.DriveMapping.MainUI.Search
{
    /// <summary>
    /// One row of the search result list. Size is display text ("12 KB"); the comparers turn it
    /// back into bytes.
    /// </summary>
    public class FileItem
    {
        public string Name { get; set; }
        public string InFolder { get; set; }
        public string Type { get; set; }
        public string Size { get; set; }
        public DateTime DateModified { get; set; }
        public DateTime DateCreated { get; set; }
        /// <summary>
        /// "Cloud" or "Local": where the hit was found.
        /// </summary>
        public string SearchType { get; set; }
        public string LocalPath { get; set; }
        public bool IsFolder { get; set; }
    }
}
