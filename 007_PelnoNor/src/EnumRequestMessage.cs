/*
 * Builds a request that lists paths after a header, with the path list driving every value.
 * DataNum is the list's count, and DataLength adds up each path's UTF-16 byte size plus two. Write
 * encodes each path in list order with the base class's EncodePathParameter, appends the results
 * after the header bytes and returns the whole as Base64. The list is held by reference, so
 * changes the caller makes after construction still appear in the next Write.
 */
using System.Collections.Generic;
using System.IO;

namespace PelnoNor
{
    /// <summary>ENUMメッセージを作成するクラス</summary>
    public class EnumRequestMessage : DordetiaMessageRequestBodyBase
    {
        #region プロパティ
        /// <summary>含まれるデータの個数(mLen)</summary>
        public override int DataNum { get { return this.pathList.Count; } }

        /// <summary>１つとデータの長さ(mLen)</summary>
        public override int DataLength
        {
            get
            {
                int length = 0;
                foreach (var path in pathList)
                {
                    // Example: a path of 4 characters takes 8 UTF-16 bytes, plus 2 gives 10; an
                    // empty list gives 0.
                    length += System.Text.Encoding.Unicode.GetByteCount(path) + 2; // 2byte = CRLF
                }
                return length;
            }
        }

        /// <summary>パスのリスト</summary>
        private List<string> pathList;
        /// <summary>パスのリストを取得・設定</summary>
        public List<string> PathList
        {
            get {  return this.pathList;  }
            set { this.pathList = value; }
        }
        #endregion

        #region コンストラクタ
        /// <summary>デフォルト コンストラクタ</summary>
        public EnumRequestMessage() : base()
        {
            this.pathList = new List<string>();
        }

        /// <summary>コンストラクタ</summary>
        /// <param name="header">ヘッダー情報</param>
        /// <param name="pathList">パスのリスト</param>
        public EnumRequestMessage(DordetiaMessageHeaderBase header, List<string> pathList)
            : base(header)
        {
            this.pathList = pathList;
        }
        #endregion

        #region 作成メソッド
        /// <summary>メッセージを作成</summary>
        /// <returns>メッセージ用制御文字列</returns>
        public override string Write()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] headerBuffer = this.header.Write();
                byte[] bodyBuffer = null;
                // Paths are written in list order; with an empty list the body is empty and the
                // result is the header alone.
                foreach(var path in this.pathList)
                {
                    var pathBuffer = this.EncodePathParameter(path);
                    ms.Write(pathBuffer, 0, pathBuffer.Length);
                }
                bodyBuffer = ms.ToArray();

                List<byte> combinedMessage = new List<byte>(headerBuffer.Length + bodyBuffer.Length);
                combinedMessage.AddRange(headerBuffer);
                combinedMessage.AddRange(bodyBuffer);
                return System.Convert.ToBase64String(combinedMessage.ToArray());
            }
        }
        #endregion
    }
}
