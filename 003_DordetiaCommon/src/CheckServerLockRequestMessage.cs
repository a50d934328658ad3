using System;
using System.Text;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// サーバ側のロック状態を要求するリクエストメッセージクラス
    /// </summary>
    public class CheckServerLockRequestMessage :
    DordetiaMessageRequestBodyBase
    {

        /// <summary>
        /// ロック状態を確認する文書のオブジェクトパス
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
        /// CheckServerLockRequestMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageRequestBodyBase.CheckServerLockRequestMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.CheckServerLockRequestMessage()"/>
        public CheckServerLockRequestMessage()
            : base()
        {
            this.path = String.Empty;
        }


        /// <summary>
        /// CheckServerLockRequestMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// リクエストメッセージのヘッダー情報
        /// </param>
        /// <param name="path">
        /// ロック状態を確認する文書のオブジェクトパス
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.CheckServerLockRequestMessage"/>
        public CheckServerLockRequestMessage(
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
                // The path is written in UTF-16 with a trailing NUL, and the whole body is Base64
                // text.
                buf = this.EncodePathParameter(this.path);
                stream.Write(buf, 0, buf.Length);

                buf = stream.ToArray();
                return Convert.ToBase64String (buf); 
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
                // 内部情報のため配列では無く、値代入
                // The path is read up to the first NUL from the start of the buffer.
                this.path = DecodePathParameter(buf, start);
            }
        }
    }
}
