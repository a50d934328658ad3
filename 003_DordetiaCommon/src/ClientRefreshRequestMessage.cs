using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// クライアント側へ設定する再読み込みリクエストメッセージです
    /// </summary>
    public class ClientRefreshRequestMessage :
        DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// PathList プロパティ
        /// </summary>
        private List<string> pathList;

        /// <summary>
        /// フルデータ転送フラグ。
        /// </summary>
        private bool isFullSync;

        /// <summary>
        /// PathList プロパティ
        /// </summary>
        public List<string> PathList
        {
            get { return this.pathList; }
            set { this.pathList = value; }
        }


        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
            // The count is one per path, so an empty list gives 0.
            get { return this.pathList.Count; }
        }

        /// <summary>
        /// isFullSync プロパティ
        /// フルデータ転送フラグ
        /// </summary>
        public bool IsFullSync
        {
            get { return this.isFullSync; }
            set { this.isFullSync = value; }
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

                // Each path adds its UTF-16 length plus one delimiter. The full-sync flag is not
                // included.
                foreach (var path in pathList)
                {
                    length += Encoding.Unicode.GetByteCount(path) + ProtocolConst.DELIMITER_LEN;
                }

                return length;
            }
        }


        /// <summary>
        /// ClientRefreshRequestMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageRequestBodyBase.ClientRefreshRequestMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.ClientRefreshRequestMessage()"/>
        public ClientRefreshRequestMessage()
            : base()
        {
            this.pathList = new List<string>();
        }


        /// <summary>
        /// ClientRefreshRequestMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// リクエストメッセージのヘッダー情報
        /// </param>
        /// <param name="pathList">
        /// クライアント側で再読み込みを実行するディレクトリパス
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.ClientRefreshRequestMessage"/>
        public ClientRefreshRequestMessage(
            DordetiaMessageHeaderBase header,
            List<string> pathList)
            : base(header)
        {
            this.pathList = pathList;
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
                // Only the paths are written, each ending in NUL. The IsFullSync flag is not
                // encoded here.
                foreach (var path in this.pathList)
                {
                    buf = this.EncodePathParameter(path);
                    stream.Write(buf, 0, buf.Length);
                }
                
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
            // When the header reports no body, the list and the flag are left as they are.
            if (this.header.DataLength > 0)
            {
                int start = 0;

                // The first byte is the full-sync flag, and the path text starts at byte 1.
                this.isFullSync = BitConverter.ToBoolean(buf, start);
                start++;

                // The body copy leaves out that single flag byte, so buf must hold at least 1
                // byte.
                byte[] body = new byte[buf.Length - 1];
                Array.Copy(buf, start, body, 0, buf.Length - 1);

                // Trailing NULs are trimmed first so the final terminator does not produce an
                // empty last entry. An empty path between two delimiters still comes through as
                // "".
                string[] pathArray = Encoding.Unicode.GetString(body).TrimEnd('\0').Split('\0');
                // The incoming list replaces the current contents rather than adding to them.
                this.pathList.Clear();
                this.pathList.AddRange(pathArray);
            }
        }
    }
}
