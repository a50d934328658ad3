/*
 * Turns a local folder deletion into a server-side delete of the folder's keys, using the same
 * before, on and after stages as file deletion. Three shared collections on Static.Instance steer
 * the flow. DeletedFolders holds paths that checkDeletedPath matches against, and
 * removeDeletedPath clears a path from it. RenameSources and ExecRenameSources mark paths under
 * rename, and a deletion inside one of those ends without a server call. Most exits that finish a
 * job remove the path from DeletedFolders, while the Retry and Complete returns of
 * ExecuteBeforeProcess keep it for the later stages. A failed delete recreates the folder through
 * ReCreateDirectoryAndFile when its parent still exists.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;
using RensaRex.Properties;

namespace RensaRex {
    public class DeleteFolderProcess : Process {
        public DeleteFolderProcess() {
            // Deletions run in the upload direction, which matches JobDirection.Upload in
            // SaveJobData.
            ptype = Process.ProcessType.Upload;
        }

        /// <summary>
        /// Returns Err when the account or the view row is missing, End when nothing needs sending,
        /// Retry while the row is in process, and Complete when a server delete is needed.
        /// </summary>
        public override ProcEnd ExecuteBeforeProcess(Message msg) {
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            if (account == null) {
                // The entry is removed even on this error path, so the shared collection does not
                // keep a path whose job has stopped.
                removeDeletedPath(msg.Path);
                Log.Write(MethodBase.GetCurrentMethod(), "account == null", null, msg.Path);
                return ProcEnd.Err;
            }

            // A path at or under a folder being renamed or moved is handled as part of that rename
            // and never deleted on the server.
            if (checkRenameSourcePath(msg.Path)) {
                Log.Write(MethodBase.GetCurrentMethod(), "checkRenameSourcePath(msg.Path)", account, msg.Path);
                removeDeletedPath(msg.Path);
                return ProcEnd.End;
            }
            

            Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messStart, "", account.ID, DateTime.Now, msg.Path);
            VwObject flvwobj = DataHelper.GetVWObjectByPathUpper(account.GUID, msg.Path);
            if (flvwobj != null) {
                // The path does not fall under any DeletedFolders entry. The server is asked
                // synchronously whether the key exists. If it does, the folder is recreated
                // locally; if not, the row is only flagged deleted.
                if (!checkDeletedPath(msg.Path)) {
                    Log.Write(MethodBase.GetCurrentMethod(), "OSイベントを受け取っていないフォルダーの削除", account, msg.Path);
                    var exitTsk = ExistsObject(account, flvwobj.ClntKey);
                    exitTsk.Wait();
                    if (exitTsk.Result) {
                        Log.Write(MethodBase.GetCurrentMethod(), "削除フォルダー再作成", account, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "OSイベント未受信のため再作成", account.ID, DateTime.Now, msg.Path);
                        return ProcEnd.End;
                    } else {
                        Log.Write(MethodBase.GetCurrentMethod(), "削除フラグを立てて処理終わり", account, msg.Path);
                        if (0 > DataHelper.UpdateDeleteFlg(account, flvwobj.ID)) {
                            Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlg)DB更新失敗", account, msg.Path);
                        }
                        Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "サーバーで既に削除", account.ID, DateTime.Now, msg.Path);
                        return ProcEnd.End;
                    }
                }

                // Unlike file deletion, there is no ConflictFlg check here.
                if (flvwobj.ClntDelFlg == (int)FlgType.ON) {
                    Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                    removeDeletedPath(msg.Path);
                    Log.Write(MethodBase.GetCurrentMethod(), "flvwobj.ClntDelFlg == (int)FlgType.ON", account, msg.Path);
                    return ProcEnd.End;
                }

                // Retry keeps the DeletedFolders entry, so the next attempt still passes
                // checkDeletedPath.
                if (flvwobj.ProcFlg != (int)FlgType.OFF) {
                    return ProcEnd.Retry;
                }

                // The folder was never uploaded, so there is no server object to delete, and
                // flagging the row deleted is enough.
                if (flvwobj.UploadFlg == (int)FlgType.OFF) {
                    if (0 > DataHelper.UpdateDeleteFlg(account, flvwobj.ID)) {
                        Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlg)DB更新失敗", account, msg.Path);
                    }
                    Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                    removeDeletedPath(msg.Path);
                    Log.Write(MethodBase.GetCurrentMethod(), "flvwobj.UploadFlg == (int)FlgType.OFF", account, msg.Path);
                    return ProcEnd.End;
                }
            } else {
                removeDeletedPath(msg.Path);
                Log.Write(MethodBase.GetCurrentMethod(), "flvwobj == null", account, msg.Path);
                return ProcEnd.Err;
            }

            // The entry stays in DeletedFolders, and OnProcess or ExecuteAfterProcess removes it
            // later.
            return ProcEnd.Complete;
        }

		/// <summary>
		/// Each guard ends the job as a success: the folder exists again, the server row is
		/// missing, it is already deleted, or the client row is missing.
		/// </summary>
		public override async System.Threading.Tasks.Task<ProcEnd> OnProcess(Message msg) {
            ProcEnd ret = ProcEnd.Err;
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            DateTime ts = DateTime.Now;
            MethodBase med = MethodInfo.GetCurrentMethod();

            if (Directory.Exists(msg.Path)) {
                Log.Write(MethodBase.GetCurrentMethod(), "ファイルが存在するため処理終了", account, msg.Path);
                Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                removeDeletedPath(msg.Path);
                return ProcEnd.End;
            }

            SvrObject svrobj = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
            if (svrobj == null) {
                Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                removeDeletedPath(msg.Path);
                Log.Write(MethodBase.GetCurrentMethod(), "svrobj == null", account, msg.Path);
                return ProcEnd.End;
            }
            if (svrobj.DelFlg == (int)FlgType.ON) {
                Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                removeDeletedPath(msg.Path);
                Log.Write(MethodBase.GetCurrentMethod(), "svrobj.DelFlg == (int)FlgType.ON", account, msg.Path);
                return ProcEnd.End;
            }

            ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            string dir, name;
            if (clntobj == null) {
                Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
                removeDeletedPath(msg.Path);
                Log.Write(MethodBase.GetCurrentMethod(), "clntobj == null", account, msg.Path);
                return ProcEnd.End;
            }
            Utils.SplitPath(clntobj.Key, out dir, out name);
            if (dir.StartsWith("/")) {
                dir = dir.TrimStart('/');
            }
            dir += "/";

			// retry_flag allows at most one rerun of the try block for a certificate error.
			bool retry_flag = false;
			retry_label:
            try {
                // Unlike file deletion, this request sets no If-Match ETag and no size-based
                // timeout.
                DeleteKeysRequest req = new DeleteKeysRequest(account.IsOtgCollaborate, account.BucketName, svrobj.Key, account.GUID);
                await req.OnExecuteAsync();

                // Errors captured during execution are rethrown so the catch blocks classify them.
                if (req.ExceptionConnected != null) {
                    throw req.ExceptionConnected;
                }

                DeleteKeysResponse res = (DeleteKeysResponse)(req.GetResponse());
                // The server has already accepted the delete, so an error while closing is
                // ignored.
                try {
                    res.Close();
                } catch (Exception ) {
                };

                // The entry is removed only after the server has accepted the delete.
                removeDeletedPath(msg.Path);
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
                // Built from the exception so that ErrorReason can be compared with the known
                // reasons below.
                DeleteKeysResponse res = new DeleteKeysResponse(ex);
                WebExceptionType webExceptionType = Utils.CheckErrorTypeAndRetry(ex);
                // NetworkError and RetryError both request a retry.
                if (webExceptionType == WebExceptionType.NetworkError || webExceptionType == WebExceptionType.RetryError) {
                    Log.Write(MethodBase.GetCurrentMethod(), webExceptionType== WebExceptionType.NetworkError ? "NetworkError" : "RetryError", account, msg.Path);
                    errMessage = Resources.errMessNetworkError;
                    ret = ProcEnd.Retry;
                } else if (ex.Status == WebExceptionStatus.ProtocolError) {
                    // A 404 means the keys are already gone, so the job counts as Complete.
                    if (errResponse.StatusCode == HttpStatusCode.NotFound) {
                        removeDeletedPath(msg.Path);
                        ret = ProcEnd.Complete;
                    } else if (errResponse.StatusCode == HttpStatusCode.Conflict && res.ErrorReason.Equals(ErrorReason.DeleteReserved.ToString())) {
                        //削除予約済み
                        removeDeletedPath(msg.Path);
                        ret = ProcEnd.Complete;
                    } else if (errResponse.StatusCode == HttpStatusCode.Forbidden && res.ErrorReason.Equals(ErrorReason.ObjectLocked.ToString())) {
                        ErrorData.SendError(Resources.errMessOtherUserObjectLocked, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultFail, Resources.errMessOtherUserObjectLocked, account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        removeDeletedPath(msg.Path);
                        ret = ProcEnd.End;
                    } else if (errResponse.StatusCode == HttpStatusCode.Forbidden && res.ErrorReason.Equals(ErrorReason.InsufficientAccessRight.ToString())) {
                        ErrorData.SendError(Resources.errMessAccessDenied, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultFail, Resources.errMessAccessDenied, account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        removeDeletedPath(msg.Path);
                        ret = ProcEnd.End;
                    } else if (!res.ErrorReason.Equals(ErrorReason.SignatureDoesNotMatch.ToString()) && !res.ErrorReason.Equals(ErrorReason.PasswordExpired.ToString())) {
                        ErrorData.SendError(Resources.errMessDeleteFolderFailed, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultFail, string.Format(Resources.errMessDeleteFolderFailedWithCode, res.ErrorReason), account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        removeDeletedPath(msg.Path);
                        ret = ProcEnd.End;
                    } else {
                        Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultFail, string.Format(Resources.errMessDeleteFolderFailedWithCode, res.ErrorReason), account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        removeDeletedPath(msg.Path);
                        ret = ProcEnd.End;
                    }
                } else {
                    Log.Write(MethodBase.GetCurrentMethod(), "プロトコル以外のエラー", account, msg.Path);
                    Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                    // For errors that are neither network nor protocol errors, the saved message
                    // uses ErrorReason parsed from the exception.
                    errMessage = string.Format(Resources.errMessDeleteFolderFailedWithCode, res.ErrorReason);
                    ret = ProcEnd.Retry;
                }
                if (ret == ProcEnd.Retry) {
                    // A job whose RetryCounter has reached 2 gives up. It reports the error,
                    // recreates the folder, clears its entry and ends.
                    if (msg.RetryCounter >= 2) {
                        ErrorData.SendError(errMessage, msg.Path);
                        Log.Write(MethodBase.GetCurrentMethod(), "リトライ最大回数超過", account, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultFail, errMessage, account.ID, DateTime.Now, msg.Path);
                        RecoveryOnError(account, msg.Path);
                        removeDeletedPath(msg.Path);
                        ret = ProcEnd.End;
                    }
                }

            } catch (Exception ex) {
                // Any non-web exception ends the job without retrying, after reporting, recovery
                // and clearing the entry.
                Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultFail, Utils.GetMessageFromWebException(ex), account.ID, DateTime.Now, msg.Path);
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                ErrorData.SendError(Utils.GetMessageFromWebException(ex), msg.Path);
                RecoveryOnError(account, msg.Path);
                removeDeletedPath(msg.Path);
                ret = ProcEnd.End;
            }

            return ret;
        }

        /// <summary>
        /// Same steps as file deletion, except that 1 is passed where the file version passes 0L. A
        /// failed database update is only logged.
        /// </summary>
        public override ProcEnd ExecuteAfterProcess(Message msg) {
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            string relPath = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");
            if (relPath.StartsWith("/")) {
                relPath = relPath.TrimStart('/');
            }
            if (0 > DataHelper.UpdateDeleteFlgWithSvrUpdate(msg.Guid, msg.ClntObject.ID, relPath, 1, msg.ClntObject.Etag
                                                        , msg.ClntObject.Size, DateTime.Now)) {
                Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlgWithSvrUpdate)DB更新失敗", account, msg.Path);
            }

            FormUtils.SHChangeNotify(0x00001000, Path.GetDirectoryName(msg.Path));
            Log.WriteOperation(Resources.OperationTypeDeleteFolder, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path);
            removeDeletedPath(msg.Path);
            return ProcEnd.Complete;
        }

        /// <summary>
        /// Stores the job as an upload-direction DELETE keyed by the relative path with forward
        /// slashes.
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
        /// Nothing is rebuilt when the parent folder has been removed as well.
        /// </summary>
        private void RecoveryOnError(Account account, string targetPath) {
            if (Directory.Exists(Path.GetDirectoryName(targetPath))) {
                ReCreateDirectoryAndFile(account, targetPath);
            }
        }

        /// <summary>
        /// 削除フォルダーパスリストからパスを削除する
        /// </summary>
        /// <param name="messagePath"></param>
        private void removeDeletedPath(string messagePath) {
            // An absent path is skipped silently. A failure is logged only when the key was
            // present but TryRemove still fails, which happens if it disappears between the two
            // calls.
            string dummy;
            if (Static.Instance.DeletedFolders.ContainsKey(messagePath)
                && !Static.Instance.DeletedFolders.TryRemove(messagePath, out dummy)) {
                Log.Write(MethodInfo.GetCurrentMethod(), "(DeletedFolders)remove失敗", null, messagePath);
            }
        }

        /// <summary>
        /// 削除フォルダーパスリストに存在する親フォルダが存在するか確認
        /// </summary>
        /// <param name="messagePath"></param>
        /// <returns></returns>
        private bool checkDeletedPath(string messagePath) {
            try {
                // Both sides get a trailing backslash so that matches respect folder boundaries.
                // With entry C:\D\ab, the path C:\D\abc becomes "C:\D\abc\", which does not start
                // with "C:\D\ab\", so there is no match. With entry C:\D\abc, the path itself
                // matches, and so does any path beneath it.
                string f = messagePath + "\\";
                foreach (string p in Static.Instance.DeletedFolders.Keys) {
                    string pp = p + "\\";
                    if (f.StartsWith(pp)) {
                        return true;
                    }
                }
            } catch (Exception ex) {
                Log.Write(MethodInfo.GetCurrentMethod(), "削除イベントパス確認失敗", null, messagePath);
                Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                // If scanning the collection fails, the path is treated as not covered, which
                // leads the caller to query the server.
                return false;
            }
            return false;
        }

        /// <summary>
        /// リネームしたフォルダーとパス比較
        /// </summary>
        /// <param name="messagePath"></param>
        /// <returns></returns>
        private bool checkRenameSourcePath(string messagePath) {
            try {
                // Uses the same trailing-backslash prefix test as checkDeletedPath, checking
                // rename sources first and then executing renames.
                string f = messagePath + "\\";
                foreach (string p in Static.Instance.RenameSources.Keys) {
                    string pp = p + "\\";
                    if (f.StartsWith(pp)) {
                        return true;
                    }
                }

                foreach (string p in Static.Instance.ExecRenameSources.Keys) {
                    string pp = p + "\\";
                    if (f.StartsWith(pp)) {
                        return true;
                    }
                }
            } catch (Exception ex) {
                Log.Write(MethodInfo.GetCurrentMethod(), "移動元パス確認失敗", null, messagePath);
                Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                // Unlike checkDeletedPath, a failed check returns true, so the deletion is dropped
                // rather than sent to the server.
                return true;
            }
            return false;
        }
    }
}
