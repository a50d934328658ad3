/*
 * Request body holding two paths, a download path and a temporary path. Write concatenates them as
 * encoded path parameters and returns Base64. Read decodes the buffer as UTF-16 and splits it on
 * null characters to recover the two paths in the same order. DataLength counts both paths as
 * UTF-16 bytes plus one delimiter each.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace DordetiaCommon
{
    public class DownloadRequestMessage : DordetiaMessageRequestBodyBase
    {
        public string DownloadPath { get; set; }

        public string TemporaryPath { get; set; }

        /// <summary>
        /// パラメータ数
        /// </summary>
        public override int DataNum
        {
            get { return 2; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public override int DataLength
        {
            get
            {
                // The two paths and their delimiters, as Write emits them.
                return Encoding.Unicode.GetByteCount(DownloadPath) + ProtocolConst.DELIMITER_LEN
                       + Encoding.Unicode.GetByteCount(TemporaryPath) + ProtocolConst.DELIMITER_LEN;
            }
            
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DownloadRequestMessage()
        {
            // Empty rather than null, so DataLength and Write can encode a fresh message without
            // GetByteCount throwing.
            this.DownloadPath = string.Empty;
            this.TemporaryPath = string.Empty;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header">ヘッダ</param>
        public DownloadRequestMessage(DordetiaMessageHeaderBase header, bool lockOperation, string DownloadPath, string tempraryPath) :
            base(header)
        {
            this.DownloadPath = DownloadPath;
            this.TemporaryPath = tempraryPath;
        }

        /// <summary>
        /// メッセージボディ情報を書き込む
        /// </summary>
        public override string Write()
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                byte[] byteBuf = null;
                // Order matters: Read takes the first segment as DownloadPath and the second as
                // TemporaryPath.
                byteBuf = EncodePathParameter(this.DownloadPath);
                memStream.Write(byteBuf, 0, byteBuf.Length);
                byteBuf = EncodePathParameter(this.TemporaryPath);
                memStream.Write(byteBuf, 0, byteBuf.Length);

                byteBuf = memStream.ToArray();

                return Convert.ToBase64String(byteBuf);
            }
        }

        /// <summary>
        /// メッセージボディ情報を読み込む
        /// </summary>
        /// <param name="buf">読み込んだファイル内容</param>
        public override void Read(byte[] buf)
        {
            // ボディのサイズが0より大きいなら読み込む
            if (this.header.DataLength > 0)
            {
                // offset stays 0, so the whole buffer is decoded.
                int offset = 0;

                // The text is split on null. At least two segments
                // are needed, or paths[1] throws.
                string[] paths = Encoding.Unicode.GetString(buf, offset, buf.Length - offset).Split('\0');
                this.DownloadPath = paths[0];
                // For "a\0b\0" the split gives "a", "b" and a trailing empty segment; only the
                // first two are kept, and any later segments are ignored.
                this.TemporaryPath = paths[1];                
            }
        }

    }
}
