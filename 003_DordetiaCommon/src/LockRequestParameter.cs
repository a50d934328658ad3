using System;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 文書ロックメッセージのパラメータクラスです。
    /// </summary>
    public class LockRequestParameter
    {
        /// <summary>
        /// 転送対象文書のURI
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
        /// LockRequestMessageParameter クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化します。
        /// </remarks>
        public LockRequestParameter()
        {
            // The path starts empty, not null, so the owning message can measure it straight away.
            this.path = String.Empty;
        }


        /// <summary>
        /// LockRequestMessageParameter クラスのコンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティを引数の値で初期化します。
        /// </remarks>
        public LockRequestParameter(
            Guid guid,
            string path)
        {
            // The guid argument is accepted but not stored. Only the path is kept.
            this.path = path;
        }
    }
}
