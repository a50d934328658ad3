using System;
using System.Reflection;
using DordetiaCommon;
using Dordetia.Common;
using RensaRex.Properties;

namespace RensaRex
{
    /// <summary>
    /// 処理種別22番送信ファイル受取登録のプロセッサです(本体部・アカウントの GUID は空)。
    /// </summary>
    public class FileReceiveProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                FileReceiveRequestMessage requestMessage = new FileReceiveRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                Log.WriteOperation(Resources.OperationTypeSentFileLinkFileDL, Resources.messResultInfo, "", DateTime.Now);

                new FileReceiveResponseMessage().Write(requestHeader.MemoryName);
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                new FileReceiveResponseMessage().DisposeMemory(requestHeader.MemoryName);
            }
        }
    }
}
