using System;
using System.IO;
using System.Reflection;
using DordetiaCommon;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// 処理種別19番フォルダステータス取得のプロセッサです(配下の仮想ファイルのサイズと、ファイル・キャビネット・フォルダの数)
    /// </summary>
    public class FolderStatusProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                FolderStatusRequestMessage requestMessage = new FolderStatusRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                var account = DataHelper.GetAccountByGUID(requestMessage.Header.Guid.ToString());
                if (account == null)
                {
                    new FolderStatusResponseMessage().DisposeMemory(requestHeader.MemoryName);
                    return;
                }

                // 選択された各フォルダの配下を合計する(区切り文字を付けて、フォルダ自身と名前が前方一致する別フォルダを除く)
                FolderStatusResponseParameter param = new FolderStatusResponseParameter();
                foreach (var folder in requestMessage.Directories)
                {
                    string path = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    param.VirtualFileSize += DataHelper.GetVirtualFileSizeByFolderPathUpper(account.GUID, path);
                    param.VirtualFileCount += DataHelper.GetVirtualCountByFolderPathUpper(account.GUID, path, DordetiaObjectType.FILE);
                    param.VirtualCabinetCount += DataHelper.GetVirtualCountByFolderPathUpper(account.GUID, path, DordetiaObjectType.CABINET);
                    param.VirtualFolderCount += DataHelper.GetVirtualCountByFolderPathUpper(account.GUID, path, DordetiaObjectType.FOLDER);
                }

                FolderStatusResponseMessage responseMessage = new FolderStatusResponseMessage();
                responseMessage.Parameter = param;
                responseMessage.Write(requestMessage.Header.MemoryName);
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                new FolderStatusResponseMessage().DisposeMemory(requestHeader.MemoryName);
            }
        }
    }
}
