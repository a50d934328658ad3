/*
 * Turns a local file deletion into a conditional delete of the matching server object, in three
 * stages. ExecuteBeforeProcess reads the database view row for the path and ends the job early
 * when no server call is needed. OnProcess checks the disk and the server and client rows again,
 * then sends a delete request carrying an If-Match ETag and sorts any failure into Complete, Retry
 * or End. ExecuteAfterProcess marks the row deleted and tells the shell. When a delete finally
 * fails, RecoveryOnError asks ReCreateFile to restore the local file, but only if its parent
 * folder still exists.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Net.NetworkInformation;
using Dordetia.Common;
using Dordetia.DB;
using RensaRex.Properties;

namespace RensaRex {
	public class DeleteFileProcess : Process {
        public DeleteFileProcess() {
            // Deletions run in the upload direction, which matches JobDirection.Upload in
            // SaveJobData.
            ptype = Process.ProcessType.Upload;
        }

        /// <summary>
        /// Returns Err when the account or the view row is missing, and Retry while the row is
        /// still marked in process. It returns End when there is nothing to send, and Complete only
        /// for an uploaded, idle row that needs a server delete.
        /// </summary>
        public override ProcEnd ExecuteBeforeProcess(Message msg) {
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            if (account == null) {
                return ProcEnd.Err;
            }

            Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messStart, "", account.ID, DateTime.Now, msg.Path);
            VwObject flvwobj = DataHelper.GetVWObjectByPathUpper(account.GUID, msg.Path);
            if (flvwobj != null) {
                // The client-deleted and conflict checks come before the ProcFlg check, so such
                // rows end at once instead of waiting for processing to finish.
                if (flvwobj.ClntDelFlg == (int)FlgType.ON) {
                    Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                    return ProcEnd.End;
                }

                if (flvwobj.ConflictFlg == (int)FlgType.ON) {
                    Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                    return ProcEnd.End;
                }

                // Any ProcFlg value other than OFF defers this job with Retry until the flag is
                // cleared.
                if (flvwobj.ProcFlg != (int)FlgType.OFF) {
                    return ProcEnd.Retry;
                }

                // A file that was never uploaded has no server object, so flagging the row deleted
                // is enough. A negative return from the update is only logged, and the job still
                // ends as a success.
                if (flvwobj.UploadFlg == (int)FlgType.OFF) {
                    if (0 > DataHelper.UpdateDeleteFlg(account, flvwobj.ID)) {
                        Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlg)DB更新失敗", account, msg.Path);
                    }
                    Log.WriteOperation( Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                    return ProcEnd.End;
                }
            } else {
                return ProcEnd.Err;
            }

            return ProcEnd.Complete;
        }

		/// <summary>
		/// Each guard ends the job as a success: the file has reappeared on disk, the server row is
		/// missing, it was never uploaded, or it is already deleted. The client row is needed
		/// because it supplies the ETag and key.
		/// </summary>
		public override async System.Threading.Tasks.Task<ProcEnd> OnProcess(Message msg) {
            ProcEnd ret = ProcEnd.Err;
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            DateTime ts = DateTime.Now;
            MethodBase med = MethodInfo.GetCurrentMethod();

            if (File.Exists(msg.Path)) {
                Log.Write(MethodBase.GetCurrentMethod(), "ファイルが存在するため処理終了", account, msg.Path);
                Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                return ProcEnd.End;
            }

            SvrObject svrobj = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
            if (svrobj == null) {
                Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                return ProcEnd.End;
            }

            // A null size becomes 0, and that value only feeds the timeout calculation.
            long size = svrobj.Size ?? 0;
            if (svrobj.UploadFlg == (int)FlgType.OFF) {
                Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                return ProcEnd.End;
            }

            if (svrobj.DelFlg == (int)FlgType.ON) {
                Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                return ProcEnd.End;
            }

            ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            string dir, name;
            if (clntobj == null) {
                Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                return ProcEnd.End;
            }
            Utils.SplitPath(clntobj.Key, out dir, out name);
            if (dir.StartsWith("/")) {
                dir = dir.TrimStart('/');
            }
            dir += "/";

            // retry_flag lets the try block run a second time through the goto only once, so a
            // certificate error cannot loop.
            bool retry_flag = false;
			retry_label:
            try {
                DeleteObjectRequest req = new DeleteObjectRequest(account.IsOtgCollaborate, account.BucketName, svrobj.Key, account.GUID);
                // A downloaded client copy sends its own ETag, and otherwise the server row's ETag
                // is sent. Either way it is wrapped in double quotes, e.g. abc becomes "abc". The
                // server then deletes only the version this client knows, and a mismatch comes
                // back as 412, handled below.
                if (clntobj.DownloadFlg == (int)FlgType.ON) {
                    req.IfMatch = "\"" + clntobj.Etag + "\"";
                } else {
                    req.IfMatch = "\"" + svrobj.Etag + "\"";
                }
                req.SetTimeOut(GetTimeoutFromSize(size));
                await req.OnExecuteAsync();

                // Errors captured during execution are rethrown here so the catch blocks below
                // classify them.
                if (req.ExceptionConnected != null) {
                    throw req.ExceptionConnected;
                }

                DeleteObjectResponse res = (DeleteObjectResponse)(req.GetResponse());
                // The delete has already succeeded at this point, so a failure while closing the
                // response is ignored.
                try {
                    res.Close();
                } catch (Exception ) {
                };

                ret = ProcEnd.Complete;
            } catch (WebException ex) {
                // A certificate error gets one more attempt, but only when the account has both a
                // certificate file and a password configured.
                if (ex.Message.Contains("証明書") && !retry_flag) {
                    var account_temp = DataHelper.GetAccountByGUID(msg.Guid);
                    if (account_temp != null && !string.IsNullOrEmpty(account_temp.CertificationPassword) && !String.IsNullOrEmpty(account_temp.CertificationFile)) {
                        retry_flag = true;
                        goto retry_label;
                    }
                }

                string errMessage = "";
                HttpWebResponse errResponse = ex.Response as System.Net.HttpWebResponse;
                // The response object is built from the exception only to read the server's
                // ErrorCode.
                PutObjectResponse res = new PutObjectResponse(ex);
                WebExceptionType webExceptionType = Utils.CheckErrorTypeAndRetry(ex);
                // Network and retryable errors keep a network message for the final report in case
                // the retry limit is hit.
                if (webExceptionType == WebExceptionType.NetworkError || webExceptionType == WebExceptionType.RetryError) {
                    Log.Write(MethodBase.GetCurrentMethod(), webExceptionType== WebExceptionType.NetworkError ? "NetworkError" : "RetryError", account, msg.Path);
                    errMessage = Resources.errMessNetworkError;
                    ret = ProcEnd.Retry;
                } else if (ex.Status == WebExceptionStatus.ProtocolError) {
                    // A 404 means the object is already gone, so the job counts as Complete and
                    // ExecuteAfterProcess still records the deletion.
                    if (errResponse.StatusCode == HttpStatusCode.NotFound) {
                        ret = ProcEnd.Complete;
                    } else if (errResponse.StatusCode == HttpStatusCode.Conflict && res.ErrorCode.Equals(Dordetia.Common.ErrorCode.DeleteReserved.ToString())) {
                        ret = ProcEnd.Complete;
                    } else if (errResponse.StatusCode == HttpStatusCode.Forbidden && res.ErrorCode.Equals(Dordetia.Common.ErrorCode.ObjectLocked.ToString()) || errResponse.StatusCode == HttpStatusCode.PreconditionFailed) {
                        ErrorData.SendError(Utils.GetMessageFromWebException(ex), msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        ret = ProcEnd.End;
                    } else if (errResponse.StatusCode == HttpStatusCode.Forbidden && res.ErrorCode.Equals(Dordetia.Common.ErrorCode.AccessDenied.ToString())) {
                        ErrorData.SendError(Resources.errMessAccessDenied, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultFail, Resources.errMessAccessDenied, account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        ret = ProcEnd.End;
                    } else if (!res.ErrorCode.Equals(Dordetia.Common.ErrorCode.SignatureDoesNotMatch.ToString()) && !res.ErrorCode.Equals(Dordetia.Common.ErrorCode.PasswordExpired.ToString())) {
                        ErrorData.SendError(Utils.GetMessageFromWebException(ex), msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        ret = ProcEnd.End;
                    } else {
                        Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        ret = ProcEnd.End;
                    }
                } else {
                    // Errors that are neither network nor protocol errors are logged and retried.
                    Log.Write(MethodBase.GetCurrentMethod(), "プロトコル以外のエラー", account, msg.Path);
                    Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                    errMessage = Utils.GetMessageFromWebException(ex);
                    ret = ProcEnd.Retry;
                }
                // A job whose RetryCounter has reached 2 stops retrying. It reports the saved
                // message, recreates the file and ends.
                if (ret == ProcEnd.Retry) {
                    if (msg.RetryCounter >= 2) {
                        ErrorData.SendError(errMessage, msg.Path);
                        Log.Write(MethodBase.GetCurrentMethod(), "リトライ最大回数超過", account, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultFail, errMessage, account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        ret = ProcEnd.End;
                    }
                }
                
            } catch (Exception ex) {
                // Any non-web exception ends the job at once, with no retry, after reporting and
                // recovery.
                Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, msg.Path);
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                ErrorData.SendError(Utils.GetMessageFromWebException(ex), msg.Path);
                RecoveryOnError(account, msg.Path);
                ret = ProcEnd.End;
            }

            return ret;
        }

        /// <summary>
        /// Returns Complete even when the database update fails, because that failure is only
        /// logged.
        /// </summary>
        public override ProcEnd ExecuteAfterProcess(Message msg) {
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            // The relative path uses forward slashes with any leading slash removed, e.g.
            // "\x\y.txt" becomes "/x/y.txt" and then "x/y.txt".
            string relPath = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");
            if (relPath.StartsWith("/")) {
                relPath = relPath.TrimStart('/');
            }
            if (0 > DataHelper.UpdateDeleteFlgWithSvrUpdate(msg.Guid, msg.ClntObject.ID, relPath, 0L, msg.ClntObject.Etag
                                                        ,msg.ClntObject.Size, DateTime.Now)) {
                Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlgWithSvrUpdate)DB更新失敗", account, msg.Path);
            }

            // Notifies the Windows shell about the parent directory so that views of it can
            // refresh.
            FormUtils.SHChangeNotify(0x00001000, Path.GetDirectoryName(msg.Path));
            Log.WriteOperation(Resources.OperationTypeDeleteFile, Resources.messResultSuccess, "", account.ID,  DateTime.Now, msg.Path);
            return ProcEnd.Complete;
        }

        /// <summary>
        /// Stores the job as an upload-direction DELETE. Its key gets slash conversion but, unlike
        /// ExecuteAfterProcess, its leading slash is not trimmed.
        /// </summary>
        protected override void SaveJobData(Message msg, JobData jobdata) {
            jobdata.Type = (int)JobDataType.DELETE;
            jobdata.Path = msg.Path;
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");
            jobdata.OptionalData = "";
            jobdata.Direction = (int)JobDirection.Upload;
        }

        /// <summary>
        /// If the parent folder is gone too, nothing is recreated.
        /// </summary>
        private void RecoveryOnError(Account account, string targetPath) {
            if (Directory.Exists(Path.GetDirectoryName(targetPath))) {
                ReCreateFile(account, targetPath);
            }
        }
    }
}
