using System;
using System.IO.MemoryMappedFiles;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// Folder status response carrying four 64-bit counters and a delimiter, so DataLength is 32 +
    /// DELIMITER_LEN.
    /// </summary>
    public class FolderStatusResponseMessage : DordetiaMessageResponseBodyBase
    {
        /// <summary>
        /// フォルダステータス応答パラメータ
        /// </summary>
        private FolderStatusResponseParameter parameter;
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
            get { return 32 + ProtocolConst.DELIMITER_LEN; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FolderStatusResponseMessage()
        {
            // The parameter starts with all counters at zero, so Write never meets a null
            // parameter.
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
            // The mapping is named after the request GUID and capped at 1000 bytes.
            MemoryMappedFile memoryMappedFile = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000);
                      
            using (MemoryMappedViewStream stream = memoryMappedFile.CreateViewStream())
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {

                // The order is size, files, cabinets, folders. Read takes them in the same order.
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
                int offset = 0;

                do
                {
                    // Each record is four Int64 values, 32 bytes, followed by a delimiter.
                    long virtualFileSize = BitConverter.ToInt64(buf, offset); offset += 8;
                    long virtualFileCount = BitConverter.ToInt64(buf, offset); offset += 8;
                    long virtualCabinetCount = BitConverter.ToInt64(buf, offset); offset += 8;
                    long virtualFolderCount = BitConverter.ToInt64(buf, offset); offset += 8;

                    FolderStatusResponseParameter param
                        = new FolderStatusResponseParameter(virtualFileSize,
                                                            virtualFileCount,
                                                            virtualCabinetCount,
                                                            virtualFolderCount);
                    // When there are several records, only the last one is kept.
                    this.parameter = param;

                    // Moves past the delimiter after the four counters. A shorter buffer throws on
                    // ToInt64.
                    offset += ProtocolConst.DELIMITER_LEN;
                }
                while (offset < buf.Length);

            }
        }
    }
}
