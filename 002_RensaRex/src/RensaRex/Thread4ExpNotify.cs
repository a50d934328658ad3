/*
 * Sleeps until the notification time, then deletes and recreates the given ini file as an empty
 * hidden system file, stamps its last write time with that time, and passes the folder path to
 * FormUtils.SHChangeNotify.
 */
using System;
using System.IO;
using Dordetia.Common;
using System.Threading;
using System.Threading.Tasks;

namespace RensaRex
{
    public class Thread4ExpNotify : WorkerThread
    {
        protected override async Task ExecuteMain(object job)
        {
            NotificationInfo info = (NotificationInfo)job;
            var timeOfWaitUntilWriteingDordetiaFile = info.WhenToNotify - DateTime.Now;// 指定した日時（一瞬前かもだけど）までスリープ
            // A notification time already past gives a negative span, so the sleep is skipped and
            // the work runs at once.
            if (timeOfWaitUntilWriteingDordetiaFile.TotalMilliseconds > 0)
            {
                Thread.Sleep(timeOfWaitUntilWriteingDordetiaFile);
            }
            string dordetiaIniPath = info.DordetiaIniPath;

            try
            {
                // 削除&再作成して作成日時を取り消す
                File.Delete(dordetiaIniPath);
                using (FileStream fs = new FileStream(dordetiaIniPath, FileMode.Create)) { };
                File.SetAttributes(dordetiaIniPath, FileAttributes.Hidden | FileAttributes.System);

            }
            catch
            {
                // 残っているdocab.iniを削除中にユーザが参照した場合、エラー。発生しうるエラーはアクセス拒否しか思いつかない。
            }

            // 最終書き込みアクセス日時を指定した値に書き換える。
            try
            {
                // Runs even when recreation failed, so a file that survived the delete can still
                // get the stamp.
                File.SetLastWriteTime(dordetiaIniPath, info.WhenToNotify);
            }catch(Exception)
            {
            }

            FormUtils.SHChangeNotify(info.FolderPath);
        }
    }
}
