/*
 * Carries a list of change-request entries (attribute, recursive flag, path) as a request body.
 * Write packs each entry as an Int32 attribute, an Int32 recursive flag and a null-terminated
 * UTF-16 path, then returns the whole buffer as Base64. Read walks a byte buffer in that same
 * order and appends one entry per record. DataLength sums the same three pieces per entry, so it
 * has to change whenever the record layout does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace DordetiaCommon
{

    public class ChangeRequestMessage : DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// Shared with callers: the header constructor stores the given list itself, and Read
        /// appends to whatever list is held.
        /// </summary>
        private List<ChangeRequestParameter> parameters;

        public List<ChangeRequestParameter> Parameters
        {
            get
            {
                return parameters;
            }

            set
            {
                parameters = value;
            }
        }

        /// <summary>
        /// パラメータ数
        /// </summary>
        public override int DataNum
        {
            // Throws if Parameters was set to null.
            get { return this.parameters.Count; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public override int DataLength
        {
            get 
            {
                int allDataLength = 0;
                // The order of the terms does not matter here; only the per-entry total has to
                // match what Write emits. Example: path "ab" is 4 UTF-16 bytes, so that entry
                // counts 4 + 4 + DELIMITER_LEN + 4.
                foreach (ChangeRequestParameter param in parameters)
                {
                    allDataLength += 4; // AttributeType
                    // The path is UTF-16 text plus a delimiter, and the recursive flag an Int32.
                    allDataLength += Encoding.Unicode.GetByteCount(param.Path) + ProtocolConst.DELIMITER_LEN;
                    allDataLength += 4; // IsRecursive
                }
                return allDataLength;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ChangeRequestMessage()
        {
            this.parameters = new List<ChangeRequestParameter>();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header">ヘッダ</param>
        /// <param name="parameters">フォーマットの編集パラメータ</param>
        public ChangeRequestMessage(DordetiaMessageHeaderBase header, List<ChangeRequestParameter> parameters) :
                            base(header)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// メッセージボディ情報を書き込む
        /// </summary>
        public override string Write()
        {

            using (MemoryStream memStream = new MemoryStream())
            {
                byte[] byteBuf = null;
                foreach (ChangeRequestParameter param in parameters)
                {
                    // The attribute goes first as its underlying Int32, in this machine's byte
                    // order as BitConverter gives it.
                    byteBuf = BitConverter.GetBytes((int)param.Attribute);
                    memStream.Write(byteBuf, 0, byteBuf.Length);

                    // The recursive flag follows as an Int32 1 or 0, in the order Read takes it.
                    byteBuf = BitConverter.GetBytes(param.IsRecursive?1:0);
                    memStream.Write(byteBuf, 0, byteBuf.Length);

                    // The path is UTF-16LE with a two-byte null appended, and Read uses that
                    // terminator to find where the next record begins.
                    byteBuf = Encoding.Unicode.GetBytes(param.Path + "\0");
                    memStream.Write(byteBuf, 0, byteBuf.Length);
                }
                byteBuf = memStream.ToArray();

                // Base64 turns the binary body into text for the string return value.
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
                // offset is a running byte position in buf, and each pass consumes one whole
                // record.
                int offset = 0;
                // Because this is a do-while, a positive header length always reads at least one
                // record, so buf must hold a full record or BitConverter throws.
                do
                {
                    ChangeRequestParameter param = new ChangeRequestParameter();
                    // Read takes the attribute first, then a four-byte recursive value, then the
                    // path, as Write sends them.
                    param.Attribute = (AttributeType)BitConverter.ToInt32(buf, offset); offset += 4;
                    int isRecursiveBytes = BitConverter.ToInt32(buf, offset);
                    // Only exactly 1 counts as recursive; any other value reads as false.
                    param.IsRecursive = (isRecursiveBytes == 1 ? true : false); offset += 4;
                    param.Path = DecodePathParameter(buf, offset);

                    // Steps past the path by re-encoding the decoded string, then past its
                    // delimiter, to land on the next record's attribute.
                    offset += Encoding.Unicode.GetByteCount(param.Path) + ProtocolConst.DELIMITER_LEN;

                    // Entries are added to the list already held, so a Read on a non-empty message
                    // appends rather than replaces.
                    this.parameters.Add(param);
                }
                while (offset < buf.Length);
            }
        }

    }

}
