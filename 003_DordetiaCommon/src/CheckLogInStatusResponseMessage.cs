/*
 * Response body carrying one login status. Write puts the status as a line of text into a
 * memory-mapped region named by the request's GUID. Read takes the status from the first byte of
 * the buffer it is given, and only when the header reports a non-zero length.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.IO;

namespace DordetiaCommon
{
    public class CheckLogInStatusResponseMessage : DordetiaMessageResponseBodyBase
    {
        /// <summary>
        /// ログイン状態
        /// </summary>
        public LogInStatus LogInStatus { get; set; }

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
            get { return 1; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CheckLogInStatusResponseMessage()
        {
            // A fresh message reports logged out until the status is set or read.
            this.LogInStatus = LogInStatus.LogOut;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header"></param>
        /// <param name="loginStatus"></param>
        public CheckLogInStatusResponseMessage(DordetiaMessageHeaderBase header, LogInStatus loginStatus) :
                                       base(header)
        {
            this.LogInStatus = loginStatus;
        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を出力する
        /// </summary>
        /// <param name="guid">GUID</param> 
        public override void Write(Guid guid)
        {
            // CreateOrOpen reuses a mapping that already exists under this GUID name; one created
            // here gets a 1000-byte capacity.
            MemoryMappedFile memoryMappedFile = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000);

            using (MemoryMappedViewStream stream = memoryMappedFile.CreateViewStream())
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {
                // The enum's integer value is written as decimal text, and disposing the writer at
                // the end of the using block flushes it into the view.
                streamWriter.WriteLine((Int32)this.LogInStatus);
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
                // The status is the first byte of buf, cast straight to the enum.
                this.LogInStatus = (LogInStatus)buf[0];
            }
        }
    }
}
