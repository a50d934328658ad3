using System;
using System.Text;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// オブジェクトのバージョンリストを要求するリクエストメッセージクラス
    /// </summary>
    public class QueryObjectVersionRequestMessage :
    DordetiaMessageRequestBodyBase
    {

        /// <summary>
        /// バージョンを検索するオブジェクトのパス
        /// </summary>
        private string path;

        /// <summary>
        /// Path プロパティ
        /// </summary>
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
            // A single path is the whole body.
            get { return 1; }
        }

        /// <summary>
        /// DataLength プロパティ
        /// </summary>
        /// <remarks>
        /// ボディー部のデータ長を取得します。
        /// </remarks>
        public override int DataLength
        {
            get
            {
                int length = 0;

                // For example, "a/b" is 6 bytes plus DELIMITER_LEN.
                length += Encoding.Unicode.GetByteCount(this.path) + ProtocolConst.DELIMITER_LEN;

                return length;
            }
        }

        /// <summary>
        /// QueryObjectVersionRequestMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageRequestBodyBase.QueryObjectVersionRequestMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.QueryObjectVersionRequestMessage()"/>
        public QueryObjectVersionRequestMessage()
            : base()
        {
            this.path = String.Empty;
        }


        /// <summary>
        /// QueryObjectVersionRequestMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// リクエストメッセージのヘッダー情報
        /// </param>
        /// <param name="path">
        /// バージョンを検索するオブジェクトのパス
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.QueryObjectVersionRequestMessage"/>
        public QueryObjectVersionRequestMessage(
            DordetiaMessageHeaderBase header,
            string path)
            : base(header)
        {
            this.path = path;
        }

        /// <summary>
        /// Write メソッド
        /// </summary>
        /// <remarks>
        /// 数バイトのバイナリデータ(リクエストボディ)を作成します。
        /// </remarks>
        public override string Write()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                byte[] buf = null;

                // The path is sent as UTF-16 followed by one NUL character, and the whole body is
                // Base64 text.
                buf = this.EncodePathParameter(this.path);
                stream.Write(buf, 0, buf.Length);

                buf = stream.ToArray();
                return Convert.ToBase64String(buf); 
            }
        }

        /// <summary>
        /// Read メソッド
        /// </summary>
        /// <param name="buf">Bodyから読まれたデータ</param>
        /// <remarks>
        /// 数バイトのバイナリデータ(リクエストボディ)を本クラスのメンバーに設定します。
        /// </remarks>
        public override void Read(byte[] buf)
        {
            // When the header reports no body, the path keeps its current value.
            if (this.header.DataLength > 0)
            {
                int start = 0;
                // Reading stops at the first NUL, so a path that itself contains NUL is cut short.
                this.path = this.DecodePathParameter(buf, start);
            }
        }
    }
}
