/*
 * Records a folder change and works out when its notification is due, along with the last write
 * time of the folder's dococabi.ini as read at construction.
 */
using System;
using System.IO;

namespace Dordetia.Common
{
    public class NotificationInfo
    {
        /// <summary>通知を行うフォルダ</summary>
        public string FolderPath;
        /// <summary>変更を加えて発生した通知依頼時刻</summary>
        public DateTime WhenChanged;
        /// <summary>変更時刻に対して通知すべき予定時刻</summary>
        public DateTime WhenToNotify;
        /// <summary>通知を送るフォルダーに存在する隠ファイル「dococabi.ini」のファイル情報</summary>
        public DateTime DirectoryModificationDate;

        /// <param name="folderPath">通知を行うフォルダ</param>
        /// <param name="when">変更を加えて発生した通知依頼時刻</param>
        public NotificationInfo(string folderPath, DateTime when)
        {
            this.FolderPath = folderPath;
            this.WhenChanged = when;
            this.DirectoryModificationDate = System.IO.File.GetLastWriteTime(DordetiaIniPath);

            // The due time is two seconds later, rounded up to the next whole second: a change at
            // 10:00:00.300 gives 10:00:03.000, and one at exactly 10:00:00.000 also gives
            // 10:00:03.000.
            DateTime after2seconds = WhenChanged.AddMilliseconds(2000);
            int ms = 1000 - after2seconds.Millisecond;
            WhenToNotify = after2seconds.AddMilliseconds(ms);
        }

        public string DordetiaIniPath
        {
            get
            {
                return Path.Combine(FolderPath, "dococabi.ini");
            }
        }
    }
}
