/*
 * Passes a download stream on to a reader, never giving more than the given length, and copies
 * each byte read into "<cacheFile>.part" when a cache file is given. In CloudStorageProvider that
 * happens only for whole-file downloads; ranged reads and local files pass null. The Read that
 * delivers the last byte renames the part file to the cache file and stamps it with the cloud
 * modify time. Closing earlier deletes the part file, so a half download never looks like a cache
 * file. GetCurrentDownloadedBlockSize lets a caller poll progress between reads.
 */
using System;
using System.IO;
using TALRORO.Common.Util.LongFile;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.StorageProvider
{
    /// <summary>
    /// Read-only stream over a download that writes what passes through into the local cache:
    /// into "&lt;cacheFile&gt;.part", which becomes the cache file (with the cloud modify time) once
    /// all bytes have passed; closing early drops the part file. Without a cache file it only
    /// passes the bytes on.
    /// </summary>
    public class DFintermediaStream : Stream
    {
        private Stream source;
        private long length;
        private long position;
        private string cacheFile;
        private string partFile;
        private DateTime modifyTime;
        private FileStream partStream;
        /// <summary>
        /// Counts bytes read since the last GetCurrentDownloadedBlockSize call, which resets it to
        /// zero.
        /// </summary>
        private int downloadedBlockSize;

        public DFintermediaStream(Stream source, long length, string cacheFile, DateTime modifyTime)
        {
            this.source = source;
            this.length = length;
            this.cacheFile = cacheFile;
            this.modifyTime = modifyTime;
            if (!string.IsNullOrEmpty(cacheFile))
            {
                try
                {
                    partFile = cacheFile + ".part";
                    partStream = LongFile.Open(partFile, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                catch (Exception ex)
                {
                    // The download goes on without caching.
                    LogUtil.LogError("DFintermediaStream: cannot cache " + cacheFile + ", " + ex.Message);
                    // With partStream null, Read only passes bytes on and nothing is committed.
                    partStream = null;
                }
            }
        }

        /// <summary>
        /// Bytes downloaded since the last call.
        /// </summary>
        public int GetCurrentDownloadedBlockSize()
        {
            int size = downloadedBlockSize;
            downloadedBlockSize = 0;
            return size;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The cap keeps reads inside the range: with length 100 and position 96, a request for
            // 4096 bytes asks the source for at most 4.
            if (position >= length)
                return 0;
            int read = source.Read(buffer, offset, (int)Math.Min(count, length - position));
            // If the source ends early, position stays below length, so CommitCache never runs and
            // Close deletes the incomplete part file.
            if (read <= 0)
                return 0;
            position += read;
            downloadedBlockSize += read;
            if (partStream != null)
            {
                partStream.Write(buffer, offset, read);
                if (position == length)
                    CommitCache();
            }
            return read;
        }

        private void CommitCache()
        {
            partStream.Close();
            // Nulling partStream stops Close from deleting the part file, which by now has become
            // the cache file.
            partStream = null;
            try
            {
                if (LongFile.Exists(cacheFile))
                    LongFile.Delete(cacheFile);
                LongFile.Move(partFile, cacheFile);
                // The cloud modify time is copied so that Get's size-and-time check serves this
                // file from disk next time.
                LongFile.SetLastWriteTime(cacheFile, modifyTime);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("DFintermediaStream: cannot keep " + cacheFile + ", " + ex.Message);
                // Only the part file is removed here; the bytes already handed to the reader are
                // not affected.
                Utility.DeleteFile(partFile);
            }
        }

        public override void Close()
        {
            if (partStream != null)
            {
                partStream.Close();
                partStream = null;
                Utility.DeleteFile(partFile);
            }
            source.Close();
            base.Close();
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        /// <summary>
        /// This is the capped byte count, not the length of the source stream.
        /// </summary>
        public override long Length { get { return length; } }

        public override long Position
        {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
