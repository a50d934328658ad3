/*
 * Builds a request that carries only a header and no data: both counts report zero, and Write
 * Base64-encodes the bytes returned by the header's own Write. The header must already be set,
 * through the constructor or the base class, because Write reads it directly.
 */
using System.Collections.Generic;
using System.IO;

namespace PelnoNor
{
    /// <summary>認証を取得メッセージの存在確認を作成するクラス</summary>
    public class CheckLogInStatusRequestMessage : DordetiaMessageRequestBodyBase
    {
        #region プロパティ
        /// <summary>含まれるデータの個数(mLen)</summary>
        public override int DataNum { get { return 0; } }

        /// <summary>１つとデータの長さ(mLen)</summary>
        public override int DataLength { get { return 0; } }
        #endregion

        #region コンストラクタ
        /// <summary>デフォルト コンストラクタ</summary>
        public CheckLogInStatusRequestMessage() : base() { }

        /// <summary>コンストラクタ</summary>
        /// <param name="header">ヘッダー情報</param>
        public CheckLogInStatusRequestMessage(DordetiaMessageHeaderBase header) : base(header) { }

        #endregion

        #region 作成メソッド
        /// <summary>メッセージを作成</summary>
        /// <returns>メッセージに使用可能な形式の制御文字列</returns>
        public override string Write()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] headerBuffer = this.header.Write();
                byte[] bodyBuffer = new byte[0];

                List<byte> combinedMessage = new List<byte>(headerBuffer.Length + bodyBuffer.Length);
                combinedMessage.AddRange(headerBuffer);
                combinedMessage.AddRange(bodyBuffer);
                // The body is always empty, so the encoded text is exactly the header bytes; for
                // example, a 12-byte header gives a 16-character Base64 string.
                return System.Convert.ToBase64String(combinedMessage.ToArray());
            }
        }
        #endregion
    }
}
