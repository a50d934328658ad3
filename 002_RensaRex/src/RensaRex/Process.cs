using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// キューのメッセージ1件の処理。実行前確認 → サーバー処理 → 実行後処理 の順に行います。
    /// </summary>
    public class Process
    {
        /// <summary>
        /// 処理結果。Complete is 0, so a default result reads as Complete.
        /// </summary>
        public enum ProcEnd
        {
            Complete,
            Retry,
            Err,
            End,
            JobRetry
        }

        /// <summary>処理区分</summary>
        public enum ProcessType
        {
            Upload,
            Download,
            NonConnect
        }

        protected ProcessType ptype;

        /// <summary>
        /// プロセスの実行可否を確認
        /// </summary>
        public virtual ProcEnd ExecuteBeforeProcess(Message msg)
        {
            return ProcEnd.Complete;
        }

        /// <summary>
        /// サーバーとの通信処理
        /// </summary>
        public virtual Task<ProcEnd> OnProcess(Message msg)
        {
            return Task.FromResult(ProcEnd.Complete);
        }

        /// <summary>
        /// サーバーとの通信をします。アップロード中はそのパスを Static.FilePath4Upload に示します。
        /// </summary>
        public virtual async Task<ProcEnd> Execute2Server(Message msg)
        {
            if (ptype != ProcessType.Upload)
            {
                return await OnProcess(msg);
            }
            Static.Instance.FilePath4Upload = msg.Path;
            try
            {
                return await OnProcess(msg);
            }
            finally
            {
                Static.Instance.FilePath4Upload = "";
            }
        }

        /// <summary>
        /// プロセスの実行終了処理
        /// </summary>
        public virtual ProcEnd ExecuteAfterProcess(Message msg)
        {
            return ProcEnd.Complete;
        }

        /// <summary>
        /// リトライ前の回復処理
        /// </summary>
        protected virtual ProcEnd RetryProcessRecovery(Message msg)
        {
            return ProcEnd.Complete;
        }

        /// <summary>
        /// ジョブとして保存する内容を設定します。
        /// </summary>
        protected virtual void SaveJobData(Message msg, JobData jobdata)
        {
        }

        /// <summary>
        /// メッセージ1件を 実行前確認 → サーバー処理 → 実行後処理 の順に実行します。サーバー処理の間はジョブとして記録します。
        /// サーバー処理が Retry のときはリトライ前の回復処理を済ませて Retry を返します(キューに戻すのは呼び出し側)。
        /// ジョブはリトライを待つ間も残し(その間に終了したら次の起動で再開する: Program.ResumeJobs)、メッセージが終わったときに消します。
        /// Thread4Process が RETRY_MAX 回で Retry のメッセージを捨てたときは、ジョブは次の起動の Program.ResumeJobs まで残ります。
        /// </summary>
        public async Task<ProcEnd> Execute(Message msg)
        {
            ProcEnd result = ExecuteBeforeProcess(msg);
            if (result != ProcEnd.Complete)
            {
                if (result != ProcEnd.Retry && msg.JobID != 0)
                {
                    DataHelper.DeleteJobDataByID(msg.JobID, msg.Guid);
                }
                return result;
            }
            // 移動・コピーのメッセージは Path を持たない(SourcePath / DistinationPath)
            if (msg.ClntObject == null && msg.Path != null)
            {
                msg.ClntObject = DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            }
            if (msg.JobID == 0)
            {
                JobData jobdata = new JobData();
                jobdata.ObjectID = msg.ClntObject == null ? 0 : msg.ClntObject.ID;
                jobdata.Status = (int)JobStatus.Processing;
                jobdata.CreateDate = Utils.DateTimeTextOf(DateTime.Now);
                SaveJobData(msg, jobdata);
                msg.JobID = DataHelper.InsertJobData(jobdata, msg.Guid);
            }
            try
            {
                result = await Execute2Server(msg);
            }
            finally
            {
                if (result != ProcEnd.Retry)
                {
                    DataHelper.DeleteJobDataByID(msg.JobID, msg.Guid);
                }
            }
            if (result == ProcEnd.Complete)
            {
                return ExecuteAfterProcess(msg);
            }
            if (result == ProcEnd.Retry)
            {
                RetryProcessRecovery(msg);
            }
            return result;
        }

        /// <summary>
        /// 通信のタイムアウト(ミリ秒): 10分に、100KB/秒で送受信する時間を足したもの
        /// </summary>
        protected int GetTimeoutFromSize(long size)
        {
            return (int)Math.Min(int.MaxValue, 600000L + size / 100);
        }

        /// <summary>
        /// ファイルのレコードを作ります(新しいIDを返す)。
        /// </summary>
        protected long InsertFileData(string path, string key, DateTime createDate, DateTime lastModifyDate, DateTime lastAccessDate, string etag, long size, long autoFlg, string fsFileId, string guid)
        {
            return DataHelper.InsertObjectData(path, key, ObjectType.FILE, createDate, lastModifyDate, lastAccessDate, etag, size, autoFlg, fsFileId, 0, guid);
        }

        /// <summary>
        /// フォルダのレコードを作ります(新しいIDを返す)。
        /// </summary>
        protected long InsertFolderData(string path, string key, DateTime createDate, DateTime lastModifyDate, DateTime lastAccessDate, string etag, long size, long autoFlg, string fsFileId, string guid)
        {
            return DataHelper.InsertObjectData(path, key, ObjectType.FOLDER, createDate, lastModifyDate, lastAccessDate, etag, size, autoFlg, fsFileId, 0, guid);
        }

        /// <summary>
        /// ファイルを退避フォルダ\stamp へ移し、そのパスのレコードを削除済みにします。移動先を返し、失敗時は空文字。
        /// </summary>
        public string MoveFileToEscapeFolder(string path, string root, string stamp, Account account, ErrorStatus status)
        {
            string escaped = Utils.MoveFileToEscapeFolderWithoutDB(path, root, stamp, account, status);
            ClntObject clntObject = DataHelper.GetClntObjectByPathUpper(account.GUID, Path.Combine(root, path));
            if (!string.IsNullOrEmpty(escaped) && clntObject != null)
            {
                DataHelper.UpdateDeleteFlg(account, clntObject.ID);
            }
            return escaped;
        }

        /// <summary>
        /// フォルダを退避フォルダ\stamp へ移し、その配下のレコードを削除済みにします。移動先を返し、失敗時は空文字。
        /// </summary>
        public string MoveFolderToEscapeFolder(string path, string root, string stamp, Account account, ErrorStatus status)
        {
            string escaped = Utils.MoveFolderToEscapeFolderWithoutDB(path, root, stamp, account, status);
            ClntObject clntObject = DataHelper.GetClntObjectByPathUpper(account.GUID, Path.Combine(root, path));
            if (!string.IsNullOrEmpty(escaped) && clntObject != null)
            {
                DataHelper.UpdateDeleteFlgForFolder(account, clntObject.Key);
            }
            return escaped;
        }

        /// <summary>
        /// ファイルを退避フォルダへ移します。
        /// </summary>
        public static bool MoveFileToEscapeFolder(Account account, string path)
        {
            return !string.IsNullOrEmpty(new Process().MoveFileToEscapeFolder(path, account.DordetiaFolder,
                Utils.DateTimeTextWithMillisecOf(DateTime.Now), account, ErrorStatus.NONE));
        }

        /// <summary>
        /// フォルダを退避フォルダへ移します。
        /// </summary>
        public static bool MoveFolderToEscapeFolder(Account account, string path)
        {
            return !string.IsNullOrEmpty(new Process().MoveFolderToEscapeFolder(path, account.DordetiaFolder,
                Utils.DateTimeTextWithMillisecOf(DateTime.Now), account, ErrorStatus.NONE));
        }

        /// <summary>
        /// ファイルを退避フォルダへ写します(元のファイルはそのまま)。
        /// </summary>
        public static bool CopyFileToEscapeFolder(Account account, string path)
        {
            string destination = Path.Combine(Utils.GetEscapeFolderName(account.DordetiaFolder, account.GUID),
                Utils.DateTimeTextWithMillisecOf(DateTime.Now), Utils.MakeRelativePath(account.DordetiaFolder, path));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(path, destination);
                Log.WriteOperation(Properties.Resources.OperationTypeCopyEscapeFolder, Properties.Resources.messResultSuccess, "", account.ID, DateTime.Now, path, destination);
                return true;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, path);
                Log.WriteOperation(Properties.Resources.OperationTypeCopyEscapeFolder, Properties.Resources.messResultFail, Properties.Resources.errMessCopyEscapeFolder, account.ID, DateTime.Now, path, destination);
                return false;
            }
        }

        /// <summary>
        /// ファイルを同じフォルダの競合ファイル(名前_日時.拡張子)として写します。
        /// </summary>
        public static bool CreateConflictFile(Account account, string path)
        {
            string conflict = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_" +
                Utils.DateTimeTextWithMillisecOf(DateTime.Now) + Path.GetExtension(path));
            try
            {
                File.Copy(path, conflict);
                File.SetAttributes(conflict, FileAttributes.Normal);
                Log.WriteOperation(Properties.Resources.OperationTypeConflict, Properties.Resources.messResultSuccess, Properties.Resources.infoMessMakeConflict, account.ID, DateTime.Now, path, conflict);
                return true;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, path);
                Log.WriteOperation(Properties.Resources.OperationTypeConflict, Properties.Resources.messResultFail, Properties.Resources.errMessMakeConflict, account.ID, DateTime.Now, path, conflict);
                return false;
            }
        }

        /// <summary>
        /// ファイルをレコードの状態の仮想ファイルに戻します(DordetiaCdmLinkService と同じ処理)。
        /// </summary>
        public static bool ReCreateFile(Account account, string targetPath)
        {
            if (DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath) == null)
            {
                return false;
            }
            DordetiaCdmLinkService.ReCreateFile(account, targetPath);
            return File.Exists(targetPath);
        }

        /// <summary>
        /// フォルダとその配下をレコードから作り直します(ファイルは仮想ファイル)。
        /// </summary>
        public static bool ReCreateDirectoryAndFile(Account account, string targetPath)
        {
            try
            {
                ClntObject folder = DataHelper.GetClntObjectByPathUpper(account.GUID, targetPath);
                if (folder == null)
                {
                    return false;
                }
                Utils.SafeCreateDirectory(targetPath, DordetiaObjectType.FOLDER, account);
                if (folder.DelFlg == (int)FlgType.ON)
                {
                    DataHelper.UpdateDeleteFlg(account, folder.ID, (long)FlgType.OFF);
                }
                DataHelper.UpdateProc(account.GUID, folder.ID, (long)FlgType.OFF);
                foreach (ClntObject child in DataHelper.GetClntObjectsByPathUpper(account, targetPath).Values.OrderBy(x => x.Path.Length))
                {
                    if (child.FolderFlg == (int)ObjectType.FOLDER)
                    {
                        Utils.SafeCreateDirectory(child.Path, DordetiaObjectType.FOLDER, account);
                        DataHelper.UpdateDeleteFlg(account, child.ID, (long)FlgType.OFF);
                    }
                    else
                    {
                        DordetiaCdmLinkService.ReCreateFile(account, child);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, targetPath);
                return false;
            }
        }

        /// <summary>
        /// サーバーにオブジェクトがあるか(HEAD)。無い(404)ときだけ false。
        /// </summary>
        protected async Task<bool> ExistsObject(Account account, string key)
        {
            try
            {
                var req = new HeadObjectRequest(account.IsOtgCollaborate, account.BucketName, key, account.GUID);
                await req.OnExecuteAsync().ConfigureAwait(false);
                if (req.ExceptionConnected != null)
                {
                    throw req.ExceptionConnected;
                }
                req.GetResponse().Close();
                return true;
            }
            catch (WebException e)
            {
                var res = e.Response as HttpWebResponse;
                bool notFound = res != null && res.StatusCode == HttpStatusCode.NotFound;
                if (res != null)
                {
                    res.Close();
                }
                return !notFound;
            }
        }

        /// <summary>
        /// 名前変更の記録の処理中を解除します。
        /// </summary>
        public static void TurnOffRenameTableIsInProgress(string distPath, string sourcePath)
        {
            RenameMessage renameMessage;
            if (Static.Instance.RenameDistinations.TryGetValue(distPath, out renameMessage))
            {
                renameMessage.IsInProgress = false;
            }
            if (Static.Instance.RenameSources.TryGetValue(sourcePath, out renameMessage))
            {
                renameMessage.IsInProgress = false;
            }
        }

        /// <summary>
        /// キーの上位で最も近いキャビネットのサーバーレコード(無ければ null)
        /// </summary>
        public static SvrObject GetParentCabinet(string guid, string key)
        {
            string parent = key.TrimEnd('/');
            while (parent.LastIndexOf('/') > 0)
            {
                parent = parent.Substring(0, parent.LastIndexOf('/'));
                SvrObject svrObject = DataHelper.GetSvrObjectByKey(guid, parent + "/");
                if (svrObject != null && svrObject.Type == (int)DordetiaObjectType.CABINET)
                {
                    return svrObject;
                }
            }
            return null;
        }

        /// <summary>
        /// サーバーと同じ内容のファイルは削除し、手元で変更されたファイルは退避フォルダへ移します。
        /// </summary>
        public static bool MoveFileToDeleteOrEscape(string tempFolder, string root, Account account, FileInfoData fileInfo)
        {
            if (IsSameAsServer(account, fileInfo.fullPath, fileInfo.Length, fileInfo.hash))
            {
                return Utils.SafeDeleteOldFile(tempFolder, account.GUID, fileInfo.fullPath);
            }
            return !string.IsNullOrEmpty(Utils.MoveFileToEscapeFolderWithoutDB(fileInfo.fullPath, root,
                Utils.DateTimeTextWithMillisecOf(DateTime.Now), account, ErrorStatus.NONE));
        }

        /// <summary>
        /// 配下がすべてサーバーと同じ内容ならフォルダを削除し、そうでなければ退避フォルダへ移します。
        /// </summary>
        public static bool MoveFolderToDeleteOrEscape(string tempFolder, string root, Account account, DirectoryInfo directory)
        {
            bool same = directory.GetFiles("*", SearchOption.AllDirectories).All(f =>
                f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                IsSameAsServer(account, f.FullName, f.Length, Utils.CreateFileHash(f.FullName)));
            if (same)
            {
                return Utils.DeleteDirectory(tempFolder, account.GUID, directory);
            }
            return !string.IsNullOrEmpty(Utils.MoveFolderToEscapeFolderWithoutDB(directory.FullName, root,
                Utils.DateTimeTextWithMillisecOf(DateTime.Now), account, ErrorStatus.NONE));
        }

        /// <summary>
        /// 仮想ファイル(0バイト)か、内容がサーバーにあるもの(そのパスのアップロード済みのサーバーレコードの ETag)と同じか。
        /// クライアントレコードの ETag はアップロードの前に書かれるので、まだ送っていない内容とは見分けられない
        /// </summary>
        private static bool IsSameAsServer(Account account, string path, long length, string hash)
        {
            SvrObject svrObject = DataHelper.GetSvrObjectByPathUpper(account.GUID, path);
            return length == 0 || (svrObject != null && svrObject.UploadFlg == (int)FlgType.ON && Utils.CreateEtag(hash) == svrObject.Etag);
        }
    }
}
