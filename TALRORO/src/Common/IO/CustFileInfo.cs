using System;
using System.IO;

namespace TALRORO.Common.Util.LongFile
{
    /// <summary>
    /// Snapshot of one file taken when created. Name is the full path as given; times are local.
    /// For a missing file Exists is false and Size is 0.
    /// </summary>
    public class CustFileInfo
    {
        public string Name { get; private set; }
        public long Size { get; private set; }
        public DateTime CreationTime { get; private set; }
        public DateTime LastModifyTime { get; private set; }
        public bool Exists { get; private set; }

        public CustFileInfo(string path)
        {
            Name = path;
            FileInfo info = new FileInfo(LongFile.ToLocalPath(path));
            Exists = info.Exists;
            if (Exists)
            {
                Size = info.Length;
                CreationTime = info.CreationTime;
                LastModifyTime = info.LastWriteTime;
            }
        }
    }
}
