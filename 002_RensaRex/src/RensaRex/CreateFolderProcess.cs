/*
 * Uploads a newly created local folder to the server as a zero-length folder object.
 * ExecuteBeforeProcess checks the account and the local folder. It makes sure the parent folder is
 * registered in the client DB, queuing the parent for upload and asking for a retry if it is not,
 * and then inserts the folder's client record. OnProcess checks the client and server records and
 * sends a PutObjectRequest marked as a folder. It maps web errors to Complete, Retry or End, and
 * on a permanent failure it moves the folder aside through RecoveryOnError. ExecuteAfterProcess
 * writes the server state, clears the delete flag, queues a follow-up folder message when the
 * folder already has contents, and notifies the shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Dordetia.Common;
using Dordetia.DB;
using RensaRex.Properties;
using System.Net;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RensaRex
{
    /// <summary>
    /// ExecuteAfterProcess reads msg.Etag, msg.LastModified and msg.ExecuteDate, which OnProcess
    /// sets only on success or on an "already exists" style error, so it relies on OnProcess having
    /// completed for the same message.
    /// </summary>
    public class CreateFolderProcess : Process
    {
        public CreateFolderProcess()
        {
            // Marks this handler as an upload; SaveJobData likewise records JobDirection.Upload.
            ptype = ProcessType.Upload;
        }

        public override Process.ProcEnd ExecuteBeforeProcess(Message msg)
        {
            // 作成処理トレース情報削除
            if (Static.Instance.Creates.ContainsKey(msg.ObjectID))
            {
                // The trace entry for this object ID is dropped before any check, so it is gone on
                // every outcome of this method, including Err and Retry.
                Static.Instance.Creates.Remove(msg.ObjectID);
            }

            // Retry is only the starting value; each path below returns its own result.
            var ret = Process.ProcEnd.Retry;
            var account = DataHelper.GetAccountByGUID(msg.Guid);
            if (account == null)
            {
                // An unknown account fails at once, before the start operation is logged.
                return ProcEnd.Err;
            }

            // フォルダ作成開始ログ
            Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messStart, "", account.ID, DateTime.Now, msg.Path, "");

            // ローカルフォルダが存在するか確認
            if (!Directory.Exists(msg.Path))
            {
                // The folder is gone, so there is nothing to upload; End stops the message instead
                // of retrying it.
                Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Resources.errMessFolderNotExist, account.ID, DateTime.Now, msg.Path, "");
                return Process.ProcEnd.End;
            }
            // The key is the path relative to the account's root folder with forward slashes and a
            // trailing slash; e.g. if MakeRelativePath yields a\b, the key becomes a/b/.
            string key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");
            if (!key.EndsWith("/"))
            {
                key += "/";
            }

            // A missing or delete-flagged record means the folder must be registered now; a live
            // record decides the outcome in the else branch.
            var clntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            if (clntObject == null || clntObject.DelFlg == (int)FlgType.ON)
            {
                // The parent must be in the client DB first; Err or Retry from the parent check is
                // passed through, so this folder is tried again after its parent.
                ret = CheckAndCreateParentFolder(account.GUID, msg.Guid, msg.Path);
                if (ret != Process.ProcEnd.Complete)
                {
                    return ret;
                }

                // フォルダ作成
                DirectoryInfo di = null;
                // These defaults are replaced from DirectoryInfo before use; every early exit in
                // the try block returns before they are read.
                DateTime creationTime = DateTime.Now;
                DateTime lastWriteTime = DateTime.Now;
                DateTime lastAccessTime = DateTime.Now;

                string fileObjectId;

                try
                {
                    di = new DirectoryInfo(msg.Path);
                    // The folder can vanish between the earlier Directory.Exists check and this
                    // point; that case also ends the message.
                    if (!di.Exists)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(!di.Exists)", account, msg.Path);
                        ret = ProcEnd.End;
                        return ret;
                    }
                    creationTime = di.CreationTime;
                    lastWriteTime = di.LastWriteTime;
                    lastAccessTime = di.LastAccessTime;

                    fileObjectId = Utils.GetFileObjectID(msg.Path);
                    // An object ID of "0" is treated as not yet available, so the message is
                    // retried rather than failed.
                    if ("0".Equals(fileObjectId))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "fileObjectID = 0(リトライ)", account, msg.Path);
                        return Process.ProcEnd.Retry;
                    }
                }
                catch (Exception e)
                {
                    // Any failure while reading the folder's metadata is retried, not reported as
                    // an error.
                    Log.Write(MethodBase.GetCurrentMethod(), "DirectoryInfo取得失敗", account, msg.Path);
                    Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    return ProcEnd.Retry;
                }

                var parentPath = System.IO.Path.GetDirectoryName(msg.Path);
                // The parent's AutoFlg is copied onto the new folder's record.
                var pObj = DataHelper.GetVWObjectByPathUpper(account.GUID, parentPath);
                long pAutoFlg = pObj.AutoFlg;

                // A return value below 1 means no row was inserted, which is treated as a hard
                // error.
                if (InsertFolderData(msg.Path, key, creationTime, lastWriteTime, lastAccessTime, String.Empty, 0, pAutoFlg, fileObjectId, account.GUID) < 1)
                {
                    ret = Process.ProcEnd.Err;
                    return ret;
                }
            }
            else
            {
                // For a record that already exists and is not deleted, a DownloadFlg of ON lets
                // the upload go ahead; otherwise the folder is taken as already created locally
                // and the message ends.
                if (clntObject.DownloadFlg == (int)FlgType.ON)
                {
                    return Process.ProcEnd.Complete;
                }
                else
                {
                    ret = Process.ProcEnd.End;
                    Log.Write(MethodBase.GetCurrentMethod(), "ローカルDB作成済み:処理終了", account, msg.Path);
                    return ret;
                }
            }

            // Only a freshly inserted record reaches this point.
            return Process.ProcEnd.Complete;
        }

        /// <summary>
        /// Returns Complete when the immediate parent is in the client view and not flagged
        /// deleted. Otherwise it recurses upward, then queues the parent on the upload thread and
        /// returns Retry. For example, with R\a\b\c where a and b are unregistered, the call for c
        /// recurses for b, which finds R registered, queues a and returns; the call for c then
        /// queues b. Ancestors are therefore queued top-down.
        /// </summary>
        private Process.ProcEnd CheckAndCreateParentFolder(string accountGuid, string msgGuid, string path)
        {
            string parentPathUpper = System.IO.Path.GetDirectoryName(path);

            // 親フォルダがクライアントDBに存在チェック
            var clntObj = DataHelper.GetVWObjectByPathUpper(msgGuid, parentPathUpper);
            // ClntDelFlg ON is handled the same as a missing parent.
            if (clntObj == null || clntObj.ClntDelFlg == (int)FlgType.ON)
            {
                string parentPath = System.IO.Path.GetDirectoryName(path);
                bool exists = Directory.Exists(parentPath);

                if (!exists)
                {
                    // A parent missing on disk cannot be registered, so the child fails.
                    return ProcEnd.Err;
                }

                // The result is ignored: ancestors get queued first, and this level continues
                // whatever they returned.
                CheckAndCreateParentFolder(accountGuid, msgGuid, parentPathUpper);

                string fileObjectID = Utils.GetFileObjectID(parentPath);
                // Ancestors queued by the recursion stay queued even when this parent's ID is not
                // yet available.
                if ("0".Equals(fileObjectID))
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(リトライ)オブジェクトID取得失敗", path: path);
                    return Process.ProcEnd.Retry;
                }

                // 親フォルダのリトライを追加
                CreateMessage cMsg = new CreateMessage();
                cMsg.ObjectType = ObjectType.FOLDER;
                cMsg.Path = parentPath;
                cMsg.Guid = accountGuid;
                cMsg.Date = DateTime.Now;
                cMsg.ObjectID = fileObjectID;
                // The parent goes onto the upload queue, and the child returns Retry so that it
                // runs again after the parent.
                Static.Instance.Thread4Upload.AddEx(cMsg);

                return Process.ProcEnd.Retry;
            }
            else
            {
                return Process.ProcEnd.Complete;
            }
        }

        /// <summary>
        /// Maps the parent's presence on disk to a result: Retry if it exists, Err if not, and
        /// Retry if it cannot be inspected.
        /// </summary>
        private Process.ProcEnd JudgeResByParentFolder(string parentPathUpper)
        {
            try
            {
                // 親フォルダが存在するか確認
                DirectoryInfo pDi = new DirectoryInfo(parentPathUpper);
                if (pDi.Exists)
                {
                    return Process.ProcEnd.Retry;
                }
                else
                {
                    return Process.ProcEnd.Err;
                }
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(DirectoryInfo)失敗", path: parentPathUpper);
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                return Process.ProcEnd.Retry;
            }
        }

        /// <summary>
        /// Checks the metadata first, with every check failure returning End, then uploads the
        /// folder object inside a loop that allows one immediate resend after a certificate error.
        /// </summary>
        public async override Task<Process.ProcEnd> OnProcess(Message msg)
        {
            Process.ProcEnd ret = Process.ProcEnd.Err;
            var start = DateTime.Now;

            MethodBase method = MethodBase.GetCurrentMethod();

            Account account = DataHelper.GetAccountByGUID(msg.Guid);

            // フラグ・存在状態の確認
            Log.WriteDebug(method, "メタデータ状態の確認を行います。");
            ClntObject clntObj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            SvrObject svrObj = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
            // Either record missing is reported to the user as an already-deleted folder.
            if (clntObj == null || svrObj == null)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj == null):" + (clntObj == null), account, msg.Path);
                Log.Write(MethodBase.GetCurrentMethod(), "(svrobj == null):" + (svrObj == null), account, msg.Path);

                Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessFileAlreadyDeleted, msg.Path);
                return Process.ProcEnd.End;
            }
            // Any DelFlg value other than OFF counts as deleted.
            if (clntObj.DelFlg != (int)FlgType.OFF)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.DelFlg != (int)FlgType.OFF)", account, msg.Path);

                Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessFileAlreadyDeleted, msg.Path);
                return Process.ProcEnd.End;
            }
            // 一時ファイルの場合は処理終了
            if (Utils.IsTempFileName(msg.Path))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(Utils.IsTempFileName(msg.Path)", account, msg.Path);
                return Process.ProcEnd.End;
            }

            // フォルダが存在するか確認
            if (!Directory.Exists(msg.Path))
            {
                // The folder vanished locally, so its client record is flagged deleted before the
                // message ends.
                Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Resources.errMessFolderNotExist, account.ID, DateTime.Now, msg.Path, "");
                DataHelper.UpdateDeleteFlg(account, clntObj.ID);
                return Process.ProcEnd.End;
            }

            // キーがあふれている場合は処理終了
            string key = clntObj.Key;
            // Keys over 255 characters are rejected and reported to the user; e.g. a 256-character
            // key ends here with errMessTooLongKey.
            if(key.Length > 255)
            {
                Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Resources.errMessTooLongKey, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessTooLongKey, msg.Path);
                return Process.ProcEnd.End;
            }

            // Allows exactly one immediate resend after a certificate-related WebException.
            bool retry_flag = false;
            while (true)
            {
                string key1, key2;
                Utils.SplitPath(key, out key1, out key2);
                if (key1.StartsWith("/"))
                {
                    key1 = key1.TrimStart('/');
                }
                key1 += "/";

                try
                {
                    // CreateFolder
                    PutObjectRequest req = new PutObjectRequest(account.IsOtgCollaborate, account.BucketName, key, account.GUID);
                    // A folder is sent as a body-less object whose type header marks it as a
                    // folder.
                    req.XDordetiaObjectType = DordetiaObjectType.FOLDER;
                    req.ContentLength = 0;

                    await req.OnExecuteAsync();

                    // OnExecuteAsync stores a connection failure instead of throwing it; it is
                    // rethrown here so the catch blocks below can classify it.
                    if (req.ExceptionConnected != null)
                    {
                        throw req.ExceptionConnected;
                    }
                    else
                    {
                        PutObjectResponse res = (PutObjectResponse)req.GetResponse();
                        res.Close();

                        // An empty Etag and current timestamps are what ExecuteAfterProcess writes
                        // to the server record.
                        msg.Etag = "";
                        msg.LastModified = DateTime.Now;
                        msg.ExecuteDate = DateTime.Now;

                        ret = ProcEnd.Complete;
                    }
                } catch (WebException we)
                {
                    // The message is checked for the Japanese word for "certificate". If the
                    // reloaded account has both a certificate password and a certificate file, the
                    // loop sends the request once more; a second such error falls through to
                    // normal handling.
                    if (we.Message.Contains("証明書") && !retry_flag)
                    {
                        var account_tmp = DataHelper.GetAccountByGUID(msg.Guid);
                        if (account_tmp != null && !string.IsNullOrEmpty(account_tmp.CertificationPassword) && !string.IsNullOrEmpty(account_tmp.CertificationFile))
                        {
                            retry_flag = true;
                            continue;
                        }
                    }
                    var errMess = "";
                    // res is null when no HTTP response was received, for example on a connection
                    // failure.
                    var res = we.Response as HttpWebResponse;
                    PutObjectResponse webRes = new PutObjectResponse(we);

                    string requestId;
                    if (res != null)
                    {
                        requestId = res.Headers["x-dordetia-request-id"];
                        res.Close();
                    }
                    else
                    {
                        requestId = string.Empty;
                    }

                    // NetworkError and RetryError both start as Retry with the network error text.
                    WebExceptionType weType = Utils.CheckErrorTypeAndRetry(we);
                    if (weType == WebExceptionType.NetworkError || weType == WebExceptionType.RetryError)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), weType == WebExceptionType.NetworkError ? "NetworkError" : "RetryError", account, msg.Path);

                        errMess = Resources.errMessNetworkError;
                        ret = Process.ProcEnd.Retry;
                    }

                    // A RetryError whose status is ProtocolError still falls into the next branch,
                    // which may replace ret based on the status code and error code.
                    if (weType == WebExceptionType.NetworkError)
                    {
                        errMess = Resources.errMessNetworkError;
                        ret = Process.ProcEnd.Retry;
                    }
                    else if (we.Status == System.Net.WebExceptionStatus.ProtocolError) // レスポンスあり
                    {
                        // A lock under 403, an ObjectAlreadyExists error or a 412 means the folder
                        // is already on the server, so the upload counts as done.
                        if (((res.StatusCode == HttpStatusCode.Forbidden) && webRes.ErrorCode.Equals(ErrorCode.ObjectLocked.ToString())) ||
                            (webRes.ErrorCode.Equals(ErrorCode.ObjectAlreadyExists.ToString()) || res.StatusCode == HttpStatusCode.PreconditionFailed))
                        {
                            msg.Etag = "";
                            msg.LastModified = DateTime.Now;
                            msg.ExecuteDate = DateTime.Now;

                            ret = Process.ProcEnd.Complete;
                        }
                        else
                        {
                            // A 403 with AccessDenied is permanent: the user is told, the folder
                            // is moved aside and the message ends.
                            if ((res.StatusCode == HttpStatusCode.Forbidden) && webRes.ErrorCode.Equals(ErrorCode.AccessDenied.ToString()))
                            {
                                ErrorData.SendError(Resources.errMessAccessDenied, msg.Path);

                                Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Resources.errMessAccessDenied, account.ID, DateTime.Now, msg.Path, "");

                                RecoveryOnError(account, msg.Path);

                                ret = ProcEnd.End;
                            }
                            else
                            {
                                // Every other server error also ends the message with recovery,
                                // but SignatureDoesNotMatch and PasswordExpired are only logged
                                // and not sent to ErrorData.
                                if(!webRes.ErrorCode.Equals(ErrorCode.SignatureDoesNotMatch.ToString()))
                                {
                                    if(!webRes.ErrorCode.Equals(ErrorCode.PasswordExpired.ToString()))
                                    {
                                        ErrorData.SendError(Utils.GetMessageFromWebException(we), msg.Path);
                                    }
                                }
                                Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Utils.GetMessageFromWebException(we), account.ID, DateTime.Now, msg.Path, "");

                                RecoveryOnError(account, msg.Path);

                                ret = ProcEnd.End;
                            }
                        }
                    }
                    else
                    {
                        // Non-protocol failures, such as timeouts without a response, are retried.
                        errMess = Utils.GetMessageFromWebException(we);
                        ret = Process.ProcEnd.Retry;
                    }

                    // A retry on the third or later attempt becomes a final failure; e.g.
                    // RetryCounter 1 returns Retry, while 2 reports the error, recovers and
                    // returns End.
                    if (ret == Process.ProcEnd.Retry && msg.RetryCounter >= 2)
                    {
                        ErrorData.SendError(errMess, msg.Path);
                        Log.Write(MethodBase.GetCurrentMethod(), "リトライ最大回数超過", account, msg.Path);

                        Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, errMess, account.ID, DateTime.Now, msg.Path, "");

                        RecoveryOnError(account, msg.Path);

                        ret = ProcEnd.End;
                    }

                    return ret;
                }
                catch (Exception e)
                {
                    // Any non-web exception is final, with no retry.
                    Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Utils.GetMessageFromWebException(e), account.ID, DateTime.Now, msg.Path, "");
                    ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);

                    RecoveryOnError(account, msg.Path);

                    ret = ProcEnd.End;

                    return ret;
                }
                // Reached only after a successful upload; the error paths return, and the
                // certificate path continues the loop.
                break;
            }
            return ret;
        }

        /// <summary>
        /// サーバー更新・処理状態解除を行います。
        /// </summary>
        public override Process.ProcEnd ExecuteAfterProcess(Message msg)
        {
            // Unlike ExecuteBeforeProcess, the key here also has any leading slash removed before
            // the trailing slash is added.
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            Utils.CreateDesktopIniFile(msg.Path, DordetiaObjectType.FOLDER, account);
            string key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");
            if (key.StartsWith("/"))
            {
                key = key.TrimStart('/');
            }
            if (!key.EndsWith("/"))
            {
                key += "/";
            }

            // Both values are passed unchanged to UpdateSvrFromWebPart.
            long uploadFlg = 1;
            long deleteFlg = 1;

            try
            {
                // フォルダアクセス日
                DirectoryInfo di = new DirectoryInfo(msg.Path);
                DateTime folderAccessTime = di.LastAccessTime;
                // The folder's top-level entries are read before the DB updates so that they can
                // decide on the follow-up message below.
                FileSystemInfo[] fsis = di.GetFileSystemInfos("*", SearchOption.TopDirectoryOnly);

                bool updateFlg, deleteFlag;

                // A negative return marks failure; it is logged, but processing continues so the
                // delete flag and follow-up queue are still handled.
                updateFlg = DataHelper.UpdateSvrFromWebPart(msg.ClntObject.ID, key, (long)DordetiaObjectType.FOLDER, msg.LastModified, msg.Etag, null, uploadFlg, (long)deleteFlg, folderAccessTime, msg.ExecuteDate, msg.Guid) < 0;
                if (updateFlg == true)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(UpdateSvrFromWebPart)DB更新失敗", account, msg.Path);
                }

                deleteFlag = DataHelper.UpdateDeleteFlg(account, msg.ClntObject.ID, (long)FlgType.OFF) < 0;
                if (deleteFlag == true)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(UpdateDeleteFlg)DB更新失敗", account, msg.Path);
                }

                // At least two entries are needed; e.g. one file gives no follow-up, while two do,
                // unless this path is already in the account's watch list.
                if (fsis.Length > 1)
                {
                    if (!Static.Instance.Thread4FEWatchs[msg.Guid].Contains(msg.Path))
                    {
                        Message outMsg = new Message();
                        outMsg.Guid = msg.Guid;
                        outMsg.Path = msg.Path;
                        outMsg.Date = DateTime.Now;
                        outMsg.ObjectType = ObjectType.FOLDER;
                        Static.Instance.Thread4FEMng.Add(outMsg);
                    }
                }

                // A failure of either DB update turns the result into End, after the follow-up
                // message has been queued.
                if (updateFlg || deleteFlag)
                {
                    Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
                    return ProcEnd.End;
                }
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "サーバー更新・処理状態解除失敗", account, msg.Path);
                Log.WriteException(MethodBase.GetCurrentMethod(), e);

                Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");

                // On an exception the record's processing flag is turned OFF so that it is not
                // left marked as in progress.
                bool updateFlg = DataHelper.UpdateProc(account.GUID, msg.ClntObject.ID, (long)FlgType.OFF) < 0;
                if (updateFlg == true)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(Exception)処理中フラグOFF失敗", account, msg.Path);
                }

                return Process.ProcEnd.End;
            } finally {
                // Runs on every exit, including errors, passing the folder and its parent to
                // FormUtils.SHChangeNotify.
                FormUtils.SHChangeNotify(0x00002000, msg.Path);
                FormUtils.SHChangeNotify(0x00001000, System.IO.Path.GetDirectoryName(msg.Path));
            }

            // Success is logged only when both DB updates succeeded and no exception occurred.
            Log.WriteOperation(Resources.OperationTypeCreateFolder, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path, "");
            return Process.ProcEnd.Complete;
        }
        
        /// <summary>
        /// Walks up the ancestors of msg.Path until a server object of type CABINET is found. If
        /// one is found, it sends a HEAD request for that cabinet's key and returns true when a
        /// response arrives. A missing cabinet, a failed request or any exception, including one
        /// from the walk itself, yields false.
        /// </summary>
        private async Task<bool> CheckCabinetExists(Message msg, Account account)
        {
            try
            {
                bool createFlag = false;
                string parent = msg.Path;
                do
                {
                    parent = System.IO.Path.GetDirectoryName(parent);
                    SvrObject svr = DataHelper.GetSvrObjectByPathUpper(msg.Guid, parent);
                    if (svr != null && svr.Type == (int)DordetiaObjectType.CABINET)
                    {
                        createFlag = true;
                    }
                } while (parent.IndexOf("\\") >= 0 && !createFlag);
                if (createFlag)
                {
                    bool retry_flag = false;
                    while (true)
                    {
                        try
                        {
                            // The cabinet's path becomes a relative key with a trailing slash.
                            parent = Utils.MakeRelativePath(account.DordetiaFolder, parent) + '/';
                            HeadObjectRequest req = new HeadObjectRequest(account.IsOtgCollaborate, account.BucketName, parent, account.GUID);
                            await req.OnExecuteAsync();

                            if (req.ExceptionConnected != null)
                            {
                                throw req.ExceptionConnected;
                            }
                            else
                            {
                                PutObjectResponse res = (PutObjectResponse)req.GetResponse();
                                return true;
                            }
                        }
                        catch (WebException we)
                        {
                            // As in OnProcess, a certificate error gets one resend if the reloaded
                            // account has certificate data; otherwise the result is false.
                            if (we.Message.Contains("証明書") && !retry_flag)
                            {
                                account = DataHelper.GetAccountByGUID(msg.Guid);
                                if (account != null && account.CertificationPassword != null && account.CertificationFile != null)
                                {
                                    retry_flag = true;
                                    continue;
                                }
                            }
                            return false;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Records a CREATE upload job whose key is the relative path with forward slashes; no
        /// trailing slash is added here, unlike the keys built in the other methods.
        /// </summary>
        protected override void SaveJobData(Message msg, JobData jobdata)
        {
            jobdata.Type = (int)JobDataType.CREATE;
            jobdata.Path = msg.Path;

            var account = DataHelper.GetAccountByGUID(msg.Guid);
            jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");
            jobdata.OptionalData = "";
            jobdata.Direction = (int)JobDirection.Upload;
        }

        /// <summary>
        /// The client records are touched only when the folder was actually moved to the escape
        /// folder. Then every record under the folder's key is flagged deleted; if no record exists
        /// for the path, nothing is updated.
        /// </summary>
        private void RecoveryOnError(Account account, string targetPath)
        {
            if (Process.MoveFolderToEscapeFolder(account, targetPath))
            {
                var clntObj = DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
                if (clntObj != null)
                {
                    DataHelper.UpdateDeleteFlgForFolder(account, clntObj.Key);
                }
            }
        }
    }
}
