using System.IO;

namespace TALRORO.Common.Util.LongFile
{
    /// <summary>
    /// FileStream over a path that may be long (see LongFile). Readers such as GET take a stream of
    /// this type as coming from the local cache rather than from the cloud.
    /// </summary>
    public class CustFileStream : FileStream
    {
        public CustFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(LongFile.ToLocalPath(path), mode, access, share)
        {
        }
    }
}
