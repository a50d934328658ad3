using System;
using System.Threading.Tasks;
using Dordetia.Common;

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
    }
}
