/*
 * Plain data holder for four 64-bit folder-status counters: a total file size and counts of files,
 * cabinets and folders. The response message writes and reads the four values through the
 * properties in size, file, cabinet, folder order.
 */
namespace DordetiaCommon
{
    /// <summary>
    /// フォルダステータス応答パラメータモデル
    /// </summary>
    public class FolderStatusResponseParameter
    {
        /// <summary>
        /// 仮インデックス数（ファイルの総バイト数）
        /// </summary>
        private long virtualFileSize;
        public long VirtualFileSize
        {
            get { return virtualFileSize; }
            set { virtualFileSize = value; }
        }


        /// <summary>
        /// 仮インデックス数（ファイル）
        /// </summary>
        private long virtualFileCount;
        public long VirtualFileCount
        {
            get { return virtualFileCount; }
            set { virtualFileCount = value; }
        }

        /// <summary>
        /// 仮インデックス数（キャビネット）
        /// </summary>
        private long virtualCabinetCount;
        public long VirtualCabinetCount
        {
            get { return virtualCabinetCount; }
            set { virtualCabinetCount = value; }
        }

        /// <summary>
        /// 仮インデックス数（フォルダ）
        /// </summary>
        private long virtualFolderCount;
        public long VirtualFolderCount
        {
            get { return virtualFolderCount; }
            set { virtualFolderCount = value; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FolderStatusResponseParameter()
        {
            // All counters start at zero, so a default instance serializes as four "0" lines.
            this.virtualFileSize = 0;
            this.virtualFileCount = 0;
            this.virtualCabinetCount = 0;
            this.virtualFolderCount = 0;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="virtualFileSize">仮インデックス数（ファイルの総バイト数）</param> 
        /// <param name="virtualFileCount">仮インデックス数（ファイル数）</param> 
        /// <param name="virtualCabinetCount">仮インデックス数（キャビネット数）</param> 
        /// <param name="virtualFolderCount">仮インデックス数（フォルダ数）</param> 
        public FolderStatusResponseParameter(long virtualFileSize,
                                             long virtualFileCount,
                                             long virtualCabinetCount,
                                             long virtualFolderCount)
        {
            // Each argument goes to the field of the same name, so the order of these assignments
            // does not matter. Callers must still pass the arguments in parameter order, as the
            // response message's Read does.
            this.virtualFileSize = virtualFileSize;
            this.virtualFileCount = virtualFileCount;
            this.virtualFolderCount = virtualFolderCount;
            this.virtualCabinetCount = virtualCabinetCount;
        }
    }
}
