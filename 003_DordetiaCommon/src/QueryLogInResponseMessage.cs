using System;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
    /// <summary>
    /// Response to a login query with no body. Write writes nothing into shared memory.
    /// </summary>
    public class QueryLogInResponseMessage : DordetiaMessageResponseBodyBase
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
        public QueryLogInResponseMessage()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header"></param>
        public QueryLogInResponseMessage(DordetiaMessageHeaderBase header) :
                              base(header)
        {
        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を出力する
        /// </summary>
        /// <param name="guid">GUID</param> 
        public override void Write(Guid guid)
        {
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
