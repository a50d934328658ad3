/*
 * Sets a file or folder that has a row in the local database back so that its auto-download flag
 * is no longer ON, following the same path as the auto-download change. ExecuteBeforeProcess loads
 * the account and the row. For a folder, it rewrites the flags and adds a ChangeVirtualMessage to
 * Thread4Change for each file inside, and for each subfolder when recursive. For a file, it
 * rewrites the flags and refreshes Explorer. Unlike the auto-download change, it passes OFF for
 * both flag values, changes only files whose AutoFlg is ON, queues no download, and
 * ExecuteAfterProcess only logs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Reflection;
using System.Net.Http;
using Dordetia.Common;
using DB = Dordetia.DB;

namespace RensaRex
{
    public class ChangeVirtualProcess : Process
    {
        /// <summary>
        /// Windows Shell change-notification event codes for SHChangeNotify: 0x2000 for a changed
        /// item, 0x1000 for a changed folder's contents.
        /// </summary>
        private const uint SHCNE_UPDATEITEM = 0x2000;
        private const uint SHCNE_UPDATEDIR = 0x1000;

        /// <summary>
        /// MHWebServiceとの通信を伴わないプロセス処理
        /// </summary>
        public ChangeVirtualProcess()
        {
            // NonConnect: this process only touches the local database, the file system and the
            // in-process queues.
            ptype = ProcessType.NonConnect;
        }

        /// <summary>
        /// プロセス処理前処理
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override ProcEnd ExecuteBeforeProcess(Message msg)
        {
            // Err is only the starting value; the branch that finds the row replaces it, and the
            // others return directly.
            ProcEnd procEnd = ProcEnd.Err;
            Account account = DB.DataHelper.GetAccountByGUID(msg.Guid);
            // An unknown account GUID ends the message as End before any start entry is logged.
            if (account == null)
                return ProcEnd.End;

            //ログを書き込む
            Log.WriteOperation(Properties.Resources.OperationTypeChangeVirtual, Properties.Resources.messStart, ""
                , account.ID, DateTime.Now, msg.Path, "");

            //指定ファイルのフラグ情報を取得する
            ClntObject clntobj = DB.DataHelper.GetClntObjectByPathUpper(msg.Guid, msg.Path);
            if (clntobj != null)
            {
                // The message's object type picks the branch; a FILE message naming a directory
                // fails File.Exists in FileVirtual and returns Err.
                if (msg.ObjectType == ObjectType.FOLDER)
                {
                    //フォルダの場合
                    procEnd = FolderVirtual(account, clntobj, msg);
                }
                else
                {
                    //ファイルの場合
                    procEnd = FileVirtual(account, clntobj, msg);
                }
            }
            else
            {
                // With no database row for the path, a failure entry is logged and nothing is
                // changed or queued.
                Log.WriteOperation(Properties.Resources.OperationTypeChangeVirtual, Properties.Resources.messResultFail, Properties.Resources.errMessFileNotExist 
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
            // The work has already been done in ExecuteBeforeProcess; this step only reports
            // Complete.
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
            // Without an account the success entry is skipped.
            if (account == null)
                return ProcEnd.End;

            //ログを書き込む
            Log.WriteOperation(Properties.Resources.OperationTypeChangeVirtual, Properties.Resources.messResultSuccess , ""
                , account.ID, DateTime.Now, msg.Path, "");

            // No completion balloon is shown here, so recursive runs end without a notice.
            return ProcEnd.Complete;
        }

        /// <summary>
        /// FOLDERの場合
        /// </summary>
        /// <param name="account"></param>
        /// <param name="clntobj"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private ProcEnd FolderVirtual(Account account, ClntObject clntobj, Message msg)
        {
            // A folder still being processed returns Retry and keeps its flags.
            if (clntobj.ProcFlg != ((int)FlgType.OFF))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.ProcFlg != (int)FlgType.OFF)", null, clntobj.Path);
                return ProcEnd.Retry;
            }
            // A deleted folder ends as End here, while FileVirtual returns Err for a deleted file.
            if (clntobj.DelFlg == ((int)FlgType.ON))
            {
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.DelFlg == (int)FlgType.ON)", null, clntobj.Path);
                return ProcEnd.End;
            }

            //フォルダのフラグを更新します
            if (DB.DataHelper.UpdateProcAndAuto(account.GUID, clntobj.ID, (long)FlgType.OFF, (long)FlgType.OFF) < 1)
                return ProcEnd.Err;

            //エクスプローラに反映
            FormUtils.SHChangeNotify(SHCNE_UPDATEITEM, clntobj.Path);

            // 子フォルダ取得
            DirectoryInfo[] subdirs;
            FileInfo[] files;
            // Flags are already written at this point, so a listing failure leaves the folder
            // changed but its children not queued.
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

            // Subfolders are queued only when recursive; files inside are queued either way. Each
            // child carries the parent's IsRecursive and a Hierarchy one higher, e.g. 0 to 1 to 2
            // down the tree.
            if (((ChangeVirtualMessage)msg).IsRecursive)
            {
                // 再帰指定
                foreach (DirectoryInfo subdir in subdirs)
                {
                    ChangeVirtualMessage cvm = new ChangeVirtualMessage();
                    cvm.Path = subdir.FullName;
                    cvm.Guid = account.GUID;
                    cvm.Date = System.DateTime.Now;
                    cvm.IsRecursive = ((ChangeVirtualMessage)msg).IsRecursive;
                    cvm.ObjectType = ObjectType.FOLDER;
                    cvm.Path = subdir.FullName;
                    cvm.Hierarchy = ((ChangeVirtualMessage)msg).Hierarchy + 1;
                    Static.Instance.Thread4Change.Add(cvm);
                }
            }

            foreach (FileInfo file in files)
            {
                // Temporary names are skipped here; FileVirtual repeats the test for file messages
                // that reach it directly.
                if (Utils.IsTempFileName(file.FullName))
                {
                    continue;
                }
                ChangeVirtualMessage cvm = new ChangeVirtualMessage();
                cvm.Path = file.FullName;
                cvm.Guid = account.GUID;
                cvm.Date = System.DateTime.Now;
                cvm.IsRecursive = ((ChangeVirtualMessage)msg).IsRecursive;
                cvm.ObjectType = ObjectType.FILE;
                cvm.Path = file.FullName;
                cvm.Hierarchy = ((ChangeVirtualMessage)msg).Hierarchy + 1;
                Static.Instance.Thread4Change.Add(cvm);
            }

            // Returning Complete means the children were queued, not that they were processed.
            return ProcEnd.Complete;
        }

        /// <summary>
        /// FILEの場合
        /// </summary>
        /// <param name="account"></param>
        /// <param name="clntobj"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private ProcEnd FileVirtual(Account account, ClntObject clntobj, Message msg)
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
            // Reading attributes can fail even after File.Exists succeeded, for example if the
            // file is removed in between; that returns Err.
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
                // Hidden and temporary files end as End and are left unchanged.
                Log.Write(MethodBase.GetCurrentMethod(), "隠しファイル、又はシステムファイルの場合", null, clntobj.Path);
                return ProcEnd.End;
            }
            //コンフリクト中
            if (clntobj.ConflictFlg == (int)FlgType.ON)
            {
                // Files in conflict end as End without any database write.
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.ConflictFlg == (int)FlgType.ON)", null, clntobj.Path);
                return ProcEnd.End;
            }
            //仮想化解除対象外
            if (clntobj.AutoFlg != (int)FlgType.ON)
            {
                // This is the reverse of the auto-download check: only files whose AutoFlg is ON
                // go on, and any other value ends as End with no write.
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.AutoFlg != (int)FlgType.ON)", null, clntobj.Path);
                return ProcEnd.End;
            }
            //削除対象
            if (clntobj.DelFlg == (int)FlgType.ON)
            {
                // Deletion is checked after the conflict and auto checks, so a deleted file that
                // is in conflict or not set to ON ends as End, not Err.
                Log.Write(MethodBase.GetCurrentMethod(), "(clntobj.DelFlg == (int)FlgType.ON)", null, clntobj.Path);
                return ProcEnd.Err;
            }

            //ファイルのフラグを更新します
            if (DB.DataHelper.UpdateProcAndAuto(account.GUID, clntobj.ID, (long)FlgType.OFF, (long)FlgType.OFF) < 1)
            {
                // Fewer than one affected row means nothing changed, so Explorer is not notified.
                Log.Write(MethodBase.GetCurrentMethod(), "(updres < 1)", null, clntobj.Path);
                return ProcEnd.Err;
            }

            //エクスプローラに反映
            FormUtils.SHChangeNotify(SHCNE_UPDATEITEM, clntobj.Path);
            // Parent folder and file are refreshed; no download or other message is queued, so the
            // file's change is finished here.
            FormUtils.SHChangeNotify(SHCNE_UPDATEDIR, Path.GetDirectoryName(clntobj.Path));

            return ProcEnd.Complete;
        }
    }
}
