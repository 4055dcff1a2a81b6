/*
 * Uploads several files into one folder, one POST per file, each body being the file stream from
 * its Offset. SendRequestToServer loops over the files and treats every BeginSendRequest call as
 * finished when it returns. EndRequestToServer swaps in a fresh fres for each reply, and the loop
 * reads fres after every send to decide whether to continue. One ProgressInfo, sized to the bytes
 * still to send across all files, advances with each chunk and is passed to funcProgress.
 * ActionCallback fires once, after the loop, with the last file's result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Uploads files into parentPath, one POST per file with its bytes from Offset on as the body.
    /// ObjValue is the ObjID of the last file stored. Stops at the first failure.
    /// </summary>
    public class APIUpload : APIBase<long>
    {
        string parentPath;
        List<UploadFileInfo> files;
        Action<ProgressInfo> funcProgress;
        bool overwrite;
        string uploadAPIURL;
        /// <summary>
        /// Holds the outcome of the latest file. EndRequestToServer reassigns it and the send loop
        /// reads it.
        /// </summary>
        FuncResult<long> fres;

        /// <summary>
        /// Cancelling it aborts the file being sent.
        /// </summary>
        public CancellationToken ReqCancellation { get; set; }

        public APIUpload(string parentPath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool overwrite)
        {
            this.parentPath = parentPath;
            this.files = files;
            this.funcProgress = funcProgress;
            this.overwrite = overwrite;
            this.requestTimeout = 300000;
        }

        /// <summary>
        /// Sends to this full URL (its query already complete) instead of API_Upload.
        /// </summary>
        public void SetUploadAPIURL(string url)
        {
            // When this is set, every file goes to this same URL unchanged, so no per-file name,
            // offset or size is added.
            uploadAPIURL = url;
        }

        public override void SendRequestToServer()
        {
            // This result is reset for each run; with an empty file list it is what ActionCallback
            // receives.
            fres = new FuncResult<long>();
            long total = 0;
            foreach (UploadFileInfo file in files)
            {
                // Only bytes not yet sent are counted. For example, a 1000-byte file at Offset 400
                // adds 600.
                total += file.Filesize - file.Offset;
            }
            ProgressInfo progress = new ProgressInfo(total);
            foreach (UploadFileInfo file in files)
            {
                string url = uploadAPIURL;
                if (string.IsNullOrEmpty(url))
                {
                    url = GetBaseUrlWithSessionID(APIURLsPool.API_Upload) + string.Format("&parentPath={0}&fileName={1}&offset={2}&size={3}&createTime={4}&modifyTime={5}&overwrite={6}",
                        UriUtil.EscapeDataString(parentPath), UriUtil.EscapeDataString(file.FileName), file.Offset, file.Filesize,
                        UriUtil.EscapeDataString(file.CreateTime.DateToUTCStringFull()), UriUtil.EscapeDataString(file.ModifyTime.DateToUTCStringFull()),
                        overwrite ? "true" : "false");
                    if (file.FileContentCompressed)
                    {
                        url += "&compress=true";
                    }
                }
                progress.CurrObjName = file.FileName;
                // A stream that cannot seek is sent from its current position, so Offset is
                // applied only to seekable streams.
                if (file.FileStreamReader.CanSeek)
                {
                    file.FileStreamReader.Position = file.Offset;
                }
                // Each chunk's byte count goes into the shared progress, so the reported progress
                // runs across all files, not per file.
                BeginSendRequest(url, null, file.FileStreamReader, (done) =>
                {
                    progress.IncreaseDoneSize(done);
                    funcProgress?.Invoke(progress);
                }, ReqCancellation, "application/octet-stream");
                // At this point fres holds this file's reply, and a failure leaves the remaining
                // files unsent.
                if (!fres.Result)
                {
                    break;
                }
            }
            ActionCallback?.Invoke(fres);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // A new result for each reply keeps one file's values out of the next file's result.
            fres = new FuncResult<long>();
            endRequestToServer(fRet, fres, false);
        }

        protected override void GetValueFromServer(FuncResult<long> fres)
        {
            base.GetValueFromServer(fres);
            // This is the ObjID of the file just stored; after the loop the caller sees the last
            // stored file's ID.
            fres.ObjValue = StringUtil.StrToLong(GetMapValue("RETURN_OBJID"), 0);
        }
    }
}
