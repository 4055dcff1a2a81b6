/*
 * Pairs a file path with a process ID; both are set by the constructor and can be changed through
 * public setters.
 */
namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    public class FileLockProcessInfo
    {
        public string FilePath { get; set; }

        public int ProcessId { get; set; }


        public FileLockProcessInfo(string filePath, int processId)
        {
            this.FilePath = filePath;
            this.ProcessId = processId;
        }
    }
}
