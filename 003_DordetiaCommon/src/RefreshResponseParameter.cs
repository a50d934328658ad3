using System;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 再読み込み結果のオブジェクト情報の転送用のクラスです
    /// </summary>
    public class RefreshResponseParameter
    {
        /// <summary>
        /// Attribute プロパティ
        /// </summary>
        private AttributeType attribute;

        /// <summary>
        /// FileSize プロパティ
        /// </summary>
        private long fileSize;

        /// <summary>
        /// LastModified プロパティ
        /// </summary>
        private DateTime lastModified;

        /// <summary>
        /// Path プロパティ
        /// </summary>
        private string path;


        /// <summary>
        /// Attribute プロパティ
        /// </summary>
        public AttributeType Attribute
        {
            get { return this.attribute; }
            set { this.attribute = value; }
        }

        /// <summary>
        /// FileSize プロパティ
        /// </summary>
        public long FileSize
        {
            get { return this.fileSize; }
            set { this.fileSize = value; }
        }

        /// <summary>
        /// LastModified プロパティ
        /// </summary>
        public DateTime LastModified
        {
            get { return this.lastModified; }
            set { this.lastModified = value; }
        }

        /// <summary>
        /// Path プロパティ
        /// </summary>
        public string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }


        /// <summary>
        /// RefreshResponseParameter クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化します。
        /// </remarks>
        public RefreshResponseParameter()
        {
            // The default is an entry with no attribute, zero size, DateTime.MinValue and an empty
            // path, so Path is never null by default.
            this.attribute = AttributeType.None;
            this.fileSize = 0;
            this.lastModified = DateTime.MinValue;
            this.path = String.Empty;
        }


        /// <summary>
        /// RefreshResponseParameter クラスのコンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティを引数の値で初期化します。
        /// </remarks>
        public RefreshResponseParameter(
            AttributeType attribute,
            long fileSize,
            DateTime lastModified,
            string path)
        {
            this.attribute = attribute;
            this.fileSize = fileSize;
            this.lastModified = lastModified;
            this.path = path;
        }
    }
}
