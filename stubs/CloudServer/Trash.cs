// スタンドイン: クラウドファイルストレージサービスのごみ箱の代わり。
// フォルダー <DIR>/<objectId>/<キー名のパス> の 1 ファイルが、ごみ箱の 1 オブジェクト。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CloudServer
{
    /// <summary>
    /// ごみ箱: 指定フォルダーの下の番号付きフォルダーを 1 件ずつ読む。
    /// 削除日時 (modifyTime) は番号付きフォルダーの更新日時、内容の更新日時はファイルの更新日時。
    /// </summary>
    public class Trash
    {
        private readonly string dir;

        public Trash(string dir)
        {
            this.dir = dir;
        }

        /// <summary>ごみ箱のフォルダー (未指定なら null)</summary>
        public string Dir
        {
            get { return dir; }
        }

        /// <summary>ごみ箱の全オブジェクト (objectId 順)</summary>
        public List<TrashItem> List()
        {
            List<TrashItem> items = new List<TrashItem>();
            if (dir == null || !Directory.Exists(dir))
            {
                return items;
            }
            foreach (string objectDir in Directory.GetDirectories(dir))
            {
                long objectId;
                string file = Directory.EnumerateFiles(objectDir, "*", SearchOption.AllDirectories).FirstOrDefault();
                if (!long.TryParse(Path.GetFileName(objectDir), out objectId) || file == null)
                {
                    continue;
                }
                items.Add(new TrashItem
                {
                    ObjectId = objectId,
                    KeyName = file.Substring(objectDir.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                    File = file,
                    ModifyTime = Millis(Directory.GetLastWriteTime(objectDir)),
                    ContentsModifyTime = Millis(System.IO.File.GetLastWriteTime(file)),
                    Size = new FileInfo(file).Length,
                });
            }
            return items.OrderBy(i => i.ObjectId).ToList();
        }

        /// <summary>objectId のオブジェクト。なければ null</summary>
        public TrashItem Find(long objectId)
        {
            return List().FirstOrDefault(i => i.ObjectId == objectId);
        }

        /// <summary>日時はミリ秒まで (API の日時表記の精度)</summary>
        private static DateTime Millis(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, time.Kind);
        }
    }

    /// <summary>ごみ箱の 1 オブジェクト</summary>
    public class TrashItem
    {
        public long ObjectId;
        /// <summary>キャビネットからのパス ('/' 区切り)</summary>
        public string KeyName;
        /// <summary>中身のファイル</summary>
        public string File;
        public DateTime ModifyTime;
        public DateTime ContentsModifyTime;
        public long Size;
    }
}
