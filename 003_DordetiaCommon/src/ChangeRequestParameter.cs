using System;

namespace DordetiaCommon
{
    /// <summary>
    /// 編集要求情報モデル
    /// </summary>
    public class ChangeRequestParameter
    {
        /// <summary>
        /// Sent as a four-byte Int32 on the wire.
        /// </summary>
        public AttributeType Attribute { get; set; }

        /// <summary>
        /// パス
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Sent as "1" or "0" text by Write, and read back as an Int32 by Read.
        /// </summary>
        public bool IsRecursive { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ChangeRequestParameter()
        {
        }
    }
}
