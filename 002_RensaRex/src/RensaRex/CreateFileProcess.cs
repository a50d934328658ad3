/*
 * Registers and uploads a newly created local file in three stages, each returning a ProcEnd that
 * tells the caller whether to finish, retry or fail. ExecuteBeforeProcess checks the file on disk
 * and makes sure the parent folder has a record, queueing a folder message and retrying if it has
 * none. It then inserts the file's record, or, for an empty file when empty-file upload is off,
 * records it as unmanaged without uploading. OnProcess copies the file to a temporary path, hashes
 * it, enforces size and key limits and sends it with a PutObjectRequest, mapping web errors to
 * retry, conflict handling or RecoveryOnError. ExecuteAfterProcess writes into the server record
 * the ETag, modification time and execution date that a successful OnProcess stored on the
 * message, so it must run after that success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Dordetia.Common;
using System.IO;
using Dordetia.DB;
using System.Threading.Tasks;
using RensaRex.Properties;



namespace RensaRex
{
    /// <summary>
    /// ファイル作成処理クラス
    /// </summary>
    public class CreateFileProcess : Process
    {
        /// <summary>
        /// Windows shell change-notification event for a folder; passed to FormUtils.SHChangeNotify
        /// with a directory path after records change, so the folder view is refreshed.
        /// </summary>
        private const uint SHCNE_UPDATEDIR = 0x00001000;
        /// <summary>
        /// Shell change-notification event for a single item; used only with the file's own path
        /// after the server record is updated.
        /// </summary>
        private const uint SHCNE_UPDATEITEM = 0x00002000;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CreateFileProcess()
        {
            // Each instance is tagged as an upload through the inherited ptype field.
            ptype = Process.ProcessType.Upload;
        }

        /// <summary>
        /// クラウド送信前処理を行います。
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override ProcEnd ExecuteBeforeProcess(Message msg)
        {

            // The pending entry for this ObjectID is removed before any check, so it is gone even
            // when this method later returns Retry, Err or End.
            if (Static.Instance.Creates.ContainsKey(msg.ObjectID))
            {
                Static.Instance.Creates.Remove(msg.ObjectID);
            }

            //初期化処理
            ProcEnd result = ProcEnd.Retry;
            // Without an account row there is no account ID to log against, so the message fails
            // with Err before the start entry is written.
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            if (account == null)
            {
                return ProcEnd.Err;
            }
            // Logs the start of the operation; every later exit writes a matching success or
            // failure entry, except the Retry returns and the Complete for a forced upload.
            Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messStart, "", account.ID, DateTime.Now, msg.Path, "");

            // ファイル情報をチェック
            // ※ここではコンフリクト解消するので、ファイル情報を先に取得してみる
            DateTime fileCreateDate;
            DateTime fileLastWriteDate;
            DateTime currentDate;
            long fileSize;
            FileInfo fi;
            string currentDir;
            FileInfoData fid;
            string fileID;
            // All file-system reads are grouped here so that a file which is locked or vanishes
            // mid-read turns into a Retry instead of an unhandled exception.
            try
            {
                fi = new FileInfo(msg.Path);
                if (!fi.Exists)
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(!fi.Exists)", account, msg.Path);
                    Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessFileNotExist, account.ID, DateTime.Now, msg.Path, "");
                    // End rather than Retry: a file that no longer exists will not reappear by
                    // retrying this message.
                    return ProcEnd.End; //ファイルが存在しないのでどうしようもない
                }

                currentDir = Path.GetDirectoryName(msg.Path);
                // This snapshot is only used when the file is empty and goes to
                // CreateUnmanagedFile; the separate locals below feed the normal insert.
                fid = new FileInfoData(fi);

                fileSize = fi.Length;
                fileCreateDate = fi.CreationTime;
                fileLastWriteDate = fi.LastWriteTime;
                // The third timestamp stored with the record is the file's last access time, not
                // the current clock.
                currentDate = fi.LastAccessTime;
                // The file-system object ID is stored with the record by InsertFileData, so the
                // insert cannot proceed without it.
                fileID = Utils.GetFileObjectID(msg.Path);
                if ("0".Equals(fileID))//objectid取得失敗。あとでリトライ
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "objectID = 0(リトライ)", account, msg.Path);
                    return ProcEnd.Retry;
                }
            }
            catch (Exception ex)
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ローカルシステムからファイル取得失敗", account, msg.Path);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                // Any exception while reading file information is treated as transient.
                return ProcEnd.Retry;
            }

            //ファイルが同期済みかチェックし、同期済みの場合はCompleteを返します（エラーが発生している場合も含む）
            ClntObject obj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);

            //強制アップロードの場合はDBの状態に関規なくアップロードする。リモートにファイルがごみとして残っている可能性があるため。
            if (obj != null && ((CreateMessage)msg).IsIgnoreEtagFlg)
            {
                // For a forced upload, an existing record is reused: Complete is returned before
                // the DelFlg check and before any insert. The cast requires msg to be a
                // CreateMessage and throws InvalidCastException for any other Message type.
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "強制アップロード", account, msg.Path);

                return ProcEnd.Complete;
            }

            // An existing record that is not marked deleted means the file is already registered,
            // so nothing is inserted and the skip is logged as a success. A record with a nonzero
            // DelFlg falls through and a new record is inserted.
            if (obj != null && obj.DelFlg == 0)
            {
                Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultSuccess, "Skip", account.ID, DateTime.Now, msg.Path, "");
                return ProcEnd.Complete;
            }


            // Empty files are not hashed or uploaded unless Config.UploadEmptyFile is set; they
            // are registered as unmanaged instead. The result is preset to End, and
            // CreateUnmanagedFile overwrites it only when the parent folder record is missing or
            // pending deletion. For example, a 0-byte file in a registered, writable folder
            // returns End after its record is inserted.
            if (fileSize == 0 && !Config.UploadEmptyFile)
            {
                result = ProcEnd.End;
                CreateUnmanagedFile(msg, ref result, account, currentDir, fid);
                // The success entry is written whatever result CreateUnmanagedFile set, including
                // Retry and Err.
                Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path, "");
                return result;
            }

            // ファイルパスの作成
            string path = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace(Const.BACK_SLASH.ToString(), Const.FORWARD_SLASH.ToString());

            //ハッシュの作成
            string hash = "";
            // The hash is needed before the insert because the ETag derived from it is stored in
            // the record. An UnauthorizedAccessException here means the file cannot be read, so it
            // is never uploaded.
            try
            {
                hash = Utils.CreateFileHash(msg.Path);
            }
            catch (UnauthorizedAccessException)
            {
                // アクセス権がなければクラウドに作られないため、そのまま（後の処理でローカルから削除）
                ErrorData.SendError(Resources.errMessShellExecuteFail05, msg.Path);
                Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessShellExecuteFail05, account.ID, DateTime.Now, msg.Path, "");
                // Exceptions from the recovery are swallowed, so End is still returned.
                try
                {
                    // ACCESSERROR sends RecoveryOnError down its move-to-escape-folder branch, not
                    // the conflict-file branch.
                    RecoveryOnError(account, msg.Path, ErrorStatus.ACCESSERROR);
                }
                catch
                {

                }
                return ProcEnd.End;
            }


            // The parent folder must have a live record before the file's record is inserted. Any
            // result other than Complete is returned unchanged and nothing is inserted: Err when
            // the folder is gone from disk, Retry when a folder message was queued or its object
            // ID was unreadable.
            result =
                CheckAndCreateParentFolder(account.GUID, msg.Guid, msg.Path);

            if (result != ProcEnd.Complete)
            {
                return result;
            }

            // No null check is needed here: CheckAndCreateParentFolder returned Complete only
            // after finding a non-deleted record for this same GUID and parent path.
            VwObject parentobj = DataHelper.GetVWObjectByPathUpper(msg.Guid, currentDir);

            // The record stores the account-relative path with forward slashes and the ETag of the
            // file's hash, and inherits the parent's AutoFlg. A return value below 1 is treated as
            // a failed insert and reported as a system error.
            if (InsertFileData(msg.Path
                , path
                , fileCreateDate
                , fileLastWriteDate
                , currentDate
                , Utils.CreateEtag(hash)
                , fileSize
                , parentobj.AutoFlg
                , fileID
                , account.GUID
                ) < 1)
            {
                ErrorData.SendError(Resources.errMessSystemError, msg.Path);
                Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
                return ProcEnd.Err;
            }

            return ProcEnd.Complete;
        }

        /// <summary>
        /// Walks up the folder tree. When the parent has no record or is marked client-deleted but
        /// still exists on disk, it first recurses to that folder's own parent, then queues a
        /// folder CreateMessage for the parent and returns Retry so the child waits. For example,
        /// with C:\A\B\f.txt, where B is unregistered and A is registered, the recursion on B finds
        /// A and returns Complete, B is queued, and f.txt gets Retry.
        /// </summary>
        private ProcEnd CheckAndCreateParentFolder(string accountGuid, string msgGuid, string path)
        {
            string parentpath = Path.GetDirectoryName(path);
            var objparent = DataHelper.GetVWObjectByPathUpper(msgGuid, parentpath);
            if (objparent == null || objparent.ClntDelFlg == 1)
            {
                // A parent that is neither registered nor on disk cannot be created, so the child
                // fails with Err.
                if (!Directory.Exists(parentpath))//フォルダがなければフォルダー削除処理へ
                {
                    return ProcEnd.Err;

                }
                else
                {//なければ親が存在するかのチェック処理へ。存在しない場合は自分もつくりません。
                    // The recursive call queues any unregistered ancestors; this level then queues
                    // its own folder regardless of what the recursion returned.
                    CheckAndCreateParentFolder(accountGuid, msgGuid, parentpath);

                    // フォルダーのObjectIDを取得
                    string objectID = Utils.GetFileObjectID(parentpath);
                    if ("0".Equals(objectID))//objectid取得失敗。あとでリトライ
                    {
                        Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "objectID = 0", null, parentpath);
                        // Nothing is queued when the folder's object ID cannot be read; the whole
                        // check repeats on the next retry.
                        return ProcEnd.Retry;
                    }

                    // その後はアップロード処理に追加
                    CreateMessage msg = new CreateMessage();
                    // The queued folder message uses the account GUID passed in and the current
                    // time, and carries the folder's file-system object ID.
                    msg.ObjectType = ObjectType.FOLDER;
                    msg.Path = parentpath;
                    msg.Guid = accountGuid;
                    msg.Date = DateTime.Now;
                    msg.ObjectID = objectID;
                    Static.Instance.Thread4Upload.AddEx(msg); //親

                    // Retry even after a successful queueing, so the file is processed again only
                    // once the parent has a chance to be registered.
                    return ProcEnd.Retry;
                }
            }

            return ProcEnd.Complete;

        }

        /// <summary>
        /// 未管理ファイル(情報ファイルを持たないユーザーが作ったファイル)の作成
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="res"></param>
        /// <param name="account"></param>
        /// <param name="parentpath"></param>
        private void CreateUnmanagedFile(Message msg, ref ProcEnd res, Account account, string parentpath, FileInfoData fid)
        {
            // Defaults to OFF and is replaced by the parent record's AutoFlg when a usable parent
            // record exists.
            FlgType AutoFlg = FlgType.OFF;

            VwObject objparent = DataHelper.GetVWObjectByPathUpper(account.GUID, parentpath);
            if (objparent != null)
            {
                // A parent pending deletion gives Retry if the folder still exists on disk and Err
                // if it does not, and no record is inserted.
                if (objparent.ClntDelFlg == 1)//親フォルダが削除予約状態
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "FsCreateMessage:parent del flg==1", account, msg.Path);
                    res = JudgeResByParentFolder(parentpath); //削除予約になっているならリトライ
                    return;
                }
                else
                {
                    AutoFlg = (FlgType)objparent.AutoFlg;

                    // Without write permission on the parent, no record is inserted. The result
                    // stays at the End the caller preset, and the file is moved aside by
                    // RecoveryOnError only if the snapshot reports it still exists.
                    if (objparent.CanWrite != 1)
                    {
                        // アクセス権がなければクラウドに作られないため、そのまま（後の処理でローカルから削除）
                        ErrorData.SendError(Resources.errMessShellExecuteFail05, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessShellExecuteFail05, account.ID, DateTime.Now, msg.Path, "");
                        if (fid.Exists())
                        {
                            RecoveryOnError(account, msg.Path, ErrorStatus.ACCESSERROR);
                        }
                        return;
                    }
                }
            }
            else
            {
                res = JudgeResByParentFolder(parentpath);
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("FsCreateMessage:parent not found:{0},{1},{2}", msg.Path, account.GUID, res), account, msg.Path);
                return;
            }

            // Unlike the normal insert, this stores the full local path with backslashes converted
            // to forward slashes, and a null ETag because no hash is computed for an empty file.
            long key = InsertFileData(msg.Path
                   , msg.Path.Replace(Const.BACK_SLASH.ToString(), Const.FORWARD_SLASH.ToString())
                   , fid.CreationTime
                   , fid.LastWriteTime
                   , fid.LastAccessTime
                   , null //file.Etag
                   , fid.Length
                   , (long)AutoFlg
                   , fid.objectID
                   , account.GUID
                   );

            // The key returned by the insert identifies the new record, which is then passed
            // through UpdateConflictFile and then UpdateUnmanagedFile with true.
            DataHelper.UpdateConflictFile(key, account.GUID);
            DataHelper.UpdateUnmanagedFile(key, true, account.GUID);

            // Refreshes the containing folder in the shell so the newly registered file shows its
            // current state.
            FormUtils.SHChangeNotify(SHCNE_UPDATEDIR, Path.GetDirectoryName(msg.Path));
        }


        /// <summary>
        /// 親フォルダーの有無とその確認で発生したデータベースエラーによってリターンを変更します
        /// </summary>
        /// <param name="parentPathUpper"></param>
        /// <returns></returns>
        private ProcEnd JudgeResByParentFolder(string parentPathUpper)
        {

            // An existing parent folder means its record may still arrive, so the child gets
            // Retry; a missing folder cannot be fixed by retrying, so it gets Err. Any exception
            // from DirectoryInfo, such as one for a malformed path, is logged and treated as
            // Retry.
            try
            {
                DirectoryInfo parentdir = new DirectoryInfo(parentPathUpper);
                if (parentdir.Exists)//親フォルダーの存在確認。カレントパスがUNCで、親フォルダーがドライブレターであるケースのチェック
                {
                    return ProcEnd.Retry;
                }
                else
                {
                    return ProcEnd.Err;
                }
            }
            catch (Exception ex)
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(DirectoryInfo)失敗", null, parentPathUpper);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return ProcEnd.Retry;
            }
        }

        /// <summary>
        /// リトライ処理でエラーが起きた場合のリカバリ処理を行います。
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        protected override ProcEnd RetryProcessRecovery(Message msg)
        {
            // Recovery after a failed retry always reports Complete and does nothing else.
            return ProcEnd.Complete;
        }


        /// <summary>
        /// クラウドに送信します。。
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override async Task<ProcEnd> OnProcess(Message msg)
        {
            // Stays Err unless the upload loop assigns it; every path that reaches the final
            // return has set it in one of the loop's catch blocks.
            ProcEnd result = ProcEnd.Err;
            var mb = System.Reflection.MethodBase.GetCurrentMethod();

            Account account = DataHelper.GetAccountByGUID(msg.Guid);

            ClntObject file = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            SvrObject svrobj = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
            // Both the client and the server record must exist; if either is missing, the file is
            // treated as already deleted and the job ends.
            if (file == null || svrobj == null)
            {
                Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessFileAlreadyDeleted, msg.Path);
                return ProcEnd.End;
            }

            // A server record that has never been uploaded marks a new file. For a new file, the
            // request later sends If-None-Match "*", so the server refuses to overwrite an object
            // that already exists at the key.
            bool newFile = (svrobj == null || svrobj.UploadFlg == 0) ? true : false;

            // A record marked deleted or conflicted is revived by clearing its delete flag when
            // the file is still on disk. Otherwise the job ends as already deleted.
            if (file.DelFlg != 0 || file.ConflictFlg != 0)
            {
                //削除キャンセルとか
                if (File.Exists(msg.Path))
                {
                    DataHelper.UpdateDeleteFlg(account, file.ID);
                }
                else
                {
                    Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, msg.Path, "");
                    ErrorData.SendError(Resources.errMessFileAlreadyDeleted, msg.Path);
                    return ProcEnd.End;
                }
            }

            // The object key comes from the client record and is checked against a 255-character
            // limit before upload.
            string key = file.Key;
            //一時パスを作成
            string tempFullpath = Utils.GetTempFileNameForTempDirectory(msg.Path, account);


            // Files whose name marks them as temporary are never uploaded; the job ends before
            // anything is copied.
            if (Utils.IsTempFileName(msg.Path))
            {
                Log.Write(mb, "\t一時ファイルです。処理を中止します。", null, msg.Path);
                return ProcEnd.End;
            }

            // CreateFileのイベント後の処理なので、msg.Pathが削除されてしまっている場合もありえる
            // 一度、1秒待ってファイルが無かったら終了させる
            if (!File.Exists(msg.Path))
            {
                // A one-second blocking wait gives a briefly missing file a second chance. If it
                // is still absent, the record's processing flag is cleared with UpdateProc and the
                // job ends.
                System.Threading.Thread.Sleep(1000);
                if (!File.Exists(msg.Path))
                {
                    DataHelper.UpdateProc(msg.Guid, file.ID, 0);
                    return ProcEnd.End;
                }
            }

            //現在のファイルの最終更新日時をコピーし保管
            // 後のサーバー側と競合プロセスのために取得する
            DateTime msgPathLastWrite;
            // The local last-write time is captured before copying and sent as
            // XDordetiaContentLastModified, for later conflict checks against the server.
            try
            {
                FileInfo tmpfileinfo = new FileInfo(msg.Path);
                msgPathLastWrite = tmpfileinfo.LastWriteTime;
            }
            catch (Exception ex)
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "msgPathLastWrite取得失敗", account, msg.Path);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return ProcEnd.Retry;
            }

            // ファイルのコピー
            try
            {
                // The upload reads from a private copy, so edits to the original during upload
                // cannot change the bytes that the hash and length describe. File.Copy without
                // overwrite throws if the temporary path already exists, which leads to Retry.
                File.Copy(msg.Path, tempFullpath);
                // Clears attributes carried over from the source, such as read-only, so the copy
                // can be opened and deleted later.
                File.SetAttributes(tempFullpath, FileAttributes.Normal);
            }
            catch (Exception ex)
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "Copy失敗", account, msg.Path);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                // Removes a partial copy before retrying; a failed delete is only logged.
                if (File.Exists(tempFullpath) && !Utils.SafeDeleteFile(tempFullpath))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(Copy)ファイル削除失敗", account, tempFullpath);
                }
                return ProcEnd.Retry;
            }

            //ハッシュを作成
            string currentEtag;

            long ContentLength;
            try
            {
                // Hash, ETag and length are all taken from the copy, so they match exactly what
                // the stream sends.
                string hash = Utils.CreateFileHash(tempFullpath);
                currentEtag = Utils.CreateEtag(hash);
                FileInfo fitemp = new FileInfo(tempFullpath);
                ContentLength = fitemp.Length;
            }
            catch (Exception e)
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(リトライ)ファイル情報取得失敗", account, tempFullpath);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                return ProcEnd.Retry;
            }
            // The limit is 2147483646 bytes, one below int.MaxValue: a file of 2147483646 bytes
            // passes and one of 2147483647 bytes is rejected. A rejection is final: the error is
            // reported, the original is moved to the escape folder, the copy is deleted and End is
            // returned.
            if (ContentLength > 2147483646L)
            {
                Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessUploadSizeOver, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessUploadSizeOver, msg.Path);
                RecoveryOnError(account, msg.Path, ErrorStatus.NONE);
                if (!Utils.SafeDeleteFile(tempFullpath))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(ContentLength > Const.HTTP_MAX_FILESIZE)ファイル削除失敗", account, tempFullpath);
                }
                return ProcEnd.End;
            }

            // Keys longer than 255 characters get the same final treatment as oversized files.
            if (key.Length > 255)
            {
                Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessTooLongKey, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Resources.errMessTooLongKey, msg.Path);
                RecoveryOnError(account, msg.Path, ErrorStatus.NONE);
                if (!Utils.SafeDeleteFile(tempFullpath))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(key.Length > Const.HTTP_MAX_KEYLENGTH)ファイル削除失敗", account, tempFullpath);
                }
                return ProcEnd.End;
            }

            //更に親ディレクトリが未同期だった場合はリトライを行います
            //ファイル名変更・移動による子供の生成でてきこうします
            bool mustCheck = false;
            // The parent's server record is found through the client record's DirectoryID. A
            // missing record or one with UploadFlg 0 means the parent is not on the server yet, so
            // uploading the child now could fail.
            SvrObject parentdir = DataHelper.GetSvrObjectByID(msg.Guid, (long)file.DirectoryID);
            if (parentdir == null)
            {
                mustCheck = true;
            }
            else if (parentdir.UploadFlg == 0)
            {
                Log.WriteDebug(mb, "親フォルダーが未アップロードです。確認を行います。");
                mustCheck = true;
            }


            // The parent folder is queued for upload and the file is retried later. If the
            // folder's object ID cannot be read, nothing is queued and the file is simply retried.
            if (mustCheck)
            {

                //親フォルダ
                string parentpath = Path.GetDirectoryName(msg.Path);
                CreateMessage msg2 = new CreateMessage();
                msg2.ObjectType = ObjectType.FOLDER;
                msg2.Path = parentpath;
                msg2.Guid = msg.Guid;
                msg2.Date = DateTime.Now;
                string objectID = Utils.GetFileObjectID(parentpath);
                if ("0".Equals(objectID))//objectid取得失敗。あとでリトライ
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(mustCheck)objectID = 0(リトライ)", account, msg.Path);
                    return ProcEnd.Retry;
                }
                msg2.ObjectID = Utils.GetFileObjectID(parentpath);
                // Unlike CheckAndCreateParentFolder, this queues with Add rather than AddEx.
                Static.Instance.Thread4Upload.Add(msg2);

                return ProcEnd.Retry;
            }



            // Allows exactly one in-loop repeat after a certificate error; once set, a second
            // certificate error is handled like any other web error.
            bool retry_flag = false;
            // Normally runs once: each path returns or breaks, except the certificate-error
            // continue, which runs the body a second time with a new request.
            while (true)
            {
                // Reset on each pass so that only the certificate continue keeps the temporary
                // copy for the next pass.
                bool keepTemp = false;
                try
                {
                    // アップロードする
                    PutObjectRequest req = new PutObjectRequest(account.IsOtgCollaborate, account.BucketName, key, account.GUID);
                    //マルチパートアップロードで使用する場合でも初期値設定を行います
                    req.ContentMD5 = Utils.CreateFileHash(tempFullpath);
                    req.XDordetiaObjectType = DordetiaObjectType.FILE;

                    if (newFile)
                    {
                        Log.WriteDebug(mb, "\t新規ファイルを指定します。");
                        // If-None-Match "*" asks the server to accept the PUT only when no object
                        // exists at the key; otherwise it answers 412 Precondition Failed, which
                        // is handled below.
                        req.IfNoneMatch = "*";
                    }
                    // This timestamp was captured before copying and is later copied into
                    // msg.LastModified for ExecuteAfterProcess.
                    req.XDordetiaContentLastModified = msgPathLastWrite;

                    // Disables Expect: 100-continue, so the body is sent without first waiting for
                    // the server's interim response.
                    req.Request.ServicePoint.Expect100Continue = false;

                    req.ContentLength = ContentLength;

                    //通常処理
                    req.SetTimeOut(GetTimeoutFromSize(ContentLength));

                    PutObjectResponse res = null;//null判定用
                    // The copy is opened with FileShare.None, so nothing else can open it while it
                    // is being sent.
                    using (FileStream fs = new FileStream(tempFullpath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {

                        req.SetBodyStream(fs);
                        // A failure is stored in ExceptionConnected, whether thrown by
                        // OnExecuteAsync or left in ExceptionConnected after the await, and the
                        // finally rethrows it. Every failure therefore leaves the using block as
                        // an exception and reaches the WebException or general handler below.
                        try
                        {
                            await req.OnExecuteAsync();
                            if (req.ExceptionConnected != null)
                            {
                                throw req.ExceptionConnected;
                            }
                            res = (PutObjectResponse)req.GetResponse();
                        }
                        catch (Exception ex)
                        {
                            req.ExceptionConnected = ex;
                        }
                        finally
                        {
                            if (req.ExceptionConnected != null)
                            {
                                throw req.ExceptionConnected;
                            }
                        }

                    }//using


                    // The server's ETag, with its quotes stripped, must equal the ETag computed
                    // from the copy. For example, "\"abc\"" becomes abc and is compared with the
                    // local value. A mismatch is reported as a system error and returns Err.
                    if (currentEtag != res.ETag.Replace("\"", ""))
                    {
                        ErrorData.SendError(Resources.errMessSystemError, msg.Path);
                        Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
                        //メタデータ変更でEtagが変更された場合
                        if (!Utils.SafeDeleteFile(tempFullpath))
                        {
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(currentEtag != res.ETag.Replace)ファイル削除失敗", account, tempFullpath);
                        }
                        res.Close();
                        return ProcEnd.Err;
                    }

                    // These three values are the hand-off that ExecuteAfterProcess writes into the
                    // server record.
                    msg.Etag = currentEtag;
                    msg.LastModified = req.XDordetiaContentLastModified;
                    msg.ExecuteDate = DateTime.Now;
                    res.Close();
                    // The copy is deleted here on success; the finally's existence check then
                    // finds nothing left to delete.
                    if (!Utils.SafeDeleteFile(tempFullpath))
                    {
                        Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(currentEtag == res.ETag.Replace)ファイル削除失敗", account, tempFullpath);
                    }

                    return ProcEnd.Complete;
                }
                catch (WebException we)
                {
                    // ユーザー情報の変更を考慮してAccountを再取得
                    if (we.Message.Contains("証明書") && !retry_flag)
                    {
                        // The account is read again, and only its certificate settings decide the
                        // repeat. keepTemp stops the finally from deleting the copy that the
                        // second pass uploads.
                        Account tmpAccount = DataHelper.GetAccountByGUID(msg.Guid);
                        if (tmpAccount != null && !string.IsNullOrEmpty(tmpAccount.CertificationPassword) && !string.IsNullOrEmpty(tmpAccount.CertificationFile))
                        {
                            retry_flag = true;
                            keepTemp = true;
                            continue;
                        }
                    }

                    string errMess = "";
                    // Null when the exception carries no HTTP response, as with connection
                    // failures. Any response is closed right away; only its status code is used
                    // afterwards.
                    HttpWebResponse httpRes = we.Response as HttpWebResponse;
                    // Built from the exception so that the server's error code can be compared
                    // against ErrorCode values below.
                    PutObjectResponse res = new PutObjectResponse(we);
                    if (httpRes != null)
                    {
                        httpRes.Close();
                    }
                    else
                    {
                        Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "_res == null:リクエストを投げているか要チェック", null, "");
                        // Records the retry count at the first response-less failure. This lets a
                        // later 409 or 412 on a following retry be recognised as caused by an
                        // earlier attempt that may have reached the server.
                        if (!msg.IsReceiveNullResponce)
                        {
                            msg.IsReceiveNullResponce = true;
                            msg.RetryConuntReceiveNullResponce = msg.RetryCounter;
                        }
                    }

                    // エラータイプチェック
                    WebExceptionType type =
                        Utils.CheckErrorTypeAndRetry(we);

                    // Network and retryable errors both become Retry with the network message.
                    // Only NetworkError skips the status checks that follow; a RetryError with
                    // ProtocolError status can still be turned into End there.
                    if (type == WebExceptionType.NetworkError || type == WebExceptionType.RetryError)
                    {
                        Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), type == WebExceptionType.NetworkError ? "NetworkError" : "RetryError", account, msg.Path);

                        errMess = Resources.errMessNetworkError;
                        result = ProcEnd.Retry;
                    }

                    // A network error deletes the copy at once; the next attempt makes a fresh
                    // one.
                    if (type == WebExceptionType.NetworkError)
                    {
                        errMess = Resources.errMessNetworkError;
                        result = ProcEnd.Retry;
                        if (!Utils.SafeDeleteFile(tempFullpath))
                        {
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(type == WebExceptionType.NetworkError)ファイル削除失敗", account, tempFullpath);
                        }

                    }
                    else if (we.Status == WebExceptionStatus.ProtocolError)
                    {

                        // For a 409 or 412 after a null response seen on an earlier attempt, the
                        // job is complete. For example, a null response at RetryCounter 0 followed
                        // by a conflict at RetryCounter 1 passes the 0 < 1 test and returns
                        // Complete.
                        if (httpRes.StatusCode == HttpStatusCode.Conflict || httpRes.StatusCode == HttpStatusCode.PreconditionFailed)
                        {
                            if (
                                msg.IsReceiveNullResponce && msg.RetryConuntReceiveNullResponce < msg.RetryCounter)
                            {
                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "Nullレスポンス後の競合発生", account, msg.Path);
                                //リトライの中でNullレスポンスが発生したなら別のPCからアップされただけ
                                //ファイル作成ならばもう処理は不要
                                return ProcEnd.Complete;
                            }
                        }

                        // Because && binds tighter than ||, this branch runs for a 403 with
                        // ObjectLocked or for any 412. Both are handled as conflicts: a conflict
                        // copy is made and the job ends.
                        if (httpRes.StatusCode == HttpStatusCode.Forbidden && res.ErrorCode.Equals(ErrorCode.ObjectLocked.ToString()) ||
                            httpRes.StatusCode == HttpStatusCode.PreconditionFailed)
                        {

                            ErrorData.SendError(Utils.GetMessageFromWebException(we), msg.Path);
                            Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Utils.GetMessageFromWebException(we), account.ID, DateTime.Now, msg.Path, "");
                            RecoveryOnError(account, msg.Path, ErrorStatus.CONFLICT);
                            result = ProcEnd.End;
                        }
                        else if (httpRes.StatusCode == HttpStatusCode.Forbidden && res.ErrorCode.Equals(ErrorCode.AccessDenied.ToString()))
                        {
                            // A 403 AccessDenied ends the job and moves the file aside through the
                            // access-error recovery.
                            ErrorData.SendError(Resources.errMessAccessDenied, msg.Path);
                            Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessAccessDenied, account.ID, DateTime.Now, msg.Path, "");
                            RecoveryOnError(account, msg.Path, ErrorStatus.ACCESSERROR);
                            result = ProcEnd.End;
                        }
                        else
                        {
                            // For any other protocol error, the job ends. SignatureDoesNotMatch
                            // and PasswordExpired are logged but not sent through
                            // ErrorData.SendError.
                            if (!(res.ErrorCode.Equals(ErrorCode.SignatureDoesNotMatch.ToString()) || res.ErrorCode.Equals(ErrorCode.PasswordExpired.ToString())))
                            {
                                ErrorData.SendError(Utils.GetMessageFromWebException(we), msg.Path);
                            }

                            Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Utils.GetMessageFromWebException(we), account.ID, DateTime.Now, msg.Path, "");
                            RecoveryOnError(account, msg.Path, ErrorStatus.NONE);
                            result = ProcEnd.End;
                        }

                    }
                    else
                    {
                        // Errors that are neither classified as network errors nor HTTP protocol
                        // errors are retried with the message taken from the exception.
                        errMess = Utils.GetMessageFromWebException(we);
                        result = ProcEnd.Retry;
                    }

                    if (result == ProcEnd.Retry)
                    {
                        // Once msg.RetryCounter reaches 2, a Retry is turned into End, with the
                        // error reported and the file moved aside. For example, a counter of 1
                        // still returns Retry, while 2 returns End.
                        if (msg.RetryCounter >= 2)
                        {
                            ErrorData.SendError(errMess, msg.Path);
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "リトライ最大回数超過", account, msg.Path);
                            Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, errMess, account.ID, DateTime.Now, msg.Path, "");
                            RecoveryOnError(account, msg.Path, ErrorStatus.NONE);
                            result = ProcEnd.End;
                        }
                    }
                    // Leaves the loop so that the result chosen above is returned after the
                    // finally cleanup.
                    break;
                }
                catch (Exception e)
                {
                    // Any non-web exception is final: it is logged and reported, the file is moved
                    // aside and End is returned.
                    Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Utils.GetMessageFromWebException(e), account.ID, DateTime.Now, msg.Path, "");
                    Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                    ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);
                    RecoveryOnError(account, msg.Path, ErrorStatus.NONE);
                    result = ProcEnd.End;
                    break;
                }
                finally
                {
                    // The temp copy is removed on every exit from the loop body, except the
                    // certificate "continue", whose second attempt reuses the same copy.
                    try
                    {
                        if (!keepTemp && File.Exists(tempFullpath))
                        {
                            if (!Utils.SafeDeleteFile(tempFullpath))
                            {
                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(finally)ファイル削除失敗", account, tempFullpath);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Cleanup failures are only logged, so they cannot replace the result
                        // already chosen.
                        Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                    }

                }
            }

            return result;

        }

        /// <summary>
        /// クラウド送信後処理を行います。
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override ProcEnd ExecuteAfterProcess(Message msg)
        {
            // Uses the ID, LastModified, Etag and ExecuteDate that ClntObject carries and that
            // OnProcess set on the message.
            Account account = DataHelper.GetAccountByGUID(msg.Guid);

            // ファイルパスの作成
            string path = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace(Const.BACK_SLASH.ToString(), Const.FORWARD_SLASH.ToString());
            // Strips leading slashes from the relative key; for example, "/docs/a.txt" becomes
            // "docs/a.txt".
            if (path.StartsWith(Const.FORWARD_SLASH.ToString()))
            {
                path = path.TrimStart(new Char[] { Const.FORWARD_SLASH });
            }

            // Both flags are passed as 1 to the server-record update below.
            long uploadflg = 1;
            long unmanagedflg = 1;

            try
            {
                // Size and last access time are read from the original file now, not from the
                // uploaded copy.
                FileInfo loginfo = new FileInfo(msg.Path);
                DateTime now = loginfo.LastAccessTime;
                long svrobjectsiz = loginfo.Length;

                bool syslockerrflg = false;
                //サーバーとの結合フロー中はロック処理でエラーを発生した場合、後日リトライの処理にしておきます。
                bool processflg = 0 > DataHelper.UpdateSvrFromWebPart(msg.ClntObject.ID, path, 0, msg.LastModified, msg.Etag, svrobjectsiz, uploadflg, unmanagedflg, now, msg.ExecuteDate, msg.Guid);


                // A negative return from UpdateSvrFromWebPart marks a failure. It is logged, but
                // the delete-flag update below is still attempted, and the assignment inside its
                // if stores whether that update also returned a negative value.
                if (processflg)
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(UpdateSvrFromWebPart)DB更新失敗", account, msg.Path);
                }
                //クライアントとの結合フローで発生したエラーは現在の処理での焼却処理にしておきます。

                if (syslockerrflg = 0 > DataHelper.UpdateDeleteFlg(account, msg.ClntObject.ID, 0))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(UpdateDeleteFlg)DB更新失敗", account, msg.Path);
                }

                // Either negative result ends the job as a system failure.
                if (processflg || syslockerrflg)
                {
                    Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
                    return ProcEnd.End;
                }
            }
            catch (Exception e)
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "サーバー更新・処理状態解除失敗", account, msg.Path);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultFail, Resources.errMessSystemError, account.ID, DateTime.Now, msg.Path, "");
                // On an exception, the record's processing flag is cleared so that it is not left
                // marked in progress.
                if (0 > DataHelper.UpdateProc(account.GUID, msg.ClntObject.ID, 0))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(Exception)処理中フラグOFF失敗", account, msg.Path);
                }

                return ProcEnd.End;
            }
            finally
            {
                // Runs on every exit, including failures, so the shell always refreshes the file
                // and its folder.
                FormUtils.SHChangeNotify(SHCNE_UPDATEITEM, msg.Path);
                FormUtils.SHChangeNotify(SHCNE_UPDATEDIR, Path.GetDirectoryName(msg.Path));
            }

            Log.WriteOperation(Resources.OperationTypeCreateFile, Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path, "");
            return ProcEnd.Complete;
        }

        /// <summary>
        /// Records the job as an upload of type CREATE. The key is the relative path with forward
        /// slashes, without the leading-slash trim that ExecuteAfterProcess applies.
        /// </summary>
        protected override void SaveJobData(Message msg, JobData jobdata)
        {
            jobdata.Type = (int)JobDataType.CREATE;
            jobdata.Path = msg.Path;
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace(Const.BACK_SLASH.ToString(), Const.FORWARD_SLASH.ToString());
            jobdata.OptionalData = "";
            jobdata.Direction = (int)JobDirection.Upload;
        }

        /// <summary>
        /// For CONFLICT or OBJECTLOCKED, a conflict file is created and the old copy under the temp
        /// folder is deleted; if the conflict file cannot be created, the file is copied to the
        /// escape folder. Every other status moves the file to the escape folder, copying it if the
        /// move fails. Each path finishes by setting the delete flag on any record still found for
        /// the path.
        /// </summary>
        private void RecoveryOnError(Account account, string targetPath, ErrorStatus errorStatus)
        {
            // エラー（Etag不一致）が発生した場合、競合ファイルを作成推奨
            // 意図していない上書きは避ける
            // そうでなければ
            // ファイルを退避フォルダに退避する（退避しきれない場合はあきらめます）
            if (errorStatus == ErrorStatus.CONFLICT || errorStatus == ErrorStatus.OBJECTLOCKED)
            {
                //自分で作った競合によるエラーとクラウドの利用権による競合を解消します。
                if (CreateConflictFile(account, targetPath))
                {
                    // The old copy is deleted only after a conflict file was created, so the local
                    // content survives in one form or the other.
                    if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, account.GUID, targetPath))
                    {
                        Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイルの安全な削除失敗", account, targetPath);
                    }
                }
                else
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "競合ファイルの作成失敗", account, targetPath);
                    // If the conflict file cannot be created, the escape-folder copy is the
                    // fallback; a failure here is only logged.
                    if (!CopyFileToEscapeFolder(account, targetPath))
                    {
                        Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "退避フォルダーへのコピー失敗", account, targetPath);
                    }
                }

                //処理抜け防止策。なので処理抜けが発生していた場合の焼却処理もここで行います。
                ClntObject eobj = DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
                // Sets the delete flag on the record if one exists for the path, so it is not
                // processed again.
                if (eobj != null)
                {
                    DataHelper.UpdateDeleteFlg(account, eobj.ID);
                }
                return;
            }

            // A move is tried first and a copy only as a fallback; if both fail, the loss is only
            // logged.
            if (!MoveFileToEscapeFolder(account, targetPath))
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "退避フォルダーへの移動失敗", account, targetPath);
                if (!CopyFileToEscapeFolder(account, targetPath))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "退避フォルダーへのコピー失敗", account, targetPath);
                }
            }

            // This record lookup runs after the move or copy, whether or not they succeeded.
            ClntObject obj = DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
            if (obj != null)
            {
                //ありない不測の事態に備えて
                DataHelper.UpdateDeleteFlg(account, obj.ID);
            }
        }
    }
}
