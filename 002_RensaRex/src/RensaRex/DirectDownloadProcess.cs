/*
 * Serves one download request in three phases that share this instance's fields.
 * ExecuteBeforeProcess settles the cases that need no server call, such as an upload or download
 * already running for the same path or a client that is offline. It answers those through an error
 * file and a shared-memory response; otherwise it refreshes the client record and sets its
 * processing flag to 1. OnProcess registers the object in the downloading list, takes a server
 * lock when asked, streams the object into the message's temporary file, checks its ETag and
 * length, and stores the server metadata and lock state in fields. ExecuteAfterProcess reads those
 * fields, so OnProcess must have run first on the same instance; it then moves the temp file over
 * the local file when allowed, updates the database and lock flag, notifies the shell and opens
 * the file.
 */
using Dordetia;
using Dordetia.Common;
using DordetiaCommon;
using DordetiaProtocol = DordetiaCommon;
using DB = Dordetia.DB;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RensaRex
{
    /// <summary>
    /// Download job that overrides the three phase hooks of AutoDownloadProcess. State passes from
    /// OnProcess to ExecuteAfterProcess only through the private fields below, so a single instance
    /// must handle a request from start to end.
    /// </summary>
    public class DirectDownloadProcess : AutoDownloadProcess
    {
        /// <summary>
        /// Platform declaration of the shell32 ShellExecute function, with an automatic character
        /// set; nShowCmd takes one of the ShowCommands values.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecute", CharSet = CharSet.Auto)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation,
          string lpFile, string lpParameters, string lpDirectory,
          ShowCommands nShowCmd);
        /// <summary>
        /// Window show states for nShowCmd. Several names share a value: SW_SHOWNORMAL and
        /// SW_NORMAL are both 1, SW_SHOWMAXIMIZED and SW_MAXIMIZE are both 3, and SW_MAX equals
        /// SW_FORCEMINIMIZE at 11.
        /// </summary>
        public enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }
        /// <summary>
        /// Server last-modified time. OnProcess captures it from the response header, or from the
        /// local file's write time in the 304 path. ExecuteAfterProcess stamps it on the temp file
        /// before the move and stores it in the database.
        /// </summary>
        private DateTime XDordetiaContentLastModified;
        /// <summary>
        /// Response date stored by UpdateObjectAfterDownload; the 304 path sets it to the current
        /// local time instead.
        /// </summary>
        private DateTime Date;
        /// <summary>
        /// ETag as received from the server, possibly still in quotes. ExecuteAfterProcess strips
        /// the quotes before saving it. In the 304 path it is computed locally and carries no
        /// quotes.
        /// </summary>
        private string ETag;
        /// <summary>
        /// Byte length of the downloaded object, or of the local file in the 304 path. It is saved
        /// with the server metadata after download.
        /// </summary>
        private long ContentLength;
        /// <summary>
        /// Temp download path. OnProcess sets it from the message's TemporaryPath, and
        /// ExecuteAfterProcess hashes, moves and deletes that file. Until OnProcess runs on this
        /// instance the field is null.
        /// </summary>
        private string tempfile_fullpath;
        /// <summary>
        /// Lock state carried into ExecuteAfterProcess. That method writes to the database only for
        /// Locked or Unlocked, so while the field keeps this initial UnlockProcessing value the
        /// stored lock flag is left as it is.
        /// </summary>
        private DordetiaLockStatus lockStatusResult = DordetiaLockStatus.UnlockProcessing;

        /// <summary>
        /// This process is executed before a request is made to the server. 
        /// </summary>
        public override ProcEnd ExecuteBeforeProcess(Message msg)
        {
            // The operation log records the start before any check runs, so every request gets a
            // start entry whether it ends in Retry, Err, End or Complete.
            Account account = DB.DataHelper.GetAccountByGUID(msg.Guid);
            Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messStart, "", account.ID, DateTime.Now, msg.Path, "");
            // Client record found by path. When it is null, the else branch at the end ends the
            // job with Error_Others.
            ClntObject clntobj = DB.DataHelper.GetClntObjectByPathUpper(msg.Guid,msg.Path);
            String fileObjectId;
            try
            {
                // The file-system object ID is needed later: the change check queues an upload
                // with it, and the database update stores it. A result of "0" or an exception
                // means the ID could not be read yet, so the whole job is retried rather than
                // failed.
                fileObjectId = Utils.GetFileObjectID(msg.Path);
                if ("0".Equals(fileObjectId))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "(リトライ)ファイル情報取得失敗", account, msg.Path);
                    return ProcEnd.Retry;
                }
            }
            catch (Exception e)
            {
                Log.Write(MethodInfo.GetCurrentMethod(), "(リトライ)ファイル情報取得", account, msg.Path);
                Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                return ProcEnd.Retry;
            }
            if (clntobj != null)
            {
                // Every branch below reads LockRequired, IsExecute and TemporaryPath through this
                // cast, so the message must be a DirectDownloadMessage.
                DirectDownloadMessage temp_msg = (DirectDownloadMessage)msg;

                // check upload flag
                if (!String.IsNullOrEmpty(Static.Instance.FilePath4Upload) &&
                    Static.Instance.FilePath4Upload.ToLower() == msg.Path.ToLower())
                {
                    // proc flag == upload's file
                    if (clntobj.AutoFlg == 1)
                    {
                        // Path is being uploaded and AutoFlg is 1. A lock cannot be granted, so
                        // the job fails with an error file that depends on connectivity: uploading
                        // when online, offline when not. Without a lock, the local file is opened
                        // if asked and success is reported with size 0, and no download happens.
                        if (temp_msg.LockRequired)
                        {
                            if (NetworkStatus.Connected)
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "アップロード中:自動ダウンロード:ロック必要:オンライン", account, msg.Path);
                                CreateErrorFileForDirectDownloader(temp_msg.TemporaryPath,
                                    DownloadProperty.Error_LockUploading);
                                SendShellErrorResponse(account, msg);
                            }
                            else
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "アップロード中:自動ダウンロード:ロック必要:オフライン", account, msg.Path);
                                CreateErrorFileForDirectDownloader(temp_msg.TemporaryPath,
                                    DownloadProperty.Error_LockOffline);
                                SendShellErrorResponse(account, msg);
                            }
                            return ProcEnd.Err;
                        }
                        else
                        {
                            if (temp_msg.IsExecute)
                            {
                                Execute(msg.Path);
                            }
                            SendShellSuccessResponse(account, msg, 0);
                            return ProcEnd.End;
                        }
                    }
                    else
                    {
                        // Path is being uploaded and AutoFlg is not 1. A lock request fails the
                        // same way as above. Without one, the local copy is used only if it has
                        // content; otherwise the job retries so it runs again after the upload.
                        if (temp_msg.LockRequired)
                        {
                            if (NetworkStatus.Connected)
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "アップロード中:仮想:ロック必要:オンライン", account, msg.Path);
                                CreateErrorFileForDirectDownloader(temp_msg.TemporaryPath,
                                    DownloadProperty.Error_LockUploading);
                                SendShellErrorResponse(account, msg);
                            }
                            else
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "アップロード中:仮想:ロック必要:オフライン", account, msg.Path);
                                CreateErrorFileForDirectDownloader(temp_msg.TemporaryPath,
                                    DownloadProperty.Error_LockOffline);
                                SendShellErrorResponse(account, msg);
                            }
                            return ProcEnd.Err;
                        }
                        else
                        {

                            try
                            {
                                if (temp_msg.IsExecute) // 実行指示なしの場合は、何も情報ないので、リトライしない
                                {
                                    long size;
                                    try
                                    {
                                        FileInfo fi = new FileInfo(msg.Path);
                                        size = fi.Length;
                                    }
                                    catch (Exception)
                                    {
                                        Log.Write(MethodInfo.GetCurrentMethod(), "(リトライ)ファイル情報取得失敗(アップロード中:キャッシュあれば開く)失敗", account, msg.Path);
                                        return ProcEnd.Retry;

                                    }
                                    // A zero-length local file counts as no cache. For example, a
                                    // 0-byte file causes Retry, while a 12-byte file gets a
                                    // success response of size 0 and is then opened.
                                    if (size > 0)
                                    {
                                        SendShellSuccessResponse(account, msg, 0);
                                        Execute(msg.Path);
                                        return ProcEnd.End;
                                    }
                                    else
                                    {
                                        Log.Write(MethodInfo.GetCurrentMethod(), "(リトライ)アップロード中:仮想:ロック不要:キャッシュなし", account, msg.Path);
                                        return ProcEnd.Retry;
                                    }
                                }
                                else
                                {
                                    Log.Write(MethodInfo.GetCurrentMethod(), "(リトライ)アップロード中:仮想:ロック不要:実行不要", account, msg.Path);
                                    return ProcEnd.Retry;
                                }
                            }
                            catch (Exception e)
                            {
                                // Any other failure in this branch is a hard error with
                                // Error_Others, not a retry.
                                Log.Write(MethodInfo.GetCurrentMethod(), "(仮想:キャッシュがあれば開く)失敗", account, msg.Path);
                                Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                                CreateErrorFileForDirectDownloader(temp_msg.TemporaryPath,
                                    DownloadProperty.Error_Others);
                                SendShellErrorResponse(account, msg);
                                return ProcEnd.Err;
                            }
                        }
                    }
                }

                // Check only reads the downloading list; OnProcess is what adds the ID. If another
                // job holds it, this request ends with Err. The error file is Error_Downloading
                // without a lock, or the lock-downloading or lock-offline variant when a lock was
                // asked.
                if (Static.Instance.DownloadingList.Check(clntobj.ID))
                {
                    // ダウンロードリストに現在期限が存在する
                    if (temp_msg.LockRequired)
                    {
                        if (NetworkStatus.Connected)
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "(エラー)ダウンロード中:ロック必要:オンライン", null, msg.Path);
                            CreateErrorFileForDirectDownloader(temp_msg.TemporaryPath,
                                    DownloadProperty.Error_LockDownloading);
                            SendShellErrorResponse(account, msg);
                        }
                        else
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "(エラー)ダウンロード中:ロック必要:オフライン", null, msg.Path);
                            CreateErrorFileForDirectDownloader(temp_msg.TemporaryPath,
                                    DownloadProperty.Error_LockOffline);
                            SendShellErrorResponse(account, msg);
                        }
                    }
                    else
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "(エラー)ダウンロード中:ロック不要", null, msg.Path);
                        CreateErrorFileForDirectDownloader(temp_msg.TemporaryPath,
                                DownloadProperty.Error_Downloading);
                        SendShellErrorResponse(account, msg);
                    }
                    return ProcEnd.Err;
                }
                else if (clntobj.ProcFlg == 1)
                {
                    // ProcFlg 1 means the record is already marked as in process; this method sets
                    // that mark itself at its end. A second job for the same record therefore
                    // waits and retries instead of running in parallel.
                    Log.Write(MethodInfo.GetCurrentMethod(), "(リトライ)アップロード/ダウンロード以外の処理中", null, msg.Path);
                    return ProcEnd.Retry;
                }

                // Offline: no server request is possible, so the result comes from local state
                // alone. A lock request returns End here, not Err as in the earlier lock failures.
                if (!NetworkStatus.Connected)
                {
                    // オフラインで、ロック不要の場合は、時間もかかるしエラーで終了してくれる
                    DirectDownloadMessage _msg = (DirectDownloadMessage)msg;
                    if (_msg.LockRequired)
                    {
                        CreateErrorFileForDirectDownloader(_msg.TemporaryPath,
                                DownloadProperty.Error_LockOffline);
                        SendShellErrorResponse(account, msg);
                        return ProcEnd.End;
                    }
                    else
                    {
                        // With AutoFlg 1 the local file is opened if asked and reported as
                        // success. For other records a non-empty local file is opened; an empty
                        // one, or no execute request, yields Error_Offline and Err.
                        if (clntobj.AutoFlg == 1)
                        {
                            if (_msg.IsExecute)
                            {
                                Execute(msg.Path);
                            } 
                            SendShellSuccessResponse(account, msg, 0);
                            return ProcEnd.End;
                        }
                        else
                        {

                            try
                            {
                                if (_msg.IsExecute) // 実行指示なしの場合は、何も情報ないので、エラーにしてしまうよ
                                {
                                    long size;
                                    try
                                    {
                                        FileInfo fi = new FileInfo(msg.Path);
                                        size = fi.Length;
                                    }
                                    catch (Exception e)
                                    {
                                        // A failed stat here retries instead of failing, the same
                                        // as the online cache check above.
                                        Log.Write(MethodInfo.GetCurrentMethod(), "(リトライ)(オフライン:ロックなし:仮想)ファイル情報取得失敗", account, msg.Path);
                                        Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                                        return ProcEnd.Retry;
                                    }
                                    if (size > 0)
                                    {
                                        SendShellSuccessResponse(account, msg, 0);
                                        Execute(msg.Path); // キャッシュあるからとりあえず処理を開く(開くだけ)
                                        return ProcEnd.End;
                                    }
                                    else
                                    {
                                        CreateErrorFileForDirectDownloader(_msg.TemporaryPath,
                                            DownloadProperty.Error_Offline);
                                        SendShellErrorResponse(account, msg);

                                        return ProcEnd.Err;
                                    }
                                }
                                else
                                {
                                    CreateErrorFileForDirectDownloader(_msg.TemporaryPath,
                                        DownloadProperty.Error_Offline);
                                    SendShellErrorResponse(account, msg);
                                    return ProcEnd.Err;

                                }
                            }
                            catch (Exception)
                            {
                                CreateErrorFileForDirectDownloader(_msg.TemporaryPath,
                                    DownloadProperty.Error_Others);
                                SendShellErrorResponse(account, msg);
                                return ProcEnd.Err;
                            }
                        }
                    }
                }

                // hashチェック　（アップロードで作成したファイルをダウンロードしようとしていると元に戻してしままう）
                if (clntobj.FolderFlg == 0)
                {
                    // Files only: if the local content's ETag differs from the recorded Etag, the
                    // local file has changed since the last sync. An upload is queued before the
                    // download goes on. An empty recorded Etag skips the check, and so does a
                    // zero-byte local file, so an empty placeholder never queues an upload. Errors
                    // are logged and the download continues.
                    try
                    {
                        FileInfo fi = new FileInfo(msg.Path);
                        var tempHash = Utils.CreateFileHash(msg.Path);
                        var tempSize = fi.Length;
                        var tempEtag =  Utils.CreateEtag(tempHash);
                        if (!string.IsNullOrEmpty(clntobj.Etag) && !clntobj.Etag.Equals(tempEtag) && tempSize > 0) 
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "更新直後のダウンロード(Enque4Upload)", account, msg.Path);
                            Thread4FEMng.Enque4Upload(new ChangeMessage()
                            {
                                Path = msg.Path,
                                ObjectID = fileObjectId,
                                Guid = msg.Guid,
                                ObjectType = ObjectType.FILE
                            });
                        }
                    }catch(Exception e)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "(更新直後のダウンロード)ファイル情報取得失敗", account, msg.Path);
                        Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                    }
                }

                // 編集中ファイルなのに、更新降りてきている場合、「AutoFlg」が「0」のまま上書きされてしまう可能性があるので、
                // catalogも更新したりはしないよ
                if (clntobj.AutoFlg == 0)
                {
                    // AutoFlg 0: the record is refreshed from the local file's times, content ETag
                    // and size, plus the object ID, before the download. Failing to read the file
                    // or folder retries the whole job.
                    if (clntobj.FolderFlg == 0)
                    {
                        FileInfo fiUpd;
                        string fiUpdFileHash;
                        DateTime creationTime;
                        DateTime lastAccessTime;
                        DateTime lastWriteTime;
                        long fileSize;
                        try
                        {
                            fiUpd = new FileInfo(msg.Path);
                            // A missing placeholder is recreated as a zero-byte file and its
                            // conflict flag is cleared before its metadata is read.
                            if (!fiUpd.Exists)
                            {
                                Utils.SafeCreateZeroFile(msg.Path, account);
                                DB.DataHelper.UpdateConflictFlg(msg.Guid, msg.Path, 0);
                                // FileInfo caches the state from its first query. Without Refresh
                                // it would still describe the missing file, and Length would throw
                                // although the file now exists.
                                fiUpd.Refresh();
                            }
                            fiUpdFileHash = Utils.CreateFileHash(msg.Path);
                            creationTime = fiUpd.CreationTime;
                            lastAccessTime = fiUpd.LastAccessTime;
                            lastWriteTime = fiUpd.LastWriteTime;
                            fileSize = fiUpd.Length;
                        }
                        catch (Exception e)
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "ファイル情報取得失敗", account, msg.Path);
                            Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                            return ProcEnd.Retry;
                        }
                        DB.DataHelper.UpdateAfterVirtualbyBatch(msg.Guid, clntobj.ID, creationTime, lastAccessTime,
                            lastWriteTime, Utils.CreateEtag(fiUpdFileHash), fileSize, fileObjectId);
                    }
                    else
                    {
                        DateTime creationTime;
                        DateTime lastAccessTime;
                        DateTime lastWriteTime;
                        try
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(msg.Path);
                            creationTime = dirInfo.CreationTime;
                            lastAccessTime = dirInfo.LastAccessTime;
                            lastWriteTime = dirInfo.LastWriteTime;
                        }
                        catch (Exception e)
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "ディレクトリー情報取得失敗", account, msg.Path);
                            Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                            return ProcEnd.Retry;
                        }
                        // Folders have no content, so an empty ETag and size 0 are stored with the
                        // folder times.
                        DB.DataHelper.UpdateAfterVirtualbyBatch(msg.Guid, clntobj.ID, creationTime, lastAccessTime,
                            lastWriteTime, string.Empty, (long)0, fileObjectId);
                    }
                }

                // Sets the processing mark (ProcFlg 1) that later jobs test above.
                // RetryProcessRecovery, OnProcess and ExecuteAfterProcess write 0 again on their
                // exits.
                DB.DataHelper.UpdateProc(msg.Guid, clntobj.ID, 1);
            }
            else
            {
                // No client record means there is nothing to download against. The message is cast
                // directly to reach its TemporaryPath for the error file.
                Log.Write(MethodInfo.GetCurrentMethod(), "clntobj == null", account, msg.Path);
                CreateErrorFileForDirectDownloader(((DirectDownloadMessage)msg).TemporaryPath,
                    DownloadProperty.Error_Others);
                SendShellErrorResponse(account, msg);
                return ProcEnd.Err;
            }
            // Complete lets the request go on to the server phase. Every early exit above returns
            // End, Err or Retry instead.
            return ProcEnd.Complete;
        }

        /// <summary>
        /// Clears the processing mark (ProcFlg 0) set at the end of ExecuteBeforeProcess, using the
        /// client record found by path, so a retried job does not see itself as busy.
        /// </summary>
        protected override ProcEnd RetryProcessRecovery(Message msg)
        {
            ClntObject clntobj = DB.DataHelper.GetClntObjectByPathUpper(msg.Guid,msg.Path);
            DB.DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);
            return ProcEnd.Complete;
        }

        /// <summary>
        /// This process is executed after receiving a response from the server. 
        /// </summary>
        public override async Task<ProcEnd> OnProcess(Message msg)
        {
            try
            {
                // Publishes the path being downloaded in shared static state for as long as this
                // method runs; the finally block sets it back to an empty string on every exit.
                Static.Instance.FilePath4Download = msg.Path;

                Account account = DB.DataHelper.GetAccountByGUID(msg.Guid);

                // キャッシュ用ファイル名（telでもgptでも使う）
                tempfile_fullpath = ((DownloadMessage)msg).TemporaryPath;

                // Method handle passed to both isDiskOverFlow calls for their logging.
                MethodBase correntMethod = MethodInfo.GetCurrentMethod();

                // The view record supplies the server key, expected size, client ETag and flags.
                // Without it the request is not sent and the job ends with Error_NoMetaData.
                VwObject vwobj = DB.DataHelper.GetVWObjectByPathUpper(account.GUID, msg.Path);

                // VWOBJに無い(削除されている)場合は、リクエストを送信しない。
                if (vwobj == null)
                {
                    CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_NoMetaData);
                    SendShellErrorResponse(account, msg);
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                        Properties.Resources.messResultFail,
                        Properties.Resources.errMessFileNotExist,
                        account.ID, DateTime.Now, msg.Path, "");
                    return ProcEnd.End;
                }

                // check upload flag
                if (!String.IsNullOrEmpty(Static.Instance.FilePath4Upload) &&
                    Static.Instance.FilePath4Upload.ToLower() == msg.Path.ToLower())
                {
                    // proc flag == upload's file
                    CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Uploading);
                    // The upload check is repeated here because an upload may have started after
                    // ExecuteBeforeProcess. The processing mark is cleared so the record is not
                    // left busy.
                    SendShellErrorResponse(account, msg);

                    DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                        Properties.Resources.messResultFail,
                        Properties.Resources.errMessNowUploading,
                        account.ID, DateTime.Now, msg.Path, "");
                    return ProcEnd.End;
                }

                // CheckAndAdd returns true when the ID is already listed, and that ends this job.
                // Otherwise it adds the ID, and the exit paths below call Remove to release it.
                // ExecuteAfterProcess also calls Remove with the client record's ID.
                if (Static.Instance.DownloadingList.CheckAndAdd(vwobj.ID))
                {
                    DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                    CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Downloading);
                    SendShellErrorResponse(account, msg);
                    return ProcEnd.End;
                }

                // check ClntDelFlg
                bool localExist = false;
                

                // localExist is set only when the file is on disk and the view record says it was
                // already downloaded (DownloadFlg 1). It turns the request into a conditional GET.
                FileInfo fileInfo = new FileInfo(msg.Path);
                if (fileInfo.Exists)
                {
                    var fileHash = Utils.CreateFileHash(msg.Path);
                    Utils.CreateEtag(fileHash);

                    // サーバーからの更新を受けている場合、ローカルファイルがある
                    // 既にダウンロードが済んでいる場合
                    if (vwobj.DownloadFlg == 1)
                    {
                        // 既にローカルにファイルが存在している
                        localExist = true;
                    }
                }


                // A nonzero ClntDelFlg ends the job as file-not-exist. The processing mark and the
                // list entry are both released first.
                if (vwobj.ClntDelFlg != 0)
                {
                    DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                    CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                    SendShellErrorResponse(account, msg);
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                        Properties.Resources.messResultFail,
                        Properties.Resources.errMessFileNotExist,
                        account.ID, DateTime.Now, msg.Path, "");
                    Static.Instance.DownloadingList.Remove(vwobj.ID);
                    return ProcEnd.End;
                }

                // Expected size from the server record, 0 when unknown. It sets the request
                // timeout and the first disk-space check.
                long size = 0;
                if (vwobj.SvrSize != null)
                {
                    size = vwobj.SvrSize.Value;
                }

                // A required lock is taken before downloading; .Result blocks this async method
                // until the lock call returns. On failure the lock's ErrorMessage goes into the
                // error file. On success the state becomes Locked, though the response headers
                // later decide the final value.
                if (((DownloadMessage)msg).LockRequired)
                {
                    LockResult lockRes = PutObjectLock(vwobj.ClntKey,account.BucketName,account.GUID).Result;
                    if (lockRes.IsError)
                    {
                        DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                        CreateErrorFileForDirectDownloader(tempfile_fullpath, lockRes.ErrorMessage);
                        SendShellErrorResponse(account, msg);
                        Static.Instance.DownloadingList.Remove(vwobj.ID);
                        return ProcEnd.Err;
                    }
                    else
                    {
                        lockStatusResult = DordetiaLockStatus.Locked;
                    }
                }
                else
                {
                    // Without a lock request, the client record's lock flag is cast to the
                    // provisional lock state.
                    lockStatusResult = (DordetiaLockStatus)vwobj.ClntLockFlg;
                }
                long size2 = 0;
                // Range Requestは使わず、通常のダウンロード

                bool retry_flag = false;

                // The loop body normally runs once. The only continue is the one-time certificate
                // retry in the WebException handler; every other way out is a return or a break.
                while (true)
                {
                    try
                    {
                        GetObjectRequest req = new GetObjectRequest(account.IsOtgCollaborate,account.BucketName,vwobj.ClntKey,account.GUID);

                        if (localExist)
                        {
                            var ETag = vwobj.ClntEtag;
                            // The stored client ETag is sent in quotes, so abc becomes "abc". The
                            // server can then answer 304 when the local copy is current.
                            req.IfNoneMatch = "\"" + ETag + "\"";
                        }

                        // タイムアウト時間設定
                        req.SetTimeOut(GetTimeoutFromSize(size));

                        // ディレクトリーの空き容量チェック
                        DriveInfo di = new DriveInfo(account.DordetiaFolder.Substring(0, 1));
                        // The drive is named by the first character of the account folder, so that
                        // folder must start with a drive letter.
                        long dir_freespace = di.AvailableFreeSpace;
                        // The setting is in GiB and is turned into bytes as the stop threshold.
                        // For example, 5 gives 5 × 1024 × 1024 × 1024 = 5,368,709,120 bytes.
                        long dl_stop_diskspace = Config.DLStopDiskSpace * 1024L * 1024L * 1024L;
                        if (isDiskOverFlow(correntMethod, dir_freespace, size, dl_stop_diskspace, msg.Path))
                        {
                            DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                            CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                            SendShellErrorResponse(account, msg);
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                Properties.Resources.messResultFail,
                                Properties.Resources.errMessDiskSpaceWarning,
                                account.ID, DateTime.Now, msg.Path, "");
                            ErrorData.SendError(Properties.Resources.errMessDiskSpaceWarning, msg.Path);
                            Static.Instance.DownloadingList.Remove(vwobj.ID);
                            return ProcEnd.Err;
                        }

                        // After the await, a connection exception stored on the request is
                        // rethrown, so the WebException handler below treats it like a direct
                        // failure.
                        await req.OnExecuteAsync();
                        if (req.ExceptionConnected != null)
                        {
                            throw req.ExceptionConnected;
                        }
                        // The response's ContentLength is used for a second disk check, because
                        // the estimate from the record may have been 0 when SvrSize was null.
                        GetObjectResponse res = (GetObjectResponse)req.GetResponse();

                        // ダウンロードでサーバーから取得したファイルサイズ
                        long getObjectSize = res.ContentLength;


                        // ディレクトリーの空き容量チェック
                        if (isDiskOverFlow(correntMethod, di.AvailableFreeSpace, getObjectSize, dl_stop_diskspace, msg.Path))
                        {
                            DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                            CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                            SendShellErrorResponse(account, msg);
                            res.Close();
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                Properties.Resources.messResultFail,
                                Properties.Resources.errMessDiskSpaceWarning,
                                account.ID, DateTime.Now, msg.Path, "");
                            ErrorData.SendError(Properties.Resources.errMessDiskSpaceWarning, msg.Path);
                            Static.Instance.DownloadingList.Remove(vwobj.ID);
                            return ProcEnd.Err;
                        }

                        // The reply written here carries the object's size and is written before
                        // the body is read. The reply type and ProcessCode follow the message
                        // type: DirectDownload for a DirectDownloadMessage, Download otherwise.
                        DordetiaProtocol.DordetiaMessageResponseBodyBase message = null;
                        ResponseMessageHeader messageHeader = new ResponseMessageHeader();
                        if (msg is DirectDownloadMessage)
                        {
                            message = new DordetiaProtocol.DirectDownloadResponseMessage();
                            ((DordetiaProtocol.DirectDownloadResponseMessage)message).Size = getObjectSize;
                            messageHeader.ProcessCode = ProcessCode.DirectDownload;
                        }
                        else
                        {
                            message = new DordetiaProtocol.DownloadResponseMessage();
                            ((DordetiaProtocol.DownloadResponseMessage)message).Size = getObjectSize;
                            messageHeader.ProcessCode = ProcessCode.Download;
                        }
                        // Header fields: version 100, the account GUID parsed with new Guid (which
                        // throws on a malformed string), Success, and counts taken from the body.
                        messageHeader.Version = 100;
                        messageHeader.Guid = new Guid(account.GUID);
                        messageHeader.ReturnCode = ReturnCode.Success;
                        messageHeader.DataNum = message.DataNum;
                        messageHeader.DataLength = message.DataLength;
                        message.Header = messageHeader;
                        // The reply goes to shared memory named by the message. The body is then
                        // streamed into the temp file. That call returns the byte count, -1 on
                        // cancel, or another negative value on failure, and the checks below
                        // handle each case.
                        message.Write(((DownloadMessage)msg).MemoryName);

                        // ファイル更新
                        size2 = Utils.CreateDummyFile(res, tempfile_fullpath, FileMode.Truncate);

                        // キャンセル処理
                        if (size2 == -1)
                        {
                            // cancel
                            try
                            {
                                res.Close();
                            }
                            catch (Exception) { }
                            // On cancel, the partial temp file is removed and so is the marker
                            // beside it, which has the same name with extension .__cncl__ (x.tmp
                            // pairs with x.__cncl__). A lock taken by this request is then
                            // released.
                            if (!Utils.CancelableFileDelete(tempfile_fullpath))
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "CancelableFileDelete:失敗", account, tempfile_fullpath);
                            }
                            // 取消の印は使ったので消す(残すと同じ名前のファイルを開くたびに取り消される)
                            Utils.SafeDeleteFile(Path.ChangeExtension(tempfile_fullpath, ".__cncl__"));
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                Properties.Resources.messResultInfo,
                                Properties.Resources.infoMessFileDownloadCancel,
                                account.ID, DateTime.Now, msg.Path, "");

                            Static.Instance.DownloadingList.Remove(vwobj.ID);
                            DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                            Static.Instance.DownloadingList.Remove(vwobj.ID);
                            if (((DownloadMessage)msg).LockRequired)
                            {
                                LockResult lockRes = PutObjectUnlock(vwobj.ClntKey, account.BucketName, account.GUID).Result;
                                if (!lockRes.IsError)
                                {
                                    // Only a successful unlock changes the state to Unlocked; a
                                    // failed one leaves Locked.
                                    lockStatusResult = DordetiaLockStatus.Unlocked;
                                }
                            }
                            return ProcEnd.Err;
                        }

                        try
                        {
                            res.Close();
                        }
                        catch (Exception) { }

                        // A negative count other than -1 is a write failure, reported as a
                        // download failure.
                        if (0 > size2)
                        {
                            DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                            CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                            SendShellErrorResponse(account, msg);
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                Properties.Resources.messResultFail,
                                Properties.Resources.errMessFileDownloadFail,
                                account.ID, DateTime.Now, msg.Path, "");
                            ErrorData.SendError(Properties.Resources.errMessFileDownloadFail, msg.Path);

                            Static.Instance.DownloadingList.Remove(vwobj.ID);
                            return ProcEnd.Err;
                        }

                        // 一時ファイル存在チェック
                        if (!System.IO.File.Exists(tempfile_fullpath))
                        {
                            // The temp file can be missing even after a non-negative count; that
                            // case is also a download failure.
                            DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                            CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                            SendShellErrorResponse(account, msg);
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                Properties.Resources.messResultFail,
                                Properties.Resources.errMessFileDownloadFail,
                                account.ID, DateTime.Now, msg.Path, "");
                            ErrorData.SendError(Properties.Resources.errMessFileDownloadFail, msg.Path);

                            Static.Instance.DownloadingList.Remove(vwobj.ID);

                            return ProcEnd.Err;
                        }

                        // 一時ファイルhash・サイズチェック
                        string tempEtag = Utils.CreateEtag(Utils.CreateFileHash(tempfile_fullpath));
                        // The server ETag arrives in quotes, which are stripped before comparing
                        // it with the local one. This assumes CreateEtag uses the server's ETag
                        // form. Content and length must both match: 1,000 bytes received against a
                        // ContentLength of 1,024 fails even when the ETags agree. On a mismatch
                        // the temp file is deleted.
                        string downloadEtag = res.ETag.Replace("\"", "");
                        if (tempEtag != downloadEtag || res.ContentLength != size2)
                        {
                            DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                            Utils.CancelableFileDelete(tempfile_fullpath);
                            CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                            SendShellErrorResponse(account, msg);
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                Properties.Resources.messResultFail,
                                Properties.Resources.errMessFileDownloadFail,
                                account.ID, DateTime.Now, msg.Path, "");
                            ErrorData.SendError(Properties.Resources.errMessFileDownloadFail, msg.Path);
                            Static.Instance.DownloadingList.Remove(vwobj.ID);
                            return ProcEnd.Err;
                        }
                        

                        // A 304 seen as a normal response ends the job with End, and no metadata
                        // is captured into the fields.
                        if (res.Response.StatusCode == HttpStatusCode.NotModified)
                        {
                            //304条件付きGet用
                            Static.Instance.DownloadingList.Remove(vwobj.ID);
                            return ProcEnd.End;
                        }

                        // Lock state from the response. An explicit Unlocked wins. Otherwise a
                        // non-empty owner ID means Locked and an empty one means Unlocked; a null
                        // owner ID also differs from empty and yields Locked. This overrides the
                        // Locked set after PutObjectLock.
                        if ((int)res.XDordetiaLockStatus == (int)DordetiaLockStatus.Unlocked)
                        {
                            lockStatusResult = DordetiaLockStatus.Unlocked;
                        }
                        else
                        {
                            // 詳細ステータスが取得できていない場合、OwnerIDで判断する
                            if (res.XDordetiaLockOwnerId != String.Empty)
                            {
                                lockStatusResult = DordetiaLockStatus.Locked;
                            }
                            else
                            {
                                lockStatusResult = DordetiaLockStatus.Unlocked;
                            }
                        }

                        // These four values are what ExecuteAfterProcess stamps on the file and
                        // stores. Only this path and the 304 handler below set them.
                        XDordetiaContentLastModified = res.XDordetiaContentLastModified;
                        Date = res.Date;
                        ETag = res.ETag;
                        ContentLength = (long)res.ContentLength;

                        Static.Instance.DownloadingList.Remove(vwobj.ID);
                        return ProcEnd.Complete;
                    }
                    catch (System.Net.WebException e)
                    {
                        // 認証エラー で サーバー証明書があってる場合(一回だけ)≒認証エラー誤判定
                        if (e.Message.Contains("証明書") && !retry_flag)
                        {
                            // A WebException whose message contains the text tested above is
                            // retried once, but only when the account has both a certificate file
                            // and a certificate password set. retry_flag prevents a second pass.
                            Account ac = DB.DataHelper.GetAccountByGUID(msg.Guid);

                            // サーバー証明書あってる場合
                            if (ac != null && !string.IsNullOrEmpty(ac.CertificationPassword) && !string.IsNullOrEmpty(ac.CertificationFile))
                            {
                                retry_flag = true;

                                continue;
                            }
                        }

                        // Any failure that is not retried discards the temp file first. The
                        // request ID header is read from the error response when there is one, and
                        // the response is closed.
                        Utils.CancelableFileDelete(tempfile_fullpath);
                        HttpWebResponse res = (HttpWebResponse)e.Response;
                        string xDordetiaRequestId = string.Empty;
                        if (res != null)
                        {
                            xDordetiaRequestId = res.Headers["x-dordetia-request-id"];
                            try
                            {
                                res.Close();
                            }
                            catch (Exception) { }
                        }

                        // Errors classed as network or retryable end the job with End, after the
                        // error file, the reply and releasing both the processing mark and the
                        // list entry.
                        var errType = Utils.CheckErrorTypeAndRetry(e);
                        if (errType == WebExceptionType.NetworkError || errType == WebExceptionType.RetryError)
                        {
                            CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                            SendShellErrorResponse(account, msg);
                            DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                            Static.Instance.DownloadingList.Remove(vwobj.ID);
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                Properties.Resources.messResultFail,
                                Utils.GetMessageFromWebException(e),
                                account.ID, DateTime.Now, msg.Path, "");
                            return ProcEnd.End;
                        }

                        if (errType == WebExceptionType.NetworkError)
                        {
                            CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Offline);
                            SendShellErrorResponse(account, msg);
                            DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                            break;
                        }

                        // Protocol errors carry an HTTP status. A 304 answers the conditional GET:
                        // the current local file is copied to the temp path so the normal
                        // replacement still happens. A 404 is reported as file-not-exist. Any
                        // other status is reported with the exception text.
                        if (e.Status == WebExceptionStatus.ProtocolError)
                        {
                            if (res.StatusCode == HttpStatusCode.NotModified)
                            {
                                // 304条件付きGet用
                                File.Copy(msg.Path, tempfile_fullpath);
                                FileAttributes attr = File.GetAttributes(tempfile_fullpath);
                                // 属性 ＆ 読み取り専用(番号 &  1)をビット削除する
                                // コピーしたファイルに読み取り専用属性が引継がれてしまうため、レジストリ登録前に読み取り専用属性をOFFする
                                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    attr = attr & ~FileAttributes.ReadOnly;
                                    File.SetAttributes(tempfile_fullpath, attr);
                                }

                                // For a 304 the metadata comes from the local file, not from
                                // headers: its write time, an ETag computed without quotes, the
                                // current time as the date, and its length.
                                FileInfo fi = new FileInfo(msg.Path);
                                XDordetiaContentLastModified = fi.LastWriteTime;
                                ETag = Utils.CreateEtag(Utils.CreateFileHash(tempfile_fullpath));
                                Date = DateTime.Now;
                                ContentLength = fi.Length;
                                DordetiaProtocol.DordetiaMessageResponseBodyBase message = null;

                                ResponseMessageHeader messageHeader = new ResponseMessageHeader();
                                if (msg is DirectDownloadMessage)
                                {
                                    message = new DordetiaProtocol.DirectDownloadResponseMessage();
                                    ((DordetiaProtocol.DirectDownloadResponseMessage)message).Size = fi.Length;
                                    messageHeader.ProcessCode = ProcessCode.DirectDownload;
                                }
                                else
                                {
                                    message = new DordetiaProtocol.DownloadResponseMessage();
                                    ((DordetiaProtocol.DownloadResponseMessage)message).Size = fi.Length;
                                    messageHeader.ProcessCode = ProcessCode.Download;
                                }
                                messageHeader.Version = 100;
                                messageHeader.Guid = new Guid(account.GUID);
                                messageHeader.ReturnCode = ReturnCode.Success;
                                messageHeader.DataNum = message.DataNum;
                                messageHeader.DataLength = message.DataLength;
                                message.Header = messageHeader;
                                message.Write(((DownloadMessage)msg).MemoryName);
                                // Returns Complete, the same result as a fresh download, after
                                // writing a Success reply with the local file's size.
                                return ProcEnd.Complete;
                            }
                            else if (res.StatusCode == HttpStatusCode.NotFound)
                            {
                                // A missing object releases the list entry and processing mark and
                                // ends with Err and the file-not-exist message.
                                Static.Instance.DownloadingList.Remove(vwobj.ID);
                                DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                                CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                                SendShellErrorResponse(account, msg);
                                PutObjectResponse range = new PutObjectResponse(res);
                                Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                    Properties.Resources.messResultFail,
                                    Properties.Resources.errMessFileNotExist,
                                    account.ID, DateTime.Now, msg.Path, "");
                                ErrorData.SendError(Properties.Resources.errMessFileNotExist, msg.Path);
                                return ProcEnd.Err;
                            }
                            else
                            {
                                DB.DataHelper.UpdateProc(msg.Guid, vwobj.ID, 0);
                                CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                                SendShellErrorResponse(account, msg);
                                Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                    Properties.Resources.messResultFail,
                                    Utils.GetMessageFromWebException(e),
                                    account.ID, DateTime.Now, msg.Path, "");
                                ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);
                                // break leaves the loop for the shared Remove and Err after it.
                                break;
                            }
                        }
                        else
                        {
                            CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                            SendShellErrorResponse(account, msg);
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                                Properties.Resources.messResultFail,
                                Utils.GetMessageFromWebException(e),
                                account.ID, DateTime.Now, msg.Path, "");
                            ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);
                            break;
                        }
                    }
                }

                // Reached only through break: releases the list entry and fails the job.
                Static.Instance.DownloadingList.Remove(vwobj.ID);
                return ProcEnd.Err;
            }
            catch (Exception e)
            {
                // account and vwobj were declared inside the try block and are out of scope here,
                // so both are looked up again by msg.Guid and path.
                Account account = DB.DataHelper.GetAccountByGUID(msg.Guid);
                VwObject vwObj = DB.DataHelper.GetVWObjectByPathUpper(msg.Guid, msg.Path);

                if (vwObj != null)
                {
                    DB.DataHelper.UpdateProc(msg.Guid, vwObj.ID, 0);
                }

                // If the exception came before tempfile_fullpath was set, this uses the value left
                // from an earlier run on this instance, or null.
                CreateErrorFileForDirectDownloader(tempfile_fullpath, DownloadProperty.Error_Others);
                SendShellErrorResponse(account, msg);

                Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                    Properties.Resources.messResultFail,
                    Utils.GetMessageFromWebException(e),
                    account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);

                if (vwObj != null)
                {
                    Static.Instance.DownloadingList.Remove(vwObj.ID);
                }

                return ProcEnd.Err;
            }
            finally
            {
                Static.Instance.FilePath4Download = "";
            }
        }

        /// <summary>
        /// This process is executed after all processes are complete. 
        /// </summary>
        public override ProcEnd ExecuteAfterProcess(Message msg)
        {
            Account account = DB.DataHelper.GetAccountByGUID(msg.Guid);
            ClntObject clntobj = DB.DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            try
            {
                // downloadProperty starts as Required, meaning the temp file should replace the
                // local file. Each check below may change it to NotRequired, Error_Uploading or
                // Error_Others.
                DownloadProperty downloadProperty = DownloadProperty.Required;
                // Without an account the temp file is deleted, the processing mark is cleared if a
                // record exists, and the job ends quietly with End.
                if (account == null)
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "account == null", null, msg.Path);
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                        Properties.Resources.messResultFail,
                        Properties.Resources.errMessSystemError,
                        "", DateTime.Now, msg.Path, "");
                    if (!Utils.SafeDeleteFile(tempfile_fullpath))
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "SafeDeleteFile失敗:", account, tempfile_fullpath);
                    }
                    if (clntobj != null)
                    {
                        DB.DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);
                    }
                    return ProcEnd.End;
                }

                // A missing client record marks the result Error_Others. When the record exists,
                // its ID is released from the downloading list.
                if (clntobj == null)
                {
                    downloadProperty = DownloadProperty.Error_Others;
                }
                else
                {
                    Static.Instance.DownloadingList.Remove(clntobj.ID);
                }

                // check raw
                if (!System.IO.File.Exists(msg.Path))
                {
                    // When nothing exists at the target path, the temp download is deleted here.
                    try
                    {
                        if (!Utils.SafeDeleteFile(tempfile_fullpath))
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "SafeDeleteFile失敗", null, tempfile_fullpath);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "SafeDeleteFile失敗", null, tempfile_fullpath);
                        Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                    }
                }

                SvrObject svrObj = DB.DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
                if (svrObj == null)
                {
                    downloadProperty = DownloadProperty.Error_Others;
                }

                bool fileCreated = false;
                // Replacement is decided only when both the client and server records exist. The
                // local file is compared with the temp download and with the server record's ETag
                // and size, where a null size counts as 0.
                if (clntobj != null && svrObj != null)
                {
                    var tempHash = Utils.CreateFileHash(tempfile_fullpath);
                    var tempEtag = Utils.CreateEtag(tempHash);
                    var tempSize = new System.IO.FileInfo(tempfile_fullpath).Length;
                    var downloadEtag = svrObj.Etag;
                    var downloadSize = svrObj.Size == null ? 0 : svrObj.Size.Value;

                    // The target already exists. An empty file is moved aside with
                    // SafeDeleteOldFile. A file identical to the download, with the same ETag and
                    // size, is deleted. One matching the server record is moved aside. Anything
                    // else counts as a local edit and is handled by its age below.
                    if (System.IO.File.Exists(msg.Path))
                    {
                        FileInfo destFi = new FileInfo(msg.Path);
                        var hash = Utils.CreateEtag(Utils.CreateFileHash(msg.Path));
                        var size = destFi.Length;
                        if (size == 0)
                        {
                            // ただし安全な削除時に削除に成功した場合は、ログを出さない
                            if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, msg.Guid, msg.Path))
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "(size == 0)ファイルの安全な削除失敗", account, msg.Path);
                                // If the empty file cannot be moved aside, NotRequired stops the
                                // overwrite.
                                downloadProperty = DownloadProperty.NotRequired;
                            }
                        }
                        else if (hash == tempEtag && size == tempSize)
                        {
                            if (!Utils.SafeDeleteFile(msg.Path))
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "(hash == tempEtag && size == tempSize)ファイルの安全な削除失敗", account, msg.Path);
                            }
                        }
                        else if (hash == downloadEtag && size == downloadSize)
                        {
                            if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, msg.Guid, msg.Path))
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "(hash == downloadEtag && size == downloadSize)ファイルの安全な削除失敗", account, msg.Path);
                            }
                        }
                        else
                        {
                            // A differing file is moved aside only when both its write time and
                            // its creation time are more than three minutes old; written 4 minutes
                            // ago qualifies, 2 minutes ago does not. A recent file is kept, the
                            // temp file is dropped, and the result becomes Error_Uploading.
                            if (destFi.LastWriteTime.AddMinutes(3) < DateTime.Now && destFi.CreationTime.AddMinutes(3) < DateTime.Now)
                            {
                                if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, msg.Guid, msg.Path))
                                {
                                    Log.Write(MethodInfo.GetCurrentMethod(), "(fi.LastWriteTime.AddMinutes(3) < DateTime.Now)ファイルの安全な削除失敗", account, msg.Path);
                                    downloadProperty = DownloadProperty.NotRequired;
                                }
                            }
                            else
                            {
                                try
                                {
                                    if (!Utils.SafeDeleteFile(tempfile_fullpath))
                                    {
                                        Log.Write(MethodInfo.GetCurrentMethod(), "(else)ファイル削除失敗", account, tempfile_fullpath);
                                    }
                                    downloadProperty = DownloadProperty.Error_Uploading;
                                }
                                catch (Exception e)
                                {
                                    Log.Write(MethodInfo.GetCurrentMethod(), "(else)ファイル削除失敗", account, tempfile_fullpath);
                                    Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                                }
                            }
                        }
                    }

                    // Required: the temp file gets the server last-modified time and is moved onto
                    // the target. If the move leaves no file, the file is recreated. Attributes
                    // are then reset to Normal.
                    if (downloadProperty == DownloadProperty.Required)
                    {
                        // 上書きするファイルが存在している場合 (コピー後の属性付与、ファイル助成日設定などに影響がでるのを考慮)
                        if (File.Exists(msg.Path))
                        {
                            // A file still at the target here marks the result Error_Others, while
                            // the move and attribute steps below still run.
                            downloadProperty = DownloadProperty.Error_Others;
                        }

                        File.SetLastWriteTime(tempfile_fullpath, XDordetiaContentLastModified);
                        Utils.SafeMoveToFile(tempfile_fullpath, msg.Path, account);

                        if (!File.Exists(msg.Path))
                        {
                            // fileCreated notes that the file was recreated, not moved in, and
                            // that later stops it from being opened.
                            Process.ReCreateFile(account, msg.Path);
                            fileCreated = true;
                        }

                        File.SetAttributes(msg.Path, FileAttributes.Normal);
                        // A null CanWrite leaves the file writable. Any value other than 1 adds
                        // ReadOnly to the attributes already set; for example, 0 makes the file
                        // read-only.
                        if (svrObj.CanWrite != null && svrObj.CanWrite != 1)
                        {
                            FileAttributes attr = File.GetAttributes(msg.Path);
                            attr = attr | FileAttributes.ReadOnly;
                            File.SetAttributes(msg.Path, attr);
                        }

                        if (!Utils.SafeDeleteFile(tempfile_fullpath))
                        {
                            Log.Write(MethodInfo.GetCurrentMethod(), "(dlProperty == DownloadProperty.Required)ファイル削除失敗", account, tempfile_fullpath);
                        }
                    }
                }

                // Final temp cleanup for every result that reaches this point, including when the
                // temp file was already moved.
                if (!Utils.CancelableFileDelete(tempfile_fullpath))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "一時DLファイル削除失敗:", account, tempfile_fullpath);
                }

                // Error_Others: log, recreate the file if it is missing, clear the mark, show an
                // error dialog with the path, and return Err. NotRequired and Error_Uploading go
                // on to the database update as a success does.
                if (downloadProperty == DownloadProperty.Error_Others)
                {
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                        Properties.Resources.messResultFail,
                        Properties.Resources.errMsgFileGetFailedFileNotOpened,
                        account.ID, DateTime.Now, msg.Path, "");
                    if (!System.IO.File.Exists(msg.Path))
                    {
                        Process.ReCreateFile(account, msg.Path);
                    }
                    DB.DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);
                    Utils.ShowMessage(Properties.Resources.errMsgFileGetFailedFileNotOpened + "\n\n" + msg.Path,
                        Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error, null);
                    return ProcEnd.Err;
                }

                // Folders store only their times, with an empty ETag and size 0. Files store the
                // server metadata from OnProcess, with quotes stripped from the ETag, next to the
                // local file's times, ETag, size and object ID.
                if (clntobj.FolderFlg == 1)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(msg.Path);
                    DB.DataHelper.UpdateObjectData(msg.Guid, clntobj.ID, dirInfo.LastWriteTime, dirInfo.LastAccessTime, string.Empty, 0, FlgType.OFF);
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(msg.Path);
                    string createFileHash = Utils.CreateFileHash(msg.Path);
                    string createEtag = Utils.CreateEtag(createFileHash);
                    DB.DataHelper.UpdateObjectAfterDownload(msg.Guid, clntobj.ID, clntobj.Key,
                        XDordetiaContentLastModified, ETag.Replace("\"", ""), ContentLength,
                        fileInfo.LastWriteTime, fileInfo.LastAccessTime, createEtag, fileInfo.Length, Utils.GetFileObjectID(msg.Path), Date, true);
                    // LockFlg 2 is never changed. Otherwise Locked is written only over 0 and
                    // Unlocked only over 1. For example, LockFlg 0 with Locked becomes Locked, and
                    // LockFlg 1 with Unlocked becomes Unlocked. Any other pair, or
                    // UnlockProcessing, leaves it unchanged.
                    if (clntobj.LockFlg != 2)
                    {
                        if (lockStatusResult == DordetiaLockStatus.Locked)
                        {
                            if (clntobj.LockFlg == 0)
                            {
                                DB.DataHelper.UpdateLock(msg.Guid, clntobj.ID, DordetiaLockStatus.Locked);
                            }
                        }
                        else if (lockStatusResult == DordetiaLockStatus.Unlocked && clntobj.LockFlg == 1)
                        {
                            DB.DataHelper.UpdateLock(msg.Guid, clntobj.ID, DordetiaLockStatus.Unlocked);
                        }
                    }
                }

                // The processing mark is cleared before the shell is notified and the file is
                // opened.
                DB.DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);

                // Tells the shell about the item and then its parent folder, so open views
                // refresh.
                FormUtils.SHChangeNotify(8192u, clntobj.Path);
                FormUtils.SHChangeNotify(4096u, Path.GetDirectoryName(clntobj.Path));

                // A cancel marker beside the temp file ends the job without opening it. The marker
                // is deleted, a lock taken by this request is released, and the cancel is logged.
                string file = Path.ChangeExtension(tempfile_fullpath, ".__cncl__");
                if (File.Exists(file))
                {
                    if (!Utils.SafeDeleteFile(file))
                    {
                        Log.Write(MethodInfo.GetCurrentMethod(), "SafeDeleteFile失敗", null, file);
                    }
                    if (((DownloadMessage)msg).LockRequired)
                    {
                        if (!PutObjectUnlock(clntobj.Key, account.BucketName, account.GUID).Result.IsError)
                        {
                            DB.DataHelper.UpdateLock(msg.Guid, clntobj.ID, DordetiaLockStatus.Unlocked);
                        }
                    }
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                        Properties.Resources.messResultInfo,
                        Properties.Resources.infoMessFileDownloadCancel,
                        account.ID, DateTime.Now, msg.Path, "");
                    return ProcEnd.Complete;
                }

                // Opens the file only when asked, and only when it was moved in rather than
                // recreated.
                if (((DownloadMessage)msg).IsExecute && !fileCreated)
                {
                    Execute(msg.Path);
                }

                // With the auto-open setting at 1 and a locked request that was executed, the
                // editing-file list opens on a worker task. The cast needs a DirectDownloadMessage
                // here too.
                if (Config.LockedListAutoOpen == 1 && ((DownloadMessage)msg).LockRequired && ((DirectDownloadMessage)msg).IsExecute)
                {
                    Task.Factory.StartNew(() => {
                        try
                        {
                            Static.Instance.MainForm.OpenEdtingFileListInvoke();
                        }
                        catch(Exception e)
                        {
                            Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                        }
                    });
                }

                Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                    Properties.Resources.messResultSuccess,
                    "",
                    account.ID, DateTime.Now, msg.Path, "");

                // Records the time of the last successful download in shared state.
                Static.Instance.lastDownloadDateTime = DateTime.Now;
                return ProcEnd.Complete;
            }
            catch (Exception e)
            {
                // Any failure logs, reports the error, clears the processing mark if the record
                // exists and deletes the temp file, returning End.
                Log.Write(MethodInfo.GetCurrentMethod(), "処理失敗", account != null ? account : null, msg.Path);
                Log.WriteException(MethodInfo.GetCurrentMethod(), e);

                Log.WriteOperation(Properties.Resources.OperationTypeDownload,
                    Properties.Resources.messResultFail,
                    Utils.GetMessageFromWebException(e),
                    account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);

                if (clntobj != null)
                {
                    DB.DataHelper.UpdateProc(msg.Guid, clntobj.ID, 0);
                }
                if (!Utils.CancelableFileDelete(tempfile_fullpath))
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "一時DLファイル削除失敗:", account, tempfile_fullpath);
                }
                
                return ProcEnd.End;
            }
        }

        /// <summary>
        /// Fills the saved job record: type 6, the full path, and direction 2. The key is the path
        /// relative to the account folder with forward slashes, so docs\a.txt under that folder
        /// becomes docs/a.txt; OptionalData is left empty.
        /// </summary>
        protected override void SaveJobData(Message msg, JobData jobdata)
        {
            jobdata.Type = 6;
            jobdata.Path = msg.Path;

            Account account = DB.DataHelper.GetAccountByGUID(msg.Guid);
            jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");

            jobdata.OptionalData = "";
            jobdata.Direction = 2;//direction down
        }
        /// <summary>
        /// Starts the file through the shell after a short wait, brings the new process to the
        /// front, and logs failures with a message chosen by error code. It runs on a worker task
        /// started by Execute, so none of this blocks the download flow.
        /// </summary>
        private void ExecuteThread(string path)
        {
            try
            {
                int wait = 10;

                // if the window is active, wait time server
                for (int retry_cnt = 0; retry_cnt < wait; retry_cnt++)
                {
                    if (Form.ActiveForm == Static.Instance.MainForm)
                    {
                        // Setting retry_cnt to wait ends the loop once the main form is active.
                        // Otherwise each pass sleeps 100 ms, so the wait is at most 10 × 100 ms =
                        // 1 second.
                        retry_cnt = wait;
                    }
                    else
                    {
                        // waiting .1sec
                        System.Threading.Thread.Sleep(100); 
                    }
                }

                System.Diagnostics.Process p = new System.Diagnostics.Process();
                
                // UseShellExecute lets a document path open in its associated program, not just
                // executables.
                p.StartInfo = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                };

                p.Start();

                // WaitForInputIdle lets the program build its window before AppActivate brings it
                // forward. For a program without a message loop it throws, and that lands in the
                // catch.
                p.WaitForInputIdle();

                Microsoft.VisualBasic.Interaction.AppActivate(p.Id);
            }
            catch (Exception e)
            {
                string errMsg = "";
                var win32 = e as System.ComponentModel.Win32Exception;
                if (win32 != null)
                {
                    // Each listed code picks its own resource message. Any other code is formatted
                    // into the code-0 message. Exceptions that are not Win32 ones are logged in
                    // full instead.
                    switch (win32.ErrorCode)
                    {
                        case 0:
                            errMsg = Properties.Resources.errMessShellExecuteFail00;
                            break;
                        case 2:
                            errMsg = Properties.Resources.errMessShellExecuteFail02;
                            break;
                        case 3:
                            errMsg = Properties.Resources.errMessShellExecuteFail03;
                            break;
                        case 11:
                            errMsg = Properties.Resources.errMessShellExecuteFail11;
                            break;
                        case 5:
                            errMsg = Properties.Resources.errMessShellExecuteFail05;
                            break;
                        case 27:
                            errMsg = Properties.Resources.errMessShellExecuteFail27;
                            break;
                        case 30:
                            errMsg = Properties.Resources.errMessShellExecuteFail30;
                            break;
                        case 29:
                            errMsg = Properties.Resources.errMessShellExecuteFail29;
                            break;
                        case 28:
                            errMsg = Properties.Resources.errMessShellExecuteFail28;
                            break;
                        case 32:
                            errMsg = Properties.Resources.errMessShellExecuteFail32;
                            break;
                        case 31:
                            errMsg = Properties.Resources.errMessShellExecuteFail31;
                            break;
                        case 8:
                            errMsg = Properties.Resources.errMessShellExecuteFail08;
                            break;
                        case 26:
                            errMsg = Properties.Resources.errMessShellExecuteFail26;
                            break;
                        default:
                            errMsg = string.Format(Properties.Resources.errMessShellExecuteFail00, win32.ErrorCode);
                            break;
                    }

                    Log.Write(MethodInfo.GetCurrentMethod(), errMsg, null, path);
                }
                else
                {
                    Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                }
            }
        }

        /// <summary>
        /// Runs ExecuteThread on a task so the caller is never blocked; exceptions that escape it
        /// are logged here.
        /// </summary>
        private void Execute(string path)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    ExecuteThread(path);
                }
                catch (Exception e1)
                {
                    Log.WriteException(MethodInfo.GetCurrentMethod(), e1);
                }
            });
        }

        /// <summary>
        /// シェル機能からのエラーレスポンス作成処理
        /// </summary>
        /// <param name="account">アカウント情報</param>
        /// <param name="msg">ダウンロードメッセージ</param>
        private void SendShellErrorResponse(Account account, Message msg)
        {
            // Always replies as DirectDownload with size 0 and ReturnCode.Error, whatever the
            // message type. It then removes the file at the message's TemporaryPath and logs if
            // that fails, so the message must be a DirectDownloadMessage.
            DordetiaProtocol.DordetiaMessageResponseBodyBase responseMessage = null;
            ResponseMessageHeader messageHeader = new ResponseMessageHeader();

            responseMessage = new DordetiaProtocol.DirectDownloadResponseMessage();
            ((DordetiaProtocol.DirectDownloadResponseMessage)responseMessage).Size = 0;
            messageHeader.ProcessCode = ProcessCode.DirectDownload;

            messageHeader.Version = 100;
            messageHeader.Guid = new Guid(account.GUID);
            messageHeader.ReturnCode = ReturnCode.Error;
            messageHeader.DataNum = responseMessage.DataNum;
            messageHeader.DataLength = responseMessage.DataLength;
            responseMessage.Header = messageHeader;

            // レスポンスメッセージの作成
            responseMessage.Write(((DownloadMessage)msg).MemoryName);

            if (!Utils.CancelableFileDelete(((DirectDownloadMessage)msg).TemporaryPath))
            {
                Log.Write(MethodInfo.GetCurrentMethod(), "CancelableFileDelete:失敗", account, ((DirectDownloadMessage)msg).TemporaryPath);
            }
        }

        /// <summary>
        /// シェル機能からの成功(正常終了)時のレスポンス作成処理
        /// </summary>
        /// <param name="account">アカウント情報</param>
        /// <param name="msg">ダウンロードメッセージ</param>
        private void SendShellSuccessResponse(Account account, Message msg ,long fileSize)
        {
            // Same layout with ReturnCode.Success and the given size; the callers in
            // ExecuteBeforeProcess pass 0. The file at TemporaryPath is then removed in the same
            // way.
            DordetiaProtocol.DordetiaMessageResponseBodyBase responseMessage = null;
            ResponseMessageHeader messageHeader = new ResponseMessageHeader();

            responseMessage = new DordetiaProtocol.DirectDownloadResponseMessage();
            ((DordetiaProtocol.DirectDownloadResponseMessage)responseMessage).Size = fileSize;
            messageHeader.ProcessCode = ProcessCode.DirectDownload;

            messageHeader.Version = 100;
            messageHeader.Guid = new Guid(account.GUID);
            messageHeader.ReturnCode = ReturnCode.Success;
            messageHeader.DataNum = responseMessage.DataNum;
            messageHeader.DataLength = responseMessage.DataLength;
            responseMessage.Header = messageHeader;

            // レスポンスメッセージの作成
            responseMessage.Write(((DownloadMessage)msg).MemoryName);

            if (!Utils.CancelableFileDelete(((DirectDownloadMessage)msg).TemporaryPath))
            {
                Log.Write(MethodInfo.GetCurrentMethod(), "CancelableFileDelete:失敗", account, ((DirectDownloadMessage)msg).TemporaryPath);
            }
        }
    }
}
