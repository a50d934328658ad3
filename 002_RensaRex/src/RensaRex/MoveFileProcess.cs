/*
 * Handles one file move or rename for synchronization in three phases. ExecuteBeforeProcess checks
 * the local database records and the file on disk, then rewrites the client record to the
 * destination path. OnProcess sends a server-side rename request and sorts web errors into retry,
 * stop or recovery. ExecuteAfterProcess marks the source record deleted, updates the destination's
 * server fields and clears the shared rename tables. The phases share the operationType field and
 * the Static.Instance tables; OnProcess writes msg.ExecuteDate, which the after phase stores in
 * the database. The two recovery methods roll local state back when the server rename fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Threading.Tasks;
using Dordetia.Common;
using Dordetia.DB;
using RensaRex.Properties;
using Newtonsoft.Json;
using System.Reflection;
using System.Drawing;
using System.Diagnostics;

namespace RensaRex
{
    /// <summary>
    /// A move or rename job for a MoveMessage; every phase casts the message to MoveMessage, so
    /// another message type throws InvalidCastException.
    /// </summary>
    public class MoveFileProcess : Process
    {
        /// <summary>
        /// Shell change-notification event code, sent for the destination path in the finally block
        /// of ExecuteAfterProcess.
        /// </summary>
        private const uint SHCNE_UPDATEITEM = 0x00002000;
        /// <summary>
        /// Label passed to every Log.WriteOperation call. ExecuteBeforeProcess and OnProcess set
        /// it, but ExecuteAfterProcess and the recovery methods do not, so those log whatever an
        /// earlier call on this instance left, or the empty string.
        /// </summary>
        private string operationType = "";
        public MoveFileProcess()
        {
            // Sets the base-class process type to Upload for this job.
            this.ptype = Process.ProcessType.Upload;
        }
        #region 同期処理
        /// <summary>
        /// 同期処理のためのアップロード処理前に実行される処理（２００行以内）
        /// </summary>
        /// <param name="msg">Messageの継承クラスのインスタンス</param>
        /// <returns>処理結果</returns>
        public override ProcEnd ExecuteBeforeProcess(Message msg)
        {
            // Destination and source are each split into a directory and a file name; the later
            // checks compare these parts, not the full paths.
            var distPath = ((MoveMessage)msg).DistinationPath;
            var distDirectoryName = Path.GetDirectoryName(distPath);
            var distFileName = Path.GetFileName(distPath);

            var sourcePath = ((MoveMessage)msg).SourcePath;
            var sourceDirectoryName = Path.GetDirectoryName(sourcePath);
            var sourceFileName = Path.GetFileName(sourcePath);

            if (distDirectoryName.ToLower() == sourceDirectoryName.ToLower())
            {
                //移動元、移動先で場所が同じなので名前が変更されている可能性がある！
                operationType = Resources.OperationTypeRenameFile;
            }
            else
            {
                //移動元、移動先で場所が違うので名前が変更されていない！
                operationType = Resources.OperationTypeMoveFile;
            }

            // Without an account nothing can be logged, because every operation log entry needs
            // account.ID, so the method returns Err before writing the start entry.
            Account account = DataHelper.GetAccountByGUID(msg.Guid);

            if (account == null)
            {
                return ProcEnd.Err;
            }

            // Start entry; this and every later entry pass the destination before the source.
            Log.WriteOperation(operationType, Properties.Resources.messStart, "",
                account.ID, DateTime.Now, distPath, sourcePath);

            //移動元の名称でDBを検索
            ClntObject distClntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, sourcePath);
            // Both the client and the server records are looked up by the source path, so they
            // describe the object as it was before the move. The database must know it on both
            // sides before anything can be rewritten.
            SvrObject distSvrObject = DataHelper.GetSvrObjectByPathUpper(msg.Guid, sourcePath);

            if (distClntObject == null || distSvrObject == null)
            {
                //サーバでの処理に渡さない移動元のパスをエラーとして通知
                //「移動」の対象であるファイルが「移動先」にありませんでした。\nフォルダの同期を実施して、ファイル一覧を更新し、再度実行してください。
                Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, 
                    account.ID, DateTime.Now, distPath, sourcePath);

                return ProcEnd.Err;
            }

            // The client record already carries the destination path, so the database reflects the
            // move and success is logged with no change.
            if (distClntObject.Path == distPath)
            {
                Log.WriteOperation(operationType, Properties.Resources.messResultSuccess, "",
                account.ID, DateTime.Now, distPath, sourcePath);

                return ProcEnd.End;
            }

            // PermissionFlgチェック　2重処理防止
            if (distClntObject.ProcFlg != (int)FlgType.OFF)
            {
                // A non-OFF ProcFlg means the record is busy with other work. The first attempt
                // asks for a retry; any later attempt (RetryCounter 1 or more) returns Complete
                // instead of retrying again.
                if (msg.RetryCounter > 0)
                {
                    return ProcEnd.Complete;
                }
                return ProcEnd.Retry;
            }

            FileInfo fi;
            DateTime creationTime;
            DateTime lastWriteTime;
            DateTime lastAccessTime;
            string objectId;

            // The destination's timestamps are captured here and later passed to RenameFileData.
            // FileInfo on a missing file does not throw; it reports default time values instead,
            // so the Exists checks below decide.
            try
            {
                fi = new FileInfo(distPath);
                creationTime = fi.CreationTime;
                lastWriteTime = fi.LastWriteTime;
                lastAccessTime = fi.LastAccessTime;
                objectId = Utils.GetFileObjectID(distPath);
                // An object id of "0" means no id could be read. A missing file ends the job with
                // a failure entry; a present file is retried until an id is readable.
                if("0".Equals(objectId))
                {
                    if(!fi.Exists)
                    {
                        Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist,
                            account.ID, DateTime.Now, distPath, sourcePath);
                        return ProcEnd.End;
                    }
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "objectID = 0(リトライ)", account, distPath);
                    return ProcEnd.Retry;
                }
            }
            catch (Exception e)
            {
                // Any exception while reading the file info or the object id is treated as
                // temporary and retried.
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "FileInfo取得失敗", account, distPath);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                return ProcEnd.Retry;
            }

            // FileInfoが取れるか
            if (!fi.Exists)
            {
                // 移動に失敗した場合はDBに変更を加えないので
                // DBからの削除は行われない
                Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist,
                    account.ID, DateTime.Now, distPath, sourcePath);
                // An id was read but the file is gone. End is returned before any database write,
                // so the source record stays as it was.
                return ProcEnd.End;
            }

            // 完了済を除外するように
            if (Static.Instance.Creates.ContainsKey(objectId))
            {
                // Drops any entry for the same object id from the shared Creates dictionary so
                // that it is no longer tracked there.
                Static.Instance.Creates.Remove(objectId);
            }

            // 名称変更（拡張子のみはアンマッチがあるため、同じパターンでも除外しない）
            if (distDirectoryName.ToLower() == sourceDirectoryName.ToLower()
                && distFileName != sourceFileName
                && distFileName.ToLower() == sourceFileName.ToLower())
            {
                // Case-only rename in the same directory, e.g. Report.txt to report.TXT. Complete
                // is returned without rewriting the record, and ExecuteAfterProcess then only
                // releases a lock for this case. A change like a.txt to b.txt falls through to the
                // full rename.
                return ProcEnd.Complete;
            }

            // 格納フォルダ情報
            ClntObject parentFolderObj = DataHelper.GetClntObjectByPathUpper(msg.Guid, distDirectoryName);
            // Server-style key of the destination relative to the account's sync folder, with
            // backslashes turned into '/'. It is stored by RenameFileData.
            string relativePath = Utils.MakeRelativePath(account.DordetiaFolder, distPath).Replace("\\", "/");
            string relativeFolderPath = "";
            string newFilename = "";
            Utils.SplitPath(relativePath, out relativeFolderPath, out newFilename);
            // Auto-sync flag given to the renamed record; it stays 0 only if no branch below sets
            // it.
            int parentAutoFlg = 0;

            // 親フォルダが登録済み
            if (parentFolderObj != null && parentFolderObj.DelFlg == (int)FlgType.OFF)
            {
                // 移動先の自動同期フラグを設定
                parentAutoFlg = parentFolderObj.AutoFlg;
            }
            else
            {
                // The destination folder has no live client record. If the folder exists on disk,
                // the result is Retry, waiting for it to be registered; if it does not, the result
                // is Err. On Retry, a folder create message may be queued once the message is over
                // a minute old.
                ProcEnd ret = JudgeResByParentFolder(distDirectoryName);
                if (ret == ProcEnd.Retry)
                {
                    // メッセージ発生から１分が経過している場合は、再度CreateMessageを投げる（まれにその前段階処理ですったもんだしてて生成できない場合への対処）
                    ForceCreateParentCreateMessage(msg, account, distDirectoryName);
                }
                return ret;
            }

            // 自動同期フラグは元フォルダの情報を引き継ぐ
            if (distDirectoryName.ToLower() == sourceDirectoryName.ToLower() )
            {
                // A rename inside one folder keeps the file's own auto flag rather than taking the
                // parent folder's.
                parentAutoFlg = distClntObject.AutoFlg;
            }

            // Moves the client record to the destination. It stores the captured timestamps, the
            // Etag of the source's server record, the size (0 when unknown), the auto flag and the
            // object id. Any result below 1 is treated as failure.
            long ret4DB = DataHelper.RenameFileData(sourcePath, distPath, relativePath, creationTime,
                                lastWriteTime, lastAccessTime, distSvrObject.Etag,
                                distClntObject.Size == null ? 0 : distClntObject.Size.Value, parentAutoFlg, objectId, msg.Guid);
            if (ret4DB < 1)
            {
                // エラー処理
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "RenameFileData:objectId=" + ret4DB, account, distPath);
                // A failed database rename is reported to the user as a system error and ends with
                // Err.
                ErrorData.SendError(Properties.Resources.errMessSystemError,
                    distPath);
                Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessSystemError,
                    account.ID, DateTime.Now, distPath, sourcePath);
                return ProcEnd.Err;
            }
            // Complete means the database now holds the destination path and the server rename can
            // run.
            return ProcEnd.Complete;
        }
        /// <summary>
        /// Permission失敗でここに来た時の戻り値判定処理
        /// 移動先の親フォルダの存在チェック、リトライ可否を返す
        /// 親フォルダが存在しない場合はエラー、存在する場合はリトライ
        /// </summary>
        /// <param name="parentPathUpper">移動先フォルダのパス</param>
        /// <returns>処理結果</returns>
        private ProcEnd JudgeResByParentFolder(string parentPathUpper)
        {
            // DirectoryInfo.Exists returns false for a missing folder instead of throwing. Only
            // unexpected exceptions reach the catch, and those are retried.
            try
            {
                if(new DirectoryInfo(parentPathUpper).Exists==true)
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
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(DirectoryInfo)失敗", null, parentPathUpper);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                return ProcEnd.Retry;
            }
        }
        /// <summary>
        /// Permissionがまだである場合にCreateMessageを分割しないで１つ作る
        /// 実際のところなぜこういう事態になるのかは不明
        /// </summary>
        /// <param name="msg">メッセージ</param>
        /// <param name="account">アカウントオブジェクト</param>
        /// <param name="parentPath">親パス</param>
        private void ForceCreateParentCreateMessage(Message msg, Account account, string parentPath)
        {
            // 前段が詰まっていて、移動処理では無視し、後段が動いていた
            // 	※ 1分間経過しても終わらない場合は
            if (msg.Date.AddMinutes(1) < DateTime.Now)
            {
                // Acts only once the message is more than a minute old. For a message dated
                // 10:00:00, a retry at 10:00:30 does nothing and one at 10:01:05 queues a folder
                // CreateMessage dated now.
                CreateMessage crmsg = new CreateMessage();
                crmsg.ObjectType = ObjectType.FOLDER;
                crmsg.Path = parentPath;
                crmsg.Guid = account.GUID;
                crmsg.Date = DateTime.Now;

                //親フォルダのobjectIDを取得する。
                string objectId = Utils.GetFileObjectID(parentPath);
                // Without a readable folder object id, nothing is queued; a later retry of the
                // move message tries again.
                if ("0".Equals(objectId))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "objectID = 0(リトライ)", account, parentPath);
                    return;
                }
                crmsg.ObjectID = objectId;

                // The create message goes onto the shared upload queue, separate from this move.
                Static.Instance.Thread4Upload.Add(crmsg);
            }
        }
        #endregion
        /// <summary>
        /// おなじみのOnProcess
        /// </summary>
        /// <returns></returns>
        public override async Task<ProcEnd> OnProcess(Message msg)
        {
            // Starts as Err. It is returned only after the web-error handler breaks out of the
            // loop or the outer catch runs; every success path returns directly.
            ProcEnd pe = ProcEnd.Err;
            var distPath = ((MoveMessage)msg).DistinationPath;
            var distDirectoryName = Path.GetDirectoryName(distPath);
            var distFileName = Path.GetFileName(distPath);

            var sourcePath = ((MoveMessage)msg).SourcePath;
            var sourceDirectoryName = Path.GetDirectoryName(sourcePath);
            var sourceFileName = Path.GetFileName(sourcePath);
            Account account = DataHelper.GetAccountByGUID(msg.Guid);  //アカウントのロード
            try
            {
                if (distDirectoryName.ToLower() == sourceDirectoryName.ToLower())
                {
                    //移動元、移動先で場所が同じなので名前が変更されている可能性がある！
                    operationType = Resources.OperationTypeRenameFile;
                }
                else
                {
                    //移動元、移動先で場所が違うので名前が変更されていない！
                    operationType = Resources.OperationTypeMoveFile;
                }

                // Exact, case-sensitive path equality means nothing moved, so success is logged
                // and the job ends.
                if (sourcePath == distPath)
                {
                    Log.WriteOperation(operationType, Properties.Resources.messResultSuccess, "",
                        account.ID, DateTime.Now, distPath, sourcePath);

                    return ProcEnd.End;
                }

                // The view row is looked up at the destination path; none means the destination is
                // not known to the database, so a missing-file error is shown and the job ends.
                VwObject distVwObject = DataHelper.GetVWObjectByPathUpper(msg.Guid, distPath);
                if (distVwObject == null)
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(distVwObject == null)", account, distPath);
                    ErrorData.SendError(Properties.Resources.errMessFileNotExist, distPath);
                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, 
                        account.ID, DateTime.Now, distPath, sourcePath);
                    return ProcEnd.End;
                }

                // Server keys for both paths, relative to the sync folder with '/' separators.
                // sourceKey is sent as the object to rename, and distKey becomes the rename
                // target.
                string sourceKey = Utils.MakeRelativePath(account.DordetiaFolder, sourcePath).Replace("\\", "/");
                if (sourceKey.EndsWith("/"))
                {
                    sourceKey.TrimEnd(new char[] { '/' });
                }
                string distKey = Utils.MakeRelativePath(account.DordetiaFolder, distPath).Replace("\\", "/");
                if (distKey.EndsWith("/"))
                {
                    distKey.TrimEnd(new char[] { '/' });
                }

                long size;
                // The server-side size (0 when unknown) is used only to choose the request
                // timeout.
                if (distVwObject.SvrSize.HasValue)
                {
                    size = distVwObject.SvrSize.Value;
                }
                else
                {
                    size = 0;
                }

                //コレが動くってことは、ClntDelFlgは見えない状態ではない

                if (distVwObject.ClntDelFlg != (int)FlgType.OFF)
                {
                    // A destination record flagged as deleted on the client side is handled like a
                    // missing file.
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(distVwObject.ClntDelFlg != (int)FlgType.OFF)", account, distPath);
                    ErrorData.SendError(Properties.Resources.errMessFileNotExist, distPath);
                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, 
                        account.ID, DateTime.Now, distPath, sourcePath);
                    return ProcEnd.End;
                }

                string distEtag = string.Empty;
                // Lets a certificate failure rerun the loop exactly once; a second certificate
                // failure falls through to the normal error handling.
                bool retry_flag = false;      // 証明書違いエラー時リトライフラグ

                // The normal path returns from inside the loop. The WebException handler either
                // continues once for a certificate error or breaks with pe set.
                while (true)
                {
                    try
                    {
                        //文字列を分割して１つ１つエスケープした後にまた結合する
                        string[] distKeys = distKey.Split('/');
                        // Each path segment is URL-encoded on its own so that the '/' separators
                        // stay literal in the joined key.
                        for (int i = 0; i < distKeys.Length; i++)
                        {
                            distKeys[i] = WebConst.URLEncode(distKeys[i]);
                        }
                        string join = string.Join("/", distKeys);
                        if (join.EndsWith("/"))
                        {
                            join.TrimEnd(new char[] { '/' });
                        }

                        //サーバ上の移動先にすでにオブジェクトが存在しているかを
                        //移動元ファイルのEtagと比較することで判定する
                        SvrObject sourceSvrObject = DataHelper.GetSvrObjectByPathUpper(msg.Guid, sourcePath);
                        // Equal keys mean the server object already has the target name, so no
                        // request is sent.
                        if (sourceKey == distKey)
                        {
                            return ProcEnd.Complete;
                        }

                        //こちらも１つ１つキーをエスケープした物を結合して再度作る
                        PostObjectRenameRequest req = new PostObjectRenameRequest(account.IsOtgCollaborate, account.BucketName, sourceKey, account.GUID);
                        // Rename target in the form "/" + encoded bucket + "/" + encoded key. The
                        // source key goes into the constructor unencoded.
                        req.XDordetiaRenameTo = "/" + WebConst.URLEncode(account.BucketName) + "/" + join;
                        // The timeout is scaled by file size through GetTimeoutFromSize, so large
                        // files get more time.
                        req.SetTimeOut(GetTimeoutFromSize(size));

                        // The request records connection failures instead of throwing them.
                        // Rethrowing sends a WebException to the handler below and any other
                        // exception to the outer catch.
                        await req.OnExecuteAsync();
                        if (req.ExceptionConnected != null)
                        {
                            throw req.ExceptionConnected;
                        }
                        //１つ１つキーをエスケープした物を結合して再度作る
                        var response = (PostObjectRenameResponse)req.GetResponse();
                        string requestId = response.RequestId;	//ここのクラスがCommonに無いので、とりあえずやめないで。
                        //試しにDateを引っ張り出してみる
                        msg.ExecuteDate = response.Date;
                        try
                        {
                            // A failure while closing the response is ignored; the rename has
                            // already succeeded.
                            response.Close();
                        }
                        catch (System.Exception e)
                        {

                        }
                        //移動後のファイル情報を取得(ファイルが移動できるということはEtag判定も通過するというロジック)
                        FileInfo mfi = new FileInfo(distPath);
                        try
                        {
                            // s3上の新しいファイルのetagを取得する
                            FileInfo fi = new FileInfo(distPath);
                            // Compares the local file's hash-based Etag with the source server
                            // record's Etag. If the file is non-empty and they differ, a change
                            // message is queued to upload it again. An empty file never triggers
                            // this.
                            long size2 = fi.Length;
                            distEtag = Utils.CreateEtag(Utils.CreateFileHash(distPath));
                            if (size2 > 0 && distEtag != sourceSvrObject.Etag)
                            {
                                // サーバ上にオブジェクトが存在しているとき
                                // 移動（≠コピー）後にローカルと内容が相違していたら
                                // （アップロード途中に取消された場合などに発生し得る）
                                // アップロードし直しを行う
                                ChangeMessage changemsg = new ChangeMessage();
                                changemsg.Path = distPath;
                                changemsg.ObjectID = Utils.GetFileObjectID(distPath);
                                changemsg.Guid = msg.Guid;
                                ClntObject clntObj = DataHelper.GetClntObjectByPathUpper(msg.Guid, distPath);
                                var objType = ObjectType.FILE;
                                if (clntObj != null)
                                {
                                    // The queued message takes its object type from the
                                    // destination client record's folder flag and defaults to FILE
                                    // when there is no record.
                                    objType = (ObjectType)clntObj.FolderFlg;
                                }
                                changemsg.ObjectType = objType;

                                Thread4FEMng.Enque4Upload(changemsg);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure here, including a missing source server record, is only
                            // logged; the rename itself still returns Complete.
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイル情報取得失敗(移動後のファイルにサイズが有り、ETAGが登録済みの物と違う場合に更新イベントを作成するスキップ)", null, distPath);
                            Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                        }
                        return ProcEnd.Complete;
                    }
                    catch (WebException e)
                    {
                        // Https通信エラー（証明書相違）の場合の対処
                        string errormes = "";
                        // A certificate error is detected by this word in the exception message.
                        // It is retried once, and only when the account has both a certificate
                        // file and a password set.
                        if (e.Message.Contains("証明書") && retry_flag == false)
                        {
                            Account acc = DataHelper.GetAccountByGUID(msg.Guid);
                            if (acc != null && !string.IsNullOrEmpty(acc.CertificationPassword) && !string.IsNullOrEmpty(acc.CertificationFile))
                            {
                                retry_flag = true;
                                continue;
                            }
                        }
                        // The error response, when present, is closed here. PutObjectResponse
                        // parses the error code used in the status checks below.
                        var res = e.Response as HttpWebResponse;
                        PutObjectResponse pores = new PutObjectResponse(e);
                        if (res != null)
                        {
                            string reqid = res.Headers["x-dordetia-request-id"];
                            res.Close();
                        }
                        else
                        {
                            string reqid = string.Empty;
                        }
                        // Network and retryable errors first set Retry with the network message;
                        // the response checks below may override this.
                        WebExceptionType webExType = Utils.CheckErrorTypeAndRetry(e);
                        if (webExType == WebExceptionType.NetworkError || webExType == WebExceptionType.RetryError)
                        {
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), webExType == WebExceptionType.NetworkError ? "NetworkError" : "RetryError", account, msg.Path);
                            errormes = RensaRex.Properties.Resources.errMessNetworkError;
                            pe = ProcEnd.Retry; //エラーダイアログを毎回出しても煩いし、一番使われるネットワークエラーのリトライフラグ
                        }
                        // Finer classification runs only when there is no response or the response
                        // counts as an error response; otherwise pe keeps the value set above, or
                        // its initial Err.
                        if (res == null || ErrorData.IsErrorResponse(res))
                        {
                            //◆ネットワークエラー（リトライ）
                            if (webExType == WebExceptionType.NetworkError)
                            {
                                errormes = RensaRex.Properties.Resources.errMessNetworkError;
                                pe = ProcEnd.Retry; //エラーダイアログを毎回出しても煩いし、一番使われるネットワークエラーのリトライフラグ
                            }
                            //プロトコルエラー
                            else if (e.Status == WebExceptionStatus.ProtocolError)
                            {
                                // A 404, or a 409 whose error code is DeleteReserved, means the
                                // server object is gone. The not-found recovery marks the local
                                // records deleted instead of restoring the source.
                                if (
                                    //404 NOT FOUND
                                    res.StatusCode == HttpStatusCode.NotFound
                                    //409 Conflict DELETE RESERVEDの時だけ
                                    || (res.StatusCode == HttpStatusCode.Conflict
                                        && pores.ErrorCode.Equals(ErrorReason.DeleteReserved.ToString()))
                                    )
                                {
                                    //参照先ロックオブジェクトなし（削除済み）
                                    ErrorData.SendError(Utils.GetMessageFromWebException(e),
                                        distPath);//移動先
                                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(e),
                                        account.ID, DateTime.Now, distPath, sourcePath);

                                    // 移動先にはファイルを生成しない
                                    RecoveryOnError4NotFound(account, distPath, sourcePath);

                                    // End means no retry; the records have already been rolled
                                    // back.
                                    pe = ProcEnd.End;
                                }
                                else if ((res.StatusCode == HttpStatusCode.Forbidden
                                            && pores.ErrorCode.Equals(ErrorCode.ObjectLocked.ToString()))
                                       || res.StatusCode == HttpStatusCode.PreconditionFailed
                                       )
                                {
                                    //ロック済
                                    ErrorData.SendError(Utils.GetMessageFromWebException(e),
                                        distPath);//移動先
                                    // The object is locked, either by a 403 with an ObjectLocked
                                    // code or by a 412. The error is shown and the local move is
                                    // undone by RecoveryOnError.
                                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(e),
                                        account.ID, DateTime.Now, distPath, sourcePath);

                                    RecoveryOnError(account, distPath, sourcePath);

                                    pe = ProcEnd.End;
                                }
                                else
                                {
                                    // A 403 with an AccessDenied code shows the access-denied
                                    // message, undoes the move and returns End at once.
                                    if (
                                           res.StatusCode == HttpStatusCode.Forbidden
                                        && pores.ErrorCode.Equals(ErrorCode.AccessDenied.ToString())
                                        )
                                    {
                                        //アクセス権なし
                                        ErrorData.SendError(Properties.Resources.errMessAccessDenied,
                                            distPath);//移動先
                                        Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessAccessDenied,
                                            account.ID, DateTime.Now, distPath, sourcePath);

                                        RecoveryOnError(account, distPath, sourcePath);

                                        return ProcEnd.End;
                                    }
                                    else if (
                                       pores.ErrorCode.Equals(ErrorCode.SignatureDoesNotMatch.ToString())||
                                       pores.ErrorCode.Equals(ErrorCode.PasswordExpired.ToString())
                                       )
                                    {
                                        //署名が合わない
                                        //署名の有効期限が切れています
                                        //現象が不明なこともありアラートを出すと煩わしいので、ダイアログ表示はしない
                                    }
                                    else
                                    {
                                        //それ以外のエラー
                                        ErrorData.SendError(Utils.GetMessageFromWebException(e),
                                            distPath);//移動先
                                    }
                                    //エラーはエラーで処理に停止をかけるが、エラーダイアログは気にして出さなくていいものもある。
                                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(e),
                                        account.ID, DateTime.Now, distPath, sourcePath);

                                    // Every other protocol error, including the signature and
                                    // expired-password codes that show no dialog, is still logged
                                    // and undone.
                                    RecoveryOnError(account, distPath, sourcePath);

                                    pe = ProcEnd.End;
                                }
                            }
                            else //プロトコル以外のエラー（不明なエラー）
                            {
                                // A non-protocol failure is unexplained, so it is retried with the
                                // exception's message.
                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "プロトコル以外のエラー(リトライ)", account, msg.Path);
                                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                                errormes = Utils.GetMessageFromWebException(e);
                                pe = ProcEnd.Retry; //不明なエラーの可能性ありので。
                            }
                        }
                        //リトライ回数判定
                        if (pe == ProcEnd.Retry)
                        {
                            // RetryCounter values 0 and 1 keep Retry; at 2 the error is shown, the
                            // move is undone and End is returned.
                            if (msg.RetryCounter >= 2)   //3回失敗したら諦める
                            {
                                ErrorData.SendError(errormes,
                                    distPath);//移動先
                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "リトライ最大回数超過", account, msg.Path);
                                Log.WriteOperation(operationType, Properties.Resources.messResultFail, errormes,
                                    account.ID, DateTime.Now, distPath, sourcePath);
                                RecoveryOnError(account, distPath, sourcePath);
                                pe = ProcEnd.End; //リトライしないでこの処理を終える
                            }
                        }
                        // Leaves the loop so that pe is returned.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception outside the WebException handler lands here. It is shown, the
                // local move is undone, and End is returned without a retry.
                Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(e),
                    account.ID, DateTime.Now, distPath, sourcePath);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);

                ErrorData.SendError(Utils.GetMessageFromWebException(e),
                    distPath);//移動先

                //VER6.3.0片方だけリネームされ他方はリネームされなかったので
                //移動先、移動元をサーバーの状態に戻すように修正
                RecoveryOnError(account, distPath, sourcePath);

                pe = ProcEnd.End;   //リトライしない方がよさげ、破壊更新される危険性あり
            }

            return pe;
        }
        #region 非同期処理
        /// <summary>
        /// 非同期処理のためのアップロード後に実行される処理（２００行以内）
        /// </summary>
        /// <param name="msg">Messageの継承クラスのインスタンス</param>
        /// <returns>処理結果</returns>
        public override ProcEnd ExecuteAfterProcess(Message msg)
        {
            // The account is loaded before the try, so its lookup is not covered by the catch
            // below.
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            var distPath = ((MoveMessage)msg).DistinationPath;
            var sourcePath = ((MoveMessage)msg).SourcePath;

            string relativePath = Utils.MakeRelativePath(account.DordetiaFolder, distPath).Replace("\\", "/");

            try
            {
                var distDirectoryName = Path.GetDirectoryName(distPath);
                var distFileName = Path.GetFileName(distPath);

                var sourceDirectoryName = Path.GetDirectoryName(sourcePath);
                var sourceFileName = Path.GetFileName(sourcePath);

                // Strips a leading '/' so the stored key starts with the first path segment.
                if (relativePath.StartsWith("/"))
                {
                    relativePath = relativePath.TrimStart(new char[] { '/' });
                }
                // Fixed values sent to the server-fields update: auto target ON, size 1, and
                // access time now unless the destination file exists.
                long autoTargetFlag = (int)FlgType.ON;
                long svrSize = 1;
                DateTime svrLastAccessTime = DateTime.Now;

                FileInfo fi = new FileInfo(distPath);
                if (fi.Exists)
                {
                    svrLastAccessTime = fi.LastAccessTime;
                }

                ClntObject clntObj = DataHelper.GetClntObjectByPathUpper(msg.Guid, distPath);

                // Case-only rename in one directory: the record was not rewritten before the
                // request, and a held lock is released.
                if (distDirectoryName.ToLower() == sourceDirectoryName.ToLower()
                    && distFileName != sourceFileName
                    && distFileName.ToLower() == sourceFileName.ToLower())
                {
                    //Ver4.01 Lock破棄
                    if (clntObj != null && clntObj.LockFlg != (int)FlgType.OFF)
                    {
                        DataHelper.UpdateLock(msg.Guid, clntObj.ID, DordetiaLockStatus.Unlocked);
                    }
                }
                else
                {
                    // Move or full rename: the source-path client record is looked up. If it
                    // exists, it is marked deleted after the optional download below.
                    ClntObject srcClntObj = DataHelper.GetClntObjectByPathUpper(msg.Guid, sourcePath);
                    if (srcClntObj != null)
                    {
                        //移動元フォルダが手動同期フォルダだった場合で、移動先が自動フォルダであった場合にDownloadを飛ばす。
                        if (srcClntObj.AutoFlg == (int)FlgType.OFF && clntObj.AutoFlg == (int)FlgType.ON)
                        {
                            // The source is a manual-sync item and the destination is auto-sync,
                            // so an AUTO download of the destination path is queued with its own
                            // temporary path.
                            DownloadMessage dlmsg = new DownloadMessage();
                            dlmsg.Guid = account.GUID;
                            dlmsg.Path = clntObj.Path; //移動先のフォルダのパス
                            dlmsg.DownloadType = DownloadType.AUTO;
                            dlmsg.TemporaryPath = Utils.CreateDownloadTemporaryPath(clntObj.Path); //移動先のフォルダをコピーしたテンポラリパス 
                            dlmsg.Date = DateTime.Now;
                            Static.Instance.Thread4Download.Add(dlmsg);
                        }
                        // 移動操作を行うと、最終更新日時を更新するのでアップロード完了を待つ必要なし
                        // 移動元の情報を更新・削除
                        if (0 > DataHelper.UpdateDeleteFlg(account, srcClntObj.ID))
                        {
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(UpdateDeleteFlg)DB更新失敗", account, sourcePath);
                        }
                    }
                }

                // 移動先の情報(オブジェクトID)を更新
                // Ver5.0 ExecuteDateをExecuteBeforeの時間になおす
                bool updateFailed = 0 > DataHelper.UpdateSvrFromWebPart4Rename(msg.Guid, clntObj.ID, distPath, relativePath, autoTargetFlag, svrSize, svrLastAccessTime, msg.ExecuteDate);
                // A negative result from the update is logged, and the job ends with a
                // system-error entry. The finally block still runs.
                if (updateFailed)
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(UpdateSvrFromWebPart4Rename)DB更新失敗", account, distPath);
                }
                if (updateFailed)
                {
                    Log.WriteOperation(operationType, Properties.Resources.messResultFail, Properties.Resources.errMessSystemError,
                        account.ID, DateTime.Now, distPath, sourcePath);
                    return ProcEnd.End;
                }
                // Asks the shell to refresh the destination folder.
                FormUtils.SHChangeNotify((uint)LowLevelFileAPI.HChangeNotifyEventID.SHCNE_UPDATEDIR, distDirectoryName);
            }
            catch (Exception e)
            {
                // On any exception, ProcFlg is switched OFF on both the destination and the source
                // records. Otherwise ExecuteBeforeProcess would keep treating them as busy.
                Log.WriteOperation(operationType, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(e),
                    account.ID, DateTime.Now, distPath, sourcePath);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                ErrorData.SendError(Utils.GetMessageFromWebException(e),
                    distPath);//移動先
                ClntObject clntObj = DataHelper.GetClntObjectByPathUpper(msg.Guid, distPath);
                if (clntObj != null)
                {
                    DataHelper.UpdateProc(account.GUID, clntObj.ID, (long)FlgType.OFF);
                }
                ClntObject clntObj2 = DataHelper.GetClntObjectByPathUpper(msg.Guid, sourcePath);
                if (clntObj2 != null)
                {
                    DataHelper.UpdateProc(account.GUID, clntObj2.ID, (long)FlgType.OFF);
                }
                return ProcEnd.End;
            }
            finally
            {
                //Ver5.0 移動処理の後始末
                FormUtils.SHChangeNotify(SHCNE_UPDATEITEM, distPath);
                // Runs on success, on the early End returns and after the catch, so the
                // rename-in-progress state is always cleared for this pair.
                Process.TurnOffRenameTableIsInProgress(distPath, sourcePath);
            }

            //Ver6.3.0 ロック対策で、rename()成功したのでテーブル情報を削除
            if (Static.Instance.RenameDistinations.ContainsKey(distPath))
            {
                // These shared rename-table entries are removed only on the success path. The
                // early returns above skip this step.
                Static.Instance.RenameDistinations.Remove(distPath);
            }
            if (Static.Instance.RenameSources.ContainsKey(sourcePath))
            {
                Static.Instance.RenameSources.Remove(sourcePath);
            }

            // The success entry is written only after all database updates have passed.
            Log.WriteOperation(operationType, Properties.Resources.messResultSuccess, "",
                account.ID, DateTime.Now, distPath, sourcePath);
            return ProcEnd.Complete;
        }

        protected override void SaveJobData(Message msg, JobData jobdata)
        {
            // The saved job record stores the destination path and its relative key, with the
            // source path kept in OptionalData.
            jobdata.Type = 5;
            jobdata.Path = ((MoveMessage)msg).DistinationPath;
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, ((MoveMessage)msg).DistinationPath).Replace("\\", "/");
            jobdata.OptionalData = ((MoveMessage)msg).SourcePath;
            jobdata.Direction = 1;
        }
        #endregion
        /// <summary>
        /// 【追加】エラー時のリカバリ
        /// </summary>
        /// <param name="account">アカウントオブジェクト</param>
        /// <param name="distPath">移動先パス</param>
        /// <param name="sourcePath">移動元パス</param>
        private void RecoveryOnError(Account account ,string distPath, string sourcePath)
        {
            try
            {
                var distDir = Path.GetDirectoryName(distPath);
                var distFileName = Path.GetFileName(distPath);

                var sourceDir = Path.GetDirectoryName(sourcePath);
                var sourceFileName = Path.GetFileName(sourcePath);

                // Any change other than a case-only rename: the client record at the destination
                // path, held in a variable named srcClntObj, is marked deleted.
                if (!(distDir.ToLower() == sourceDir.ToLower()
                        && distFileName != sourceFileName
                        && distFileName.ToLower() == sourceFileName.ToLower()
                    ))
                {
                    // ファイル名変更では無いので、移動先の削除
                    ClntObject srcClntObj = DataHelper.GetClntObjectByPathUpper(account.GUID, distPath);
                    if (srcClntObj != null)
                    {
                        // 移動操作を行うと、最終更新日時を更新するのでアップロード完了を待つ必要なし
                        // 移動先の情報を更新・削除
                        if (0 > DataHelper.UpdateDeleteFlg(account, srcClntObj.ID))
                        {
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(UpdateDeleteFlg)DB更新失敗", account, distPath);
                        }
                    }
                }

                // 移動先を削除する
                if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, account.GUID, distPath))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイルの安全な削除失敗", account, distPath);

                }

                // 移動元は再作成する
                if (Directory.Exists(sourceDir))
                {
                    // ファイルをコピーする
                    ReCreateFile(account, sourcePath);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the caller's error handling continues.
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "RecoveryOnError失敗", account, distPath);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
            }

            //Ver6.3.0
            //rename()時のファイルロック対策。何故かロックされる時があるので対抗措置。
            //一度rename()が成功すれば、removeされるはずだけど
            //何らかのエラーで失敗した場合はここで処理を終了する。
            Process.TurnOffRenameTableIsInProgress(distPath, sourcePath);
        }

        /// <summary>
        /// Recovery for the server reporting the object gone. Local records are marked deleted
        /// instead of restoring the source: for a case-only rename only the destination record,
        /// otherwise both the destination and the source records. The destination file is then
        /// removed through SafeDeleteOldFile.
        /// </summary>
        private void RecoveryOnError4NotFound(Account account, string distPath, string sourcePath)
        {
            try
            {
                var distDir = Path.GetDirectoryName(distPath);
                var distFileName = Path.GetFileName(distPath);

                var sourceDir = Path.GetDirectoryName(sourcePath);
                var sourceFileName = Path.GetFileName(sourcePath);

                // For a case-only rename, both names map to the same record, so marking the
                // destination record deleted is enough.
                if (distDir.ToLower() == sourceDir.ToLower()
                        && distFileName != sourceFileName
                        && distFileName.ToLower() == sourceFileName.ToLower()
                    )
                {
                    // ファイル名変更（移動先が存在しない場合は移動元に存在しない）なので、移動先の削除
                    ClntObject srcClntObj = DataHelper.GetClntObjectByPathUpper(account.GUID, distPath);
                    if (srcClntObj != null)
                    {
                        // 移動操作を行うと、最終更新日時を更新するのでアップロード完了を待つ必要なし
                        // 移動元の情報を更新・削除
                        if (0 > DataHelper.UpdateDeleteFlg(account, srcClntObj.ID))
                        {
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "if(UpdateDeleteFlg)DB更新失敗", account, distPath);
                        }
                    }
                }
                else
                {
                    // ファイル名変更ではないので、移動先と移動元が存在しないことになる。
                    ClntObject distClntObj = DataHelper.GetClntObjectByPathUpper(account.GUID, distPath);
                    if (distClntObj != null)
                    {
                        // 移動操作を行うと、最終更新日時を更新するのでアップロード完了を待つ必要なし
                        // 移動元の情報を更新・削除
                        if (0 > DataHelper.UpdateDeleteFlg(account, distClntObj.ID))
                        {
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "else dist(UpdateDeleteFlg)DB更新失敗", account, distPath);
                        }
                    }

                    // 移動元もオブジェクトが無い状態にして終了
                    ClntObject srcClntObj = DataHelper.GetClntObjectByPathUpper(account.GUID, sourcePath);
                    if (srcClntObj != null)
                    {
                        // 移動操作を行うと、最終更新日時を更新するのでアップロード完了を待つ必要なし
                        // 移動元の情報を更新・削除
                        if (0 > DataHelper.UpdateDeleteFlg(account, srcClntObj.ID))
                        {
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "else src(UpdateDeleteFlg)DB更新失敗", account, sourcePath);
                        }
                    }
                }

                // もし移動先がゴミ箱に残っていたら空にする
                if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, account.GUID, distPath))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイルの安全な削除失敗", account, distPath);
                }
            }
            catch (Exception e)
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "RecoveryOnError4NotFound失敗", account, distPath);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
            }

            // Clears the rename-in-progress state for the pair even when the code above threw.
            Process.TurnOffRenameTableIsInProgress(distPath, sourcePath);
        }

        // 一時的なクラス
        private class CopyAndDeleteResult
        {
            /// <summary>
            /// Docabのレスポンス結果
            /// </summary>
            public DordetiaResponseBase Dores { get; set; }
            /// <summary>
            /// サーバでの処理（ProcEnd）
            /// </summary>
            public ProcEnd Pe { get; set; }
        }
    }
}
