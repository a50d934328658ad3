/*
 * Answers a lock-state query for one path. It reads the request from Data, finds the account by
 * the header GUID, then looks up the client object for the requested path under the account's sync
 * folder. It writes a response whose LockStatus is SelfLocked when that object's LockFlg is
 * nonzero, and NoLocked otherwise. If the account is missing or any step throws, the shared memory
 * named in the request header is released through DisposeMemory and no response is written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DordetiaCommon;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// 処理種別8000番ロック状態取得のプロセッサです
    /// </summary>
    public class CheckLockProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                CheckLockRequestMessage requestMessage = new CheckLockRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                // Kept when no client object matches the path or its LockFlg is 0.
                LockStatus lockStatus = LockStatus.NoLocked;

                var account = DataHelper.GetAccountByGUID(requestMessage.Header.Guid.ToString());
                if (account == null)
                {
                    CheckLockResponseMessage responseMessage1 = new CheckLockResponseMessage();
                    responseMessage1.DisposeMemory(requestHeader.MemoryName);
                    return;
                }

                // The request path is relative to the account folder, so it is joined to that
                // folder before the lookup; for example, folder C:\Sync and path a\b.txt give
                // C:\Sync\a\b.txt.
                var clntobj = DataHelper.GetClntObjectByPathUpper(account.GUID,
                    Path.Combine(account.DordetiaFolder, requestMessage.Path));
                if (clntobj != null && clntobj.LockFlg != 0)
                {
                    lockStatus = LockStatus.SelfLocked;
                }

                var responseMessage = new CheckLockResponseMessage()
                {
                    LockStatus = lockStatus
                };
                responseMessage.Write(requestMessage.Header.MemoryName);
             }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);

                CheckLockResponseMessage responseMessage1 = new CheckLockResponseMessage();
                responseMessage1.DisposeMemory(requestHeader.MemoryName);
            }
        }
    }
}
