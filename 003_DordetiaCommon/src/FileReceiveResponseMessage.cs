using System;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
    /// <summary>
    /// Response to a file receive with no body. Write and Read do nothing.
    /// </summary>
    public class FileReceiveResponseMessage : DordetiaMessageResponseBodyBase
    {
        /// <summary>
        /// パラメータ数
        /// </summary>
        public override int DataNum
        {
            get { return 0; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public override int DataLength
        {
            get { return 0; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FileReceiveResponseMessage()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header"></param>
        public FileReceiveResponseMessage(DordetiaMessageHeaderBase header) :
                              base(header)
        {
        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を出力する
        /// </summary>
        /// <param name="guid">GUID</param> 
        public override void Write(Guid guid)
        {
            // 本メッセージは保持データを持たないため、何もしない。
        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を読み込む
        /// </summary>
        /// <param name="buf">読み込んだファイル内容</param>
        public override void Read(byte[] buf)
        {
        }
    }
}
