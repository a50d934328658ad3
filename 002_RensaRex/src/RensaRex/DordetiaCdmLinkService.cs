/*
 * Handles the IDordetiaCdmLinkInterface calls for paths that lie inside an account's cabinet
 * folder, as listed in Static.Instance.Accounts. Sync checks the path and then queues an on-demand
 * SyncClass on Static.Instance.Thread4Sync. Download checks the file against its client and server
 * records and marks it busy through the process flag and DownloadingList. It then fetches the file
 * into a hidden temp file through a modal FormDownload2, uses hash, size and timestamps to decide
 * whether to replace the local file, and updates the database. If replacement fails, ReCreateFile
 * puts back a zero-length file, clears flags and, for auto files, queues a new download on
 * Static.Instance.Thread4Download.
 */
using Dordetia.Common;
using Dordetia.DB;
using RensaRex.Main;
using RensaRex.Properties;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RensaRex
{
    /// <summary>
    /// Holds no fields of its own. All shared state lives in Static.Instance (accounts, work
    /// queues, current upload path, downloading list) and in the database reached through
    /// DataHelper.
    /// </summary>
    public class DordetiaCdmLinkService : IDordetiaCdmLinkInterface
    {
        //状態同期
        public DordetiaCdmLinkMessage Sync(string path)
        {
            // Returns RESULT_OK only after the existing folder of a matching, logged-in account
            // has been queued; OK means queued, not that the sync has run. Exceptions are not
            // caught here, so they reach the caller once the finally block has logged the end.
            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "start", null, path);
            // The result starts as an error carrying the outside-folder message. Callers get
            // exactly this when no account folder contains the path.
            var result = new DordetiaCdmLinkMessage()
            {
                StatusCode = DordetiaCdmLinkMessage.RESULT_ERR,
                ErrMessage = "どこでもキャビネットフォルダー外のパスです。"
            };
            try
            {
                // An empty account list fails at once with its own message, before any path
                // comparison.
                if (Static.Instance.Accounts.Count == 0)
                {
                    result.ErrMessage = "アカウントが未登録です。";
                    return result;
                }
                // Accounts are checked in enumeration order. The first account whose folder
                // contains the path decides the answer, and later accounts are not tried even if
                // that one is rejected.
                foreach (var a in Static.Instance.Accounts)
                {
                    // Both sides get a trailing separator so that a folder "C:\Cab" does not match
                    // "C:\Cab2\x", while the folder root itself still matches.
                    if ((path + Path.DirectorySeparatorChar).StartsWith(a.Value.DordetiaFolder + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Any path that contains the account GUID as a substring, compared in
                        // lower case, is treated as lying in the escape folder and is refused.
                        if (path.ToLower().Contains(a.Value.GUID.ToLower()))
                        {
                            result.ErrMessage = "退避フォルダーは同期されません。";
                            return result;
                        }
                        // A LogInFlg of 0 means logged out; any other value passes this check.
                        if (a.Value.LogInFlg == 0)
                        {
                            result.ErrMessage = "アカウントがログアウト状態です。";
                            return result;
                        }
                        // Only an existing directory is accepted, so a file path fails here even
                        // when it lies inside the folder.
                        if (!Directory.Exists(path))
                        {
                            result.ErrMessage = "指定されたフォルダーが存在しません。";
                            return result;
                        }

                        // The SyncClass carries type ONDEMAND, the matching account and the path.
                        // The sync work itself is left to the Thread4Sync queue.
                        var sc = new SyncClass();
                        sc.Type = SyncType.ONDEMAND;
                        sc.Account = a.Value;
                        sc.Path = path;
                        Static.Instance.Thread4Sync.Add(sc);
                        result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                        result.ErrMessage = "";
                        return result;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns and exceptions, so the log shows
                // the final message. An empty message marks success.
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "end:" + result.ErrMessage, null, path);
            }
            // Reached only when no account folder contains the path, so the outside-folder error
            // is returned.
            return result;
        }

        //ダウンロード
        public DordetiaCdmLinkMessage Download(string path)
        {
            // Set just before the process flag is raised. The inner finally clears the flag and
            // the DownloadingList entry only when this is true, so early rejections leave both
            // untouched.
            bool startedDownload = false;

            // As in Sync, the result starts as an error with the outside-folder message, and it is
            // returned unchanged when no account matches.
            var result = new DordetiaCdmLinkMessage()
            {
                StatusCode = DordetiaCdmLinkMessage.RESULT_ERR,
                ErrMessage = "どこでもキャビネットフォルダー外のパスです。",
            };
            // Unlike Sync, any exception below is caught and logged, then turned into a generic
            // download error with StatusCode still RESULT_ERR.
            try
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), path, null, path);
                if (Static.Instance.Accounts.Count == 0)
                {
                    result.ErrMessage = "アカウントが未登録です。";
                    return result;
                }
                // The first account whose folder contains the path decides the result, using the
                // same trailing-separator comparison as Sync.
                foreach (var a in Static.Instance.Accounts)
                {
                    if ((path + Path.DirectorySeparatorChar).StartsWith(a.Value.DordetiaFolder + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (path.ToLower().Contains(a.Value.GUID.ToLower()))
                        {
                            result.ErrMessage = "退避フォルダー内のファイルはダウンロードされません。";
                            return result;
                        }
                        if (a.Value.LogInFlg == 0)
                        {
                            result.ErrMessage = "アカウントがログアウト状態です。";
                            return result;
                        }

                        // Writes the start entry of the operation log. The exits below write
                        // matching success, failure or cancel entries for the same path.
                        Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messStart, "", a.Value.ID, DateTime.Now, path, "");

                        // Looks up the client and server records by path for this account. Both
                        // must exist before anything is changed.
                        var ci = DataHelper.GetClntObjectByPathUpper(a.Value.GUID, path);
                        var si = DataHelper.GetSvrObjectByPathUpper(a.Value.GUID, path);

                        try
                        {
                            // The local file must already exist. Below, a file of length 0 is
                            // treated as not yet downloaded, and that is the state ReCreateFile
                            // produces.
                            if (!File.Exists(path))
                            {
                                result.ErrMessage = "指定されたファイルが存在しません。";
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                return result;
                            }
                            // A missing client or server record means the file is not managed by
                            // the cabinet, and nothing is changed.
                            if (ci == null || si == null)
                            {
                                result.ErrMessage = "指定されたファイルはどこでもキャビネットの管理外です。";
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                return result;
                            }

                            // アップロード中の場合のみ、アップロード中ファイルを開くを実行する。
                            if (!string.IsNullOrEmpty(Static.Instance.FilePath4Upload) && Static.Instance.FilePath4Upload.ToLower() == path.ToLower())
                            {
                                // While this path is the file being uploaded, both branches apply
                                // the same rule: a non-empty local file counts as already
                                // downloaded and returns OK, and an empty one fails as uploading.
                                // AutoFlg only changes the log text and the error text used when
                                // the length cannot be read.
                                if (ci.AutoFlg == 1)
                                {
                                    long length;
                                    try
                                    {
                                        FileInfo targetFile = new FileInfo(path);
                                        length = targetFile.Length;
                                    }
                                    catch (Exception)
                                    {
                                        Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイル情報取得失敗(アップロード中:キャッシュあれば開く)失敗", a.Value, path);
                                        result.ErrMessage = "ダウンロード中にエラーが発生しました。";
                                        Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                        return result;
                                    }

                                    // For example, a 2048-byte local file gives OK with no
                                    // transfer, while a 0-byte file gives the uploading error.
                                    if (length > 0)
                                    {
                                        //ダウンロード済み
                                        Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultSuccess, "", a.Value.ID, DateTime.Now, path, "");
                                        result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                                        result.ErrMessage = "";
                                        return result;
                                    }
                                    else
                                    {
                                        result.ErrMessage = "指定されたファイルはアップロード中です。";
                                        Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                        return result;
                                    }
                                }
                                else
                                {
                                    //仮想の場合は仮想キャッシュを開く
                                    long length;
                                    try
                                    {
                                        FileInfo targetFile = new FileInfo(path);
                                        length = targetFile.Length;
                                    }
                                    catch (Exception ex)
                                    {
                                        Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイル情報取得失敗(アップロード中:仮想キャッシュあれば開く)失敗", a.Value, path);
                                        Dordetia.Common.Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                                        result.ErrMessage = "アップロード中にエラーが発生しました。";
                                        Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                        return result;
                                    }

                                    if (length > 0)
                                    {
                                        //仮想キャッシュあり
                                        //ダウンロード済み
                                        Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(アップロード中:仮想キャッシュあれば開く) length > 0", a.Value, path);
                                        result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                                        result.ErrMessage = "";
                                        Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultSuccess, "", a.Value.ID, DateTime.Now, path, "");
                                        return result;
                                    }
                                    else
                                    {
                                        //仮想キャッシュなし
                                        result.ErrMessage = "指定されたファイルはアップロード中です。";
                                        Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                        return result;
                                    }
                                }
                            }
                            // This only checks the in-progress list without adding to it. The
                            // claim itself is made later through CheckAndAdd.
                            if (Static.Instance.DownloadingList.Check(ci.ID))
                            {
                                result.ErrMessage = "指定されたファイルはダウンロード中です。";
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                return result;
                            }
                            // A DelFlg of 1 marks the record as deleted, so the file is not
                            // downloaded.
                            if (ci.DelFlg == 1)
                            {
                                result.ErrMessage = "指定されたファイルは削除済みです。";
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                return result;
                            }
                            // Any nonzero process flag makes the request fail as busy. This method
                            // sets the flag to 1 itself further below.
                            if (ci.ProcFlg != 0)
                            {
                                result.ErrMessage = "指定されたファイルは処理中です。";
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                return result;
                            }

                            // When offline, no transfer is attempted: a non-empty local file is
                            // reported as OK, and an empty one fails with the offline message.
                            if (!NetworkStatus.Connected)
                            {
                                var length = 0L;
                                try
                                {
                                    FileInfo targetFile = new FileInfo(path);
                                    length = targetFile.Length;
                                }
                                catch (Exception ex)
                                {
                                    Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(オフライン:ロックなし:仮想)ファイル情報取得失敗", a.Value, path);
                                    Dordetia.Common.Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                                    result.ErrMessage = "ダウンロード中にエラーが発生しました。";
                                    Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                    return result;
                                }

                                if (length > 0)
                                {
                                    //ダウンロード済み
                                    Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(オフライン:ロックなし:仮想) length > 0", a.Value, path);
                                    result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                                    result.ErrMessage = "";
                                    Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultSuccess, "", a.Value.ID, DateTime.Now, path, "");
                                    return result;
                                }
                                else
                                {
                                    result.ErrMessage = "オフラインです。";
                                    Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                    return result;
                                }
                            }
                            // From here on, the inner finally resets the process flag to 0 and
                            // removes the ID from DownloadingList on every later exit.
                            startedDownload = true;
                            DataHelper.UpdateProc(a.Value.GUID, ci.ID, 1);
                            // A true result is handled as the ID already being in the list. The
                            // flag set just above is put back and the request fails as already
                            // downloading.
                            if (Static.Instance.DownloadingList.CheckAndAdd(ci.ID))
                            {
                                DataHelper.UpdateProc(a.Value.GUID, ci.ID, 0); //ここで抜ける場合はプロセスフラグを戻す必要がある。
                                result.ErrMessage = "指定されたファイルはダウンロード中です。";
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, a.Value.ID, DateTime.Now, path, "");
                                return result;
                            }

                            // The drive is taken from the first character of the cabinet folder
                            // path, so that path is expected to begin with a drive letter.
                            DriveInfo drive = new DriveInfo(a.Value.DordetiaFolder.Substring(0, 1));
                            // DLStopDiskSpace is in GiB. A value of 5 gives 5 × 1024 × 1024 × 1024
                            // = 5368709120 bytes that must stay free after the download.
                            var stopdiskspace = Config.DLStopDiskSpace * 1024L * 1024L * 1024L;
                            // The server record's size is used as the file size because the
                            // transfer brings the server copy. On overflow the flag and list entry
                            // are cleared, an error is sent through ErrorData, and the request
                            // fails.
                            if (isDiskOverFlow(System.Reflection.MethodBase.GetCurrentMethod(), drive.AvailableFreeSpace, si.Size.Value, stopdiskspace, path))
                            {
                                DataHelper.UpdateProc(a.Value.GUID, ci.ID, 0); //ここで抜ける場合はプロセスフラグを戻す必要がある。
                                Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ディスク残容量チェックNG", a.Value, path);
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, Resources.errMessDiskSpaceWarning, a.Value.ID, DateTime.Now, path, "");
                                ErrorData.SendError(Resources.errMessDiskSpaceWarning, path);
                                //ダウンロード中リストから除外
                                Static.Instance.DownloadingList.Remove(ci.ID);
                                result.ErrMessage = "ダウンロードに失敗しました。";
                                return result;
                            }

                            //退避フォルダ内にキャビネット内部で使うテンポラリファイルの作成場所
                            var tmpFolder = Path.Combine(Utils.GetEscapeFolderName(a.Value.DordetiaFolder, a.Value.GUID), "DordetiaDownloadTemp");
                            if (!Directory.Exists(tmpFolder))
                            {
                                Directory.CreateDirectory(tmpFolder);
                                new DirectoryInfo(tmpFolder).Attributes |= FileAttributes.Hidden;            //フォルダ属性の変更
                            }
                            // Each download gets a new GUID-based file name with the .__dordetia__
                            // extension, so two downloads into the same temp folder get separate
                            // files.
                            var tempFileName = Guid.NewGuid() + ".__dordetia__";
                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "tempFileName:" + tempFileName, a.Value, path);
                            var tempPath = Path.Combine(tmpFolder, tempFileName);

                            // The modal dialog transfers the file into tempPath. It exposes the
                            // outcome through isError, errMsg, isNotModified and the API results
                            // used later in the database update, and execution waits here until
                            // the dialog closes.
                            var dt = new FormDownload2(a.Value, tempPath, ci);
                            DialogResult dr = dt.ShowDialog();

                            // Any dialog result other than OK is a failure when isError is set and
                            // a cancellation otherwise. Both keep StatusCode at RESULT_ERR.
                            if (DialogResult.OK != dr)
                            {
                                if (dt.isError)
                                {
                                    Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, dt.errMsg, a.Value.ID, DateTime.Now, path, "");
                                    result.ErrMessage = dt.errMsg;
                                    return result;
                                }
                                else
                                {
                                    Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultCancel, Resources.infoMessOperationCanceled, a.Value.ID, DateTime.Now, path, "");
                                    result.ErrMessage = "ダウンロードがキャンセルされました。";
                                    return result;
                                }
                            }

                            // When the server reports the content as unchanged, the local file is
                            // kept as it is, and neither the temp path nor the database is touched
                            // here.
                            if (dt.isNotModified)
                            {
                                Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "NotModified(そのまま開く)", a.Value, path);
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultSuccess, "", a.Value.ID, DateTime.Now, path, "");
                                result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                                result.ErrMessage = "";
                                return result;
                            }

                            // Decides whether the temp file replaces the local one. It compares
                            // the local file's hash-based Etag and size against the server record
                            // and against the temp file.
                            if (ci != null && si != null)
                            {
                                var fi = new FileInfo(tempPath);

                                // Each Etag is derived from a full-file hash through
                                // Utils.CreateEtag, so every comparison reads the whole temp file
                                // and, below, the whole local file.
                                var tempEtag = Utils.CreateEtag(Utils.CreateFileHash(tempPath));
                                var tempSize = fi.Length;

                                var downloadEtag = si.Etag;
                                // A missing server size counts as 0, so a non-empty local file
                                // cannot then match on size.
                                var downloadSize = si.Size == null ? 0 : si.Size.Value;
                                if (File.Exists(path))
                                {
                                    var baseFileInfo = new FileInfo(path);
                                    var baseEtag = Utils.CreateEtag(Utils.CreateFileHash(path));
                                    var baseSize = baseFileInfo.Length;

                                    // An empty local file is the not-yet-downloaded state. It is
                                    // passed to SafeDeleteOldFile and then replaced below; if that
                                    // call fails, the failure is only logged.
                                    if (baseSize == 0)
                                    {
                                        //退避
                                        if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, a.Value.GUID, path))
                                        {
                                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(size == 0)ファイルの安全な削除失敗", a.Value, path);
                                            //何もせず処理を続行
                                        }
                                    }
                                    else
                                    {
                                        // If the local content already equals the server copy, or
                                        // equals the file just fetched, nothing is replaced. The
                                        // temp file is discarded and OK is returned without a
                                        // database update.
                                        if (baseEtag == downloadEtag && baseSize == downloadSize)
                                        {
                                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "hash == downloadEtag && size == downloadSize", a.Value, path);
                                            //tempファイル削除
                                            if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, a.Value.GUID, tempPath))
                                            {
                                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(hash == downloadEtag && size == downloadSize)ファイルの安全な削除失敗", a.Value, tempPath);
                                                //何もせず処理を続行
                                            }
                                            Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultSuccess, "", a.Value.ID, DateTime.Now, path, "");
                                            result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                                            result.ErrMessage = "";
                                            return result;
                                        }
                                        else if (baseEtag == tempEtag && baseSize == tempSize)
                                        {
                                            Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "hash == tempEtag && size == tempSize", a.Value, path);
                                            //tempファイル削除
                                            if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, a.Value.GUID, tempPath))
                                            {
                                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(hash == tempEtag && size == tempSize)ファイルの安全な削除失敗", a.Value, tempPath);
                                                //何もせず処理を続行
                                            }
                                            Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultSuccess, "", a.Value.ID, DateTime.Now, path, "");
                                            result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                                            result.ErrMessage = "";
                                            return result;
                                        }
                                        else
                                        {
                                            // In this case the local file differs from both
                                            // copies. It is replaced only if its last write time
                                            // and its creation time are both more than 3 minutes
                                            // old. For example, a file written at 10:00 and
                                            // checked at 10:02 has 10:03, which is not earlier
                                            // than 10:02, so the local file is kept, the temp file
                                            // is deleted and OK is returned.
                                            var expired = false;
                                            var LastWriteTime = baseFileInfo.LastWriteTime;
                                            if (LastWriteTime.AddMinutes(3) < DateTime.Now)
                                            {
                                                var CreationTime = baseFileInfo.CreationTime;
                                                if (CreationTime.AddMinutes(3) < DateTime.Now)
                                                {
                                                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "baseFileInfo.LastWriteTime.AddMinutes(3) < DateTime.Now && baseFileInfo.CreationTime.AddMinutes(3) < DateTime.Now", a.Value, path);
                                                    //退避
                                                    if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, a.Value.GUID, path))
                                                    {
                                                        Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(fi.LastWriteTime.AddMinutes(3) < DateTime.Now)ファイルの安全な削除失敗", a.Value, path);
                                                        //何もせず処理を続行
                                                    }
                                                    expired = true;
                                                }
                                            }

                                            if (!expired)
                                            {
                                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "3分以内更新チェックelse", a.Value, path);
                                                if (!Utils.SafeDeleteFile(tempPath))
                                                {
                                                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(else)ファイル削除失敗", a.Value, tempPath);
                                                }
                                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultSuccess, "", a.Value.ID, DateTime.Now, path, "");
                                                result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                                                result.ErrMessage = "";
                                                return result;
                                            }
                                        }
                                    }
                                }
                            }

                            // Any file still at the path, for example because an earlier
                            // SafeDeleteOldFile returned false, is passed to SafeDeleteOldFile
                            // again before the temp file is moved in.
                            if (File.Exists(path))
                            {
                                if (!Utils.SafeDeleteOldFile(Static.Instance.TempFolder, a.Value.GUID, path))
                                {
                                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(size == 0)ファイルの安全な削除失敗", a.Value, tempPath);
                                    //何もせず処理を続行
                                }
                            }

                            // If the move fails, ReCreateFile puts a zero-length file back at the
                            // path and resets the record's flags, returning the file to the
                            // not-downloaded state. The inner finally still clears the process
                            // flag and the list entry.
                            if (!Utils.MoveToFile(tempPath, path))
                            {
                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイル移動失敗", a.Value, path);
                                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, "ダウンロード中にエラーが発生しました。", a.Value.ID, DateTime.Now, path, "");
                                result.StatusCode = DordetiaCdmLinkMessage.RESULT_ERR;
                                result.ErrMessage = "ダウンロード中にエラーが発生しました。";
                                ReCreateFile(a.Value, path);
                                return result;
                            }
                            try
                            {
                                // Attributes are reset to Normal first, so that only the ReadOnly
                                // bit below comes from the server rights. A failure here is logged
                                // and does not fail the download.
                                File.SetAttributes(path, FileAttributes.Normal);
                            }
                            catch (Exception ex)
                            {
                                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイル属性Normal変更失敗", a.Value, path);
                                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                            }
                            // A null CanWrite leaves the file writable; any value other than 1
                            // adds ReadOnly.
                            if (si.CanWrite != null)
                            {
                                if (si.CanWrite != 1)
                                {
                                    try
                                    {
                                        FileAttributes attributes = File.GetAttributes(path);
                                        attributes |= FileAttributes.ReadOnly;
                                        File.SetAttributes(path, attributes);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイル属性ReadOnly変更失敗", a.Value, path);
                                        Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                                    }
                                }
                            }
                            // Removes the temp file if it still exists after the move; a failed
                            // delete is only logged.
                            if (File.Exists(tempPath))
                            {
                                if (!Utils.SafeDeleteFile(tempPath))
                                {
                                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ファイル削除失敗", a.Value, tempPath);
                                }
                            }
                            // DB更新
                            var newFileInfo = new FileInfo(path);

                            // The Etag is computed from the file now at the path, after the move,
                            // so the database describes those bytes.
                            var Etag = Utils.CreateEtag(Utils.CreateFileHash(path));

                            // Records the server modify time and size from the dialog's object
                            // result, the local Etag in both Etag arguments, the local timestamps,
                            // length and file object ID, and the API result date.
                            DataHelper.UpdateObjectAfterDownload(a.Value.GUID, ci.ID, ci.Key, dt.cabGetObjectByKeyResult.objectItem.contentsModifyTime, Etag, dt.cabGetObjectByKeyResult.objectItem.size, newFileInfo.LastWriteTime, newFileInfo.LastAccessTime, Etag, newFileInfo.Length, Utils.GetFileObjectID(path), dt.dordetiaApiResult.Date, true);
                            Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultSuccess, "", a.Value.ID, DateTime.Now, path, "");
                            result.StatusCode = DordetiaCdmLinkMessage.RESULT_OK;
                            result.ErrMessage = "";
                            return result;
                        }
                        finally
                        {
                            // Runs on each exit after the process flag was raised, including
                            // exceptions before they reach the outer catch. The flag goes back to
                            // 0 and the ID leaves DownloadingList. ci is not null here because
                            // startedDownload is set only after the null check.
                            if (startedDownload)
                            {
                                //プロセスフラグを戻す
                                //失敗したらエラー
                                if (0 > DataHelper.UpdateProc(a.Value.GUID, ci.ID, 0))
                                {
                                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(selfProc)UpdateProc失敗", null, path);
                                }
                                //ダウンロード中リストから除外
                                Static.Instance.DownloadingList.Remove(ci.ID);
                            }
                        }
                    }
                }
                // Reached only when no account folder contains the path.
                return result;
            }
            catch (Exception ex)
            {
                // Catches everything thrown above, including from the inner finally. The operation
                // log entry has no account ID because the matching account is out of scope here.
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "ダウンロード中にエラーが発生しました。", null, path);
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                result.ErrMessage = "ダウンロード中にエラーが発生しました。";
                Dordetia.Common.Log.WriteOperation(Resources.OperationTypeDownload, Resources.messResultFail, result.ErrMessage, null, DateTime.Now, path, "");
                return result;
            }
            finally
            {
                // Logs the final message on every exit; an empty message means success.
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), result.ErrMessage, null, path);
            }
        }

        /// <summary>
        /// Returns true when the space left after storing the file would fall below the stop
        /// threshold. For example, 10 GiB free, a 6 GiB file and a 5 GiB threshold leave 4 GiB,
        /// which is under 5, so the download stops. Space left exactly at the threshold passes.
        /// </summary>
        protected bool isDiskOverFlow(System.Reflection.MethodBase mb, long totalFreeSpace, long fileSize, long dl_stop_diskspace, string path)
        {
            var result = false;
            if (totalFreeSpace - fileSize < dl_stop_diskspace)
            {
                Log.Write(mb, string.Format("disk overflow\tfreespace:{0}\tfilesize:{1}\tstop_diskspace:{2}", totalFreeSpace, fileSize, dl_stop_diskspace), null, path);
                result = true;
            }
            return result;
        }
        //安全なファイル回復
        internal static void ReCreateFile(Account account, string targetPath)
        {
            // If the path has no client record, nothing is done, including the parent-folder
            // notify.
            ClntObject targetClntObject = DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
            if (targetClntObject == null)
            {
                return;
            }
            ReCreateFile(account, targetClntObject);
            // 親フォルダの状態を強制的にNotifyする(これをやっていない場合、状態が更新されない場合がある)
            FormUtils.SHChangeNotify(0x00001000, Path.GetDirectoryName(targetClntObject.Path));
        }
        /// <summary>
        /// Returns a file to the not-downloaded state. It writes a zero-length file, passing the
        /// stored modify date when there is one, clears delete and process flags that are set to 1,
        /// and refreshes the stored file object ID. For auto files it also queues an AUTO download.
        /// Each failed step is only logged, and the next step still runs.
        /// </summary>
        internal static void ReCreateFile(Account account, ClntObject targetClntObject)
        {
            //ファイルの中身を空にする
            if (string.IsNullOrEmpty(targetClntObject.LastModifyDate))
            {
                if (!Utils.SafeCreateZeroFile(targetClntObject.Path, account))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "SafeCreateZeroFile(IsNullOrEmpty)失敗", account, targetClntObject        .Path);
                    //何もせず処理を続行
                }
            }
            else
            {
                if (!Utils.SafeCreateZeroFile(targetClntObject.Path, Utils.DateTimeOf(targetClntObject.LastModifyDate), account))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "SafeCreateZeroFile失敗", account, targetClntObject.Path);
                    //何もせず処理を続行
                }
            }
            //削除フラグ解除
            if (targetClntObject.DelFlg == 1)
            {
                // The delete flag is reset because the file exists locally again.
                if (0 > DataHelper.UpdateDeleteFlg(account, targetClntObject.ID, 0))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "UpdateDeleteFlg失敗", account, targetClntObject.Path);
                    //何もせず処理を続行
                }
            }
            //プロセスフラグ解除
            if (targetClntObject.ProcFlg == 1)
            {
                // Only a process flag of exactly 1 is cleared; other nonzero values stay as they
                // are.
                if (0 > DataHelper.UpdateProc(account.GUID, targetClntObject.ID, 0))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "UpdateProc失敗", account, targetClntObject.Path);
                    //何もせず処理を続行
                }
            }

            // The file object ID is read from the newly written file and then stored through
            // UpdateFsFileIdbyId.
            var objetcID = Utils.GetFileObjectID(targetClntObject.Path);
            // An ID of "0" is read once more after 500 ms. If it is still "0", that value is
            // stored anyway.
            if ("0".Equals(objetcID))
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "objectID = 0", account, targetClntObject.Path);
                try
                {
                    Thread.Sleep(500);//ちょっと待ってリトライ
                }
                catch (Exception)
                {
                }
                objetcID = Utils.GetFileObjectID(targetClntObject.Path);
                if ("0".Equals(objetcID))
                {
                    Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "(リトライ)objectID = 0", account, targetClntObject.Path);
                }
            }

            //objectID更新
            if (0 > DataHelper.UpdateFsFileIdbyId(targetClntObject.ID, objetcID, account.GUID))
            {
                Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "UpdateFsFileIdbyId失敗", account, targetClntObject.Path);
                //何もせず処理を続行
            }

            //autoflgのみ
            if (targetClntObject.AutoFlg == 1)
            {
                //リトライ
                DownloadMessage dm = new DownloadMessage();
                dm.Guid = account.GUID;
                dm.Path = targetClntObject.Path;
                dm.DownloadType = DownloadType.AUTO;
                // The AUTO request gets its own temporary path and is placed on Thread4Download
                // with the current time as its date.
                dm.TemporaryPath = Utils.CreateDownloadTemporaryPath(targetClntObject.Path);
                dm.Date = DateTime.Now;
                Static.Instance.Thread4Download.Add(dm);
            }
        }
    }
}
