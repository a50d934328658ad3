/*
 * Downloads one cloud object to a local path in three override stages of the Process base class,
 * each returning a ProcEnd value. ExecuteBeforeProcess marks the client record as busy, creating a
 * placeholder file first when the path is missing. OnProcess fetches the object into a temporary
 * file and checks the file's hash and length against the response. ExecuteAfterProcess decides
 * whether the temporary file may replace the local path, then writes the new metadata and lock
 * state to the database. OnProcess and ExecuteAfterProcess share instance fields (temporary path,
 * server timestamps, ETag, length, resolved lock state), so they must run in that order on the
 * same instance; a shared DownloadingList keyed by object ID keeps two threads from fetching the
 * same object at once.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;
using Dordetia.Common;
using Dordetia.DB;
using System.Net;
using RensaRex.Properties;

namespace RensaRex
{
    /// <summary>
    /// Class AutoDownloadProcess.
    /// </summary>
    public class AutoDownloadProcess : Process
    {
        /// <summary>
        /// The X dordetia content last modified
        /// </summary>
        private DateTime XDordetiaContentLastModified;

        /// <summary>
        /// The date
        /// </summary>
        private DateTime Date;

        /// <summary>
        /// The e tag
        /// </summary>
        private string ETag;

        /// <summary>
        /// The content length
        /// </summary>
        private long ContentLength;

        /// <summary>
        /// The lock status result
        /// </summary>
        private DordetiaLockStatus lockStatusResult = DordetiaLockStatus.UnlockProcessing;

        /// <summary>
        /// The tempfile_fullpath
        /// </summary>
        private string tempfile_fullpath;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoDownloadProcess"/> class.
        /// </summary>
        public AutoDownloadProcess()
        {
            // Tags the instance as a download job once, at construction; nothing else in this
            // class changes ptype.
            this.ptype = Process.ProcessType.Download;
        }

        /// <summary>
        /// Executes the before process.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns>ProcEnd.</returns>
        public override ProcEnd ExecuteBeforeProcess(Message msg)
        {
            // An unknown account GUID ends the message with End before the start log is written,
            // so no retry is made for it; ExecuteAfterProcess makes the same check.
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            if (account == null)
            {
                return ProcEnd.End;
            }

            // 処理終了とした場合はキャビネットのメモリ内キューから当該処理メッセージを削除される
            // リトライとした場合はキャビネットのメモリ内キューから削除されることなく再度OnProcessメソッドへ渡される

            // 処理開始ログの取得
            Log.WriteOperation(Resources.OperationTypeDownload, Resources.messStart, "", account.ID, DateTime.Now, msg.Path, "");
            // The client record for this path drives every branch below; when it is missing the
            // method logs and returns Err without touching any flag.
            ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            if (clntobj != null)
            {
                // A ProcFlg other than OFF means another thread owns the record. Returning Retry
                // leaves that flag alone, because the owning thread is the one that sets it back
                // to OFF.
                if (clntobj.ProcFlg != (int)FlgType.OFF)
                {
                    // 別なスレッドで処理中
                    Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.ProcFlg != (int)FlgType.OFF)リトライ", account, msg.Path);
                    return ProcEnd.Retry;
                }

                // Only records whose AutoFlg is OFF get their local times, size and object ID
                // refreshed before the download. Records with AutoFlg set go straight to being
                // marked busy.
                if (clntobj.AutoFlg == (int)FlgType.OFF)
                {
                    if (clntobj.FolderFlg == (int)FlgType.OFF)
                    {
                        FileInfo fi;
                        DateTime ct, la, lw;
                        long size;
                        string oid;
                        try
                        {
                            // When the path is missing, a placeholder stamped with the record's
                            // last-modify date is created. Refresh then reloads the FileInfo,
                            // whose Exists result was already cached, so the times and Length read
                            // below describe the new file.
                            fi = new FileInfo(msg.Path);
                            if (!fi.Exists)
                            {
                                // 仮想ファイルを作成
                                Utils.SafeCreateZeroFile(msg.Path, Utils.DateTimeOf(clntobj.LastModifyDate), account);
                                fi.Refresh();
                            }
                            ct = fi.CreationTime;
                            la = fi.LastAccessTime;
                            lw = fi.LastWriteTime;
                            size = fi.Length;
                            // An object ID of "0" is not stored. The method returns Retry and
                            // reads it again on the next pass; the folder branch below follows the
                            // same rule.
                            oid = Utils.GetFileObjectID(msg.Path);
                            if ("0".Equals(oid))
                            {
                                Log.Write(MethodBase.GetCurrentMethod(), "(objectID = 0)リトライ", account, msg.Path);
                                return ProcEnd.Retry;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(FileInfo取得失敗)リトライ", account, msg.Path);
                            Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                            // リトライ
                            return ProcEnd.Retry;
                        }

                        // DBを更新
                        DataHelper.UpdateAfterVirtualbyBatch(msg.Guid, clntobj.ID, ct, la, lw, clntobj.Etag, size, oid);
                    }
                    else
                    {
                        // フォルダーのの場合
                        DateTime ct, la, lw;
                        string oid;
                        try
                        {
                            // Folders get no placeholder. Their times and object ID are read the
                            // same way as for files, but an empty ETag and size 0 are stored
                            // because a folder has no content.
                            DirectoryInfo di = new DirectoryInfo(msg.Path);
                            ct = di.CreationTime;
                            la = di.LastAccessTime;
                            lw = di.LastWriteTime;
                            oid = Utils.GetFileObjectID(msg.Path);
                            if ("0".Equals(oid))
                            {
                                Log.Write(MethodBase.GetCurrentMethod(), "(objectID = 0)リトライ", account, msg.Path);
                                return ProcEnd.Retry;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(DirectoryInfo取得失敗)リトライ", account, msg.Path);
                            Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                            // リトライ
                            return ProcEnd.Retry;
                        }

                        // DBを更新
                        // Etagはダウンロード後に必要になるので、ここではブランク
                        DataHelper.UpdateAfterVirtualbyBatch(msg.Guid, clntobj.ID, ct, la, lw, string.Empty, 0, oid);
                    }
                }
                // ProcFlg ON is the busy mark that the check above turns into Retry for other
                // threads. OnProcess, RetryProcessRecovery and ExecuteAfterProcess set it back to
                // OFF on their exits.
                DataHelper.UpdateProc(msg.Guid, clntobj.ID, (int)FlgType.ON);

                // フォルダ内更新通知
                FormUtils.SHChangeNotify((uint)LowLevelFileAPI.HChangeNotifyEventID.SHCNE_UPDATEITEM, clntobj.Path);
                // 親ディレクトリ更新通知
                FormUtils.SHChangeNotify((uint)LowLevelFileAPI.HChangeNotifyEventID.SHCNE_UPDATEDIR, Path.GetDirectoryName(clntobj.Path));
    
            }
            else
            {
                Log.Write(MethodBase.GetCurrentMethod(), "clntobj == null", account, msg.Path);
                return ProcEnd.Err;
            }

            // Complete is returned only when the client record exists and, for AutoFlg OFF
            // records, its local details were stored.
            return ProcEnd.Complete;
        }

        /// <summary>
        /// Retries the process recovery.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns>ProcEnd.</returns>
        protected override ProcEnd RetryProcessRecovery(Message msg)
        {
            // Used when a retried message is recovered. Clearing ProcFlg here keeps
            // ExecuteBeforeProcess from seeing the record as busy and returning Retry on every
            // later pass.
            ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            DataHelper.UpdateProc(msg.Guid, clntobj.ID, (int)FlgType.OFF);

            return ProcEnd.Complete;
        }

        /// <summary>
        /// Raises the <see cref="E:Process" /> event.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns>ProcEnd.</returns>
        // ダウンロード処理
        public override async System.Threading.Tasks.Task<ProcEnd> OnProcess(Message msg)
        {
            try
            {
                // Publishes the path being downloaded on the shared Static instance. The finally
                // block at the end resets it to an empty string on every exit, exceptions
                // included.
                Static.Instance.FilePath4Download = msg.Path;

                Account account = DataHelper.GetAccountByGUID(msg.Guid);

                // ダウンロードmsgからテンポラリファイル名を取得
                tempfile_fullpath = ((DownloadMessage)msg).TemporaryPath;

                // ***** V8.61対応ダウンロードの処理開始ログは、ExecuteBeforeProcessで実施 *****

                // ダウンロード処理
                MethodBase mb = System.Reflection.MethodBase.GetCurrentMethod();
                // The view record supplies the object key, server size, ETag and flags. Without it
                // the method logs a file-not-found failure and ends with End, before any
                // DownloadingList entry is made.
                VwObject flvwobj = DataHelper.GetVWObjectByPathUpper(account.GUID, msg.Path);
                if (flvwobj == null)
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "flvwobj == null", account, msg.Path);
                    // 処理終了ログ
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, account.ID, DateTime.Now, msg.Path, "");
                    return ProcEnd.End;
                }

                // CheckAndAdd reports an ID that is already present, meaning another thread is
                // fetching the same object; otherwise it registers this ID. From here on, failure
                // exits call Remove so later attempts are not turned away, and ExecuteAfterProcess
                // removes the ID on the normal path.
                if (Static.Instance.DownloadingList.CheckAndAdd(flvwobj.ID))
                {
                    // 別なスレッドでダウンロード中でした
                    DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                    Log.Write(MethodBase.GetCurrentMethod(), "(リトライ)同じファイルをダウンロード中", account, msg.Path);
                    return ProcEnd.Retry;
                }
                // V6.3 リビジョン履歴対応 Start
                bool isNotModified = false;
                long totalFreeSpace;
                // localFI and totalFreeSpace are assigned inside the try; every failure in it
                // returns, so both are set wherever they are used later.
                FileInfo localFI;

                try
                {
                    localFI = new FileInfo(msg.Path);

                    // Only a non-empty local file with DownloadFlg 1 turns the request into a
                    // conditional GET. A zero-length placeholder never qualifies, so it is always
                    // fetched in full.
                    if (localFI.Exists && localFI.Length > 0)
                    {
                        Utils.CreateEtag(Utils.CreateFileHash(msg.Path));

                        if (flvwobj.DownloadFlg == 1)
                        {
                            isNotModified = true;
                        }
                    }

                    // ディスク空き容量取得
                    DriveInfo drive_info = new DriveInfo(account.DordetiaFolder.Substring(0, 1));
                    // Free space is read for the drive named by the first character of the account
                    // folder; for example, C:\Dordetia gives drive C. A character DriveInfo
                    // rejects throws into the catch below.
                    totalFreeSpace = drive_info.AvailableFreeSpace;
                }
                catch (Exception ex)
                {
                    // Clears ProcFlg and frees the DownloadingList entry before returning Retry,
                    // so the next attempt is neither seen as busy nor as a duplicate download.
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ローカルシステムからファイル情報取得失敗", account, msg.Path);
                    Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                    DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);

                    // D/Lキューから削除
                    Static.Instance.DownloadingList.Remove(flvwobj.ID);

                    // リトライ
                    return ProcEnd.Retry;
                }
                // VW13.3 リビジョン履歴対応 End

                // D/L可能確認
                if (flvwobj.ClntDelFlg != (int)FlgType.OFF)
                {
                    // A record already deleted on the client side ends with End rather than Retry,
                    // because a later attempt would meet the same deleted state.
                    DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                    // 処理終了ログ
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileAlreadyDeleted, account.ID, DateTime.Now, msg.Path, "");

                    // D/Lキューから削除
                    Static.Instance.DownloadingList.Remove(flvwobj.ID);
                    return ProcEnd.End;
                }
                // Without a known server size, 0 is used. That gives the timeout for an empty
                // object, and the first disk check then only tests free space against the reserve.
                long size = 0;
                if (flvwobj.SvrSize != null)
                {
                    // 現時点でDB上に保存されているファイル
                    size = flvwobj.SvrSize.Value;
                }

                // When the message asks for a lock, the async lock call is waited on through
                // Result. A failed lock clears the flags and returns Err before any download. A
                // successful one presets the final state to Locked, though the response headers
                // below may still change it.
                if (((DownloadMessage)msg).LockRequired)
                {
                    LockResult lockResult = PutObjectLock(flvwobj.ClntKey, account.BucketName, account.GUID).Result;
                    if (lockResult.IsError)
                    {
                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                        // 処理終了ログ
                        Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, lockResult.ErrorMessage, account.ID, DateTime.Now, msg.Path, "");

                        // D/Lキューから削除
                        Static.Instance.DownloadingList.Remove(flvwobj.ID);
                        return ProcEnd.Err;
                    }
                    else
                    {
                        // ロックに成功したら、DL後もロックする
                        lockStatusResult = DordetiaLockStatus.Locked;
                    }
                }
                else
                {
                    // DL後のロック状態変更がなければ、現在の状態を維持する
                    lockStatusResult = (DordetiaLockStatus)flvwobj.ClntLockFlg;
                }

                // bytesCount is the number of bytes the copy helper wrote to the temporary file.
                // The value -1 and other negative values are handled as separate outcomes further
                // down.
                long bytesCount = 0;
                try
                {
                    GetObjectRequest _req = new GetObjectRequest(account.IsOtgCollaborate, account.BucketName, flvwobj.ClntKey, account.GUID);
                    if (isNotModified)
                    {
                        // V6.3 リビジョン履歴対応 Start
                        string hash = flvwobj.ClntEtag;
                        // The stored client ETag is wrapped in double quotes, the quoted form HTTP
                        // entity tags use. If it still matches, the server can answer 304 Not
                        // Modified instead of sending the body.
                        _req.IfNoneMatch = "\"" + hash + "\"";
                        // V6.3 リビジョン履歴対応 End                        
                    }
                    // The request timeout is derived from the size expected from the database, so
                    // larger objects are given longer.
                    _req.SetTimeOut(GetTimeoutFromSize(size));

                    // DLStopDiskSpace is taken as gigabytes, and the three factors of 1024 turn it
                    // into bytes; for example, 2 becomes 2147483648.
                    long dl_stop_diskspace = Config.DLStopDiskSpace * 1024 * 1024 * 1024;    // byteに変換
                    // First of two disk checks, made with the database size before any network
                    // traffic. The second repeats it with the server's Content-Length once headers
                    // arrive.
                    if (isDiskOverFlow(mb, totalFreeSpace, size, dl_stop_diskspace, msg.Path))
                    {
                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                        Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessDiskSpaceWarning, account.ID, DateTime.Now, msg.Path, "");
                        ErrorData.SendError(Properties.Resources.errMessDiskSpaceWarning, msg.Path);
                        Static.Instance.DownloadingList.Remove(flvwobj.ID);
                        return ProcEnd.Err; // 任意ダウンロードで判定できるERRでReturnします
                    }

                    // A connection failure caught by the request is stored rather than thrown.
                    // Rethrowing it sends it through the WebException or general catch below,
                    // where the retry decision is made.
                    await _req.OnExecuteAsync();
                    // 接続失敗した場合はリトライ
                    if (_req.ExceptionConnected != null)
                    {
                        throw _req.ExceptionConnected;
                    }
                    GetObjectResponse _res = (GetObjectResponse)_req.GetResponse();

                    long totalBytes = _res.ContentLength;
                    // Example: 10 GB free, a 3 GB object and an 8 GB reserve leave 7 GB, which is
                    // below the reserve, so the response is closed and Err returned before any
                    // body bytes are written.
                    if (isDiskOverFlow(mb, totalFreeSpace, totalBytes, dl_stop_diskspace, msg.Path))
                    {
                        try
                        {
                            // Closing the response releases its connection before the early
                            // return; an error while closing has no effect on the result.
                            _res.Close();
                        }
                        catch (Exception)
                        {
                            // Closeの時点でExceptionが発生しても特に問題なしのため処理なし
                        }

                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                        Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessDiskSpaceWarning, account.ID, DateTime.Now, msg.Path, "");
                        ErrorData.SendError(Properties.Resources.errMessDiskSpaceWarning, msg.Path);
                        Static.Instance.DownloadingList.Remove(flvwobj.ID);
                        return ProcEnd.Err; // 任意ダウンロードで判定できるERRでReturnします
                    }

                    // 一時ファイル名にダウンロードする
                    bytesCount = Utils.CreateDummyFile(_res, tempfile_fullpath, FileMode.Create);

                    // The value -1 is handled before the general negative check. It clears ProcFlg
                    // and returns Complete, without the failure log, error report or
                    // DownloadingList removal used for other negative counts.
                    if (bytesCount == -1)
                    {
                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                        try
                        {
                            _res.Close();
                        }
                        catch (Exception)
                        {
                            // Closeの時点でExceptionが発生しても特に問題なしのため処理なし
                        }
                        return ProcEnd.Complete;
                    }
                    // The response is closed for every remaining outcome before the temporary file
                    // is checked, so the connection is not held during hashing.
                    try
                    {
                        _res.Close();
                    }
                    catch (Exception)
                    {
                        // Closeの時点でExceptionが発生しても特に問題なしのため処理なし
                    }

                    // Any other negative count is a failed write. It is logged as a download
                    // failure, reported as a system error and ends with Err.
                    if (bytesCount < 0)
                    {
                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                        // 処理終了ログ
                        Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileDownloadFail, account.ID, DateTime.Now, msg.Path, "");
                        ErrorData.SendError(Properties.Resources.errMessSystemError, msg.Path);

                        Static.Instance.DownloadingList.Remove(flvwobj.ID);
                        Log.Write(MethodBase.GetCurrentMethod(), "0 > bytesCount", account, msg.Path);
                        return ProcEnd.Err;
                    }

                    // Even with a non-negative byte count, a missing temporary file is treated as
                    // a failed download, because ExecuteAfterProcess needs that file.
                    if (!File.Exists(tempfile_fullpath))
                    {
                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                        // 処理終了ログ
                        Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileDownloadFail, account.ID, DateTime.Now, msg.Path, "");
                        ErrorData.SendError(Properties.Resources.errMessSystemError, msg.Path);

                        Static.Instance.DownloadingList.Remove(flvwobj.ID);
                        Log.Write(MethodBase.GetCurrentMethod(), "!File.Exists(tempfile_fullpath)", account, msg.Path);
                        return ProcEnd.Err;
                    }

                    // The temporary file's hash in ETag form must equal the response ETag with its
                    // quotes removed (for example "abc" becomes abc), and the bytes written must
                    // equal Content-Length. A mismatch deletes the file and returns Err, so
                    // ExecuteAfterProcess never receives data that failed this check.
                    string tempEtag = Utils.CreateEtag(Utils.CreateFileHash(tempfile_fullpath));
                    string resEtag = _res.ETag.Replace("\"", "");
                    if (tempEtag != resEtag || _res.ContentLength != bytesCount)
                    {
                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                        Utils.CancelableFileDelete(tempfile_fullpath);
                        // 処理終了ログ
                        Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileDownloadFail, account.ID, DateTime.Now, msg.Path, "");
                        ErrorData.SendError(Properties.Resources.errMessSystemError, msg.Path);

                        Static.Instance.DownloadingList.Remove(flvwobj.ID);
                        return ProcEnd.Err;
                    }

                    // A 304 response object returns Complete without copying any headers into the
                    // shared fields, so ExecuteAfterProcess sees whatever values those fields
                    // already held.
                    if (_res.Response.StatusCode == HttpStatusCode.NotModified)
                    {
                        // DLしていないので、情報を更新しない
                        return ProcEnd.Complete;
                    }

                    // Response headers override the lock state chosen earlier. A returned Unlocked
                    // status always gives Unlocked; any other status gives Locked only when a lock
                    // owner ID is present, and Unlocked otherwise.
                    if (_res.XDordetiaLockStatus == DordetiaLockStatus.Unlocked)
                    {
                        // 返却されたステータスが非ロックなら、必ずロック状態を0
                        lockStatusResult = DordetiaLockStatus.Unlocked;
                    }
                    else
                    {
                        if (_res.XDordetiaLockOwnerId != string.Empty)
                        {
                            // 返却されたし、作成者IDが入っていたらロック
                            // 自動ロックだと、相手がいないのでロックされている可能性がある
                            // ここでは返却されたロック情報からロック状態を決定する
                            lockStatusResult = DordetiaLockStatus.Locked;
                        }
                        else
                        {
                            // 返却されたらし、作成者IDが入っていなかったら非ロック
                            // 自動ロックだと、相手がいないので非ロックになっている可能性がある
                            // ここでは返却されたロック情報からロック状態を決定する
                            lockStatusResult = DordetiaLockStatus.Unlocked;
                        }
                    }

                    // These four fields are the server-side values that ExecuteAfterProcess writes
                    // to the database after moving the file, so they are set just before the
                    // normal Complete.
                    XDordetiaContentLastModified = _res.XDordetiaContentLastModified;
                    Date = _res.Date;
                    ETag = _res.ETag;
                    ContentLength = _res.ContentLength;

                    // V6.3リビジョン履歴対応 Start
                    return ProcEnd.Complete;
                    // V6.3リビジョン履歴対応 End
                }
                catch (WebException webEx)
                {
                    // Cleanup shared by every web error: clear ProcFlg if the loaded record had it
                    // set, delete any partial temporary file, and close the error response to
                    // release its connection.
                    if (flvwobj != null && flvwobj.ProcFlg != (int)FlgType.OFF)
                    {
                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                    }
                    if (!Utils.CancelableFileDelete(tempfile_fullpath))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(WebException)CancelableFileDelete失敗", account, msg.Path);
                    }

                    var errRes = (HttpWebResponse)webEx.Response;

                    if (errRes != null)
                    {
                        try
                        {
                            errRes.Close();
                        }
                        catch (Exception)
                        {
                            // Closeの時点でExceptionが発生しても特に問題なしのため処理なし
                        }
                    }

                    // Network and retryable errors retry up to a limit. With RetryCounter at 0 or
                    // 1, the flag and DownloadingList entry are cleared and Retry returned. At 2
                    // or more, a network error is reported and logged and the message ends with
                    // End.
                    WebExceptionType errorType = Utils.CheckErrorTypeAndRetry(webEx);
                    if(errorType == WebExceptionType.NetworkError || errorType == WebExceptionType.RetryError)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), errorType == WebExceptionType.NetworkError ? "NetworkError" : "RetryError", account, msg.Path);

                        if (msg.RetryCounter >= 2)
                        {
                            ErrorData.SendError(Properties.Resources.errMessNetworkError, msg.Path);
                            Log.Write(MethodBase.GetCurrentMethod(), "リトライ最大回数超過", account, msg.Path);
                            // 処理終了ログ
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessNetworkError, account.ID, DateTime.Now, msg.Path, "");
                            DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);

                            Static.Instance.DownloadingList.Remove(flvwobj.ID);
                            return ProcEnd.End; // リトライ最大回数リミットを超えるとイベントログを残してキャビネット側のキュー内から削除する
                        }

                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);

                        Static.Instance.DownloadingList.Remove(flvwobj.ID);
                        return ProcEnd.Retry;
                    }
                    if(errorType == WebExceptionType.NetworkError)
                    {
                        NetworkStatus.SetConnectionFailure();
                    }
                    else
                    {
                        // ProtocolError means the server answered with an HTTP status, so errRes
                        // holds that response and its status code decides the outcome.
                        if(webEx.Status == WebExceptionStatus.ProtocolError)
                        {
                            // A 304 thrown as an error means the local file is current. It is
                            // copied to the temporary path, and the shared fields are filled from
                            // the local file: last write time, its hash as ETag, the current time
                            // as Date, and its length. ExecuteAfterProcess then runs as after a
                            // real download; a copy failure is only logged and still returns
                            // Complete.
                            if (errRes.StatusCode == HttpStatusCode.NotModified)
                            {
                                try
                                {
                                    File.Copy(msg.Path, tempfile_fullpath);

                                    var fi = new FileInfo(msg.Path);
                                    XDordetiaContentLastModified = fi.LastWriteTime;
                                    ETag = Utils.CreateEtag(Utils.CreateFileHash(tempfile_fullpath));
                                    Date = DateTime.Now;
                                    ContentLength = fi.Length;
                                }
                                catch (Exception ex)
                                {
                                    Log.Write(MethodBase.GetCurrentMethod(), "(_res.StatusCode == HttpStatusCode.NotModified)ファイル情報取得失敗", account, tempfile_fullpath);
                                    Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                                }
                                return ProcEnd.Complete;
                            }
                            else if (errRes.StatusCode == HttpStatusCode.NotFound)
                            {
                                // 404 ends with End, because a retry cannot bring back a missing
                                // object; ProcFlg was already handled in the cleanup above.
                                Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist, account.ID, DateTime.Now, msg.Path, "");
                                ErrorData.SendError(webEx, msg.Path);
                                Static.Instance.DownloadingList.Remove(flvwobj.ID);
                                return ProcEnd.End; // イベントログを残してキャビネット側のキュー内から削除する
                            }
                            else
                            {
                                // Any other HTTP status is logged and reported, then falls through
                                // to the shared Err exit after the catch blocks.
                                Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(webEx), account.ID, DateTime.Now, msg.Path, "");
                                ErrorData.SendError(webEx, msg.Path);
                            }
                        }
                        else
                        {
                            Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(webEx), account.ID, DateTime.Now, msg.Path, "");
                            ErrorData.SendError(webEx, msg.Path);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Non-web exceptions are reported, then cleaned up like web errors (flag
                    // cleared, temporary file deleted) and fall through to the Err exit.
                    Log.Write(MethodBase.GetCurrentMethod(), "(Exception)", account, msg.Path);
                    Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    ErrorData.SendError(Utils.GetMessageFromWebException(e), msg.Path);
                    if (flvwobj != null && flvwobj.ProcFlg != (int)FlgType.OFF)
                    {
                        DataHelper.UpdateProc(msg.Guid, flvwobj.ID, (int)FlgType.OFF);
                    }
                    if (!Utils.CancelableFileDelete(tempfile_fullpath))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(Exception e)CancelableFileDelete失敗", account, msg.Path);
                    }

                    // 処理終了ログ
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Utils.GetMessageFromWebException(e), account.ID, DateTime.Now, msg.Path, "");
                }
                // Reached only from catch paths that did not return. It frees the DownloadingList
                // entry and returns Err; the finally block still runs afterwards.
                Static.Instance.DownloadingList.Remove(flvwobj.ID);
                return ProcEnd.Err;
            }
            finally
            {
                Static.Instance.FilePath4Download = "";
            }

        }
        // ダウンロード処理

        /// <summary>
        /// Executes the after process.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns>ProcEnd.</returns>
        public override ProcEnd ExecuteAfterProcess(Message msg)
        {
            // dlProperty starts as Required, meaning the temporary file should replace the local
            // path. Each problem found below changes it to an error value, and only a value still
            // Required at the decision point leads to the move.
            DownloadProperty dlProperty = DownloadProperty.Required;

            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            if (account == null)
            {
                return ProcEnd.End;
            }

            // The client record is also the only way to release the DownloadingList entry here.
            // Without it the ID stays listed and the download is marked as failed.
            ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            if (clntobj == null)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj == null)DownloadingList.Remove実施不可", account, msg.Path);
                dlProperty = DownloadProperty.Error_Others;    // ダウンロード失敗
            }
            else
            {
                Static.Instance.DownloadingList.Remove(clntobj.ID);
            }

            // If the local path vanished while the download ran, the temporary file is deleted
            // here, and a failed or throwing delete is only logged. Processing still continues
            // with the metadata steps below.
            if (!File.Exists(msg.Path))
            {
                // 削除されていた場合は後続の処理が必要ないので、一時ファイルを削除してここで終わり
                try
                {
                    if (!Utils.SafeDeleteFile(tempfile_fullpath))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(!File.Exists(msg.Path))ファイル削除失敗", account, tempfile_fullpath);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(!File.Exists(msg.Path))ファイル削除失敗", account, tempfile_fullpath);
                    Log.WriteException(MethodBase.GetCurrentMethod(), e);
                }

            }

            // L/Sから取得したメタ情報
            SvrObject downloadSvrObj = DataHelper.GetSvrObjectByPathUpper(msg.Guid, msg.Path);
            // Without the server-side record there is no ETag or size to compare against, so the
            // download is marked as failed.
            if (downloadSvrObj == null)
            {
                dlProperty = DownloadProperty.Error_Others;    // ダウンロード失敗
            }

            if (clntobj != null && downloadSvrObj != null)
            {
                string tempHash, hash, downloadEtag;
                long tempSize, size, downloadSize;
                try
                {
                    // The temporary file's hash and length are the reference values for the
                    // comparisons below. If they cannot be read, the method logs, clears ProcFlg
                    // and ends with End.
                    tempHash = Utils.CreateEtag(Utils.CreateFileHash(tempfile_fullpath));
                    tempSize = new FileInfo(tempfile_fullpath).Length;
                }
                catch (Exception ex)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(clntobj != null && svrobj != null)ファイル情報取得失敗", account, tempfile_fullpath);
                    Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                    // 処理終了ログ
                    Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileDownloadFail, account.ID, DateTime.Now, msg.Path, "");

                    DataHelper.UpdateProc(msg.Guid, clntobj.ID, (int)FlgType.OFF);
                    return ProcEnd.End;
                }

                downloadEtag = downloadSvrObj.Etag;
                // A null server size counts as 0, which only a zero-length server object would
                // also give.
                downloadSize = downloadSvrObj.Size == null ? 0 : downloadSvrObj.Size.Value;

                // The local file is compared in a fixed order: a zero-length placeholder,
                // identical to the download, identical to the server record, untouched for over
                // three minutes, or else treated as locally edited. The first match decides the
                // outcome.
                if (File.Exists(msg.Path))
                {
                    // Windowsのフォルダからダウンロードした場合
                    DateTime lastWriteTime, creationTime;
                    try
                    {
                        var fi = new FileInfo(msg.Path);
                        size = fi.Length;
                        hash = Utils.CreateEtag(Utils.CreateFileHash(msg.Path));
                        lastWriteTime = fi.LastWriteTime;
                        creationTime = fi.CreationTime;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(File.Exists(msg.Path))ファイル情報取得失敗", account, tempfile_fullpath);
                        Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                        // 処理終了ログ
                        Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileDownloadFail, account.ID, DateTime.Now, msg.Path, "");

                        DataHelper.UpdateProc(msg.Guid, clntobj.ID, (int)FlgType.OFF);
                        return ProcEnd.End;
                    }

                    // Size 0 means the placeholder created earlier. It is removed through
                    // SafeDeleteOldFile so the move can take its place; if that fails, the
                    // download is marked as failed.
                    if (size == 0)
                    {
                        // 仮想ファイルの場合
                        if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, msg.Guid, msg.Path))
                        {
                            // D&Dで一度L/Sに挙がったファイルがCabinetから削除されて存在しなくなった場合にここに入る
                            Log.Write(MethodBase.GetCurrentMethod(), "(size == 0)ファイルの安全な削除失敗", account, msg.Path);
                            dlProperty = DownloadProperty.Error_Others;
                        }
                    }
                    else if (hash == tempHash && size == tempSize)
                    {
                        // ローカルが最新の場合、システムはリビジョンを更新しない。ところが、権限が変わると、ダウンロードが発生して、
                        // ここで、一時ファイルが削除され、ダウンロード状態がクリアされるため、その後のキャビネット起動時のアップロードチェック及び
                        // ダウンロードされた瞬間でのみ、仮想ファイルが一瞬に実体ファイルになって、ダウンロード終わっても状態アイコンは仮想ファイルになる。
                        if (!Utils.SafeDeleteFile(msg.Path))
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(hash == tempEtag && size == tempSize)ファイルの安全な削除失敗", account, msg.Path);
                        }
                    }
                    else if (hash == downloadEtag && size == downloadSize)
                    {
                        // ローカルが最新の場合、システムはリビジョンを更新しない
                        if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, msg.Guid, msg.Path))
                        {
                            // D&Dで一度L/Sに挙がったファイルがCabinetから削除されて存在しなくなった場合にここに入る
                            // ダウンロードしていない場合もあるので、エラーにはしない
                            Log.Write(MethodBase.GetCurrentMethod(), "(hash == downloadEtag && size == downloadSize)ファイルの安全な削除失敗", account, msg.Path);
                        }
                    }
                    else if (lastWriteTime.AddMinutes(3) < DateTime.Now && creationTime.AddMinutes(3) < DateTime.Now)
                    {
                        // 更新時間と作成時間、両方とも3分以上も古かったら、アップロード完了扱いにします
                        if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, msg.Guid, msg.Path))
                        {
                            // D&Dで一度L/Sに挙がったファイルがCabinetから削除されて存在しなくなった場合にここに入る
                            Log.Write(MethodBase.GetCurrentMethod(), "(3分ラグ)ファイルの安全な削除失敗", account, msg.Path);
                            dlProperty = DownloadProperty.Error_Others;
                        }
                    }
                    else
                    {
                        // Any other difference means local edits. The temporary file is dropped
                        // and the state becomes Error_Uploading, so the edited file is left in
                        // place.
                        try
                        {
                            // ローカルファイルが変わっていた場合
                            if (!Utils.SafeDeleteFile(tempfile_fullpath))
                            {
                                Log.Write(MethodBase.GetCurrentMethod(), "(ローカルファイルが変わっていた場合)ファイル削除失敗", account, tempfile_fullpath);
                            }
                            dlProperty = DownloadProperty.Error_Uploading;
                        }
                        catch (Exception ex)
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(ローカルファイルが変わっていた場合)ファイル削除失敗", account, tempfile_fullpath);
                            Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                            dlProperty = DownloadProperty.Error_Uploading;
                        }
                    }
                }
                // Inside this block no comparison rejected the download. A local file that still
                // exists here, for example after a failed delete, marks the result as failed, yet
                // the steps below still run.
                if (dlProperty == DownloadProperty.Required)
                {
                    // ↓ここに入るときは実体ファイルがローカルに存在していない時
                    if (File.Exists(msg.Path))
                    {
                        dlProperty = DownloadProperty.Error_Others;
                    }
                    // 最終更新時間を更新する
                    try
                    {
                        // Stamping the temporary file with the server's content-last-modified time
                        // before the move makes the local file show the server's time rather than
                        // the download time; a failure is only logged.
                        File.SetLastWriteTime(tempfile_fullpath, XDordetiaContentLastModified);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "最終更新時間の更新失敗：" + XDordetiaContentLastModified.ToString(), account, tempfile_fullpath);
                        Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                    }
                    // ダウンロードしたテンポラリファイルを元のファイル名に移動する
                    Utils.SafeMoveToFile(tempfile_fullpath, msg.Path, account);
                
                    // 確実にファイルをDLできた保証が無いので、チェックして、無かった場合は仮想ファイルを作る
                    if (!File.Exists(msg.Path)) Process.ReCreateFile(account, msg.Path);

                    try
                    {
                        // Attributes are reset to Normal first, clearing any earlier read-only
                        // flag. Read-only is then set again only when the server says the user
                        // cannot write.
                        File.SetAttributes(msg.Path, FileAttributes.Normal);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "File.SetAttributes失敗", account, tempfile_fullpath);
                        Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                    }

                    // A null CanWrite counts as writable. Any non-null value other than ON makes
                    // the local file read-only.
                    if (downloadSvrObj.CanWrite != null && downloadSvrObj.CanWrite != (int)FlgType.ON)
                    {
                        try
                        {
                            FileAttributes fileAttr = File.GetAttributes(msg.Path);
                            fileAttr |= FileAttributes.ReadOnly;
                            File.SetAttributes(msg.Path, fileAttr);  // 読み取り専用
                        }
                        catch (Exception ex)
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "参照権のみ設定失敗", account, tempfile_fullpath);
                            Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                        }
                    }

                    // After a successful move the temporary path no longer exists. This delete
                    // only cleans up when the move left the file behind, and its failure is just
                    // logged.
                    bool ret = Utils.SafeDeleteFile(tempfile_fullpath);

                    if (!ret)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(dlProperty == DownloadProperty.Required)ファイル削除失敗", account, tempfile_fullpath);
                    }
                }
            }

            // Error_Uploading returns Err with the locally edited file untouched: no placeholder
            // is created and no flag is changed here.
            if (dlProperty == DownloadProperty.Error_Uploading)
            {
                // 処理終了ログ（アップロード中だったのでダウンロード不可エラーではない）
                Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessNowUploading, account.ID, DateTime.Now, msg.Path, "");
                ErrorData.SendError(Properties.Resources.errMessNowUploading, msg.Path);
                return ProcEnd.Err;
            }
            else if (dlProperty == DownloadProperty.Error_Others)
            {
                // 処理終了ログ
                Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileDownloadFail, account.ID, DateTime.Now, msg.Path, "");

                // 仮想ファイルを再作成
                if (!File.Exists(msg.Path))
                {
                    // A placeholder is recreated only when no local file exists, so the entry
                    // stays visible after the failure. ProcFlg is cleared only when a client
                    // record was found.
                    Process.ReCreateFile(account, msg.Path);
                }
                ErrorData.SendError(Properties.Resources.errMessFileDownloadFail, msg.Path);

                if (clntobj != null)
                {
                    DataHelper.UpdateProc(msg.Guid, clntobj.ID, (int)FlgType.OFF);
                }
                return ProcEnd.Err;
            }

            // On the success path the temporary file is deleted once more; normally it is already
            // gone after the move, and a failure is only logged.
            if (!Utils.CancelableFileDelete(tempfile_fullpath))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "一時DLファイル削除失敗:", account, tempfile_fullpath);
            }

            // Folders store only their local times, with an empty ETag, size 0 and the flag OFF;
            // no lock handling is done for them.
            if (clntobj.FolderFlg == (int)FlgType.ON)
            {
                try
                {
                    var di = new DirectoryInfo(msg.Path);

                    // *** ダウンロード終了時の時刻と差があった場合、
                    // *** UpdateObjectDataで時刻がおかしい場合はアップロード対象になり、
                    // *** それに伴い、ファイルが正常に開けなくなった
                    if (DataHelper.UpdateObjectData(msg.Guid, clntobj.ID, di.LastWriteTime, di.LastAccessTime, string.Empty, 0, FlgType.OFF) < 0)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(フォルダの場合)UpdateObjectData失敗", account, msg.Path);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(フォルダの場合)UpdateObjectData失敗", account, msg.Path);
                    Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                }
            }
            else
            {
                try
                {
                    // The hash, size and object ID stored below come from the final local file,
                    // not from the temporary one.
                    var fi = new FileInfo(msg.Path);
                    string hash = Utils.CreateEtag(Utils.CreateFileHash(msg.Path));
                    string oid = Utils.GetFileObjectID(msg.Path);

                    // An object ID of "0" gets a single second read after 500 ms. If it is still
                    // "0", it is logged and stored as is.
                    if ("0".Equals(oid))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "objectID = 0", account, msg.Path);
                        try
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                        catch (Exception)
                        {
                        }
                        oid = Utils.GetFileObjectID(msg.Path);

                        if ("0".Equals(oid))
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(リトライ)objectID = 0", account, msg.Path);
                        }
                    }

                    // Stores both sides of the sync: the server values captured in OnProcess
                    // (last-modified time, ETag with quotes removed, length, Date) and the local
                    // file's times, hash, size and object ID. A negative result is only logged.
                    if (DataHelper.UpdateObjectAfterDownload(msg.Guid, clntobj.ID, clntobj.Key, XDordetiaContentLastModified, ETag.Replace("\"", ""), ContentLength,
                        fi.LastWriteTime, fi.LastAccessTime, hash, fi.Length, oid, Date, true) < 0)

                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(ファイルの場合)UpdateObjectData失敗", account, msg.Path);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "(ファイルの場合)UpdateObjectData失敗", account, msg.Path);
                    Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                }

                // 常時ロックの場合は状態を変更しない
                if (clntobj.LockFlg != (int)FlgType.OTHER)
                {
                    // Server lock state is applied locally only as a change: Locked sets the lock
                    // when LockFlg is OFF, and Unlocked clears it when LockFlg is ON. A LockFlg of
                    // OTHER is never changed.
                    if(lockStatusResult == DordetiaLockStatus.Locked)
                    {
                        if (clntobj.LockFlg == (int)FlgType.OFF)
                        {
                            // 取得した状態がロックされているのに、ローカルの状態が編集中じゃなければロック
                            DataHelper.UpdateLock(msg.Guid, clntobj.ID, DordetiaLockStatus.Locked);
                        }
                    }
                    else if(lockStatusResult == DordetiaLockStatus.Unlocked)
                    {
                        // 取得した状態がロックされていなくて、ローカルの状態が編集中なら、非ロック
                        if (clntobj.LockFlg == (int)FlgType.ON)
                        {
                            DataHelper.UpdateLock(msg.Guid, clntobj.ID, DordetiaLockStatus.Unlocked);
                        }
                    }
                }
            }

            // ダウンロード終了
            DataHelper.UpdateProc(msg.Guid, clntobj.ID, (int)FlgType.OFF);

            // 新アイコン用の更新
            FormUtils.SHChangeNotify((uint)FormUtils.SHCNF_TYPE.SHCNF_IDLIST, Path.GetDirectoryName(clntobj.Path));

            // 処理終了ログの取得
            // ファイルの履歴に残る、ダウンロードのログを処理終了ログにすることにより重複させる。
            Log.WriteOperation(Properties.Resources.OperationTypeDownload, Properties.Resources.messResultSuccess, "", account.ID, DateTime.Now, msg.Path, "");
            // ホームのアクティビティの更新
            Static.Instance.lastDownloadDateTime = DateTime.Now;

            // Complete is reached after ProcFlg is OFF, the shell is notified, a success operation
            // log is written and the last download time is updated.
            return ProcEnd.Complete;
        }

        /// <summary>
        /// Saves the job data.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="jobdata">The jobdata.</param>
        protected override void SaveJobData(Message msg, JobData jobdata)
        {
            // Describes this message as a download job: type and direction are both download, the
            // path is the local path, and OptionalData is always empty.
            jobdata.Type = (int)JobDataType.DOWNLOAD;
            jobdata.Path = msg.Path;
            Account account = DataHelper.GetAccountByGUID(msg.Guid);
            // The job key is the path relative to the account folder with forward slashes. For
            // example, C:\Dordetia\a\b.txt under C:\Dordetia becomes "a/b.txt".
            jobdata.Key = Utils.MakeRelativePath(account.DordetiaFolder, msg.Path).Replace("\\", "/");
            jobdata.OptionalData = "";
            jobdata.Direction = (int)JobDirection.Download;
      
        }


        #region 空き容量
        // アクセス保護修飾子を変更
        // ここから -->
        protected bool isDiskOverFlow(MethodBase mb, long totalFreeSpace, long fileSize, long dl_stop_diskspace, string path)
        {
            // Returns true when the space left after the file would drop below the reserve.
            // Example: 50 GB free, a 45 GB file and a 10 GB reserve leave 5 GB, giving true; a 30
            // GB file leaves 20 GB, giving false. A left-over exactly equal to the reserve is
            // allowed.
            bool retVal = false;
            if (totalFreeSpace - fileSize < dl_stop_diskspace)    // 接続端末が使用するドライブの空き容量が
            {
                Log.Write(mb, String.Format("disk overflow\tfreespace:{0}\tfilesize:{1}\tstop_diskspace:{2}", totalFreeSpace, fileSize, dl_stop_diskspace), null, path);
                // 要望キャビネットで設定した値以下になったらダウンロードを実施せず、警告を通知する。
                retVal = true;
            }
            return retVal;
        }
        // ここまで -->
        #endregion

        protected async System.Threading.Tasks.Task<LockResult> PutObjectLock(string key, string accountBucketName, string accountGuid)
        {
            // The loop runs at most twice. A WebException mentioning a certificate gets one more
            // try, but only when the account has both a certificate file and password; retry_flag
            // blocks a third attempt.
            bool retry_flag = false;
            LockResult lockResult;
            while (true)
            {
                // Only WebException is caught; any other exception leaves the method once the
                // finally sleep has run.
                try
                {
                    Account account = DataHelper.GetAccountByGUID(accountGuid);

                    PutObjectLockRequest _req = new PutObjectLockRequest(account.IsOtgCollaborate, accountBucketName, key, accountGuid, DordetiaLockStatus.Locked);

                    await _req.OnExecuteAsync();
                    // 接続失敗した場合はリトライ
                    if (_req.ExceptionConnected != null)
                    {
                        throw _req.ExceptionConnected;
                    }

                    PutObjectLockResponse _res = (PutObjectLockResponse)_req.GetResponse();
                    try
                    {
                        _res.Close();
                    }
                    catch
                    {

                    }

                    // A LockResult built with no arguments stands for success; the caller in
                    // OnProcess checks only IsError and ErrorMessage.
                    lockResult = new LockResult();
                    break;
                }
                catch (WebException wex)
                {
                    if (wex.Message.Contains("証明書") && !retry_flag)
                    {
                        Account account = DataHelper.GetAccountByGUID(accountGuid);
                        if (account != null && !string.IsNullOrEmpty(account.CertificationPassword) && !string.IsNullOrEmpty(account.CertificationFile))
                        {
                            retry_flag = true;
                            continue;
                        }
                    }

                    // The error message depends on the server error code: ObjectLocked includes
                    // the server's message, AccessDenied uses a fixed text, and other codes embed
                    // the server message. Other WebException types keep the generic cannot-lock
                    // text.
                    string message = Resources.errMessCannotLock;
                    if (wex is StreamReadWebException)
                    {
                        StreamReadWebException sre = (StreamReadWebException)wex;
                        string code = sre.DordetiaErrorCode;
                        if (code.Equals(ErrorCode.ObjectLocked.ToString()))
                        {
                            message = string.Format(Resources.errMessLockObjectLocked, sre.DordetiaErrorMessage);
                        }
                        else if (code.Equals(ErrorCode.AccessDenied.ToString()))
                        {
                            message = string.Format(Resources.errMessLockAccessDenied);
                        }
                        else
                        {
                            message = string.Format(Resources.errMessLock, sre.DordetiaErrorMessage);
                        }
                    }

                    lockResult = new LockResult(false, wex, message);
                    break;
                }
                finally
                {
                    // Each pass, including the continue for the certificate retry, sleeps for
                    // WaitAfterRest milliseconds but never less than 100.
                    System.Threading.Thread.Sleep(Math.Max(Config.WaitAfterRest, 100));
                }
            }
            return lockResult;
        }

        protected async System.Threading.Tasks.Task<LockResult> PutObjectUnlock(string key, string accountBucketName, string accountGuid)
        {
            // Same two-try loop and sleep as PutObjectLock, but requests Unlocked, closes the
            // response without guarding the call, and wraps a message from the web exception in
            // the unlock error text.
            bool retry_flag = false;
            LockResult lockResult;
            while (true)
            {
                try
                {
                    Account account = DataHelper.GetAccountByGUID(accountGuid);

                    PutObjectLockRequest _req = new PutObjectLockRequest(account.IsOtgCollaborate, accountBucketName, key, accountGuid, DordetiaLockStatus.Unlocked);

                    await _req.OnExecuteAsync();
                    // 接続失敗した場合はリトライ
                    if (_req.ExceptionConnected != null)
                    {
                        throw _req.ExceptionConnected;
                    }

                    PutObjectLockResponse _res = (PutObjectLockResponse)_req.GetResponse();
                    _res.Close();
                    lockResult = new LockResult();
                    break;
                }
                catch (WebException wex)
                {
                    if (wex.Message.Contains("証明書") && !retry_flag)
                    {
                        Account account = DataHelper.GetAccountByGUID(accountGuid);
                        if (account != null && !string.IsNullOrEmpty(account.CertificationPassword) && !string.IsNullOrEmpty(account.CertificationFile))
                        {
                            retry_flag = true;
                            continue;
                        }
                    }

                    HttpWebResponse _wres = (HttpWebResponse)wex.Response;
                    string message = Utils.GetMessageFromWebException(wex);
                    lockResult = new LockResult(false, wex, string.Format(Resources.errMessUnlock, message));
                    break;
                }
                finally
                {
                    System.Threading.Thread.Sleep(Math.Max(Config.WaitAfterRest, 100));
                }
            }
            return lockResult;
        }

        #region 直接ダウンロードやらない場合の対応
        /// <summary>
        /// テンポラリファイルにエラーの理由ファイル（拡張子__dcerr_）を作る
        /// </summary>
        /// <param name="dlTempFullpath"></param>
        /// <param name="dlProperty"></param>
        /// <returns></returns>
        protected static bool CreateErrorFileForDirectDownloader(string dlTempFullPath, DownloadProperty dlProperty)
        {
            // Maps each error kind to a resource message; NoMetaData and Canceled share one.
            // Required and any other unlisted value write nothing and return true.
            string message;
            switch (dlProperty)
            {
                case DownloadProperty.Error_Downloading:
                    message = Resources.errMessDirectDLDownloadingError;
                    break;
                case DownloadProperty.Error_Uploading:
                    message = Resources.errMessDirectDLUploadingError;
                    break;
                case DownloadProperty.Error_NoMetaData:
                case DownloadProperty.Error_Canceled:
                    message = Resources.errMessDirectDLNoMetadata;
                    break;
                case DownloadProperty.Error_Others:
                    message = Resources.errMessDirectDLGeneralError;
                    break;
                case DownloadProperty.Error_Offline:
                    message = Resources.errMessDirectDLOfflineError;
                    break;
                case DownloadProperty.Error_LockOffline:
                    message = Resources.errMessLockOfflineError;
                    break;
                case DownloadProperty.Error_LockUploading:
                    message = Resources.errMessLockUploadingError;
                    break;
                case DownloadProperty.Error_LockDownloading:
                    message = Resources.errMessLockDownloadingError;
                    break;
                default:
                    return true;
            }
            return CreateErrorFileForDirectDownloader(dlTempFullPath, message);
        }
        protected static bool CreateErrorFileForDirectDownloader(string dlTempFullPath, string message)
        {
            // The error file sits next to the temporary file with its extension replaced; for
            // example, C:\tmp\a.dl becomes C:\tmp\a.__dcerr__.
            string errFile = Path.ChangeExtension(dlTempFullPath, ".__dcerr__");
            // An existing error file is left unchanged and counts as success, so the first message
            // written for a path is the one kept.
            if (File.Exists(errFile))
            {
                // 同じファイルに書こうとしていない（注意喚起：直接ダウンロードのデータ利用が重なる時のエラーメッセージ）
                // ↓ここから
                //異なるモジュールが重なって、直接ダウンロードのデータを利用しようとした場合、
                //直接ダウンロードが最初にエラーを発見して、QuickAccess.Serverにエラーファイルを作成する時点で、
                //先行する異なるモジュールは、エラーファイルに共有違反エラーと書き込むので、
                //実際アップロード中というメッセージを表示するのが望ましい部分が誤表示されます。
                //↑ここまで
                return true;
            }

            Encoding enc = Encoding.GetEncoding("utf-8");

            Log.Write(System.Reflection.MethodBase.GetCurrentMethod()
                , message, null, dlTempFullPath);
            try
            {
                // A write failure is logged but not thrown; the caller learns the outcome only
                // from the return value.
                File.WriteAllText(errFile, message, enc);
            }
            catch (Exception ex)
            {
                Log.WriteDebug(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod()
                    , "ファイル書き込み失敗", null, dlTempFullPath);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
            // The result is whether the error file exists after the attempt, so true also covers a
            // file another writer created in the meantime.
            return File.Exists(errFile);
        }
        #endregion
    }
}
