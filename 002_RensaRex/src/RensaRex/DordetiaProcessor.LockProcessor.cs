/*
 * Handles a lock request. Process decodes the request message and, when auto-lock is on, starts a
 * background task that locks each requested path. It then answers through the shared memory named
 * in the header, or frees that memory if decoding fails. Each path is resolved against the
 * account's folder and checked for a pending upload or a recent local edit. It is then sent to the
 * server through PutObjectLock, whose error text decides whether the local lock status becomes
 * Locked or Unlocked. The waits here use Thread.Sleep, so they block the thread running the task.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using System.Reflection;

using DordetiaCommon;
using Dordetia.Common;
using Dordetia.DB;
using DordetiaCommon.R10;
using System.Linq;
using System.IO;

namespace RensaRex
{
    public class LockProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// Number of waits Lock allows while a file is still uploading; with 1, a file still busy
        /// after the first wait is given up.
        /// </summary>
        private static int retryLimit = 1;
        /// <summary>
        /// Seconds slept between upload checks in Lock; multiplied by 1000 for Thread.Sleep.
        /// </summary>
        private static int waitInterval = 60;
        public override void Process()
        {
            try
            {
                var message = new LockRequestMessage();
                message.Header = this.requestHeader;
                message.Read(this.Data);
                // Locking runs only when AutoLockMode is 1; otherwise the request is read and
                // acknowledged with no lock taken.
                if (Dordetia.Common.Config.AutoLockMode == 1)
                {
                    // The task is not awaited, so the response below is written before any path is
                    // locked.
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            return LockAll(message.Parameters, requestHeader.Guid.ToString());
                        }
                        catch(Exception ex)
                        {
                            Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                            return null;
                        }

                    });
                }

                var response = new LockResponseMessage();
                // The reply goes to the memory block named in the request header whether or not
                // locking was started.
                response.Write(message.Header.MemoryName);
            }
            catch (Exception e)
            {
                Dordetia.Common.Log.WriteException(MethodBase.GetCurrentMethod(), e);

                // エラーならば、リソースを開放す
                var response = new LockResponseMessage();
                // When reading fails, the shared memory named by the request is released instead
                // of answered.
                response.DisposeMemory(requestHeader.MemoryName);
            }
        }
        /// <summary>
        /// ファイルロック
        /// </summary>
        static async Task<bool> LockAll(List<LockRequestParameter> Parameters, string accountGuid)
        {
            // Paths are locked one after another; each LockInner result is ignored, so LockAll
            // returns true even if every lock fails.
            foreach (var parameter in Parameters)
            {
                await LockInner(parameter.Path, accountGuid);
            }
            return true;
        }
        public static async Task<bool> LockInner(string rpath, string accountGuid)
        {
            Account account = DataHelper.GetAccountByGUID(accountGuid);
            if (account == null)
            {
                return false;
            }
            
            // rpath is relative to the account's folder, e.g. folder C:\D and rpath a\b.txt give
            // C:\D\a\b.txt.
            var fullPath = Path.Combine(account.DordetiaFolder, rpath);
            return await Lock(fullPath, accountGuid);
        }
        public static async Task<bool> Lock(string fullPath, string accountGuid)
        {
            Account account = DataHelper.GetAccountByGUID(accountGuid);
            if (account == null)
            {
                return false;
            }
            

            // The relative path is used only for the error report and log entry below.
            var rpath = Utils.MakeRelativePath(account.DordetiaFolder, fullPath);

            // A path with no client object record cannot be locked and yields false before any
            // server call.
            var clntobj = DataHelper.GetClntObjectByPathUpper(accountGuid, fullPath);
            if (clntobj == null)
            {
                return false;
            }
            
            // ファイルがアップロード中なら待機して再確認
            if (nowUploading(fullPath, rpath, accountGuid))
            {
                // Trace with retryLimit 1 and waitInterval 60: i is 1, the thread sleeps 60 s, and
                // if the file is still busy, 1 < 1 fails, so the loop ends at the first recheck.
                for (int i = 1; ; i++)
                {
                    Thread.Sleep(waitInterval * 1000);
                    if (nowUploading(fullPath, rpath, accountGuid))
                    {
                        if (i < retryLimit)
                        {
                            continue;
                        }
                        else
                        {
                            // On giving up, the local record is set to Locked and false is
                            // returned without contacting the server.
                            DataHelper.UpdateLock(accountGuid, clntobj.ID, DordetiaLockStatus.Locked);
                            return false;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            // ロック処理
            string errorMessage = await PutObjectLock(clntobj.Key, account.BucketName, accountGuid);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                ErrorData.SendError(errorMessage, rpath);
            }
            else
            {
                Log.Write(MethodInfo.GetCurrentMethod(), "編集開始しました。", account, rpath);
            }
            var flgSuccess = string.IsNullOrEmpty(errorMessage);
            
            // The local state is Locked only when the server lock succeeded; any error leaves it
            // Unlocked.
            DataHelper.UpdateLock(accountGuid, clntobj.ID,(flgSuccess ? DordetiaLockStatus.Locked : DordetiaLockStatus.Unlocked));
            return flgSuccess;
        }




        /// <summary>
        /// ファイルアップロード中か確認
        /// </summary>
        static bool nowUploading(string fullPath, string rpath, string accountGuid)
        {
            var clntobj = DataHelper.GetClntObjectByPathUpper(accountGuid, fullPath);
            // No client record means there is nothing to wait for.
            if (clntobj == null)
            {
                return false;
            }

            var jobdatas = DataHelper.GetJobDataByObjectID(accountGuid, clntobj.ID);
            if (jobdatas.Count >= 0)
            {
                // Any job for this object whose direction is Upload counts as an upload in
                // progress.
                foreach (var jobdata in jobdatas)
                {
                    if (jobdata.Value.Direction == (int)JobDirection.Upload)
                    {
                        // アップロード中
                        return true;
                    }
                }
            }

            // A file missing locally is treated as not busy.
            if (File.Exists(fullPath))
            {
                try
                {
                    // The content hash is turned into an etag and compared with the server copy; a
                    // match means the local file has no unsent changes and is not busy.
                    var etag = Utils.CreateEtag(Utils.CreateFileHash(fullPath));
                    var svrobj = DataHelper.GetSvrObjectByID(accountGuid, clntobj.ID);
                    if (etag != svrobj.Etag)
                    {
                        var fileinfo = new FileInfo(fullPath);
                        // Changed content counts as busy if written or created within the last 3
                        // minutes, e.g. a file last written at 10:00 is busy until 10:03.
                        if (fileinfo.LastWriteTime.AddMinutes(3) >= DateTime.Now || fileinfo.CreationTime.AddMinutes(3) >= DateTime.Now)
                        {
                            // 更新停止が3分未満
                            return true;
                        }
                        else
                        {
                            // Older changes still count as busy when the client record's ProcFlg
                            // is OTHER.
                            if (clntobj.ProcFlg == (int)FlgType.OTHER)
                            {
                                // 編集中ファイル
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure here, such as the file being held open, is logged and treated as
                    // busy.
                    Log.Write(MethodInfo.GetCurrentMethod(), "ファイル情報取得失敗:" + e.Message, null, fullPath);
                    // ファイルが一時的に開けないものも編集中と判定する
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ロック状態へふりかえ
        /// </summary>
        internal static async Task<string> PutObjectLock(string key, string accountBucketName, string accountGuid, DordetiaLockStatus lockStatus = DordetiaLockStatus.Locked)
        {
            // Limits the certificate retry below to one attempt.
            bool retry_flag = false;
            string Message = string.Empty;

            for (; ; )
            {
                try
                {
                    var account = DataHelper.GetAccountByGUID(accountGuid);
                    // lockStatus defaults to Locked, so the same request carries another status
                    // only when a caller passes one.
                    PutObjectLockRequest request = new PutObjectLockRequest(account.IsOtgCollaborate, accountBucketName, key, accountGuid,lockStatus);
                    await request.OnExecuteAsync();
                    if (request.ExceptionConnected != null)
                    {
                        // A connection error stored on the request is rethrown so the catch blocks
                        // below classify it.
                        throw request.ExceptionConnected;
                    }
                    var response = (PutObjectLockResponse)request.GetResponse();
                    try
                    {
                        // Errors from closing the response are ignored; the lock request has
                        // already gone through.
                        response.Close();
                    }
                    catch
                    {
                    }
                    Message = string.Empty;
                    break;
                }
                catch (WebException e)
                {
                    // A certificate error is retried once, and only if the account has both a
                    // certificate file and password; the finally sleep still runs before the
                    // retry.
                    if (e.Message.Contains("証明書"))
                    {
                        if (!retry_flag)
                        {
                            var account = DataHelper.GetAccountByGUID(accountGuid);
                            if (account != null && !String.IsNullOrEmpty(account.CertificationPassword) && !String.IsNullOrEmpty(account.CertificationFile))
                            {
                                retry_flag = true;
                                continue;
                            }
                        }
                    }
                    var response = (HttpWebResponse)e.Response;
                    // A network error ends the loop with the resource message for network
                    // failures.
                    if (e.CheckErrorTypeAndRetry() == WebExceptionType.NetworkError)
                    {
                        Message = Properties.Resources.errMessNetworkError;
                        break;
                    }
                    else
                    {
                        // A 404 from the server yields an empty message, which callers treat as
                        // success.
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            Message = string.Empty;
                            break;
                        }
                        Message = e.GetMessageFromWebException();
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Any other exception ends the loop with its message as the error.
                    Message = e.GetMessageFromWebException();
                    break;
                }
                finally
                {
                    // Runs after every attempt, success included, pausing for Config.WaitAfterRest
                    // milliseconds or 100, whichever is larger.
                    Thread.Sleep(Math.Max(Config.WaitAfterRest, 100));
                }
            }
            return Message;
        }
    }
}
