/*
 * Dispatches a refresh for each path in the request. A path that matches a client object is queued
 * as a RefreshMessage on Thread4Exp when it is a folder, or as an automatic DownloadMessage on
 * Thread4Download otherwise. A path equal to the account's sync folder, compared
 * case-insensitively, is refreshed as a folder even without a client object. Any other path only
 * removes a leftover temporary file. After the loop a response is written, which only confirms
 * that the work was queued. A missing account or an exception releases the memory instead.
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
    /// 処理種別1012番更新のプロセッサです
    /// </summary>
    public class RefreshProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                RefreshRequestMessage requestMessage = new RefreshRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                ResponseMessageHeader responseHeader = new ResponseMessageHeader();
                responseHeader.Version = 100;
                responseHeader.ProcessCode = ProcessCode.Refresh;
                responseHeader.Guid = requestHeader.Guid;

                var account = DataHelper.GetAccountByGUID(requestMessage.Header.Guid.ToString()); ;
                if (account == null)
                {
                    RefreshResponseMessage responseMessage = new RefreshResponseMessage();
                    responseMessage.DisposeMemory(requestHeader.MemoryName);
                    return;
                }

                // An empty PathList queues nothing, yet a response is still written.
                foreach (var dlObj in requestMessage.PathList)
                {
                    var target = DataHelper.GetClntObjectByPathUpper(account.GUID, dlObj);
                    if (target != null)
                    {
                        // FolderFlg 1 marks a folder; every other value, including 0, is handled
                        // as a file download.
                        if (target.FolderFlg == 1)
                        {
                            var rsMessage = new RefreshMessage();
                            rsMessage.Path = dlObj;
                            rsMessage.Guid = account.GUID;
                            rsMessage.Date = DateTime.Now;
                            // Both sync flags are passed through unchanged from the request.
                            rsMessage.IsFullSync = requestMessage.IsFullSync;
                            rsMessage.IsSyncAll = requestMessage.IsSyncAll;
                            Static.Instance.Thread4Exp.Add(rsMessage);
                        }
                        else
                        {
                            var dlMessage = new DownloadMessage();
                            dlMessage.Path = dlObj;
                            // Each file gets its own temporary path, built from that file's path.
                            dlMessage.TemporaryPath = Utils.CreateDownloadTemporaryPath(dlObj);
                            dlMessage.Guid = account.GUID;
                            dlMessage.Date = DateTime.Now;
                            dlMessage.DownloadType = DownloadType.AUTO;
                            Static.Instance.Thread4Download.Add(dlMessage);
                        }
                    }
                    else if (account.DordetiaFolder.ToLower().Equals(dlObj.ToLower()))
                    {
                        var rsMessage = new RefreshMessage();
                        rsMessage.Path = dlObj;
                        rsMessage.Guid = account.GUID;
                        rsMessage.Date = DateTime.Now;
                        rsMessage.IsFullSync = requestMessage.IsFullSync;
                        rsMessage.IsSyncAll = requestMessage.IsSyncAll;
                        Static.Instance.Thread4Exp.Add(rsMessage);
                    }
                    else
                    {
						// A path that fits neither case queues nothing. The fixed DordetiaSync
						// temporary file in the temp folder is deleted if it is present.
						string tmpPath = Path.Combine(Path.GetTempPath(), "DordetiaSync.__dordetia__");
                        if (File.Exists(tmpPath))
                        {
                            File.Delete(tmpPath);    
                        }                        
                    }
                }

                // Written after every path has been queued or skipped; an exception partway
                // through skips this and releases the memory, leaving the earlier paths already
                // queued.
                RefreshResponseMessage responseMessage1 = new RefreshResponseMessage();
                responseMessage1.Write(requestMessage.Header.MemoryName);

            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);

                RefreshResponseMessage responseMessage = new RefreshResponseMessage();
                responseMessage.DisposeMemory(requestHeader.MemoryName);
            }
        }
    }
}
