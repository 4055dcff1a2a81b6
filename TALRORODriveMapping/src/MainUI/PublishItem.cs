/*
 * Holds one published item for display: its name, three URL forms, its stored share record and a
 * folder flag.
 */
using System.Windows;

namespace TALRORO.DriveMapping.MainUI
{
    public class PublishItem
    {
        public string FileName { get; set; }
        public string RegularURL { get; set; }
        public string SafeURL { get; set; }
        public string DisplayURL { get; set; }
        public WebDAV.SQLiteClient.ShareFileInfo ShareDetail { get; set; }
        public bool IsFolder { get; set; }
    }
}
