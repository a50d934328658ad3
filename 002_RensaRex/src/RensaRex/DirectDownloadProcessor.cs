/*
 * Turns a download request into a DirectDownloadMessage and queues it on Thread4DirectDownload. No
 * response is written here; instead, the request's MemoryName is carried onward inside the
 * message. The lock flag comes from the request, but when the file is opened for execution and
 * Config.AutoLockMode is 1, the lock is forced on if the server object for the path is writable.
 * If that object is not writable, a log entry is written and the request's own choice is kept. A
 * missing account or an exception releases the shared memory instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DordetiaCommon;
using Dordetia.Common;
using Dordetia.DB;
using RensaRex.Properties;

namespace RensaRex
{
    /// <summary>
    /// 処理種別1000番ファイルダウンロードのプロセッサです
    /// </summary>
    public class DirectDownloadProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                DirectDownloadRequestMessage requestMessage = new DirectDownloadRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                var account = DataHelper.GetAccountByGUID(requestMessage.Header.Guid.ToString()); ;
                if (account == null)
                {
                    DirectDownloadResponseMessage responseMessage = new DirectDownloadResponseMessage();
                    responseMessage.DisposeMemory(requestHeader.MemoryName);
                    return;
                }

                DirectDownloadResponseMessage responseMessage1 = new DirectDownloadResponseMessage();
                ResponseMessageHeader responseHeader = new ResponseMessageHeader();
                responseHeader.Version = 100;
                responseHeader.ProcessCode = ProcessCode.Download;
                responseHeader.Guid = requestHeader.Guid;
                DirectDownloadMessage ddMessage = new DirectDownloadMessage();
                ddMessage.Path = requestMessage.DownloadPath;
                ddMessage.IsExecute = requestMessage.IsExecute;
                ddMessage.LockRequired = requestMessage.LockOperation;

                // Auto-locking applies only to execute requests; a plain download keeps
                // LockOperation exactly as sent.
                if (ddMessage.IsExecute && Config.AutoLockMode == 1)
                {
                    // CanWrite 1 means writable, and only then is a lock requested on the user's
                    // behalf.
                    if (DataHelper.GetSvrObjectByPathUpper(account.GUID, ddMessage.Path).CanWrite == 1)
                    {
                        ddMessage.LockRequired = true;
					}
                    else
                    {
                        Log.Write(MethodBase.GetCurrentMethod(), Resources.errMessLockAutoWithoutWrite, account, ddMessage.Path);
                    }
                } 

                // The temporary file sits in the system temp folder and is named after the file
                // name without its extension, plus .__dordetia__. For example, C:\work\report.xlsx
                // becomes <temp>\report.__dordetia__.
                ddMessage.TemporaryPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(requestMessage.DownloadPath) + ".__dordetia__");
                ddMessage.Guid = account.GUID;
                ddMessage.Date = DateTime.Now;
                // On success Process neither writes to nor releases this shared memory; the name
                // travels with the queued message instead.
                ddMessage.MemoryName = requestMessage.Header.MemoryName;

                Static.Instance.Thread4DirectDownload.Add(ddMessage);
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                DirectDownloadResponseMessage responseMessage = new DirectDownloadResponseMessage();
                responseMessage.DisposeMemory(requestHeader.MemoryName);
            }
        }
    }
}
