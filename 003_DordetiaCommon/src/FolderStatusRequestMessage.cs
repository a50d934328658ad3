/*
 * Request body holding a list of folder paths. Write encodes each path in list order and returns
 * the concatenated bytes as Base64. Read decodes a UTF-16 buffer, removes trailing nulls and
 * splits on null to rebuild the list. DataLength counts the UTF-16 bytes of every path plus one
 * delimiter each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace DordetiaCommon
{
    public class FolderStatusRequestMessage : DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// フォルダパスリスト
        /// </summary>
        private List<string> directories;
        /// <summary>
        /// Setting null here breaks DataNum, DataLength and Write, since each of them enumerates or
        /// counts the list.
        /// </summary>
        public List<string> Directories
        {
            get { return directories; }
            set { directories = value; }
        }

        /// <summary>
        /// パラメータ数
        /// </summary>
        public override int DataNum
        {
            get { return directories.Count; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public override int DataLength
        {
            get 
            {
                int allDataLength = 0;
                foreach (string path in directories)
                {
                    // Example: one path "C:" is 4 UTF-16 bytes, so DataLength is 4 +
                    // DELIMITER_LEN.
                    allDataLength += Encoding.Unicode.GetByteCount(path) + ProtocolConst.DELIMITER_LEN;
                }
                return allDataLength;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FolderStatusRequestMessage()
        {
            this.directories = new List<string>();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header">ヘッダ</param>
        /// <param name="directories">フォルダパスリスト</param>
        public FolderStatusRequestMessage(DordetiaMessageHeaderBase header, List<string> directories) :
                            base(header)
        {
            // The list is taken by reference rather than copied, so edits through either side
            // affect both.
            this.directories = directories;
        }

        /// <summary>
        /// メッセージボディ情報を書き込む
        /// </summary>
        public override string Write()
        {
                using (MemoryStream memStream = new MemoryStream())
                {
                    byte[] byteBuf = null;
                    foreach (string path in this.directories)
                    {
                        // Each folder path becomes one encoded parameter, so the Read split gives
                        // the paths back in this order.
                        byteBuf = EncodePathParameter(path);
                        memStream.Write(byteBuf, 0, byteBuf.Length);
                    }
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
                // ボディの情報を読み込む
                string[] pathList = Encoding.Unicode.GetString(buf).TrimEnd('\0').Split('\0');

                // Read replaces rather than appends; with trailing nulls trimmed, only empty paths
                // inside the list survive as empty strings.
                this.directories.Clear();
                this.directories.AddRange(pathList);
            }
        }

    }
}
