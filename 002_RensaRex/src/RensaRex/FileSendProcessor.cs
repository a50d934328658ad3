using System;
using System.IO;
using System.Reflection;
using DordetiaCommon;
using Dordetia.Common;
using RensaRex.Properties;

namespace RensaRex
{
    /// <summary>
    /// 処理種別21番送信ファイル送信登録のプロセッサです。
    /// 要求の GUID は空のため、アカウントはパスを含むキャビネットフォルダから求めます。
    /// </summary>
    public class FileSendProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                FileSendRequestMessage requestMessage = new FileSendRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                foreach (var path in requestMessage.PathList)
                {
                    Account account = null;
                    foreach (var a in Static.Instance.Accounts)
                    {
                        // 区切り文字を付けて比べ、名前が前方一致する別フォルダを除く
                        if ((path + Path.DirectorySeparatorChar).StartsWith(a.Value.DordetiaFolder + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))
                        {
                            account = a.Value;
                        }
                    }
                    if (account == null)
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), "キャビネットフォルダ外のパスです。", null, path);
                        continue;
                    }
                    Log.WriteOperation(Resources.OperationTypeSentFileLink, Resources.messResultInfo, "", account.ID, DateTime.Now, path, "");
                }

                new FileSendResponseMessage().Write(requestHeader.MemoryName);
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                new FileSendResponseMessage().DisposeMemory(requestHeader.MemoryName);
            }
        }
    }
}
