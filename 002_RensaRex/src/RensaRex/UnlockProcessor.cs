using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using DordetiaCommon;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// 処理種別11番ロック解除のプロセッサです(LockProcessor の逆)
    /// </summary>
    public class UnlockProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                var message = new UnlockRequestMessage();
                message.Header = this.requestHeader;
                message.Read(this.Data);

                // ロックと同じく、解除はバックグラウンドで行い、応答は先に返す
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        return UnlockAll(message.Parameters, requestHeader.Guid.ToString()).Result;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                        return false;
                    }
                });

                new UnlockResponseMessage().Write(message.Header.MemoryName);
            }
            catch (Exception e)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
                new UnlockResponseMessage().DisposeMemory(requestHeader.MemoryName);
            }
        }

        /// <summary>
        /// ファイルロック解除
        /// </summary>
        static async Task<bool> UnlockAll(List<UnlockRequestParameter> Parameters, string accountGuid)
        {
            foreach (var parameter in Parameters)
            {
                await Unlock(parameter.Path, accountGuid);
            }
            return true;
        }

        /// <summary>
        /// サーバーのロックを解除し、管理DBのロック状態を戻します。
        /// </summary>
        public static async Task<bool> Unlock(string path, string accountGuid)
        {
            Account account = DataHelper.GetAccountByGUID(accountGuid);
            if (account == null)
            {
                return false;
            }

            var fullPath = Path.Combine(account.DordetiaFolder, path);
            var rpath = Utils.MakeRelativePath(account.DordetiaFolder, fullPath);
            var clntobj = DataHelper.GetClntObjectByPathUpper(accountGuid, fullPath);
            if (clntobj == null)
            {
                return false;
            }

            // 解除中(起動時に残っていればロック中に戻る)にしてからサーバーに解除を要求する
            DataHelper.UpdateLock(accountGuid, clntobj.ID, DordetiaLockStatus.UnlockProcessing);
            string errorMessage = await LockProcessor.PutObjectLock(clntobj.Key, account.BucketName, accountGuid, DordetiaLockStatus.Unlocked);

            var flgSuccess = string.IsNullOrEmpty(errorMessage);
            if (!flgSuccess)
            {
                ErrorData.SendError(string.Format(Properties.Resources.errMessUnlock, errorMessage), rpath);
            }
            else
            {
                Log.Write(MethodInfo.GetCurrentMethod(), "編集終了しました。", account, rpath);
            }
            DataHelper.UpdateLock(accountGuid, clntobj.ID, flgSuccess ? DordetiaLockStatus.Unlocked : DordetiaLockStatus.Locked);
            return flgSuccess;
        }
    }
}
