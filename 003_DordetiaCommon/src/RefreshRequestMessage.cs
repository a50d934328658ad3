using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 再読み込みリクエストメッセージです
    /// </summary>
    public class RefreshRequestMessage :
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
        /// This flag is only set by Read, from the second byte of the body.
        /// </summary>
        private bool isSyncAll;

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

        public bool IsSyncAll
        {
            get { return this.isSyncAll; }
            set { this.isSyncAll = value; }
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
                // One byte for each of the two flags.
                int length = 2;

                foreach (var path in pathList)
                {
                    // Each path adds its UTF-16 length plus one delimiter.
                    length += Encoding.Unicode.GetByteCount(path) + ProtocolConst.DELIMITER_LEN;
                }

                return length;
            }
        }


        /// <summary>
        /// RefreshRequestMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageRequestBodyBase.RefreshRequestMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.RefreshRequestMessage()"/>
        public RefreshRequestMessage()
            : base()
        {
            this.pathList = new List<string>();
        }


        /// <summary>
        /// RefreshRequestMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// リクエストメッセージのヘッダー情報
        /// </param>
        /// <param name="pathList">
        /// 再読み込みするディレクトリパス
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.RefreshRequestMessage"/>
        public RefreshRequestMessage(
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
                // Both flags are written first, one byte each, then the paths, each ending in NUL.
                buf = BitConverter.GetBytes(this.isFullSync);
                stream.Write(buf, 0, buf.Length);
                buf = BitConverter.GetBytes(this.isSyncAll);
                stream.Write(buf, 0, buf.Length);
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
            // When the header reports no body, the list and both flags are left as they are.
            if (this.header.DataLength > 0)
            {
                int start = 0;

                // The layout is byte 0 for full sync, byte 1 for sync-all, and the path text from
                // byte 2.
                this.isFullSync = BitConverter.ToBoolean(buf, start);
                start++;

                this.isSyncAll = BitConverter.ToBoolean(buf, start);
                start++;

                // buf must hold at least 2 bytes, or the array size would be negative.
                byte[] body = new byte[buf.Length - 2];
                Array.Copy(buf, start, body, 0, buf.Length - 2);
                
                // Trailing NULs are trimmed first so the last terminator does not produce an empty
                // entry.
                string[] pathArray = Encoding.Unicode.GetString(body).TrimEnd('\0').Split('\0');
                // The incoming list replaces the current contents.
                this.pathList.Clear();
                this.pathList.AddRange(pathArray);
            }
        }
    }
}
