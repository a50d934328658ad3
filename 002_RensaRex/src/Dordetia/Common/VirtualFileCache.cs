/*
 * Frees disk space held by downloaded files by truncating them to zero bytes, oldest access first.
 * Clear first checks that accounts are loaded and that ServerSyncSpan minutes have passed since
 * the last download. It then collects, across every account, existing non-empty files whose auto,
 * processing, conflict and folder flags are all zero, and queues any not yet uploaded for upload
 * instead. The rest are sorted by last access time and truncated while they are older than
 * CacheAvailableHours or their total exceeds CacheTotalSize megabytes; each truncation clears the
 * download flag. Old logs are pruned at the end.
 */
using Dordetia.DB;
using RensaRex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Dordetia.Common
{
    public class VirtualFileCache
    {
        /// <summary>
        /// Sort key for the eviction list: earlier access times come first, and equal times fall
        /// back to comparing paths.
        /// </summary>
        private class FileInfoByAccessTime : IComparable<FileInfoByAccessTime>
        {
            public FileInfoByAccessTime(string guid, long id, string dlEtag, string path, long size, DateTime time)
            {
                this.GUID = guid;
                this.ObjectID = id;
                this.DownloadEtag = dlEtag;
                this.Path = path;
                this.Size = size;
                this.Time = time;
            }

            public int CompareTo(FileInfoByAccessTime obj)
            {
                if (this.Time.Ticks < obj.Time.Ticks)
                {
                    return -1;
                }
                else if (this.Time.Ticks > obj.Time.Ticks)
                {
                    return 1;
                }
                else
                {
                    return this.Path.CompareTo(obj.Path);
                }
            }

            public string GUID { get; set; }
            public long ObjectID { get; set; }
            public string DownloadEtag { get; set; }
            public string Path { get; set; }
            public long Size { get; set; }
            public DateTime Time { get; set; }
        }


        public static void Clear()
        {


            try
            {
                if (Static.Instance.Accounts.Count == 0)
                {
                    return;//初期化中にクリーンアップされるのを回避
                }
                if (Static.Instance.lastDownloadDateTime.AddMinutes(Static.Instance.ServerSyncSpan) > DateTime.Now)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "【仮想ファイルキャッシュ削除】スキップしました。", null, null);
                    return;
                }
                // files orders the candidates for eviction; cacheFiles keeps each candidate's
                // database row so it can be checked again before truncation.
                SortedList<FileInfoByAccessTime, FileInfoByAccessTime> files = new SortedList<FileInfoByAccessTime, FileInfoByAccessTime>();
                long totalSize = 0;
                Dictionary<string, VwObject> cacheFiles = new Dictionary<string, VwObject>();

                foreach (KeyValuePair<string, Account> anAccount in Static.Instance.Accounts)
                {
                    Dictionary<string, VwObject> vwObjects = DataHelper.GetVwObjects(anAccount.Value.GUID);
                    foreach (KeyValuePair<string, VwObject> pair in vwObjects)
                    {
                        VwObject item = pair.Value;
                        if (item.AutoFlg == 0 && item.ProcFlg == 0 && item.ConflictFlg == 0 && item.FolderFlg == 0)
                        {
                            FileInfo fileInfo = null;
                            long length;
                            DateTime dt;
                            try
                            {
                                fileInfo = new FileInfo(item.Path);
                                length = fileInfo.Length;
                                dt = fileInfo.LastAccessTime;
                            }
                            catch
                            {
                                //同じPath名の親子で追加直後に処理すると親でエラー発生
                                continue;
                            }

                            if (fileInfo != null
                                && fileInfo.Exists
                                && length != 0
                                && !fileInfo.Attributes.HasFlag(FileAttributes.Directory))
                            {
                                // A file whose upload flag is not 1 is queued for upload with etag
                                // checks ignored. It is not counted in totalSize and cannot be
                                // truncated.
                                if (item.UploadFlg != 1)
                                {
                                    Log.Write(MethodBase.GetCurrentMethod(), "未アップロードのファイル", anAccount.Value, item.Path);
                                    Thread4FEMng.Enque4Upload(new CreateMessage
                                    {
                                        Path = item.Path,
                                        ObjectID = item.FsFileID.ToString(),
                                        ObjectType = ObjectType.FILE,
                                        Guid = anAccount.Value.GUID,
                                        Date = DateTime.Now,
                                        IsIgnoreEtagFlg = true
                                    });
                                }
                                else
                                {
                                    // totalSize sums only the uploaded, non-empty files that can
                                    // be truncated, so the size limit is compared against their
                                    // combined length.
                                    totalSize += length;
                                    string dlEtag = item.SvrEtag;
                                    FileInfoByAccessTime fi = new FileInfoByAccessTime(anAccount.Value.GUID, item.ID, dlEtag, item.Path, length, dt);
                                    // Adding to files throws when another entry has the same
                                    // access time and path, and adding to cacheFiles throws on a
                                    // repeated key. In either case the outer handler logs the
                                    // error and ends the run.
                                    files.Add(fi, fi);
                                    cacheFiles.Add(pair.Key, item);
                                }
                            }
                        }
                    }
                }

                // Returning here also skips the log pruning at the end, which runs only when there
                // was at least one candidate.
                if (files.Count == 0) return;

                int deleteCount = 0;
                bool isFilesSizeArriveLimit = false;
                bool isFilesAvaliableHoursReached = false;
                // Entries are visited oldest first, and the loop stops at the first entry that is
                // younger than CacheAvailableHours while the running total is within the limit.
                // With 24 hours, a 100 MB limit and files A (30 h, 10 MB), B (5 h, 60 MB) and C (1
                // h, 60 MB), the total is 130 MB. A goes for age, leaving 120 MB if truncation
                // succeeds; B goes for size, leaving 60 MB; at C both conditions hold and the loop
                // breaks.
                foreach (FileInfoByAccessTime entryValue in files.Values)
                {
                    try
                    {
                        bool isDelete = false;

                        if ((DateTime.Now - entryValue.Time).TotalHours >= Config.CacheAvailableHours)
                        {
                            // 期限以上前の場合
                            if (entryValue.Size > 0)
                            {
                                isDelete = true;
                            }
                        }
                        else
                        {
                            isFilesAvaliableHoursReached = true;
                            if (isFilesSizeArriveLimit)
                            {
                                break;
                            }
                        }

                        if (!isDelete)
                        {
                            //キャッシュトータルサイズ制限
                            if (totalSize > (Config.CacheTotalSize * 1024 * 1024))
                            {
                                if (entryValue.Size > 0)
                                {
                                    isDelete = true;
                                }
                            }
                            else
                            {
                                isFilesSizeArriveLimit = true;
                                if (isFilesAvaliableHoursReached)
                                {
                                    break;
                                }
                            }
                        }

                        if (!isDelete)
                        {
                            continue;
                        }

                        // The file's current content is hashed into an etag. If that no longer
                        // matches the SvrEtag recorded for the object, the file is left alone, and
                        // so are objects whose DownloadFlg is 2.
                        string targetEtag = Utils.CreateEtag(Utils.CreateFileHash(entryValue.Path));
                        // The lookup uses the entry's path as its key, so it finds the row only
                        // when GetVwObjects keys its dictionary by path; otherwise it throws and
                        // the per-entry catch logs the error.
                        VwObject vwObject = cacheFiles[entryValue.Path];
                        if (entryValue.DownloadEtag != targetEtag || vwObject == null || vwObject.DownloadFlg == 2)
                        {
                            continue;
                        }

                        try
                        {
                            Account deleteTargetAccount = DataHelper.GetAccountByGUID(entryValue.GUID);
                            FileInfo fileInfo = new FileInfo(entryValue.Path);

                            FileSysHelper.SafeTruncateFile(fileInfo, deleteTargetAccount);

                            fileInfo.Refresh();
                            if (!fileInfo.Exists)
                            {
                                //上書きエラー発生なのであれば、ゼロバイトファイルを作成
                                Utils.SafeCreateZeroFile(entryValue.Path, deleteTargetAccount);
                                fileInfo.Refresh();
                            }

                            // Only a confirmed zero length clears the download flag and lowers
                            // totalSize, so a file whose truncation failed still counts toward the
                            // size limit for later entries.
                            if (fileInfo.Length == 0)
                            {
                                DataHelper.UpdateDownloadFlgToZero(entryValue.GUID, entryValue.ObjectID);
                                deleteCount++;
                                totalSize -= entryValue.Size;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write(MethodBase.GetCurrentMethod(), string.Format("【仮想ファイルキャッシュ削除】\t削除中に次の例外が発生しました。{0}\t{1}\t{2}", e.GetType().ToString(), e.Message, entryValue.Path), null, "");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), string.Format("【仮想ファイルキャッシュ削除】\t次の例外が発生しました。{0}\t{1}\t{2}", e.GetType().ToString(), e.Message, entryValue.Path), null, "");
                    }
                }

                // 旧ログを削除する。
                try
                {
                    Log.DeleteSystemLog(Config.LogAvailableDays);
                    Log.DeleteOperationLog(Config.LogAvailableDays);
                }
                catch (Exception e)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), string.Format("【ログの削除】\t次の例外が発生しました。{0}\t{1}", e.GetType().ToString(), e.Message), null, "");
                }
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), string.Format("【仮想ファイルキャッシュ削除】\t次の例外が発生しました。{0}\t{1}", e.GetType().ToString(), e.Message), null, "");
            }
        }
    }
}
