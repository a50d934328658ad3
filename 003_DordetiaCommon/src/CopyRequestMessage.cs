/*
 * Builds and parses the body of a copy request that names a source path and a destination path.
 * Write encodes each path as UTF-16 text ending in a NUL character, source first, and returns the
 * bytes as a Base64 string. DataLength counts the bytes of that layout. Read splits the raw body
 * at NUL characters and takes the first two pieces in the same order. It checks the header's
 * DataLength first, so a header must be set through the second constructor or the Header property.
 */
using System;
using System.Text;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// オブジェクトのコピー要求のリクエストメッセージクラス
    /// </summary>
    public class CopyRequestMessage :
        DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// Must be non-null when DataLength is read, because Encoding.GetByteCount throws on a null
        /// string.
        /// </summary>
        private string sourcePath;

        /// <summary>
        /// Written and read after the source path; the same non-null rule holds for DataLength.
        /// </summary>
        private string distinationPath;

        public string SourcePath
        {
            get { return this.sourcePath; }
            set { this.sourcePath = value; }
        }

        public string DistinationPath
        {
            get { return this.distinationPath; }
            set { this.distinationPath = value; }
        }


        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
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

                // For example, source "ab" counts 4 UTF-16 bytes plus DELIMITER_LEN, and the
                // destination adds its own count the same way.
                length += Encoding.Unicode.GetByteCount(sourcePath) + ProtocolConst.DELIMITER_LEN;
                length += Encoding.Unicode.GetByteCount(distinationPath) + ProtocolConst.DELIMITER_LEN;

                return length;
            }
        }


        /// <summary>
        /// CopyRequestMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageRequestBodyBase.CopyRequestMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.CopyRequestMessage()"/>
        public CopyRequestMessage()
            : base()
        {
            this.sourcePath = String.Empty;
            this.distinationPath = String.Empty;
        }


        /// <summary>
        /// CopyRequestMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// リクエストメッセージのヘッダー情報
        /// </param>
        /// <param name="sourcePath">
        /// コピー元オブジェクトのパス
        /// </param>
        /// <param name="distinationPath">
        /// コピー先オブジェクトのパス
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.CopyRequestMessage"/>
        public CopyRequestMessage(
            DordetiaMessageHeaderBase header,
            string sourcePath,
            string distinationPath)
            : base(header)
        {
            this.sourcePath = sourcePath;
            this.distinationPath = distinationPath;
        }


        /// <summary>
        /// Write メソッド
        /// </summary>
        /// <remarks>
        /// 数バイトのバイナリデータ(リクエストボディ)を作成します。
        /// </remarks>
        public override string Write()
        {
            // Each EncodePathParameter call adds the path's UTF-16 bytes and a NUL, so source "a"
            // and destination "b" give 8 bytes before Base64.
            using (MemoryStream stream = new MemoryStream())
            {
                byte[] buf = null;
                buf = this.EncodePathParameter(this.sourcePath);
                stream.Write(buf, 0, buf.Length);

                buf = this.EncodePathParameter(this.distinationPath);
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
                // For example, bytes for "a\0b\0" trim to "a\0b" and split into "a" and "b". An
                // empty destination leaves one piece once the trailing NULs are trimmed, and
                // pathArray[1] then throws IndexOutOfRangeException.
                string[] pathArray = Encoding.Unicode.GetString(buf).TrimEnd('\0').Split('\0');
                sourcePath = pathArray[0];
                distinationPath = pathArray[1];
            }
        }
    }
}
