using System;
using Dordetia.Common;

namespace RensaRex
{
    /// <summary>
    /// 処理キューに積むメッセージ(共通部)
    /// </summary>
    public class Message
    {
        /// <summary>アカウントのGUID</summary>
        public string Guid { get; set; }

        /// <summary>対象のフルパス</summary>
        public string Path { get; set; }

        /// <summary>イベント(登録)日時</summary>
        public DateTime Date { get; set; }

        /// <summary>ファイル／フォルダの区分</summary>
        public ObjectType ObjectType { get; set; }

        /// <summary>ファイルシステム上のオブジェクトID("0"は取得失敗)</summary>
        public string ObjectID { get; set; }

        /// <summary>処理対象のクライアントDB行</summary>
        public ClntObject ClntObject { get; set; }

        /// <summary>リトライ回数</summary>
        public int RetryCounter { get; set; }

        /// <summary>サーバー上の最終更新日時</summary>
        public DateTime LastModified { get; set; }

        /// <summary>サーバー通信日時</summary>
        public DateTime ExecuteDate { get; set; }

        /// <summary>サーバーが返したETag</summary>
        public string Etag { get; set; }

        /// <summary>空レスポンスを受信したか</summary>
        public bool IsReceiveNullResponce { get; set; }

        /// <summary>空レスポンス受信によるリトライ回数</summary>
        public int RetryConuntReceiveNullResponce { get; set; }

        /// <summary>サーバー処理を待つ間のジョブ(JOBDATA)の ID(0 は未記録)</summary>
        public long JobID { get; set; }
    }

    /// <summary>
    /// 作成イベントの記録(Static.Creates に積む)
    /// </summary>
    public class RawCreateMessage : Message
    {
    }

    /// <summary>
    /// 作成
    /// </summary>
    public class CreateMessage : RawCreateMessage
    {
        /// <summary>ETag の不一致を無視してアップロードするか</summary>
        public bool IsIgnoreEtagFlg { get; set; }
    }

    /// <summary>
    /// 変更
    /// </summary>
    public class ChangeMessage : Message
    {
    }

    /// <summary>
    /// 削除
    /// </summary>
    public class DeleteMessage : Message
    {
    }

    /// <summary>
    /// 移動
    /// </summary>
    public class MoveMessage : Message
    {
        /// <summary>移動元パス</summary>
        public string SourcePath { get; set; }

        /// <summary>移動先パス</summary>
        public string DistinationPath { get; set; }
    }

    /// <summary>
    /// コピー
    /// </summary>
    public class CopyMessage : Message
    {
        /// <summary>コピー元パス</summary>
        public string SourcePath { get; set; }

        /// <summary>コピー先パス</summary>
        public string DistinationPath { get; set; }
    }

    /// <summary>
    /// 名前変更イベントの記録(Static.RenameSources / RenameDistinations に積む)
    /// </summary>
    public class RenameMessage : Message
    {
        /// <summary>変更前パス</summary>
        public string SourcePath { get; set; }

        /// <summary>変更後パス</summary>
        public string DistinationPath { get; set; }

        /// <summary>処理中か</summary>
        public bool IsInProgress { get; set; }
    }

    /// <summary>
    /// 同期(リフレッシュ)
    /// </summary>
    public class RefreshMessage : Message
    {
        /// <summary>配下すべてを同期するか</summary>
        public bool IsFullSync { get; set; }

        /// <summary>全キャビネットを同期するか</summary>
        public bool IsSyncAll { get; set; }

        /// <summary>自動ダウンロードの同期か</summary>
        public bool IsAutoDownload { get; set; }

        /// <summary>取りこぼし収集を行うか</summary>
        public bool IsExecSalvage { get; set; }

        /// <summary>バックグラウンド同期か(エラー表示なし)</summary>
        public bool IsBuckGround { get; set; }

        /// <summary>同期対象のパス</summary>
        public string SyncPath { get; set; }
    }

    /// <summary>
    /// ダウンロード
    /// </summary>
    public class DownloadMessage : Message
    {
        /// <summary>ダウンロード先の一時ファイル</summary>
        public string TemporaryPath { get; set; }

        /// <summary>ダウンロード区分</summary>
        public DownloadType DownloadType { get; set; }

        /// <summary>ロックを要求するか</summary>
        public bool LockRequired { get; set; }

        /// <summary>ダウンロード後に開くか</summary>
        public bool IsExecute { get; set; }

        /// <summary>応答を書き込む共有メモリの名前</summary>
        public System.Guid MemoryName { get; set; }
    }

    /// <summary>
    /// 直接ダウンロード(シェル拡張から)
    /// </summary>
    public class DirectDownloadMessage : DownloadMessage
    {
    }

    /// <summary>
    /// 自動ダウンロード設定の変更
    /// </summary>
    public class ChangeAutoDownloadMessage : Message
    {
        /// <summary>配下も変更するか</summary>
        public bool IsRecursive { get; set; }

        /// <summary>最初の要求からの階層</summary>
        public int Hierarchy { get; set; }
    }

    /// <summary>
    /// 仮想化(プレースホルダ化)への変更
    /// </summary>
    public class ChangeVirtualMessage : Message
    {
        /// <summary>配下も変更するか</summary>
        public bool IsRecursive { get; set; }

        /// <summary>最初の要求からの階層</summary>
        public int Hierarchy { get; set; }
    }

    /// <summary>
    /// Explorer からの同期要求(Thread4Sync に積む)
    /// </summary>
    public class SyncClass
    {
        /// <summary>同期区分</summary>
        public SyncType Type { get; set; }

        /// <summary>アカウント</summary>
        public Account Account { get; set; }

        /// <summary>同期するパス</summary>
        public string Path { get; set; }
    }
}
