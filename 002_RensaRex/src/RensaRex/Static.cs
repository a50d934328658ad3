using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Dordetia.Common;

namespace RensaRex
{
    /// <summary>
    /// プログラム全体で共有する状態
    /// </summary>
    public class Static
    {
        public static Static Instance { get; set; } = new Static();

        /// <summary>ログオンユーザーのアカウント(キー: GUID)</summary>
        public Dictionary<string, Account> Accounts = new Dictionary<string, Account>();

        /// <summary>作業用の一時フォルダ名</summary>
        public string TempFolder;

        /// <summary>ファイルイベントを同じ操作とみなす時間</summary>
        public TimeSpan Ts4FE;

        /// <summary>サーバー同期の間隔(分)</summary>
        public int ServerSyncSpan;

        /// <summary>最後にダウンロードした日時</summary>
        public DateTime lastDownloadDateTime;

        /// <summary>false で処理を止める</summary>
        public bool IsRunning;

        /// <summary>false の間はファイルイベントを処理しない(同期中)</summary>
        public bool IsSyncEnableInner;

        /// <summary>サーバー同期中</summary>
        public bool IsSyncing;

        /// <summary>アップロード中のファイル</summary>
        public string FilePath4Upload;

        /// <summary>ダウンロード中のファイル</summary>
        public string FilePath4Download;

        /// <summary>アップロードの進捗(%)の通知先</summary>
        public IProgress<int> Progress4Upload;

        /// <summary>作成イベント(キー: オブジェクトID)</summary>
        public Dictionary<string, RawCreateMessage> Creates = new Dictionary<string, RawCreateMessage>();

        /// <summary>名前変更イベント(キー: 変更前パス)</summary>
        public Dictionary<string, RenameMessage> RenameSources = new Dictionary<string, RenameMessage>();

        /// <summary>名前変更イベント(キー: 変更後パス)</summary>
        public Dictionary<string, RenameMessage> RenameDistinations = new Dictionary<string, RenameMessage>();

        /// <summary>移動・名前変更を処理中のパス(変更前)</summary>
        public Dictionary<string, Message> ExecRenameSources = new Dictionary<string, Message>();

        /// <summary>移動・名前変更を処理中のパス(変更後)</summary>
        public Dictionary<string, Message> ExecRenameDistinations = new Dictionary<string, Message>();

        /// <summary>同期中のパス</summary>
        public Dictionary<string, Message> NowSyncPaths = new Dictionary<string, Message>();

        /// <summary>配下すべてを同期中のパス</summary>
        public ConcurrentDictionary<string, Message> NowAllSyncPaths = new ConcurrentDictionary<string, Message>();

        /// <summary>取りこぼし収集中のパス</summary>
        public Dictionary<string, Message> NowSalvagePaths = new Dictionary<string, Message>();

        /// <summary>コピー中(キー: キャビネットからの相対パス)</summary>
        public Dictionary<string, Message> Copies = new Dictionary<string, Message>();

        /// <summary>削除されたフォルダ</summary>
        public ConcurrentDictionary<string, string> DeletedFolders = new ConcurrentDictionary<string, string>();

        /// <summary>削除直後のフォルダ名(同名の作成で取り消す)</summary>
        public ConcurrentDictionary<string, string> DireDeletedTemp = new ConcurrentDictionary<string, string>();

        /// <summary>削除直後のフォルダ名(同名の作成の判定用)</summary>
        public ConcurrentDictionary<string, string> DireDeleted4Created = new ConcurrentDictionary<string, string>();

        /// <summary>ダウンロード中のオブジェクト</summary>
        public DownloadingList DownloadingList = new DownloadingList();

        /// <summary>アカウントごとのフォルダ監視(キー: GUID)</summary>
        public Dictionary<string, Thread4FEWatch> Thread4FEWatchs = new Dictionary<string, Thread4FEWatch>();

        /// <summary>アップロードのキュー</summary>
        public WorkerThread Thread4Upload;

        /// <summary>自動ダウンロードのキュー</summary>
        public WorkerThread Thread4Download;

        /// <summary>直接ダウンロードのキュー</summary>
        public WorkerThread Thread4DirectDownload;

        /// <summary>自動ダウンロード／仮想化の切り替えのキュー</summary>
        public WorkerThread Thread4Change;

        /// <summary>同期(リフレッシュ)のキュー</summary>
        public WorkerThread Thread4Exp;

        /// <summary>Explorer からの同期要求のキュー</summary>
        public WorkerThread Thread4Sync;

        /// <summary>取りこぼし収集のキュー</summary>
        public Thread4FEMng Thread4FEMng;

        /// <summary>メイン画面</summary>
        public MainForm MainForm;
    }

    /// <summary>
    /// ダウンロード中のオブジェクトID
    /// </summary>
    public class DownloadingList
    {
        private readonly HashSet<long> ids = new HashSet<long>();

        /// <summary>
        /// ダウンロード中か
        /// </summary>
        public bool Check(long id)
        {
            lock (ids)
            {
                return ids.Contains(id);
            }
        }

        /// <summary>
        /// ダウンロード中なら true、そうでなければ追加して false を返します。
        /// </summary>
        public bool CheckAndAdd(long id)
        {
            lock (ids)
            {
                return !ids.Add(id);
            }
        }

        public void Remove(long id)
        {
            lock (ids)
            {
                ids.Remove(id);
            }
        }
    }
}
