/*
 * Makes a private copy of a file before upload so the upload reads a stable snapshot. The
 * constructor picks a unique temporary path next to the source. CreatePreUploadFileCache copies
 * the source into it and checks that the source did not change during the copy, and ClearCache
 * deletes the copy. All file access goes through LongFile.
 */
using System;
using TALRORO.Common.Util.LongFile;

namespace WebDAVProxyCore.Util
{
    public class CreateFileCache
    {
        CustFileInfo oriFile;
        string oriFilePath;
        string tmpFile;
        public string TmpUploadFile
        {
            get
            {
                return tmpFile;
            }
        }
        /// <summary>
        /// The temp name is the source path plus a new GUID and the suffix, so report.docx becomes
        /// report.docx.&lt;guid&gt;.upload and two copies of one file never collide.
        /// </summary>
        public CreateFileCache(CustFileInfo file, string cacheSuffix = "upload")
        {
            oriFile = file;
            oriFilePath = file.Name;
            tmpFile = oriFilePath + "." + Guid.NewGuid().ToString() + "." + cacheSuffix;
        }
        public bool CreatePreUploadFileCache()
        {
            long describeFileSize = 0;
            try
            {
                // Size and modify time come from the CustFileInfo given to the constructor, so the
                // check below compares against that snapshot.
                long oriFileSize = oriFile.Size;
                DateTime oriFileModifyTime = oriFile.LastModifyTime;

                if (LongFile.Exists(tmpFile))
                {
                    LongFile.Delete(tmpFile);
                }
                using (System.IO.FileStream tmpFileStream = LongFile.Open(tmpFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    // The source is opened with read, write and delete sharing so other programs
                    // can keep using it; a change during the copy is caught by the check
                    // afterwards.
                    using (System.IO.FileStream fileStream = LongFile.Open(oriFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                    {
                        // Copies in 128 KiB chunks. A 300 KiB file is read as 128, 128 and 44 KiB,
                        // leaving describeFileSize at 307200.
                        byte[] buff = new byte[128 * 1024];
                        int bytesRead;
                        while (true)
                        {
                            bytesRead = fileStream.Read(buff, 0, buff.Length);
                            if (bytesRead <= 0) break;
                            tmpFileStream.Write(buff, 0, bytesRead);
                            tmpFileStream.Flush();
                            describeFileSize += bytesRead;
                        }
                        fileStream.Close();
                        fileStream.Dispose();
                    }
                }

                CustFileInfo nowFile = LongFile.GetInfo(oriFilePath);
                // Succeeds only if the source still exists, the copied byte count equals the
                // recorded size and the modify time is unchanged. Otherwise the copy is left on
                // disk for ClearCache.
                if (LongFile.Exists(oriFilePath) && oriFileSize == describeFileSize
                    && oriFileModifyTime == nowFile.LastModifyTime)
                {
                    SetFileTime();
                    return true;
                }
                else
                {
                    LogUtil.LogError(string.Format("Failed to create upload cache file," +
                        " tmpFile:{0}, file size:{1}, modify time:{2}, file path:{3}," +
                        "now file size:{4}, modify time:{5}", tmpFile, oriFileSize, oriFileModifyTime,
                        oriFilePath, describeFileSize, nowFile.LastModifyTime));
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false.
                LogUtil.LogError(ex);
            }
            return false;
        }
        /// <summary>
        /// Also returns true when there is no copy to delete.
        /// </summary>
        public bool ClearCache()
        {
            try
            {
                if (LongFile.Exists(tmpFile))
                {
                    LongFile.Delete(tmpFile);
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        private bool SetFileTime()
        {
            try
            {
                LongFile.SetLastWriteTime(tmpFile, oriFile.CreationTime);

                LongFile.SetLastWriteTime(tmpFile, oriFile.LastModifyTime);
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }
    }
}
