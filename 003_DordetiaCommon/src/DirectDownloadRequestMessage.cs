/*
 * Builds and parses the body of a direct download request that carries a lock flag, a download
 * path and a temporary path, plus an IsExecute flag. Write puts out one byte for the lock flag,
 * then each path as UTF-16 text ending in a NUL, and returns the bytes as Base64. DataLength
 * counts those same three parts. Read walks its own layout: byte 0 is the lock flag, byte 1 is
 * IsExecute, and from byte 2 to the end is the download path. Read leaves temporaryPath as it was
 * and needs the header set first.
 */
using System;
using System.Text;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 文書のダイレクトダウンロード要求のリクエストメッセージクラス
    /// </summary>
    public class DirectDownloadRequestMessage :
        DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// DownloadPath プロパティ
        /// </summary>
        private string downloadPath;

        /// <summary>
        /// TemporaryPath プロパティ
        /// </summary>
        private string temporaryPath;

        /// <summary>
        /// LockOperation プロパティ
        /// </summary>
        private bool lockOperation;

        /// <summary>
        /// IsExecute プロパティ
        /// </summary>
        private bool isExecute;


        /// <summary>
        /// DownloadPath プロパティ
        /// </summary>
        public string DownloadPath
        {
            get { return this.downloadPath; }
            set { this.downloadPath = value; }
        }

        /// <summary>
        /// TemporaryPath プロパティ
        /// </summary>
        public string TemporaryPath
        {
            get { return this.temporaryPath; }
            set { this.temporaryPath = value; }
        }

        /// <summary>
        /// LockOperation プロパティ
        /// </summary>
        public bool LockOperation
        {
            get { return this.lockOperation; }
            set { this.lockOperation = value; }
        }

        /// <summary>
        /// Only Read and this setter change the backing field, so it stays false otherwise; Write,
        /// DataLength and both constructors do not touch it.
        /// </summary>
        public bool IsExecute
        {
            get { return this.isExecute; }
            set { this.isExecute = value; }
        }


        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
            // Counts the two paths; the lock flag byte is not included.
            get { return 2; }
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

                // Both paths must be non-null here. For example, paths "a" and "bc" give 1 + (2 +
                // DELIMITER_LEN) + (4 + DELIMITER_LEN).
                length += DordetiaMessageRequestBodyBase.LOCK_OPERATION_LEN;
                length += Encoding.Unicode.GetByteCount(this.downloadPath) + ProtocolConst.DELIMITER_LEN;
                length += Encoding.Unicode.GetByteCount(this.temporaryPath) + ProtocolConst.DELIMITER_LEN;

                return length;
            }
        }


        /// <summary>
        /// DirectDownloadRequestMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageRequestBodyBase.DownloadRequestMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.DirectDownloadRequestMessage()"/>
        public DirectDownloadRequestMessage()
            : base()
        {
            this.lockOperation = false;
            this.downloadPath = String.Empty;
            this.temporaryPath = String.Empty;
        }


        /// <summary>
        /// DirectDownloadRequestMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// リクエストメッセージのヘッダー情報
        /// </param>
        /// <param name="lockOperation"></param>
        /// <param name="downloadPath"></param>
        /// <param name="tempraryPath"></param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.DirectDownloadRequestMessage"/>
        public DirectDownloadRequestMessage(
            DordetiaMessageHeaderBase header,
            bool lockOperation,
            string downloadPath,
            string tempraryPath)
            : base(header)
        {
            this.lockOperation = lockOperation;
            this.downloadPath = downloadPath;
            this.temporaryPath = tempraryPath;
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
                // BitConverter.GetBytes(bool) returns one byte, 1 for true and 0 for false, so
                // this writes exactly LOCK_OPERATION_LEN bytes.
                stream.Write(BitConverter.GetBytes(this.lockOperation), 0, 1);

                byte[] buf = null;
                buf = this.EncodePathParameter(this.downloadPath);
                stream.Write(buf, 0, buf.Length);

                buf = this.EncodePathParameter(this.temporaryPath);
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
            if (this.header.DataLength > 0)
            {
                int start = 0;

                // BitConverter.ToBoolean treats any nonzero byte as true.
                this.lockOperation = BitConverter.ToBoolean(buf, start);
                start += DordetiaMessageRequestBodyBase.LOCK_OPERATION_LEN;

                this.isExecute = BitConverter.ToBoolean(buf, start);
                start += DordetiaMessageRequestBodyBase.LOCK_OPERATION_LEN;

                // Decodes everything from byte 2 as UTF-16 and strips only trailing NUL
                // characters, so a NUL inside that span stays in the string.
                downloadPath = Encoding.Unicode.GetString(buf, start, buf.Length - start).TrimEnd('\0');
            }
        }
    }
}
