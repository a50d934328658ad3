using System;
using System.Threading.Tasks;
using Dordetia.Common;

namespace RensaRex
{
    /// <summary>
    /// メッセージを、その種類の処理クラスで1件ずつ実行するキュー
    /// (Thread4Upload, Thread4Download, Thread4DirectDownload, Thread4Change, Thread4Exp, Thread4Sync)
    /// </summary>
    public class Thread4Process : WorkerThread
    {
        /// <summary>リトライでキューに戻す最大回数</summary>
        private const int RETRY_MAX = 3;

        /// <summary>
        /// 処理スレッドメイン。Retry になったメッセージはリトライ回数を増やしてキューの末尾に戻します。
        /// </summary>
        protected override async Task ExecuteMain(object job)
        {
            Message msg = job as Message ?? ToRefreshMessage((SyncClass)job);
            Process.ProcEnd result = await CreateProcess(msg).Execute(msg);
            if (result == Process.ProcEnd.Retry && msg.RetryCounter < RETRY_MAX)
            {
                // サーバーに届かない(オフラインの)間は、届くようになるまで待ってからリトライする
                while (Static.Instance.IsRunning && !await Utils.InternetGetConnectedState(msg.Guid))
                {
                    NetworkStatus.SetConnectionFailure();
                    await Task.Delay(Config.WaitAfterFsEvent);
                }
                NetworkStatus.SetConnectionSuccess();
                msg.RetryCounter++;
                Add(msg);
            }
        }

        /// <summary>
        /// メッセージの種類(と対象がファイルかフォルダか)の処理クラス
        /// </summary>
        private static Process CreateProcess(Message msg)
        {
            bool isFile = msg.ObjectType == ObjectType.FILE;
            if (msg is CreateMessage) return isFile ? (Process)new CreateFileProcess() : new CreateFolderProcess();
            if (msg is ChangeMessage) return new ChangeFileProcess();
            if (msg is DeleteMessage) return isFile ? (Process)new DeleteFileProcess() : new DeleteFolderProcess();
            if (msg is MoveMessage) return isFile ? (Process)new MoveFileProcess() : new MoveFolderProcess();
            if (msg is CopyMessage) return new CopyFileProcess();
            if (msg is RefreshMessage) return new RefreshProcess();
            if (msg is DirectDownloadMessage) return new DirectDownloadProcess();
            if (msg is DownloadMessage) return new AutoDownloadProcess();
            if (msg is ChangeAutoDownloadMessage) return new ChangeAutoDownloadProcess();
            return new ChangeVirtualProcess();
        }

        /// <summary>
        /// Explorer からの同期要求を、そのフォルダのリフレッシュにします。
        /// </summary>
        private static RefreshMessage ToRefreshMessage(SyncClass sync)
        {
            RefreshMessage msg = new RefreshMessage();
            msg.Guid = sync.Account.GUID;
            msg.Path = sync.Path;
            msg.Date = DateTime.Now;
            return msg;
        }
    }
}
