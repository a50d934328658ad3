using System;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 文書ロック解除メッセージのパラメータクラスです。
    /// </summary>
    public class UnlockRequestParameter
    {
        /// <summary>
        /// Path プロパティ
        /// </summary>
        private string path;

        /// <summary>
        /// Path プロパティ
        /// </summary>
        public string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }


        /// <summary>
        /// UnlockRequestMessageParameter クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化します。
        /// </remarks>
        public UnlockRequestParameter()
        {
            // The path starts empty, not null, so the owning message can measure it straight away.
            this.path = String.Empty;
        }


        /// <summary>
        /// UnlockRequestMessageParameter クラスのコンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティを引数の値で初期化します。
        /// </remarks>
        public UnlockRequestParameter(
            Guid guid,
            string path)
        {
            // The guid argument is accepted but not stored. Only the path is kept.
            this.path = path;
        }
    }
}
