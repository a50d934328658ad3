/*
 * Turns on automatic download for a file or folder that has a row in the local database.
 * ExecuteBeforeProcess loads the account and that row, then branches on the message's object type.
 * For a folder, it rewrites the folder's flags and adds one new change message to Thread4Change
 * for each file inside. When recursive, it also adds one for each subfolder, so a tree is handled
 * one level per message. For a file, it rewrites the flags and adds a DownloadMessage to
 * Thread4Download. ExecuteAfterProcess logs success and, in recursive runs, shows a balloon once
 * the change queue is empty.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Net.Http;
using Dordetia.Common;
using DB = Dordetia.DB;

namespace RensaRex
{
    public class ChangeAutoDownloadProcess : Process
    {
        /// <summary>
        /// Windows Shell change-notification event codes passed to SHChangeNotify: 0x2000 reports
        /// that an item changed and 0x1000 that a folder's contents changed, so Explorer redraws
        /// the object after its flags are rewritten.
        /// </summary>
        private const uint SHCNE_UPDATEITEM = 0x2000;
        private const uint SHCNE_UPDATEDIR = 0x1000;

        /// <summary>
        /// MHWebServiceとの通信を伴わないプロセス処理
        /// </summary>
        public ChangeAutoDownloadProcess()
        {
            // Marks the process as NonConnect; every step below uses only the local database, the
            // file system and the in-process queues.
            ptype = ProcessType.NonConnect;
        }

        /// <summary>
        /// プロセス処理前処理
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override ProcEnd ExecuteBeforeProcess(Message msg)
        {
            // The starting value Err is replaced in the branch where the row is found; every other
            // branch returns directly.
            ProcEnd procEnd = ProcEnd.Err;
            // With no account for the GUID the message ends as End before anything is logged, so
            // no start entry appears in the operation log.
            Account account = DB.DataHelper.GetAccountByGUID(msg.Guid);
            if (account == null)
                return ProcEnd.End;

            //ログを書き込む
            Log.WriteOperation(Properties.Resources.OperationTypeChangeAutoDownload, Properties.Resources.messStart, ""
                , account.ID, DateTime.Now, msg.Path, "");

            //指定ファイルのフラグ情報を取得する
            ClntObject clntobj = DB.DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            if (clntobj != null)
            {
                // The branch follows the type carried in the message, not what is on disk; a FILE
                // message whose path is a directory fails the File.Exists check in
                // FileAutoDownload.
                if (msg.ObjectType == ObjectType.FOLDER)
                {
                    //フォルダの場合
                    procEnd = FolderAutoDownload(account, clntobj, msg);
                }
                else
                {
                    //ファイルの場合
                    procEnd = FileAutoDownload(account, clntobj, msg);
                }
            }
            else
            {
                // A path with no database row gets a failure entry in the operation log and Err;
                // nothing is changed or queued.
                Log.WriteOperation(Properties.Resources.OperationTypeChangeAutoDownload, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist
                    , account.ID, DateTime.Now, msg.Path, "");
                return ProcEnd.Err;
            }

            return procEnd;
        }

        /// <summary>
        /// プロセス処理
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override async Task<ProcEnd> OnProcess(Message msg)
        {
            // All of the work happens in ExecuteBeforeProcess, so this step reports Complete
            // without using the message.
            return ProcEnd.Complete;
        }

        /// <summary>
        /// プロセス処理後処理
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override ProcEnd ExecuteAfterProcess(Message msg)
        {
            //アカウントマスタを取得する
            Account account = DB.DataHelper.GetAccountByGUID(msg.Guid);
            // With no account the success entry is not written and the balloon check is skipped.
            if (account == null)
                return ProcEnd.End;

            //ログを書き込む
            Log.WriteOperation(Properties.Resources.OperationTypeChangeAutoDownload, Properties.Resources.messResultSuccess, ""
                , account.ID, DateTime.Now, msg.Path, "");

            // The cast expects a ChangeAutoDownloadMessage. The balloon appears only if the change
            // queue holds no items when this step runs. A folder that has just queued two children
            // sees Count 2 and shows nothing. A non-recursive request never shows it.
            if (((ChangeAutoDownloadMessage)msg).IsRecursive 
                && Static.Instance.Thread4Change.Count == 0)
            {
                Static.Instance.MainForm.ShowBalloon(System.Windows.Forms.ToolTipIcon.Info, Properties.Resources.AppName
                    , Properties.Resources.okMessBulkChangeAutoDownloadFinish);
            }

            return ProcEnd.Complete;
        }

        /// <summary>
        /// FOLDERの場合
        /// </summary>
        /// <param name="account"></param>
        /// <param name="clntobj"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private ProcEnd FolderAutoDownload(Account account, ClntObject clntobj, Message msg)
        {
            // A folder whose ProcFlg is not OFF returns Retry rather than Err, and its flags are
            // left as they are.
            if (clntobj.ProcFlg != ((int)FlgType.OFF))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.ProcFlg != (int)FlgType.OFF)", null, clntobj.Path);
                return ProcEnd.Retry;
            }
            // A folder marked for deletion ends with Err before any flag is written, so nothing
            // under it is queued.
            if (clntobj.DelFlg == ((int)FlgType.ON))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.DelFlg == (int)FlgType.ON)", null, clntobj.Path);
                return ProcEnd.Err;
            }

            //フォルダのフラグを更新します
            if (DB.DataHelper.UpdateProcAndAuto(account.GUID, clntobj.ID, (long)FlgType.ON, (long)FlgType.OFF) < 1)
                return ProcEnd.Err;

            //エクスプローラに反映
            FormUtils.SHChangeNotify(SHCNE_UPDATEITEM, clntobj.Path);

            // 子フォルダ取得
            DirectoryInfo[] subdirs;
            FileInfo[] files;
            // The folder's flags are written before its contents are listed. If listing throws,
            // the folder keeps its new flags but none of its children are queued.
            try
            {
                DirectoryInfo dir = new DirectoryInfo(clntobj.Path);
                subdirs = dir.GetDirectories();
                files = dir.GetFiles();
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(DirectoryInfo)失敗", null, clntobj.Path);
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                return ProcEnd.Err;
            }

            // Subfolders are queued only when recursive, but files directly inside are queued
            // either way. Each copies the parent's IsRecursive and gets Hierarchy one above the
            // parent: a folder at 0 queues children at 1, and those children queue theirs at 2.
            if (((ChangeAutoDownloadMessage)msg).IsRecursive)
            {
                // 再帰指定
                foreach (DirectoryInfo subdir in subdirs)
                {
                    ChangeAutoDownloadMessage cadm = new ChangeAutoDownloadMessage();
                    cadm.Guid = account.GUID;
                    cadm.Date = System.DateTime.Now;
                    cadm.IsRecursive = ((ChangeAutoDownloadMessage)msg).IsRecursive;
                    cadm.ObjectType = ObjectType.FOLDER;
                    cadm.Path = subdir.FullName;
                    cadm.Hierarchy = ((ChangeAutoDownloadMessage)msg).Hierarchy + 1;
                    Static.Instance.Thread4Change.Add(cadm);
                }
            }

            foreach (FileInfo file in files)
            {
                // Names accepted by Utils.IsTempFileName are not queued; FileAutoDownload applies
                // the same test to file messages that reach it directly.
                if (Utils.IsTempFileName(file.FullName))
                {
                    continue;
                }
                ChangeAutoDownloadMessage cadm = new ChangeAutoDownloadMessage();
                cadm.Guid = account.GUID;
                cadm.Date = System.DateTime.Now;
                cadm.IsRecursive = ((ChangeAutoDownloadMessage)msg).IsRecursive;
                cadm.ObjectType = ObjectType.FILE;
                cadm.Path = file.FullName;
                cadm.Hierarchy = ((ChangeAutoDownloadMessage)msg).Hierarchy + 1;
                Static.Instance.Thread4Change.Add(cadm);
            }

            // Complete here means the children were queued, not that they have been processed.
            return ProcEnd.Complete;
        }

        /// <summary>
        /// FILEの場合
        /// </summary>
        /// <param name="account"></param>
        /// <param name="clntobj"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private ProcEnd FileAutoDownload(Account account, ClntObject clntobj, Message msg)
        {
            //ファイル存在チェック
            if (!File.Exists(clntobj.Path))
            {
                // A missing file, or a path that names a directory, ends with Err.
                Log.Write(MethodBase.GetCurrentMethod(), "((!File.Exists(clntobj.Path)))", null, clntobj.Path);
                return ProcEnd.Err;
            }

            //ファイル属性を確認します。
            FileAttributes attributes;
            // Reading attributes can still throw after File.Exists succeeded, for example if the
            // file is removed in between; that is logged and returns Err.
            try
            {
                attributes = File.GetAttributes(clntobj.Path);
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(GetAttributes)失敗", null, clntobj.Path);
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                return ProcEnd.Err;
            }
            //隠しファイル、又は一時ファイル
            if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden || Utils.IsTempFileName(clntobj.Path))
            {
                // Hidden or temporary files end as End rather than Err, so they are passed over
                // without a failure result.
                Log.Write(MethodBase.GetCurrentMethod(), "隠しファイル、又はシステムファイルの場合", null, clntobj.Path);
                return ProcEnd.End;
            }
            //コンフリクト中
            if (clntobj.ConflictFlg == (int)FlgType.ON)
            {
                // Files in conflict, and files already set to auto download (next check), end as
                // End with no database change.
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.ConflictFlg == (int)FlgType.ON)", null, clntobj.Path);
                return ProcEnd.End;
            }
            //自動ダウンロード設定済み
            if (clntobj.AutoFlg == (int)FlgType.ON)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.AutoFlg == (int)FlgType.ON)", null, clntobj.Path);
                return ProcEnd.End;
            }
            //削除対象
            if (clntobj.DelFlg == (int)FlgType.ON)
            {
                // Deletion is checked after the conflict and auto checks, so a deleted file that
                // is also in conflict ends as End, not Err.
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.DelFlg == (int)FlgType.ON)", null, clntobj.Path);
                return ProcEnd.Err;
            }

            //ファイルのフラグを更新します
            if (DB.DataHelper.UpdateProcAndAuto(account.GUID, clntobj.ID, (long)FlgType.ON, (long)FlgType.OFF) < 1)
            {
                // Fewer than one affected row means the row was not changed; Explorer is not
                // notified and no download is queued.
                Log.Write(MethodBase.GetCurrentMethod(), "(updres < 1)", null, clntobj.Path);
                return ProcEnd.Err;
            }

            //エクスプローラに反映
            FormUtils.SHChangeNotify(SHCNE_UPDATEITEM, clntobj.Path);
            // Both the file and its parent folder are refreshed, so the folder view picks up the
            // file's new state.
            FormUtils.SHChangeNotify(SHCNE_UPDATEDIR, Path.GetDirectoryName(clntobj.Path));

            //ダウンロードのメッセージを追加する
            DownloadMessage dm = new DownloadMessage();
            // The download is only queued on Thread4Download with type AUTO. This method returns
            // Complete once it is queued, before any data is fetched.
            dm.Guid = account.GUID;
            dm.Path = clntobj.Path;
            dm.DownloadType = DownloadType.AUTO;
            // The temp name is the file name without its extension plus a unique part, so files
            // sharing a base name in any folder each get their own temp file.
            dm.TemporaryPath = Utils.CreateDownloadTemporaryPath(clntobj.Path);
            dm.Date = System.DateTime.Now;
            Static.Instance.Thread4Download.Add(dm);

            return ProcEnd.Complete;
        }
    }
}
