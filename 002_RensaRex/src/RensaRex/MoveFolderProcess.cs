/*
 * Handles a folder move or rename made in the local sync folder as a job that runs in three
 * phases. ExecuteBeforeProcess checks the move against the client object records and rewrites them
 * from source to destination. OnProcess sends the matching rename request to the server and turns
 * HTTP failures into Retry or End. ExecuteAfterProcess finishes the local records, queues
 * auto-sync downloads, notifies the shell and clears the shared rename bookkeeping. Each phase
 * returns a ProcEnd that the caller uses to go on, retry or stop. The operationType field is set
 * in the first two phases and read by the log calls of all three. Failure paths call
 * RecoveryOnError or RecoveryOnError4NotFound.
 */
using Dordetia.Common;
using Dordetia.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace RensaRex
{
    /// <summary>
    /// ExecuteAfterProcess never sets operationType, so its log entries use the value that an
    /// earlier phase on the same instance left there, or an empty string if no earlier phase ran.
    /// </summary>
    public class MoveFolderProcess : Process
    {
        /// <summary>
        /// Log label for every operation entry: the rename resource when source and destination
        /// share a parent directory (compared case-insensitively), otherwise the move resource.
        /// </summary>
        private String operationType = "";
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MoveFolderProcess()
        {
            // Marks the job as an upload, which agrees with the Direction that SaveJobData stores.
            ptype = ProcessType.Upload;
        }

        /// <summary>
        /// Applies the move to the local records before any server call. It returns End when there
        /// is nothing to do or the destination is gone. It returns Retry when the record is flagged
        /// as in process, the object ID is not readable yet, or the destination parent has no live
        /// record but exists on disk. It returns Err when the account, the source record or the
        /// destination parent is missing, or when the record rewrite fails. Otherwise it returns
        /// Complete.
        /// </summary>
        public override ProcEnd ExecuteBeforeProcess(Message msg)
        {
            //100 バリデーションチェック
            String distPath = ((MoveMessage)msg).DistinationPath;
            // Example: a destination of C:\Sync\A\New gives the parent C:\Sync\A and the folder
            // name New.
            String parentDistPath = System.IO.Path.GetDirectoryName(distPath);

            // DirectoryInfoの指すパスをフォルダ名のみに
            String distDirectory = System.IO.Path.GetFileName(distPath);

            var pPath = ((MoveMessage)msg).SourcePath;
            var pParentPath = System.IO.Path.GetDirectoryName(pPath);
            var pFolderName = System.IO.Path.GetFileName(pPath);

            // Both sides are lowercased, so C:\Sync\A and c:\sync\a count as the same parent and
            // the job is labelled a rename.
            if (parentDistPath.ToLower() == pParentPath.ToLower())
            {
                operationType = Properties.Resources.OperationTypeRenameFolder;
            }
            else
            {
                operationType = Properties.Resources.OperationTypeMoveFolder;
            }

            // ユーザ情報取得
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            // With no account there is no ID to log with, so the method returns before the start
            // entry is written.
            if (account == null)
            {
                return ProcEnd.Err;
            }

            Log.WriteOperation(operationType, Properties.Resources.messStart, "", account.ID, DateTime.Now, distPath, pPath);

            // The source record is looked up by path; if none is found, the final else branch
            // returns Err.
            var clntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, pPath);
            if (clntObject != null)
            {
                // The comparison is exact. If the record already holds the destination path, the
                // local change is already applied, so the job logs success and ends without
                // contacting the server.
                if (clntObject.Path == distPath)
                {
                    Log.WriteOperation(operationType, Properties.Resources.messResultSuccess, "", account.ID, DateTime.Now, ((MoveMessage)msg).DistinationPath, ((MoveMessage)msg).SourcePath);
                    return ProcEnd.End;
                }
                // A processing flag other than OFF means the record is marked in process. The
                // first attempt returns Retry, and any later attempt (RetryCounter above 0)
                // returns Complete instead of retrying again, without rewriting the record.
                if (clntObject.ProcFlg != (int)FlgType.OFF)
                {
                    if (msg.RetryCounter > 0)
                    {
                        return ProcEnd.Complete;
                    }
                    return ProcEnd.Retry;
                }

                // These are declared outside the try so that the values read inside it stay usable
                // afterwards. Every path through the try either assigns all of them or returns.
                DirectoryInfo destinationDirectoryInfo;
                DateTime destinationCreateTime;
                DateTime destinationLastAccessTime;
                DateTime destinationLastWriteTime;
                string destinationObjectID;
                try
                {
                    destinationDirectoryInfo = new DirectoryInfo(distPath);
                    destinationCreateTime = destinationDirectoryInfo.CreationTime;
                    destinationLastWriteTime = destinationDirectoryInfo.LastWriteTime;
                    destinationLastAccessTime = destinationDirectoryInfo.LastAccessTime;
                    destinationObjectID = Utils.GetFileObjectID(distPath);
                    // An object ID of "0" cannot be used. If the directory is also gone, the job
                    // ends as a logged file-not-exist failure; otherwise it returns Retry so the
                    // ID is read again on a later attempt.
                    if ("0".Equals(destinationObjectID))
                    {
                        if (!destinationDirectoryInfo.Exists)
                        {
                            Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, account.ID, DateTime.Now, ((MoveMessage)msg).DistinationPath, ((MoveMessage)msg).SourcePath);
                            return ProcEnd.End;
                        }
                        else
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "objectID = 0(リトライ)", account, distPath);
                            return ProcEnd.Retry;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Any exception while reading the directory's times or object ID is treated as
                    // passing and leads to Retry, not to failure.
                    Log.Write(MethodBase.GetCurrentMethod(), "DirectoryInfo取得失敗", account, distPath);
                    Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    return ProcEnd.Retry;
                }
                // This check covers object IDs other than "0". A destination directory that no
                // longer exists ends the job as a logged failure.
                if (!destinationDirectoryInfo.Exists)
                {
                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, account.ID, DateTime.Now, ((MoveMessage)msg).DistinationPath, ((MoveMessage)msg).SourcePath);
                    return ProcEnd.End;
                }

                // Clears any entry for the destination's object ID from the shared Creates
                // dictionary before the record is rewritten.
                if (Static.Instance.Creates.ContainsKey(destinationObjectID))
                {
                    Static.Instance.Creates.Remove(destinationObjectID);
                }

                // A case-only rename (same parent, names that differ only by case, such as Docs to
                // docs) skips the record rewrite here and returns Complete. ExecuteAfterProcess
                // handles that case through UpdatePathForFolder.
                if (parentDistPath.ToLower() == pParentPath.ToLower() && distDirectory != pFolderName && distDirectory.ToLower() == pFolderName.ToLower())
                {
                    return ProcEnd.Complete;
                }

                // The destination key is the path relative to the account's sync folder, with
                // forward slashes and a trailing slash. If MakeRelativePath gives A\New, the key
                // becomes A/New/.
                string destinationKey = Utils.MakeRelativePath(account.DordetiaFolder, distPath).Replace("\\", "/");
                if (!destinationKey.EndsWith("/"))
                {
                    destinationKey += "/";
                }

                var parentCabinet = DataHelper.GetClntObjectByPathUpper(msg.Guid, parentDistPath);
                string parentKey = "";
                string objectName = "";
                Utils.SplitPath(destinationKey, out parentKey, out objectName);
                int clntAutoFlg = 0;
                // Defaults for a move across parents: the folder takes its new parent's AutoFlg,
                // and forceChangeFlg stays true.
                bool forceChangeFlg = true;
                // The destination parent must have a client record that is not marked deleted. Its
                // AutoFlg becomes the moved folder's auto flag.
                if (parentCabinet != null && parentCabinet.DelFlg == (int)FlgType.OFF)
                {
                    clntAutoFlg = parentCabinet.AutoFlg;
                }
                else
                {
                    // With no live parent record the job cannot go on yet. If the parent directory
                    // exists, or checking it throws, the job returns Retry and may queue a create
                    // job for the parent. If the parent directory is gone, the job returns Err.
                    var parentFolderResult = this.JudgeResByParentFolder(parentDistPath);
                    if (parentFolderResult == ProcEnd.Retry)
                    {
                        ForceCreateParentCreateMessage(msg, account, parentDistPath);
                    }
                    return parentFolderResult;

                }
                // A rename inside the same parent keeps the folder's own AutoFlg and sets
                // forceChangeFlg to false. Only a move across parents uses the new parent's flag.
                if (parentDistPath.ToLower() == pParentPath.ToLower())
                {
                    clntAutoFlg = clntObject.AutoFlg;
                    forceChangeFlg = false;
                }

                // Rewrites the client records from the source path to the destination path, using
                // the destination's key, timestamps and object ID read above.
                long res = DataHelper.RenameFolderData(
                    account, pPath, distPath, destinationKey,
                    destinationCreateTime,
                    destinationLastWriteTime,
                    destinationLastAccessTime,
                    "",
                    0,
                    clntAutoFlg,
                    forceChangeFlg, destinationObjectID, msg.Guid);
                // A result below 1 is treated as no row updated and is logged as a system error.
                if (res < 1)
                {
                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessSystemError, account.ID, DateTime.Now, distPath, pPath);
                    return ProcEnd.Err;
                }
            }
            else
            {
                return ProcEnd.Err;
            }

            return ProcEnd.Complete;
        }

        /// <summary>
        /// Chooses the result when the destination parent has no live record. It returns Retry if
        /// the directory exists on disk or if the check throws, and Err if the directory does not
        /// exist.
        /// </summary>
        private ProcEnd JudgeResByParentFolder(String parentPathUpper)
        {
            try
            {
                var parentFolderInfo = new DirectoryInfo(parentPathUpper);
                if (parentFolderInfo.Exists)
                {
                    return ProcEnd.Retry;
                }
                else
                {
                    return ProcEnd.Err;
                }
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(DirectoryInfo)失敗", null, parentPathUpper);
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
                return ProcEnd.Retry;
            }
        }

        /// <summary>
        /// Queues a folder-create job for the parent only once the move message is more than one
        /// minute old. Example: a message dated 10:00:00 queues nothing on a retry at 10:00:40, but
        /// does queue one on a retry at 10:01:05.
        /// </summary>
        private void ForceCreateParentCreateMessage(Message msg, Account account, String parentPath)
        {
            if (msg.Date.AddMinutes(1) < DateTime.Now)
            {
                CreateMessage createMessage = new CreateMessage();
                createMessage.ObjectType = ObjectType.FOLDER;
                createMessage.Path = parentPath;
                createMessage.Guid = account.GUID;
                createMessage.Date = DateTime.Now;

                var parentObjectID = Utils.GetFileObjectID(parentPath);
                // Without a usable object ID for the parent, no create message is queued on this
                // attempt. The caller has already chosen Retry, so a later attempt checks again.
                if ("0".Equals(parentObjectID))
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "objectID = 0", account, parentPath);
                    return;
                }
                createMessage.ObjectID = parentObjectID;

                // Hands the create message to the shared upload queue.
                Static.Instance.Thread4Upload.Add(createMessage);
            }
        }

        /// <summary>
        /// Sends the server rename that mirrors the local move. Network and retryable errors return
        /// Retry until RetryCounter reaches 2, and then become End after recovery. Not-found and
        /// delete-reserved conflicts use RecoveryOnError4NotFound. Other protocol errors use
        /// RecoveryOnError. Exceptions that are not WebExceptions are logged, reported and
        /// recovered, and end as End.
        /// </summary>
        public override async Task<ProcEnd> OnProcess(Message msg)
        {
            // Default result. If a WebException is neither retryable nor seen as an error
            // response, no branch changes pe, and Err is returned.
            ProcEnd pe = ProcEnd.Err;

            var distPath = ((MoveMessage)msg).DistinationPath;
            var parentDistPath = System.IO.Path.GetDirectoryName(distPath);

            var pPath = ((MoveMessage)msg).SourcePath;
            var parentPath = System.IO.Path.GetDirectoryName(pPath);

            Account account = DataHelper.GetAccountByGUID(msg.Guid);

            try
            {
                if (parentDistPath.ToLower() == parentPath.ToLower())
                {
                    operationType = Properties.Resources.OperationTypeRenameFolder;
                }
                else
                {
                    operationType = Properties.Resources.OperationTypeMoveFolder;
                }

                // Paths that match exactly (case-sensitive) mean nothing moved, so the job logs
                // success and ends.
                if (pPath == distPath)
                {
                    Log.WriteOperation(operationType, Properties.Resources.messResultSuccess, "", account.ID, DateTime.Now, distPath, pPath);
                    return ProcEnd.End;
                }

                // Without a view row for the destination, the job reports that the file does not
                // exist and ends without calling the server.
                VwObject distVwObject = DataHelper.GetVWObjectByPathUpper(msg.Guid, distPath);

                if (distVwObject == null)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(distVwObject == null)", account, distPath);
                    ErrorData.SendError(Properties.Resources.errMessFileNotExist, distPath);
                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, account.ID, DateTime.Now, distPath, pPath);
                    return ProcEnd.End;
                }

                // Both keys are built as in ExecuteBeforeProcess: a relative path with forward
                // slashes and a trailing slash.
                string sourceKey = Utils.MakeRelativePath(account.DordetiaFolder, pPath).Replace("\\", "/");
                if (!sourceKey.EndsWith("/"))
                {
                    sourceKey += "/";
                }
                string distKey = Utils.MakeRelativePath(account.DordetiaFolder, distPath).Replace("\\", "/");
                if (!distKey.EndsWith("/"))
                {
                    distKey += "/";
                }

                // A destination marked deleted on the client side is handled like a missing one:
                // reported, logged and ended.
                if (distVwObject.ClntDelFlg != (int)FlgType.OFF)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(distVwObject.ClntDelFlg != (int)FlgType.OFF)", account, distPath);
                    ErrorData.SendError(Properties.Resources.errMessFileNotExist, distPath);
                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, account.ID, DateTime.Now, ((MoveMessage)msg).DistinationPath, ((MoveMessage)msg).SourcePath);
                    return ProcEnd.End;
                }

                Process.GetParentCabinet(msg.Guid, distKey);

                // Allows one immediate resend when the failure message mentions a certificate and
                // the account has both a certificate file and a certificate password set.
                Boolean retry_flag = false;

                while (true)
                {
                    try
                    {
                        // Each path segment is URL-encoded on its own so the separating slashes
                        // survive. A key such as A/New Folder/ splits into A, New Folder and an
                        // empty last segment, so the joined result already ends in a slash.
                        var keys = distKey.Split('/');
                        for (int i = 0; i < keys.Length; i++)
                        {
                            keys[i] = WebConst.URLEncode(keys[i]);
                        }
                        var distKeyEncoded = String.Join("/", keys);
                        if (!distKeyEncoded.EndsWith("/"))
                        {
                            distKeyEncoded += "/";
                        }
                        var sourceObject = DataHelper.GetSvrObjectByPathUpper(msg.Guid, pPath);
                        // When both keys are equal there is nothing to rename on the server, so
                        // the job completes without sending a request.
                        if (sourceKey == distKey)
                        {
                            return ProcEnd.Complete;
                        }

                        // The request is addressed by the source key. The target goes in
                        // XDordetiaRenameTo as a slash, the encoded bucket name, another slash and
                        // the encoded destination key.
                        PostObjectRenameRequest req = new PostObjectRenameRequest(account.IsOtgCollaborate, account.BucketName, sourceKey, account.GUID);
                        req.XDordetiaRenameTo = "/" + WebConst.URLEncode(account.BucketName) + "/" + distKeyEncoded;
                        await req.OnExecuteAsync();
                        // A connection exception caught by the request is rethrown so that the
                        // catch blocks below handle it like any other failure.
                        if (req.ExceptionConnected != null)
                        {
                            throw req.ExceptionConnected;
                        }
                        PostObjectRenameResponse res = (PostObjectRenameResponse)req.GetResponse();

                        String request_id = res.RequestId;
                        try
                        {
                            // Closing the response is best effort. A failure here is ignored, and
                            // the rename still counts as complete.
                            res.Close();
                        }
                        catch (Exception)
                        {

                        }

                        return ProcEnd.Complete;
                    }
                    catch (WebException ex)
                    {
                        // The continue restarts the loop and sends the request again. Setting
                        // retry_flag first means a second certificate failure falls through to the
                        // normal error handling.
                        if (ex.Message.Contains("証明書") && retry_flag == false)
                        {
                            Account userAccount = DataHelper.GetAccountByGUID(msg.Guid);
                            if (userAccount != null)
                            {
                                if (!string.IsNullOrEmpty(userAccount.CertificationPassword) && !string.IsNullOrEmpty(userAccount.CertificationFile))
                                {
                                    retry_flag = true;
                                    continue;
                                }
                            }
                        }

                        string retry_madessage = "";
                        // The HTTP response exists only when the server answered. It is closed
                        // after its request-id header is read; later branches use only its status
                        // code, and the error code comes from response_contents.
                        HttpWebResponse res = ex.Response as HttpWebResponse;
                        PutObjectResponse response_contents = new PutObjectResponse(ex);
                        string request_id;
                        if (res != null)
                        {
                            request_id = res.Headers["x-dordetia-request-id"];
                            res.Close();
                        }
                        else
                        {
                            request_id = string.Empty;
                        }

                        // Network and retryable errors set Retry first. The error-response block
                        // below can then set pe to Retry or End.
                        WebExceptionType error_type = Utils.CheckErrorTypeAndRetry(ex);
                        if (error_type == WebExceptionType.NetworkError || error_type == WebExceptionType.RetryError)
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), (error_type == WebExceptionType.NetworkError ? "NetworkError" : "RetryError"), account, distPath);

                            retry_madessage = Properties.Resources.errMessNetworkError;
                            pe = ProcEnd.Retry;
                        }

                        // The status is checked only when there is no response or the response
                        // counts as an error response.
                        if (res == null || ErrorData.IsErrorResponse(res))
                        {
                            if (error_type == WebExceptionType.NetworkError)
                            {
                                retry_madessage = Properties.Resources.errMessNetworkError;
                                pe = ProcEnd.Retry;
                            }
                            else if (ex.Status == WebExceptionStatus.ProtocolError)
                            {
                                // A 404, or a 409 whose error code is DeleteReserved, means the
                                // target is gone on the server. The local records are marked
                                // deleted through RecoveryOnError4NotFound and the job ends.
                                if (res.StatusCode == HttpStatusCode.NotFound ||
                                    (res.StatusCode == HttpStatusCode.Conflict &&
                                        response_contents.ErrorCode.Equals(ErrorReason.DeleteReserved.ToString())))
                                {

                                    ErrorData.SendError(Utils.GetMessageFromWebException(ex), distPath);
                                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, distPath, pPath);
                                    RecoveryOnError4NotFound(account, distPath, pPath);
                                    pe = ProcEnd.End;

                                }
                                else
                                {
                                    // A locked object (403 with ObjectLocked) or a 412 returns End
                                    // right after recovery and skips the retry-limit check below.
                                    if ((res.StatusCode == HttpStatusCode.Forbidden && response_contents.ErrorCode.Equals(ErrorCode.ObjectLocked.ToString()))
                                        || res.StatusCode == HttpStatusCode.PreconditionFailed)
                                    {

                                        ErrorData.SendError(Utils.GetMessageFromWebException(ex), distPath);
                                        Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, System.DateTime.Now, distPath, pPath);
                                        RecoveryOnError(account, distPath, pPath);
                                        return ProcEnd.End;


                                    }
                                    else if (res.StatusCode == HttpStatusCode.Forbidden)
                                    {
                                        // A 403 with AccessDenied reports the access-denied
                                        // resource message instead of the server's message.
                                        if (response_contents.ErrorCode.Equals(ErrorCode.AccessDenied.ToString()))
                                        {

                                            ErrorData.SendError(Properties.Resources.errMessAccessDenied, distPath);
                                            Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessAccessDenied, account.ID, DateTime.Now, distPath, pPath);
                                            RecoveryOnError(account, distPath, pPath);
                                            return ProcEnd.End;
                                        }
                                    }
                                    // Signature-mismatch and password-expired errors are not
                                    // passed to ErrorData.SendError, but they are still logged and
                                    // recovered.
                                    if (response_contents.ErrorCode.Equals(ErrorCode.SignatureDoesNotMatch.ToString()) == false)
                                    {
                                        if (response_contents.ErrorCode.Equals(ErrorCode.PasswordExpired.ToString()) == false)
                                        {
                                            ErrorData.SendError(Utils.GetMessageFromWebException(ex), distPath);
                                        }
                                    }
                                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, distPath, pPath);
                                    RecoveryOnError(account, distPath, pPath);
                                    pe = ProcEnd.End;
                                }
                            }
                            else
                            {
                                // Failures that are not protocol errors are retried, and the
                                // exception's message is kept for the final report.
                                Log.Write(MethodBase.GetCurrentMethod(), "プロトコル以外のエラー(リトライ)", account, msg.Path);

                                retry_madessage = Utils.GetMessageFromWebException(ex);
                                pe = ProcEnd.Retry;
                            }
                        }

                        if (pe == ProcEnd.Retry)
                        {
                            // Retry limit: with RetryCounter at 0 or 1 the job returns Retry. At 2
                            // or more, the last message is reported, recovery runs and the job
                            // ends.
                            if (msg.RetryCounter >= 2)
                            {
                                ErrorData.SendError(retry_madessage, distPath);

                                Log.Write(MethodBase.GetCurrentMethod(), "リトライ最大回数超過", account, msg.Path);
                                Log.WriteOperation(operationType, Properties.Resources.messResultFail, retry_madessage, account.ID, DateTime.Now, distPath, pPath);
                                RecoveryOnError(account, distPath, pPath);
                                pe = ProcEnd.End;
                            }
                        }

                        // Every handled WebException leaves the loop here, except the single
                        // certificate resend.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including ones that are not WebExceptions, is logged and
                // reported, the move is rolled back, and the job ends.
                Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, distPath, pPath);
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);

                ErrorData.SendError(Utils.GetMessageFromWebException(ex), distPath);
                RecoveryOnError(account, distPath, pPath);
                pe = ProcEnd.End;
            }
            return pe;
        }

        /// <summary>
        /// Finishes local state after the server rename. A case-only rename only updates the stored
        /// paths. Other moves queue auto-sync downloads when needed and rewrite the records. On
        /// every exit the finally block refreshes the shell for the destination and clears the
        /// in-progress rename entry. Only the success path also removes the paths from the
        /// RenameDistinations and RenameSources maps and logs success.
        /// </summary>
        public override ProcEnd ExecuteAfterProcess(Message msg)
        {
            // ユーザ情報取得
            Account account = DataHelper.GetAccountByGUID(msg.Guid);

            var distPath = ((MoveMessage)msg).DistinationPath;

            var pPath = ((MoveMessage)msg).SourcePath;

            try
            {
                var parentDistPath = System.IO.Path.GetDirectoryName(distPath);
                var distFolderName = System.IO.Path.GetFileName(distPath);
                var parentPath = System.IO.Path.GetDirectoryName(pPath);
                var folderName = System.IO.Path.GetFileName(pPath);
                // This is the same case-only rename test as in ExecuteBeforeProcess, which skipped
                // the record rewrite for this case.
                if (parentDistPath.ToLower() == parentPath.ToLower() && distFolderName != folderName && distFolderName.ToLower() == folderName.ToLower())
                {
                    DataHelper.UpdatePathForFolder(account, pPath, distPath);
                }
                else
                {

                    var distObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, ((MoveMessage)msg).DistinationPath);
                    var pObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, ((MoveMessage)msg).SourcePath);
                    // A folder moved from a non-auto-sync parent into an auto-sync one has its
                    // auto-sync files queued for download. Each is staged as a temp file named
                    // after the file with the extension ".__dordetia__".
                    if (pObject != null && distObject != null && pObject.AutoFlg == (int)FlgType.OFF && distObject.AutoFlg == (int)FlgType.ON)
                    {
                        var updateFileList = DataHelper.GetClntObjectsByPathUpper(account, ((MoveMessage)msg).DistinationPath);
                        foreach (var file in updateFileList.Values)
                        {
                            if (file.FolderFlg == (int)FlgType.OFF && file.AutoFlg == (int)FlgType.ON)
                            {
                                DownloadMessage downloadMessage = new DownloadMessage();
                                downloadMessage.Guid = account.GUID;
                                downloadMessage.Path = file.Path;
                                downloadMessage.DownloadType = DownloadType.AUTO;
                                downloadMessage.TemporaryPath = Utils.CreateDownloadTemporaryPath(file.Path);
                                downloadMessage.Date = DateTime.Now;

                                Static.Instance.Thread4Download.Add(downloadMessage);
                            }
                        }
                    }

                    // A negative result means the records were not updated. The job ends after
                    // logging, the finally block still runs, and the rename maps are left as they
                    // are.
                    if (0 > DataHelper.UpdateObjectsForFolderMoveJob((MoveMessage)msg))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(UpdateSvrFromWebPart)DB更新失敗", account, distPath);
                        Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessSystemError, account.ID, DateTime.Now, distPath, pPath);
                        return ProcEnd.End;
                    }
                }

                // Notifies the shell about the destination's parent directory so that its listing
                // can refresh.
                FormUtils.SHChangeNotify(4096u, parentDistPath);
            }
            catch (Exception ex)
            {
                Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, distPath, pPath);
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);

                ErrorData.SendError(Utils.GetMessageFromWebException(ex), distPath);
                // Resets the processing flag to OFF on both the destination and source records.
                // Otherwise ExecuteBeforeProcess would keep seeing them as in process on later
                // jobs.
                ClntObject distClntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, ((MoveMessage)msg).DistinationPath);
                if (distClntObject != null)
                {
                    DataHelper.UpdateProc(account.GUID, distClntObject.ID, (int)FlgType.OFF);
                }
                ClntObject srcClntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, ((MoveMessage)msg).SourcePath);
                if (srcClntObject != null)
                {
                    DataHelper.UpdateProc(account.GUID, srcClntObject.ID, (int)FlgType.OFF);
                }
                return ProcEnd.End;
            }
            finally
            {
                // Runs on every exit from the try, including the early End returns and the catch
                // path.
                FormUtils.SHChangeNotify(8192u, distPath);

                Process.TurnOffRenameTableIsInProgress(distPath, pPath);
            }

            // ContainsKey checks before each Remove. Each map is keyed by path: the destination
            // path for one, the source path for the other.
            if (Static.Instance.RenameDistinations.ContainsKey(distPath))
            {
                Static.Instance.RenameDistinations.Remove(distPath);
            }

            if (Static.Instance.RenameSources.ContainsKey(pPath))
            {
                Static.Instance.RenameSources.Remove(pPath);
            }

            Log.WriteOperation(operationType, Properties.Resources.messResultSuccess, "", account.ID, DateTime.Now, distPath, pPath);

            return ProcEnd.Complete;
        }

        /// <summary>
        /// Stores the move as an upload job. Path and Key describe the destination, and Key here
        /// has forward slashes but no trailing slash, unlike the keys in the other phases.
        /// OptionalData holds the source path.
        /// </summary>
        protected override void SaveJobData(Message msg, JobData jobdata)
        {
            jobdata.Type = (int)JobDataType.MOVE;
            jobdata.Path = ((MoveMessage)msg).DistinationPath;
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, ((MoveMessage)msg).DistinationPath).Replace("\\", "/");
            jobdata.OptionalData = ((MoveMessage)msg).SourcePath;
            jobdata.Direction = (int)JobDirection.Upload;
        }

        /// <summary>
        /// Rolls back a failed move on the local side. Unless the change was a case-only rename,
        /// the destination's records are marked deleted. The destination directory is then removed
        /// through Utils.DeleteDirectory, and ReCreateDirectoryAndFile is called for the source if
        /// the source's parent still exists.
        /// </summary>
        private void RecoveryOnError(Account account, string distPath, string sourcePath)
        {
            try
            {
                var distFolder = System.IO.Path.GetDirectoryName(distPath);
                var distFolderName = System.IO.Path.GetFileName(distPath);
                var pPath = sourcePath;
                string parentpPath = System.IO.Path.GetDirectoryName(pPath);
                var pFolderName = System.IO.Path.GetFileName(pPath);
                // This condition is the exact negation of the case-only rename test, so a
                // case-only rename keeps its records.
                if (distFolder.ToLower() != parentpPath.ToLower() || distFolderName == pFolderName || distFolderName.ToLower() != pFolderName.ToLower())
                {
                    var distObject = DataHelper.GetClntObjectByPathUpper(account.GUID, distPath);
                    if (distObject != null)
                    {
                        if (0 > DataHelper.UpdateDeleteFlgForFolder(account, distObject.Key))
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlgForFolder)DB更新失敗", account, distPath);
                        }
                    }
                }
                // The destination directory is removed in every case, whatever the outcome of the
                // record step above.
                if (!Utils.DeleteDirectory(Static.Instance.TempFolder, account.GUID, new System.IO.DirectoryInfo(distPath)))
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "ファイルの安全な削除失敗", account, distPath);
                }

                if (Directory.Exists(parentpPath))
                {
                    ReCreateDirectoryAndFile(account, sourcePath);
                }
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "RecoveryOnError失敗", account, distPath);
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
            }

            // This sits outside the try, so the in-progress rename entry is cleared even after a
            // caught exception.
            Process.TurnOffRenameTableIsInProgress(distPath, sourcePath);
        }

        /// <summary>
        /// Rollback used when the server reports that the target is missing. Both branches mark the
        /// destination's records deleted. Only a change that is not a case-only rename also marks
        /// the source records deleted and removes the destination directory. Unlike
        /// RecoveryOnError, nothing is recreated here.
        /// </summary>
        private void RecoveryOnError4NotFound(Account account, string distPath, string sourcePath)
        {
            try
            {
                var distFolder = System.IO.Path.GetDirectoryName(distPath);
                var distFolderName = System.IO.Path.GetFileName(distPath);
                var pPath = sourcePath;
                string parentpPath = System.IO.Path.GetDirectoryName(pPath);
                var pFolderName = System.IO.Path.GetFileName(pPath);
                // For a case-only rename the directory on disk stays in place; only the
                // destination's records are marked deleted.
                if (distFolder.ToLower() == parentpPath.ToLower() && distFolderName != pFolderName && distFolderName.ToLower() == pFolderName.ToLower())
                {
                    var distObject = DataHelper.GetClntObjectByPathUpper(account.GUID, distPath);
                    if (distObject != null)
                    {
                        if (0 > DataHelper.UpdateDeleteFlgForFolder(account, distObject.Key))
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlgForFolder)DB更新失敗", account, distPath);
                        }
                    }
                }
                else
                {
                    var distObject = DataHelper.GetClntObjectByPathUpper(account.GUID, distPath);
                    if (distObject != null)
                    {
                        if (0 > DataHelper.UpdateDeleteFlgForFolder(account, distObject.Key))
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlgForFolder)DB更新失敗", account, distPath);
                        }
                    }

                    var sourceObject = DataHelper.GetClntObjectByPathUpper(account.GUID, sourcePath);
                    if (sourceObject != null)
                    {
                        if (0 > DataHelper.UpdateDeleteFlgForFolder(account, sourceObject.Key))
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlgForFolder)DB更新失敗", account, sourcePath);
                        }
                    }
                    if (!Utils.DeleteDirectory(Static.Instance.TempFolder, account.GUID, new System.IO.DirectoryInfo(distPath)))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "ファイルの安全な削除失敗", account, distPath);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "RecoveryOnError4NotFound失敗", account, distPath);
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
            }

            // This sits outside the try, so the in-progress rename entry is cleared even if a step
            // above threw.
            Process.TurnOffRenameTableIsInProgress(distPath, sourcePath);
        }
    }
}
