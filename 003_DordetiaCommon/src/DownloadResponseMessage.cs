using System;
using System.IO.MemoryMappedFiles;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// Download response carrying the size in bytes as one line of decimal text.
    /// </summary>
    public class DownloadResponseMessage : DordetiaMessageResponseBodyBase
    {
        /// <summary>
        /// サイズ(Byte)
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// パラメータ数
        /// </summary>
        public override int DataNum
        {
            get { return 1; }
        }

        /// <summary>
        /// データ長
        /// </summary>
        public override int DataLength
        {
            get { return System.Text.Encoding.UTF8.GetByteCount(this.Size.ToString()) + Environment.NewLine.Length; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DownloadResponseMessage()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header"></param>
        public DownloadResponseMessage(DordetiaMessageHeaderBase header) :
                              base(header)
        {
        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を出力する
        /// </summary>
        /// <param name="guid">GUID</param> 
        public override void Write(Guid guid)
        {
            // The mapping is named after the request GUID and capped at 1000 bytes.
            MemoryMappedFile memoryMappedFile = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000);
                      
            using (MemoryMappedViewStream stream = memoryMappedFile.CreateViewStream())
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {
                // Size is written as decimal text, which Read parses back.
                streamWriter.WriteLine(this.Size);
            }

        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を読み込む
        /// </summary>
        /// <param name="buf">読み込んだファイル内容</param>
        public override void Read(byte[] buf)
        {
            if (this.header.DataLength > 0)
            {
                // The size is the first UTF-8 line that Write puts out.
                this.Size = long.Parse(DecodeLines(buf)[0]);
            }
        }
    }
}
