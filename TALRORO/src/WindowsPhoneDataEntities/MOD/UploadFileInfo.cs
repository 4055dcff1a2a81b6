using System;
using System.IO;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// A file handed to APIUpload: its content is read from FileStreamReader starting at Offset.
    /// </summary>
    public class UploadFileInfo
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public Stream FileStreamReader { get; set; }
        public long Filesize { get; set; }
        public bool FileContentCompressed { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime ModifyTime { get; set; }
        public long Offset { get; set; }
    }
}
