/*
 * Records a copy reported by the caller and queues it for upload. After reading the request and
 * finding the account, it checks that the source still exists as a file or as a folder. Only then
 * does it build a CopyMessage, store it in the shared Copies table under the destination path
 * relative to the account folder, and hand it to Thread4FEMng for upload. A response is written
 * whether or not the source existed. Only a missing account or an exception releases the shared
 * memory without a response.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DordetiaCommon;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// 処理種別2000番複写のプロセッサです
    /// </summary>
    public class CopyProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                CopyRequestMessage requestMessage = new CopyRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                var account = DataHelper.GetAccountByGUID(requestHeader.Guid.ToString());
                if (account == null)
                {
                    CopyResponseMessage responseMessage = new CopyResponseMessage();
                    responseMessage.DisposeMemory(requestHeader.MemoryName);
                    return;
                }

                string sourcePath = requestMessage.SourcePath;
                string distinationPath = requestMessage.DistinationPath;
                Thread.Sleep(100);
                if (File.Exists(sourcePath) || Directory.Exists(sourcePath))
                {
                    CopyMessage message = new CopyMessage
                    {
                        SourcePath = sourcePath,
                        DistinationPath = distinationPath,
                        Guid = requestHeader.Guid.ToString()
                    };

                    // The object type is taken from the destination, not the source. A destination
                    // that is already a folder marks the copy as FOLDER; anything else, including
                    // a destination that does not exist yet, is marked FILE.
                    if (Directory.Exists(distinationPath))
                    {
                        message.ObjectType = ObjectType.FOLDER;
                    }
                    else
                    {
                        message.ObjectType = ObjectType.FILE;
                    }

                    message.Date = DateTime.Now;

                    // Removing the key first means a second copy to the same relative destination
                    // replaces the earlier entry rather than adding another one.
                    Static.Instance.Copies.Remove(Utils.MakeRelativePath(account.DordetiaFolder, distinationPath));
                    Static.Instance.Copies.Add(Utils.MakeRelativePath(account.DordetiaFolder, distinationPath), message);

                    // Queued only after the table entry exists, so the entry is already in Copies
                    // when the upload work receives the message.
                    Thread4FEMng.Enque4Upload(message);
                }

                CopyResponseMessage responseMessage1 = new CopyResponseMessage();
                responseMessage1.Write(requestMessage.Header.MemoryName);
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);

                CopyResponseMessage responseMessage = new CopyResponseMessage();
                responseMessage.DisposeMemory(requestHeader.MemoryName);
            }
        }
    }

}
