/*
 * Reconciles one folder of an account's sync folder with the client database records after a file
 * event, and turns differences that normal event handling left behind, such as those from moves
 * and renames, into upload messages. ExecuteMain receives a Message and, when inner sync is
 * enabled, runs OptimizeFileEvent on a pool task. OptimizeFileEvent takes a named mutex without
 * waiting, asks JudgeSalvage whether no rename or copy is running on or around the path, and then
 * calls Optimize. Optimize compares the folder's immediate children on disk with the records and
 * produces Move, Create, Change or Delete messages for Enque4Upload. All coordination goes through
 * shared maps on Static.Instance, which this code both reads and writes.
 */
using Dordetia.Common;
using Dordetia.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace RensaRex
{
    /// <summary>
    /// Worker for folder-event reconciliation. Each job is expected to be a Message whose Path is a
    /// folder inside an account's DordetiaFolder, or the folder itself, and whose Guid selects the
    /// account.
    /// </summary>
    public class Thread4FEMng : WorkerThread
    {
        /// <summary>
        /// 処理スレッドメイン
        /// </summary>
        /// <returns></returns>
        protected override async Task ExecuteMain(object job)
        {
            try
            {
                // A job that is not a Message is ignored without any log entry.
                if (job is Message)
                {
                    var msg = (Message)job;

                    //[非同期]想定しない上位階層通知を、指定階層以下の通知にする
                    if (Static.Instance.IsSyncEnableInner && !msg.Path.Contains(msg.Guid))
                    {
                        // Awaiting the task means this worker does not finish the job until the
                        // pass ends. Exceptions inside the task are logged there and never reach
                        // the await.
                        await Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                Log.Write(MethodBase.GetCurrentMethod(), "OptimizeFileEvent:start", null, msg.Path);
                                OptimizeFileEvent(msg);
                                Log.Write(MethodBase.GetCurrentMethod(), "OptimizeFileEvent:end", null, msg.Path);
                            }
                            catch (Exception e)
                            {
                                Log.WriteException(MethodBase.GetCurrentMethod(), e);
                            }
                        });
                    }
                    else
                    {
                        // Reached when IsSyncEnableInner is false and also when the path contains
                        // the account GUID. The event is dropped, not retried.
                        Log.Write(MethodBase.GetCurrentMethod(), "同期中(IsSyncEnableInner)", null, msg.Path);
                    }
                }
            }
            catch (Exception e)
            {
                // Only failures before the task starts land here. They are logged and the job
                // ends.
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// 取りこぼしの収集処理
        /// </summary>
        /// <param name="msg"></param>
        private void OptimizeFileEvent(Message msg)
        {
            // The mutex name is the full type name, so every Thread4FEMng instance shares it, and
            // as a named OS mutex it also spans processes. At most one reconciliation pass holds
            // it at a time.
            using (var eventMutex = new Mutex(false, this.GetType().ToString()))
            {
                // WaitOne(0) does not wait. If another pass holds the mutex, this event is dropped
                // rather than queued, so some later event must trigger the reconciliation again.
                if (!eventMutex.WaitOne(0, false))
                    return;

                try
                {
                    // JudgeSalvage uses the account for logging and dereferences DordetiaFolder
                    // only while scanning Copies.
                    var account = DataHelper.GetAccountByGUID(msg.Guid);

                    //移動・リネームなどで生成される取りこぼし
                    if (JudgeSalvage(account, msg))
                    {
                        // The path is registered before Optimize runs, so JudgeSalvage rejects
                        // further events for the same path while this pass is running.
                        Static.Instance.NowSalvagePaths.Add(msg.Path, msg);

                        Optimize(msg);
                    }
                    else
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "取りこぼしスキップ", null, msg.Path);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(MethodBase.GetCurrentMethod(), e);
                }
                finally
                {
                    // The removal runs for every outcome, including the skip branch and an
                    // exception thrown from Optimize, so the path does not stay blocked after the
                    // pass.
                    if (Static.Instance.NowSalvagePaths.ContainsKey(msg.Path))
                    {
                        Static.Instance.NowSalvagePaths.Remove(msg.Path);
                    }

                    // A Mutex must be released by the thread that acquired it. The whole method
                    // runs synchronously inside one task, so acquire and release happen on the
                    // same thread.
                    eventMutex.ReleaseMutex();
                }

                eventMutex.Close();
            }
        }

        /// <summary>
        /// 取りこぼしの判定
        /// </summary>
        /// <returns></returns>
        private bool JudgeSalvage(Account account, Message msg)
        {
            // Returns true only when the path is absent from NowSalvagePaths, from both Exec
            // rename maps and from Copies, and no running rename or copy lies above or below it.
            // Otherwise it returns false, and in the fallback chain it logs the reason.
            if (
                    !Static.Instance.NowSalvagePaths.ContainsKey(msg.Path)
                &&
                    !Static.Instance.ExecRenameDistinations.ContainsKey(msg.Path)
                &&
                    !Static.Instance.ExecRenameSources.ContainsKey(msg.Path)
                &&
                    !Static.Instance.Copies.ContainsKey(msg.Path)
                )
            {
                // Prefix tests use plain, case-sensitive StartsWith with no separator check. With
                // a running rename at C:\D\a, the path C:\D\ab is rejected as if it were below it,
                // and C:\D is rejected because C:\D\a starts with it.
                foreach (var path in Static.Instance.ExecRenameDistinations.Keys)
                {
                    if (msg.Path.StartsWith(path))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "上位がリネーム処理中:" + path, account, msg.Path);

                        return false;
                    }

                    if (path.StartsWith(msg.Path))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "下位がリネーム処理中:" + path, account, msg.Path);

                        return false;
                    }
                }

                // Repeats the same ancestor and descendant test for the sources of running
                // renames, so both ends of a rename block reconciliation.
                foreach (var path in Static.Instance.ExecRenameSources.Keys)
                {
                    if (msg.Path.StartsWith(path))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "上位がリネーム処理中:" + path, account, msg.Path);

                        return false;
                    }

                    if (path.StartsWith(msg.Path))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "下位がリネーム処理中:" + path, account, msg.Path);

                        return false;
                    }
                }

                foreach (var path in Static.Instance.Copies.Keys)
                {
                    // Copies keys are relative, so each key is rebased onto DordetiaFolder and its
                    // parent folder is compared. Example: DordetiaFolder C:\D and key a\b.txt give
                    // C:\D\a. Both C:\D\a\x and C:\D are then blocked.
                    var copyPath = Path.GetDirectoryName(Path.Combine(account.DordetiaFolder, path));

                    if (msg.Path.StartsWith(copyPath))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "上位がコピー中:" + path, account, msg.Path);

                        return false;
                    }

                    if (copyPath.StartsWith(msg.Path))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "下位がコピー中:" + path, account, msg.Path);

                        return false;
                    }
                }

                // Reaching this line means no registered rename, copy or salvage touches the path.
                return true;
            }

            // The chain is only reached when one of the four maps checked above contains the path.
            // It picks which reason to log, and every branch ends in the same false. A
            // RenameDistinations or RenameSources entry is named only when it is newer than Ts4FE.
            // A stale entry falls through to the later checks.
            if (Static.Instance.NowSalvagePaths.ContainsKey(msg.Path))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "取りこぼし中(NowSalvagePaths)", account, msg.Path);
            }
            else if (
                        Static.Instance.RenameDistinations.ContainsKey(msg.Path)
                    &&
                        !(Static.Instance.RenameDistinations[msg.Path].Date < DateTime.Now - Static.Instance.Ts4FE)
                    )
            {
                Log.Write(MethodBase.GetCurrentMethod(), "移動、リネーム中(RenameDistinations)", account, msg.Path);
            }
            else if (Static.Instance.ExecRenameDistinations.ContainsKey(msg.Path))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "移動、リネーム中(ExecRenameDistinations)", account, msg.Path);
            }
            else if (
                        Static.Instance.RenameSources.ContainsKey(msg.Path)
                    &&
                        !(Static.Instance.RenameSources[msg.Path].Date < DateTime.Now - Static.Instance.Ts4FE)
                    )
            {
                Log.Write(MethodBase.GetCurrentMethod(), "移動、リネーム中(RenameSources)", account, msg.Path);
            }
            else if (Static.Instance.ExecRenameSources.ContainsKey(msg.Path))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "移動、リネーム中(ExecRenameSources)", account, msg.Path);
            }
            else if (Static.Instance.Copies.ContainsKey(msg.Path))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "コピー中(Copies)", account, msg.Path);
            }

            return false;
        }

        /// <summary>
        /// 取りこぼし整合性チェック
        /// </summary>
        /// <param name="msg"></param>
        private static void Optimize(Message msg)
        {
            // Works on one level only. GetFileSystemEntries is not recursive, so entries deeper
            // than the folder's direct children are not examined in this pass.
            Log.Write(MethodBase.GetCurrentMethod(), "取りこぼし処理:start", null, msg.Path);
            var account = DataHelper.GetAccountByGUID(msg.Guid);

            // Collects record keys that also appear among the relative disk entries.
            List<string> bothExistPathUpper = new List<string>();
            var clntOnly = new List<string>(); // サーバにのみ存在する対象のパス一覧
            var fileList = new string[] { };
            // When the folder does not exist, the list stays empty. Every live record under it
            // then lands in clntOnly and becomes a delete candidate.
            if (Directory.Exists(msg.Path))
            {
                fileList = Directory.GetFileSystemEntries(msg.Path);
            }

            // Disk entries are made relative to DordetiaFolder so they can be compared with the
            // record keys.
            for (int i = 0; i < fileList.Length; i++)
            {
                fileList[i] = Utils.MakeRelativePath(account.DordetiaFolder, fileList[i]);
            }

            // Maps a record key, compared directly with the relative disk paths, to its
            // ClntObject.
            Dictionary<string, ClntObject> clntObjectsInDordetiaFolderPathUpper = null;

            if (msg != null)
            {
                if (!string.IsNullOrEmpty(msg.Path))
                {
                    // Case-insensitive comparison. The root folder uses its own query for objects
                    // directly under DordetiaFolder.
                    if (account.DordetiaFolder.ToLower() == msg.Path.ToLower())
                    {
                        clntObjectsInDordetiaFolderPathUpper = DataHelper.GetSubClntObjectsUnderDordetiaFolder(account);
                    }
                    else
                    {
                        clntObjectsInDordetiaFolderPathUpper = DataHelper.GetSubClntObjectsByPathUpper(account, msg.Path);
                    }
                }
                else
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "msg.Pathが空", null, "");

                    return;
                }
            }
            else
            {
                Log.Write(MethodBase.GetCurrentMethod(), "msgが空", null, "");

                return;
            }

            // Records with DelFlg 1 are skipped entirely, so a disk entry whose record is marked
            // deleted is handled as disk-only below. The Contains match is exact and
            // case-sensitive.
            foreach (var item in clntObjectsInDordetiaFolderPathUpper)
            {
                if (item.Value.DelFlg != 1) //LocalDeleteData.store_deleteflagがOFF
                {
                    if (fileList.Contains(item.Key))
                    {
                        bothExistPathUpper.Add(item.Key);
                    }
                    else
                    {
                        clntOnly.Add(item.Key);
                    }
                }
            }
          
            // Each disk-only entry is handled in one of three ways. It is a moved object when its
            // object ID is already recorded under another path, a copy target when Copies lists
            // it, and otherwise a new object.
            foreach (var item in fileList.Except(bothExistPathUpper).ToList()) //JALLELINフォルダのみに存在する対象
            {
                #region   隠しファイル又はシステムファイルなら収集対象から除外
                // Reserved names, desktop.ini, names ending in __dordetia__ and paths containing the
                // GUID are not uploaded.
                if (Utils.HasReservedNames(item)
                    || item.EndsWith("desktop.ini", StringComparison.CurrentCultureIgnoreCase)
                    || item.EndsWith("__dordetia__", StringComparison.CurrentCultureIgnoreCase)
                    || item.ToUpper().Contains(msg.Guid.ToUpper()))
                    continue;

                var fullpath = Path.Combine(account.DordetiaFolder, item);
                // GetAttributes throws if the entry has vanished since the listing. That ends the
                // whole pass through the catch in OptimizeFileEvent.
                var fileAttr = File.GetAttributes(fullpath);

                if (((fileAttr & FileAttributes.Hidden) != FileAttributes.Hidden) && ((fileAttr & FileAttributes.System) != FileAttributes.System))
                {
                    #endregion
                    string fileObjectID = Utils.GetFileObjectID(fullpath);

                    // GetFileObjectID reports failure as "0". Such an entry produces no message in
                    // this pass.
                    if ("0".Equals(fileObjectID))
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "(objectOnly)オブジェクトID取得失敗", account, fullpath);

                        continue;
                    }

                    #region   サーバにフルパスが存在する場合:ファイルの移動（ユーザアクションのみでは処理できない特殊なケースへの対応）
                    // The lookup goes by object ID, not by path. A record found with a different
                    // path means the object moved or was renamed without a matching notification.
                    ClntObject co = DataHelper.GetClntObjectByObjectID(msg.Guid, fileObjectID);

                    if (co != null)
                    {
                        // Ordinal, case-sensitive comparison. A record found with the same path
                        // produces no message at all, and the copy and create branches below are
                        // not tried for it.
                        if (!String.Equals(co.Path, fullpath))
                        {
                            #region ディレクトリに対しての取りこぼし処理を除外。フォルダ削除 > 作成順の処理で同一フォルダが移動処理として誤って検知してしまう
                            // Example: a pending create at C:\D\new suppresses the move for
                            // C:\D\new\f.txt. Because the test is a plain string prefix,
                            // C:\D\newer\f.txt is suppressed too.
                            var dirpath = Path.GetDirectoryName(fullpath);

                            if (Static.Instance.Creates.Count > 0)
                            {
                                var contains = false;
                                // The create messages are copied into an array first, so the scan
                                // works on a snapshot instead of enumerating the live collection.
                                var file = new RawCreateMessage[Static.Instance.Creates.Count];
                                Static.Instance.Creates.Values.CopyTo(file, 0);

                                for (int i = 0; i < file.Length; i++)
                                {
                                    if (dirpath.StartsWith(file[i].Path))
                                    {
                                        contains = true;
                                        break;
                                    }
                                }

                                if (contains)
                                    continue;
                            }
                            #endregion

                            // 対象が直接RenameDistinationsにはいっているかチェック
                            if (!Static.Instance.RenameDistinations.ContainsKey(fullpath) || !((RenameMessage)Static.Instance.RenameDistinations[fullpath]).IsInProgress)
                            {
                                // Both loops only write log entries. They never stop the move that
                                // follows.
                                foreach (var path in Static.Instance.ExecRenameSources.Keys)
                                {
                                    if (co.Path.StartsWith(path))
                                    {
                                        Log.Write(MethodBase.GetCurrentMethod(), "上位がリネーム処理中(元):" + path, account, co.Path);
                                    }
                                }

                                foreach (var path in Static.Instance.ExecRenameSources.Keys)
                                {
                                    if (co.Path.StartsWith(path) && !(Static.Instance.RenameSources[path].Date < DateTime.Now - Static.Instance.Ts4FE))
                                    {
                                        Log.Write(MethodBase.GetCurrentMethod(), "上位がリネーム処理中(元):" + path, account, co.Path);
                                    }
                                }

                                // The move and the rename describe the same change. Only moveMsg
                                // is queued. renameMsg is recorded in RenameSources and
                                // RenameDistinations, so the record-only checks, in this pass or a
                                // later one, treat the old path as renamed rather than deleted.
                                var moveMsg   = new MoveMessage();
                                var renameMsg = new RenameMessage();

                                moveMsg.SourcePath   = renameMsg.SourcePath   = co.Path;
                                moveMsg.DistinationPath = renameMsg.DistinationPath = fullpath;

                                // Folder or file is decided by what now exists at the new path.
                                moveMsg.ObjectType = renameMsg.ObjectType = Directory.Exists(fullpath) ? ObjectType.FOLDER : ObjectType.FILE;
                                moveMsg.Guid = renameMsg.Guid = msg.Guid;
                                moveMsg.Date = renameMsg.Date = DateTime.Now;

                                // The record-only loop skips descendants of a destination only
                                // while this flag is true.
                                renameMsg.IsInProgress = true;

                                // The object ID is read again just before use. A "0" here drops
                                // the move.
                                var fileObjectId2 = Utils.GetFileObjectID(fullpath);

                                if ("0".Equals(fileObjectId2))
                                {
                                    Log.Write(MethodBase.GetCurrentMethod(), "(RenameMessage)オブジェクトID取得失敗", account, fullpath);

                                    continue;
                                }

                                renameMsg.ObjectID = fileObjectId2;

                                // The move is queued only when NowSyncPaths holds none of the
                                // scanned folder, the source or the destination, and the all-sync
                                // loop below does not cancel.
                                if (
                                        !Static.Instance.NowSyncPaths.ContainsKey(msg.Path)
                                     && !Static.Instance.NowSyncPaths.ContainsKey(moveMsg.SourcePath)
                                     && !Static.Instance.NowSyncPaths.ContainsKey(moveMsg.DistinationPath)
                                   )
                                {
                                    // AllSync中ならキューに入れない
                                    // 上位からAllSync中?
                                    var cancel = false;

                                    foreach (var path in Static.Instance.NowAllSyncPaths.Keys)
                                    {
                                        // Only this first test uses the all-sync key. The other
                                        // two compare the scanned folder with the move's own
                                        // source and destination. They cancel when the folder lies
                                        // at or under either one, and they can fire on the first
                                        // iteration whenever NowAllSyncPaths has any key.
                                        if (msg.Path.StartsWith(path))
                                        {
                                            Log.Write(MethodBase.GetCurrentMethod(), "(RenameMessage)上位がAll同期中のためキュースキップ:" + path, account, msg.Path);

                                            cancel = true;
                                            break;
                                        }
                                        // ソース上位からAllSync中?
                                        else if (msg.Path.StartsWith(moveMsg.SourcePath))
                                        {
                                            Log.Write(MethodBase.GetCurrentMethod(), "(RenameMessage)上位がAll同期中(SourcePath)のためキュースキップ:" + path, account, moveMsg.SourcePath);

                                            cancel = true;
                                            break;
                                        }
                                        // ディスティネーション上位からAllSync中?
                                        else if (msg.Path.StartsWith(moveMsg.DistinationPath))
                                        {
                                            Log.Write(MethodBase.GetCurrentMethod(), "(RenameMessage)上位がAll同期中(DistinationPath)のためキュースキップ:" + path, account, moveMsg.DistinationPath);

                                            cancel = true;
                                            break;
                                        }
                                    }

                                    if (!cancel)
                                    {
                                        // An existing entry is flagged as in progress instead of
                                        // being replaced, so Add is never called for a key that is
                                        // already present.
                                        if (Static.Instance.RenameDistinations.ContainsKey(fullpath))
                                        {
                                            ((RenameMessage)Static.Instance.RenameDistinations[fullpath]).IsInProgress = true;
                                        }
                                        else
                                        {
                                            Static.Instance.RenameDistinations.Add(fullpath, renameMsg);
                                        }

                                        if (Static.Instance.RenameSources.ContainsKey(co.Path))
                                        {
                                            ((RenameMessage)Static.Instance.RenameSources[co.Path]).IsInProgress = true;
                                        }
                                        else
                                        {
                                            Static.Instance.RenameSources.Add(co.Path, renameMsg);
                                        }

                                        #region DeletedFolderのパターン回避
                                        // A separator is appended to both sides, so only the
                                        // source folder itself and its descendants match. With
                                        // source C:\D\a, the entries C:\D\a and C:\D\a\b are
                                        // removed from DeletedFolders, but C:\D\ab is not.
                                        var pathforfolder = moveMsg.SourcePath + Path.DirectorySeparatorChar;

                                        foreach (var olddelpaths in Static.Instance.DeletedFolders.Keys)
                                        {
                                            string removepath;

                                            // A failed removal is only logged. The move is still
                                            // queued.
                                            if (((olddelpaths + Path.DirectorySeparatorChar).StartsWith(pathforfolder)) && !Static.Instance.DeletedFolders.TryRemove(olddelpaths, out removepath))
                                            {
                                                Log.Write(MethodBase.GetCurrentMethod(), "(DeletedFolders)remove失敗", null, co.Path);
                                            }
                                        }
                                        #endregion

                                        Enque4Upload(moveMsg);
                                    }
                                }
                                else
                                {
                                    Log.Write(MethodBase.GetCurrentMethod(), "(RenameMessage)同期中のためキュースキップ", account, fullpath);
                                }
                            }
                        }
                    }
                    #endregion
                    else if (Static.Instance.Copies.ContainsKey(item))
                    {
                        // A disk-only entry that is a known copy target gets no create. Any
                        // pending create keyed by its object ID is discarded instead.
                        if (Static.Instance.Creates.ContainsKey(fileObjectID.ToString()))
                        {
                            Static.Instance.Creates.Remove(fileObjectID.ToString());
                        }
                    }
                    else
                    {
                        // Zero-length files are not queued as creates here. Folders skip this size
                        // check.
                        if (!fileAttr.HasFlag(FileAttributes.Directory))
                        {
                            FileInfo fi = new FileInfo(fullpath);
                            if (fi.Exists && fi.Length == 0)
                            {
                                continue;
                            }
                        }

                        var createMsg = new CreateMessage();

                        createMsg.Path = Path.Combine(account.DordetiaFolder, item);
                        createMsg.ObjectID = fileObjectID;
                        createMsg.ObjectType = Directory.Exists(Path.Combine(account.DordetiaFolder, item)) ? ObjectType.FOLDER : ObjectType.FILE;
                        createMsg.Guid = msg.Guid;
                        createMsg.Date = DateTime.Now;

                        // Only NowSyncPaths for the scanned folder and all-sync ancestors of that
                        // folder gate the create. Neither the entry's own path nor its object ID
                        // is checked.
                        if (!Static.Instance.NowSyncPaths.ContainsKey(msg.Path))
                        {
                            //AllSync中ならキューに入れない
                            var cancel = false;

                            foreach (var path in Static.Instance.NowAllSyncPaths.Keys)
                            {
                                if (msg.Path.StartsWith(path))
                                {
                                    Log.Write(MethodBase.GetCurrentMethod(), "(CreateMessage)上位がAll同期中のためキュースキップ:" + path, account, msg.Path);

                                    cancel = true;
                                    break;
								}
							}

                            if (!cancel)
                            {
                                // Creates is keyed by object ID, so a repeated pass over the same
                                // object keeps the first entry. The entry is added before
                                // Enque4Upload, which can still drop the message through its own
                                // filters.
                                if (Static.Instance.Creates.ContainsKey(fileObjectID.ToString()) == false)
                                {
                                    Static.Instance.Creates.Add(fileObjectID.ToString(), createMsg);
                                }

                                Enque4Upload(createMsg);
                            }
                        }
                        else
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(CreateMessage)同期中のためキュースキップ", account, fullpath);
                        }
                    }
                }
            }
            // For entries present both on disk and in the records, files are checked for
            // replacement or content change, and folders only for replacement.
            foreach (var item in bothExistPathUpper) //JALLELINフォルダとサーバ両方存在する対象
            {
                if (!Utils.HasReservedNames(item))
                {
                    var fileFullPath = Path.Combine(account.DordetiaFolder, item);

                    // A file takes this branch and a folder the one below. A continue here skips
                    // the folder check, which would be false for a file anyway.
                    if (File.Exists(fileFullPath))
                    {
                        string fileObjectID = Utils.GetFileObjectID(fileFullPath);

                        if ("0".Equals(fileObjectID))
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(bothExistFullPath)オブジェクトID取得失敗", account, fileFullPath);

                            continue;
                        }

                        #region   保留中のリネーム意図を実施し、ファイルオブジェクトも変更している場合
                        // The key is always present, because bothExistPathUpper holds only keys
                        // taken from this dictionary.
                        var cInDordetiaFolder = clntObjectsInDordetiaFolderPathUpper[item];

                        // A different object ID at a path that is the source of an in-progress
                        // rename means the old object left and a new one took its place. A create
                        // is sent in that case, not a change.
                        if (
                                cInDordetiaFolder.FsFileID != fileObjectID
                             && Static.Instance.RenameSources.ContainsKey(fileFullPath)
                             && ((RenameMessage)Static.Instance.RenameSources[fileFullPath]).IsInProgress
                           )
                        {
                            var createMsg = new CreateMessage();

                            createMsg.Path       = fileFullPath;
                            createMsg.ObjectID   = fileObjectID.ToString();
                            createMsg.ObjectType = ObjectType.FILE;
                            createMsg.Guid       = msg.Guid;
                            createMsg.Date       = DateTime.Now;

                            if (!Static.Instance.NowSyncPaths.ContainsKey(msg.Path))
                            {
                                //AllSync中ならキューに入れない
                                var cancel = false;

                                foreach (var path in Static.Instance.NowAllSyncPaths.Keys)
                                {
                                    if (msg.Path.StartsWith(path))
                                    {
                                        Log.Write(MethodBase.GetCurrentMethod(), "(CreateMessage)上位がAll同期中:" + path, account, msg.Path);

                                        cancel = true;
                                        break;
                                    }
                                }

                                if (cancel)
                                    continue;

                                if (Static.Instance.Creates.ContainsKey(fileObjectID) == false)
                                {
                                    Static.Instance.Creates.Add(fileObjectID, createMsg);
                                }

                                Enque4Upload(createMsg);
                            }
                            else
                            {
                                Log.Write(MethodBase.GetCurrentMethod(), "(CreateMessage)同期中のためキュースキップ", account, fileFullPath);
                            }
                        }
                        // ファイルコンテキストが異なる場合、もしくはファイルサイズ実質0k以上で
                        // サーバのEtagと計算したEtagが異なる場合
                        else
                        {
                            // A failure to hash or measure the file, for example while it is
                            // locked, skips only this item.
                            string md5str, etag_str;
                            long curFileSize;

                            try
                            {
                                md5str = Utils.CreateFileHash(fileFullPath);
                                curFileSize = new System.IO.FileInfo(fileFullPath).Length;
                            }
                            catch (Exception ex)
                            {
                                Log.Write(MethodBase.GetCurrentMethod(), "ハッシュ/サイズ取得失敗:" + ex.Message, account, fileFullPath);

                                continue;
                            }

                            // The etag is derived from the MD5 string, so it can be compared with
                            // the etag stored on the record.
                            etag_str = Utils.CreateEtag(md5str);

                            // A change is sent when the etag differs for a non-empty file, or
                            // whenever the object ID differs. For example, a 0-byte file with a
                            // different etag and the same ID gets nothing, while a different ID
                            // qualifies at any size.
                            if ((cInDordetiaFolder.Etag != etag_str && curFileSize != 0) || (cInDordetiaFolder.FsFileID != fileObjectID))
                            {
                                var changeMsg = new ChangeMessage();

                                // The change is suppressed only when Copies holds this item with a
                                // date older than Ts4FE. No entry, or a recent one, lets it
                                // through.
                                if (!Static.Instance.Copies.ContainsKey(item) || !(Static.Instance.Copies[item].Date < DateTime.Now - Static.Instance.Ts4FE))
                                {
                                    changeMsg.Path       = fileFullPath;
                                    changeMsg.ObjectID   = fileObjectID;
                                    changeMsg.Guid       = msg.Guid;
                                    changeMsg.ObjectType = ObjectType.FILE;

                                    if (!Static.Instance.NowSyncPaths.ContainsKey(msg.Path))
                                    {
                                        //AllSync中ならキューに入れない
                                        var cancel = false;

                                        foreach (var path in Static.Instance.NowAllSyncPaths.Keys)
                                        {
                                            if (msg.Path.StartsWith(path))
                                            {
                                                Log.Write(MethodBase.GetCurrentMethod(), "(ChangeMessage)上位がAll同期中のためキュースキップ:" + path, account, msg.Path);

                                                cancel = true;
                                                break;
                                            }
                                        }

                                        if (cancel)
                                            continue;

                                        Enque4Upload(changeMsg);
                                    }
                                    else
                                    {
                                        Log.Write(MethodBase.GetCurrentMethod(), "(ChangeMessage)同期中のためキュースキップ", account, fileFullPath);
                                    }
                                }
                            }
                        }
                        #endregion
                    }

                    // Folders get only the replacement check, since they have no content etag to
                    // compare.
                    if (Directory.Exists(fileFullPath))
                    {
                        string fileObjectID = Utils.GetFileObjectID(fileFullPath);

                        if ("0".Equals(fileObjectID))
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), "(Directory bothExistFullPath)オブジェクトID取得失敗", account, fileFullPath);

                            continue;
                        }

                        // The key always exists here, for the same reason as in the file branch.
                        var cInDordetiaFolder = clntObjectsInDordetiaFolderPathUpper[item];

                        if (
                                cInDordetiaFolder.FsFileID != fileObjectID
                             && Static.Instance.RenameSources.ContainsKey(fileFullPath)
                             && ((RenameMessage)Static.Instance.RenameSources[fileFullPath]).IsInProgress
                            )
                        {
                            var createMsg = new CreateMessage();

                            createMsg.Path       = fileFullPath;
                            createMsg.ObjectID   = fileObjectID.ToString();
                            createMsg.ObjectType = ObjectType.FOLDER;
                            createMsg.Guid       = msg.Guid;
                            createMsg.Date       = DateTime.Now;

                            if (!Static.Instance.NowSyncPaths.ContainsKey(msg.Path))
                            {
                                //AllSync中ならキューに入れない
                                var cancel = false;

                                foreach (var path in Static.Instance.NowAllSyncPaths.Keys)
                                {
                                    if (msg.Path.StartsWith(path))
                                    {
                                        Log.Write(MethodBase.GetCurrentMethod(), "(CreateMessage)上位がAll同期中のためキュースキップ:" + path, account, msg.Path);

                                        cancel = true;
                                        break;
                                    }
                                }

                                if (cancel)
                                    continue;

                                if (Static.Instance.Creates.ContainsKey(fileObjectID) == false)
                                {
                                    Static.Instance.Creates.Add(fileObjectID, createMsg);
                                }

                                Enque4Upload(createMsg);
                            }
                            else
                            {
                                Log.Write(MethodBase.GetCurrentMethod(), "(CreateMessage)同期中のためキュースキップ", account, fileFullPath);
                            }
                        }
                    }
                }
            }
            // Handles live records with nothing on disk. They become delete candidates after the
            // exclusions below.
            foreach (var item in clntOnly) //フルパスのみ存在する対象
            {
                if (!Utils.HasReservedNames(item))
                {
                    var fullpath = Path.Combine(account.DordetiaFolder, item);

                    #region   キュー登録

                    //scrambleフォルダだった場合は論理削除だと別の処理になってしまうので中止するべき
                    if (ControlFolderService.IsDeleteSalvage(account.GUID, fullpath))
                    {
                        continue;
                    }

                    // パスが260文字以上あった場合は処理対象から除外。除外しないとInstance.Thread4Upload.AddSyncで例外になる
                    if(Utils.IsPathTooLong(fullpath, (ObjectType)clntObjectsInDordetiaFolderPathUpper[item].FolderFlg))
                    {
                        continue;
                    }

                    // 対象が直接RenameDistinationsにはいっているかチェック
                    if (Static.Instance.RenameDistinations.Count > 0)
                    {
                        var hasValue = false;
                        var array = new RenameMessage[Static.Instance.RenameDistinations.Count];
                        Static.Instance.RenameDistinations.Values.CopyTo(array, 0);

                        for (int i = 0; i < array.Length; i++)
                        {
                            if(fullpath.StartsWith(array[i].DistinationPath + Path.DirectorySeparatorChar) && array[i].IsInProgress==true)
                            {
                                hasValue = true;
                                break;
                            }
                        }

                        if(hasValue==true)
                        {
                            continue;
                        }
                    }

                    //　renameがなくても常に実施
                    if (Directory.Exists(Path.GetDirectoryName(fullpath)))
                    {
                        // A rename source whose destination still holds the same object, with the
                        // same object ID and the same file or folder kind, is a completed rename,
                        // not a deletion, so it is skipped. A failed ID lookup is only logged and
                        // simply fails to match.
                        if (Static.Instance.RenameSources.ContainsKey(Path.Combine(account.DordetiaFolder, item)))
                        {
                            // サーバに存在しパスが別の場所にリネームしているケース
                            RenameMessage renameMessage = (RenameMessage)Static.Instance.RenameSources[Path.Combine(account.DordetiaFolder, item)];
                            var renameDestPath = renameMessage.DistinationPath;
                            var renameDestFileObjectId = Utils.GetFileObjectID(renameDestPath);

                            if ("0".Equals(renameDestFileObjectId))
                            {
                                Log.Write(MethodBase.GetCurrentMethod(), "(distPathObjectID)オブジェクトID取得失敗", account, renameDestPath);
                            }

                            if (renameMessage.ObjectType == ObjectType.FOLDER)
                            {
                                if (Directory.Exists(renameDestPath) && (renameMessage.ObjectID == renameDestFileObjectId))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (File.Exists(renameDestPath) && (renameMessage.ObjectID == renameDestFileObjectId))
                                {
                                    continue;
                                }
                            }
                        }

                        // The delete is blocked while a create for the record's object ID is newer
                        // than Ts4FE. If Ts4FE were 10 seconds, a create dated 5 seconds ago would
                        // block it and one dated 20 seconds ago would not. An absent create never
                        // blocks.
                        if (!Static.Instance.Creates.ContainsKey(clntObjectsInDordetiaFolderPathUpper[item].FsFileID.ToString())
                            || !(Static.Instance.Creates[clntObjectsInDordetiaFolderPathUpper[item].FsFileID.ToString()].Date >= DateTime.Now - Static.Instance.Ts4FE))
                        {
                            // The record is read again by path, so its current DelFlg and
                            // ConflictFlg decide. Conflicted or already deleted records get no
                            // delete.
                            var clntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, Path.Combine(account.DordetiaFolder, item));

                            if (clntObject.DelFlg != 1 && clntObject.ConflictFlg != 1) //LocalDeleteData.store_deleteflagがOFF
                            {
                                if (clntObject.FolderFlg == 1) //フォルダの場合、サブを消す
                                {
                                    // For a folder, each record returned for its PathUpper plus a
                                    // separator gets its own delete. These are queued before the
                                    // folder's own delete.
                                    var clntChildList = DataHelper.GetClntObjectsByPathUpperContains(msg.Guid, clntObject.PathUpper + Path.DirectorySeparatorChar);

                                    foreach (var child in clntChildList)
                                    {
                                        var deleteMsgC = new DeleteMessage();

                                        deleteMsgC.Path = child.Path;
                                        deleteMsgC.ObjectID = child.FsFileID;
                                        deleteMsgC.Guid = msg.Guid;
                                        deleteMsgC.ObjectType = (ObjectType)(child.FolderFlg);

                                        // Each child delete goes through the same gate as the
                                        // folder delete: NowSyncPaths for the scanned folder, then
                                        // all-sync ancestors of that folder.
                                        if (!Static.Instance.NowSyncPaths.ContainsKey(msg.Path))
                                        {
                                            //AllSync中ならキューに入れない
                                            var cancel = false;

                                            foreach (var path in Static.Instance.NowAllSyncPaths.Keys)
                                            {
                                                if (msg.Path.StartsWith(path))
                                                {
                                                    Log.Write(MethodBase.GetCurrentMethod(), "(DeleteMessage)上位がAll同期中のためキュースキップ:" + path, account, msg.Path);

                                                    cancel = true;
                                                    break;
                                                }
                                            }

                                            if (!cancel)
                                            {
                                                Enque4Upload(deleteMsgC);
                                            }
                                        }
                                        else
                                        {
                                            Log.Write(MethodBase.GetCurrentMethod(), "(DeleteMessage)同期中のためキュースキップ", account, child.Path);
                                        }
                                    }
                                }

                                #region Uploadキューに削除メッセージを搬送
                                // The item itself is deleted last, after any children were queued.
                                var deleteMsg = new DeleteMessage();

                                deleteMsg.Path = Path.Combine(account.DordetiaFolder, item);
                                deleteMsg.ObjectID = clntObject.FsFileID;
                                deleteMsg.Guid = msg.Guid;
                                deleteMsg.ObjectType = (ObjectType)(clntObject.FolderFlg);

                                if (!Static.Instance.NowSyncPaths.ContainsKey(msg.Path))
                                {
                                    //AllSync中ならキューに入れない
                                    var cancel = false;

                                    foreach (var path in Static.Instance.NowAllSyncPaths.Keys)
                                    {
                                        if (msg.Path.StartsWith(path))
                                        {
                                            Log.Write(MethodBase.GetCurrentMethod(), "(DeleteMessage)上位がAll同期中のためキュースキップ:" + path, account, msg.Path);

                                            cancel = true;
                                            break;
                                        }
                                    }

                                    if (!cancel)
                                    {
                                        Enque4Upload(deleteMsg);
                                    }
                                }
                                else
                                {
                                    Log.Write(MethodBase.GetCurrentMethod(), "(DeleteMessage)同期中のためキュースキップ", account, fullpath);
                                }
                                #endregion
                            }
                        }
                    }
                    #endregion
                }
            }

            Log.Write(MethodBase.GetCurrentMethod(), "取りこぼし処理:end", null, msg.Path);
        }

        /// <summary>
        /// アップロードキューにメッセージを入れる
        /// </summary>
        /// <param name="msg"></param>
        public static void Enque4Upload(Message msg)
        {
            #region 通知禁止条件
            // Each filter returns silently, so a message dropped here leaves no log entry.
            if (Utils.IsTempFileName(msg.Path))
                return;

            // Copies and moves are dropped when either end has a temp file name.
            if (msg is CopyMessage)
            {
                if (Utils.IsTempFileName(((CopyMessage)msg).DistinationPath) || Utils.IsTempFileName(((CopyMessage)msg).SourcePath))
                    return;
            }
            else if (msg is MoveMessage)
            {
                if (Utils.IsTempFileName(((MoveMessage)msg).DistinationPath) || Utils.IsTempFileName(((MoveMessage)msg).SourcePath))
                    return;
            }

            if ((msg is MoveMessage) && Utils.IsTempFileName(((MoveMessage)msg).SourcePath))
            {
                return;
            }

            try
            {
                // GetAttributes runs only for creates and changes. A hidden path drops the
                // message, and so does a throw, such as for a path that no longer exists.
                if (((msg is CreateMessage) || (msg is ChangeMessage)) && (File.GetAttributes(msg.Path).HasFlag(FileAttributes.Hidden)))
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            if (Utils.IsInEscapeFolder(msg))
            {
                return;
            }

            // The account supplies DordetiaFolder for the scope check and is passed to the log.
            var account = DataHelper.GetAccountByGUID(msg.Guid);

            // If this check throws, for example on a null path or a null account, the empty catch
            // lets the message continue to the queue.
            try
            {
                if (msg is CopyMessage)
                {
                    // Contains with a trailing separator requires a path below DordetiaFolder, so the
                    // root itself is never queued. Contains matches anywhere in the string, not
                    // only at the start.
                    if (!((CopyMessage)msg).DistinationPath.ToLower().Contains(account.DordetiaFolder.ToLower() + Path.DirectorySeparatorChar))
                        return;
                }
                else if (msg is MoveMessage)
                {
                    if (!((MoveMessage)msg).DistinationPath.ToLower().Contains(account.DordetiaFolder.ToLower() + Path.DirectorySeparatorChar))
                        return;
                }
                else
                {
                    if (!msg.Path.ToLower().Contains(account.DordetiaFolder.ToLower() + Path.DirectorySeparatorChar))
                        return;
                }
            }
            catch
            { }
            #endregion

            try
            {
                // Logging failures are swallowed and do not stop the enqueue.
                if (msg is CopyMessage)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), msg.GetType().ToString(), account, "Distination:" + ((CopyMessage)msg).DistinationPath + " Source:" + ((CopyMessage)msg).SourcePath);
                }
                else if (msg is MoveMessage)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), msg.GetType().ToString(), account, "Distination:" + ((MoveMessage)msg).DistinationPath + " Source:" + ((MoveMessage)msg).SourcePath);
                }
                else
                {
                    Log.Write(MethodBase.GetCurrentMethod(), msg.GetType().ToString(), account, msg.Path);
                }
            }
            catch
            { }

            // Hands the message to the upload worker. Everything above only decides whether this
            // line is reached.
            Static.Instance.Thread4Upload.Add(msg);

            // When a main form exists, its upload-status handler is invoked after each enqueue.
            // Without one, only the missing form is logged.
            if (Static.Instance.MainForm != null)
                Static.Instance.MainForm.toolStripMenuItemViewCommunicationULStatus_ClickDelegate();
            else
                Log.Write(MethodBase.GetCurrentMethod(), "Static.Instance.MainForm == null", account, msg.Path);
        }
    }
}
