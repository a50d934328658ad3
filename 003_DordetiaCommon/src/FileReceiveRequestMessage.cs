/*
 * Request body holding a list of paths. Write encodes each path in list order and returns the
 * bytes as Base64. Read decodes the buffer as UTF-16, drops trailing nulls, splits on null and
 * replaces the list contents. DataLength counts each path as UTF-16 bytes plus a delimiter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace DordetiaCommon
{
    public class FileReceiveRequestMessage : DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// コピー対象のパスリスト
        /// </summary>
        private List<string> pathList;
        /// <summary>
        /// The setter replaces the list outright, and DataNum, DataLength and Write throw if it is
        /// set to null.
        /// </summary>
        public List<string> PathList
        {
            get { return pathList; }
            set { pathList = value; }
        }

        /// <summary>
        /// パラメータ数
        /// </summary>
        public override int DataNum
        {
            get { return pathList.Count; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public override int DataLength
        {
            get
            {
                int allDataLength = 0;
                foreach (string path in pathList)
                {
                    // Example: paths "ab" and "c" give 4 + 2 bytes plus two delimiters.
                    allDataLength += Encoding.Unicode.GetByteCount(path) + ProtocolConst.DELIMITER_LEN;
                }
                return allDataLength;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FileReceiveRequestMessage()
        {
            this.pathList = new List<string>();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header">ヘッダ</param>
        /// <param name="pathList">コピー対象のパスリスト</param>
        public FileReceiveRequestMessage(DordetiaMessageHeaderBase header, List<string> pathList) :
                            base(header)
        {
            // The caller's list is stored as a reference, so later changes to it show up in this
            // message.
            this.pathList = pathList;
        }
        /// <summary>
        /// メッセージボディ情報を書き込む
        /// </summary>
        public override string Write()
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                byte[] byteBuf = null;
                foreach (string path in this.pathList)
                {
                    // One encoded parameter per path, in list order, which is the order Read
                    // restores.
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

                // Clearing first makes Read replace the list instead of appending to it. Because
                // trailing nulls were trimmed, "a\0b\0" yields "a" and "b"; empty paths at the end
                // are lost, while empty paths in the middle stay as empty entries.
                this.pathList.Clear();
                this.pathList.AddRange(pathList);
            }
        }
    }
}
