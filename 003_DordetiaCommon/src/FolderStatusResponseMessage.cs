/*
 * Response body carrying one folder-status parameter of four counters. Write puts the counters
 * into a memory-mapped region named by the request GUID as four text lines in a fixed order. Read
 * splits the received buffer into lines and parses them back in that order. DataLength counts the
 * UTF-8 digits of all four values plus four newlines.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// Folder status response carrying four 64-bit counters, one line of decimal text each.
    /// </summary>
    public class FolderStatusResponseMessage : DordetiaMessageResponseBodyBase
    {
        /// <summary>
        /// フォルダステータス応答パラメータ
        /// </summary>
        private FolderStatusResponseParameter parameter;
        /// <summary>
        /// Replaces the held parameter, and DataLength and Write throw if it is null.
        /// </summary>
        public FolderStatusResponseParameter Parameter
        {
            get { return parameter; }
            set { parameter = value; }
        }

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
            get
            {
                // Example: values 1024, 3, 0 and 2 give the digits "1024302", which is 7 bytes,
                // plus four newlines; with a two-character newline the total is 15.
                return System.Text.Encoding.UTF8.GetByteCount(this.parameter.VirtualFileSize.ToString() + this.parameter.VirtualFileCount.ToString()
                    + this.parameter.VirtualCabinetCount.ToString() + this.parameter.VirtualFolderCount.ToString()) + 4 * Environment.NewLine.Length;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FolderStatusResponseMessage()
        {
            // A fresh message holds all-zero counters, so DataLength and Write work before a
            // parameter is set.
            this.parameter = new FolderStatusResponseParameter();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="header"></param>
        /// <param name="parameter"></param>
        public FolderStatusResponseMessage(DordetiaMessageHeaderBase header, FolderStatusResponseParameter parameter) :
                                 base(header)
        {
            this.parameter = parameter;
        }

        /// <summary>
        /// ファイルに該当リクエストに対する応答結果を出力する
        /// </summary>
        /// <param name="guid">GUID</param> 
        public override void Write(Guid guid)
        {
            // CreateOrOpen reuses an existing mapping under the GUID name; a new one gets 1000
            // bytes, which bounds how much text fits.
            MemoryMappedFile memoryMappedFile = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000);
                      
            using (MemoryMappedViewStream stream = memoryMappedFile.CreateViewStream())
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {

                // This order is what Read expects: size, file count, cabinet count, folder count.
                streamWriter.WriteLine(this.parameter.VirtualFileSize);
                streamWriter.WriteLine(this.parameter.VirtualFileCount);
                streamWriter.WriteLine(this.parameter.VirtualCabinetCount);
                streamWriter.WriteLine(this.parameter.VirtualFolderCount);
                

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
                // long.Parse throws on a non-numeric line, and the indexing throws if fewer than
                // four lines came through.
                string[] lines = DecodeLines(buf);
                int offset = 0;

                // With four lines plus the trailing empty one, lines has 5 entries: one pass
                // leaves offset at 4, and 4 < 4 ends the loop.
                do
                {
                    // Each record is four lines of decimal text, as Write puts them out.
                    long virtualFileSize = long.Parse(lines[offset]); offset += 1;
                    long virtualFileCount = long.Parse(lines[offset]); offset += 1;
                    long virtualCabinetCount = long.Parse(lines[offset]); offset += 1;
                    long virtualFolderCount = long.Parse(lines[offset]); offset += 1;

                    FolderStatusResponseParameter param
                        = new FolderStatusResponseParameter(virtualFileSize,
                                                            virtualFileCount,
                                                            virtualCabinetCount,
                                                            virtualFolderCount);
                    // Each pass overwrites parameter, so only the last record read is kept.
                    this.parameter = param;
                }
                // The last newline leaves one empty line after the records.
                while (offset < lines.Length - 1);

            }
        }
    }
}
