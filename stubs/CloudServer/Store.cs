// スタンドイン: クラウドファイルストレージサービスの保存領域 (オブジェクト、版、操作ログ) の代わり。
// <DIR>/<バケット>/<キー> がオブジェクト (フォルダーはディレクトリ、バケット直下のディレクトリはキャビネット)、
// <DIR>/meta.json がオブジェクトごとの情報、<DIR>/log.tsv が操作ログ、<DIR>/.versions/<ID>/<版> が上書き前の版。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace CloudServer
{
    /// <summary>
    /// 保存領域。ファイルを直に置いても (テストの下準備) オブジェクトになる。API とテストが呼ぶ操作はどれもログに残る。
    /// </summary>
    public class Store
    {
        /// <summary>保存フォルダー</summary>
        public string Dir { get; }

        /// <summary>削除したファイルの行き先 (Trash と同じ形 &lt;DIR&gt;/&lt;objectId&gt;/&lt;キー&gt;)。null なら消すだけ</summary>
        public string TrashDir { get; set; }

        private readonly object sync = new object();
        private readonly MetaFile metaFile;
        private readonly Dictionary<string, ObjectMeta> meta;
        private readonly List<LogEntry> log = new List<LogEntry>();
        private bool dirty;

        public Store(string dir)
        {
            Dir = dir;
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "meta.json");
            metaFile = File.Exists(file) ? JsonConvert.DeserializeObject<MetaFile>(File.ReadAllText(file)) : new MetaFile();
            meta = metaFile.Objects;
            string logFile = Path.Combine(dir, "log.tsv");
            if (File.Exists(logFile))
            {
                log.AddRange(File.ReadAllLines(logFile).Where(l => l.Length > 0).Select(LogEntry.Parse));
            }
        }

        /// <summary>バケットがあるか (フォルダーがあるか)</summary>
        public bool BucketExists(string bucket)
        {
            return ValidBucket(bucket) && Directory.Exists(Path.Combine(Dir, bucket));
        }

        /// <summary>バケットを作る (あれば何もしない)</summary>
        public void CreateBucket(string bucket)
        {
            Directory.CreateDirectory(Path.Combine(Dir, bucket));
        }

        /// <summary>バケットの作成日時 (UTC)</summary>
        public DateTime BucketCreated(string bucket)
        {
            return Directory.GetCreationTimeUtc(Path.Combine(Dir, bucket));
        }

        /// <summary>キーのオブジェクト (フォルダーのキーは '/' で終わる)。なければ null</summary>
        public StoreObject Find(string bucket, string key)
        {
            lock (sync)
            {
                StoreObject obj = Get(bucket, key);
                if (dirty)
                {
                    SaveMeta();
                }
                return obj;
            }
        }

        /// <summary>prefix で始まるオブジェクト全部 (prefix のオブジェクト自身を除く、キーの序数順)</summary>
        public List<StoreObject> List(string bucket, string prefix)
        {
            lock (sync)
            {
                string top = Local(bucket, prefix.Substring(0, prefix.LastIndexOf('/') + 1));
                List<StoreObject> list = new List<StoreObject>();
                if (Directory.Exists(top))
                {
                    foreach (string path in Directory.EnumerateFileSystemEntries(top, "*", SearchOption.AllDirectories))
                    {
                        string key = path.Substring(Path.Combine(Dir, bucket).Length + 1).Replace(Path.DirectorySeparatorChar, '/')
                            + (Directory.Exists(path) ? "/" : "");
                        if (key.StartsWith(prefix, StringComparison.Ordinal) && key != prefix)
                        {
                            list.Add(Get(bucket, key));
                        }
                    }
                }
                if (dirty)
                {
                    SaveMeta();
                }
                return list.OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>バケットの操作ログ (古い順)</summary>
        public List<LogEntry> Log(string bucket)
        {
            lock (sync)
            {
                return log.Where(l => l.Bucket == bucket).ToList();
            }
        }

        /// <summary>内容を置く (テストの下準備用。API の PUT と同じ処理とログ)</summary>
        public StoreObject Put(string bucket, string key, byte[] content, string account, DateTime? contentModified = null)
        {
            string temp = TempFile();
            File.WriteAllBytes(temp, content);
            return PutFile(bucket, key, temp, contentModified ?? DateTime.UtcNow, account, null, false);
        }

        /// <summary>
        /// ファイル temp (この中に作った一時ファイル、移して使う) をキーに置く。ifMatch はいまの ETag、ifNoneMatch は新規だけの条件。
        /// </summary>
        public StoreObject PutFile(string bucket, string key, string temp, DateTime contentModified, string account, string ifMatch, bool ifNoneMatch)
        {
            lock (sync)
            {
                try
                {
                    StoreObject existing = Write(bucket, key, account, ifMatch, ifNoneMatch, 412, "PreconditionFailed");
                    File.Copy(temp, Local(bucket, key), true);
                    return Written(bucket, key, existing, contentModified, account);
                }
                finally
                {
                    File.Delete(temp);
                }
            }
        }

        /// <summary>同じバケットのファイル srcKey をキー destKey に写す (srcIfMatch はコピー元の ETag)</summary>
        public StoreObject Copy(string bucket, string srcKey, string destKey, string account, string srcIfMatch, string ifMatch, bool ifNoneMatch)
        {
            lock (sync)
            {
                StoreObject src = Get(bucket, srcKey);
                if (src == null || src.Type != "FILE")
                {
                    throw new StoreError(404, "NoSuchKey", "コピー元がありません。");
                }
                if (srcIfMatch != null && srcIfMatch != src.ETag)
                {
                    throw new StoreError(412, "PreconditionFailed", "コピー元が更新されています。");
                }
                // 新規だけの条件に既存で当たったときは 409 ObjectAlreadyExists (CopyFileProcess の読み方)
                StoreObject existing = Write(bucket, destKey, account, ifMatch, ifNoneMatch, 409, "ObjectAlreadyExists");
                File.Copy(src.File, Local(bucket, destKey), true);
                return Written(bucket, destKey, existing, src.ContentModified, account);
            }
        }

        /// <summary>フォルダー (バケット直下ならキャビネット) を作る。key は '/' で終わる</summary>
        public StoreObject CreateFolder(string bucket, string key, string account)
        {
            lock (sync)
            {
                CheckParent(bucket, key);
                if (Get(bucket, key) != null || Get(bucket, key.TrimEnd('/')) != null)
                {
                    throw new StoreError(409, "ObjectAlreadyExists", "同じ名前のオブジェクトがあります。");
                }
                Directory.CreateDirectory(Local(bucket, key));
                ObjectMeta m = Meta(bucket, key);
                m.Creator = m.Modifier = account;
                StoreObject obj = Get(bucket, key);
                AddLog(bucket, "CREATE", obj, null);
                SaveMeta();
                return obj;
            }
        }

        /// <summary>名前の変更・移動 (フォルダーは配下ごと)。ログは親が同じなら RENAME、違えば MOVE</summary>
        public void Rename(string bucket, string srcKey, string destKey, string account)
        {
            lock (sync)
            {
                StoreObject src = Get(bucket, srcKey);
                if (src == null)
                {
                    throw new StoreError(404, "NoSuchKey", "移動元がありません。");
                }
                if (destKey.EndsWith("/") != srcKey.EndsWith("/"))
                {
                    throw new StoreError(400, "InvalidURI", "移動先の種類が移動元と違います。");
                }
                if (srcKey.EndsWith("/") && destKey.StartsWith(srcKey, StringComparison.Ordinal))
                {
                    throw new StoreError(409, "DestinationIsSubfolder", "移動先が移動元の配下です。");
                }
                if (Get(bucket, destKey) != null || Get(bucket, destKey.EndsWith("/") ? destKey.TrimEnd('/') : destKey + "/") != null)
                {
                    throw new StoreError(409, "ObjectAlreadyExists", "移動先に同じ名前のオブジェクトがあります。");
                }
                CheckParent(bucket, destKey);
                List<StoreObject> moved = Tree(bucket, src);
                CheckLocks(moved, account);
                if (src.Type == "FILE")
                {
                    File.Move(src.File, Local(bucket, destKey));
                }
                else
                {
                    Directory.Move(src.File, Local(bucket, destKey));
                }
                string operation = Parent(srcKey) == Parent(destKey) ? "RENAME" : "MOVE";
                foreach (StoreObject obj in moved)
                {
                    string newKey = destKey + obj.Key.Substring(srcKey.Length);
                    ObjectMeta m = obj.Meta;
                    meta.Remove(bucket + "/" + obj.Key);
                    meta[bucket + "/" + newKey] = m;
                    if (obj.Key == srcKey)
                    {
                        m.Modifier = account;
                        m.Modified = DateTime.UtcNow;
                    }
                    AddLog(bucket, operation, Get(bucket, newKey), obj.Key);
                }
                SaveMeta();
            }
        }

        /// <summary>削除 (フォルダーは配下ごと)。ファイルはごみ箱へ。ifMatch はファイルのいまの ETag</summary>
        public void Delete(string bucket, string key, string account, string ifMatch)
        {
            lock (sync)
            {
                StoreObject target = Get(bucket, key);
                if (target == null)
                {
                    throw new StoreError(404, "NoSuchKey", "オブジェクトがありません。");
                }
                if (ifMatch != null && target.Type == "FILE" && ifMatch != target.ETag)
                {
                    throw new StoreError(412, "PreconditionFailed", "オブジェクトが更新されています。");
                }
                List<StoreObject> removed = Tree(bucket, target);
                CheckLocks(removed, account);
                foreach (StoreObject obj in removed)
                {
                    AddLog(bucket, "REMOVE", obj, null);
                    meta.Remove(bucket + "/" + obj.Key);
                    if (obj.Type == "FILE" && TrashDir != null)
                    {
                        string trashed = Path.Combine(TrashDir, obj.Meta.Id.ToString(), obj.Key.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(trashed));
                        File.Move(obj.File, trashed);
                    }
                }
                if (target.Type == "FILE")
                {
                    File.Delete(target.File);
                }
                else
                {
                    Directory.Delete(target.File, true);
                }
                SaveMeta();
            }
        }

        /// <summary>ファイルのロック (locked) と解除。他のアカウントのロックには触れない</summary>
        public StoreObject Lock(string bucket, string key, string account, bool locked)
        {
            lock (sync)
            {
                StoreObject obj = Get(bucket, key);
                if (obj == null || obj.Type != "FILE")
                {
                    throw new StoreError(404, "NoSuchKey", "オブジェクトがありません。");
                }
                CheckLocks(new List<StoreObject> { obj }, account);
                obj.Meta.LockOwner = locked ? account : null;
                SaveMeta();
                return obj;
            }
        }

        /// <summary>保存領域の中の一時ファイル (PutFile に渡すもの)</summary>
        public string TempFile()
        {
            string temp = Path.Combine(Dir, ".tmp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(temp));
            return temp;
        }

        /// <summary>親のキー ("a/b/c.txt" → "a/b/"、"a/b/" → "a/"、"a/" → "")</summary>
        public static string Parent(string key)
        {
            string trimmed = key.TrimEnd('/');
            return trimmed.Substring(0, trimmed.LastIndexOf('/') + 1);
        }

        /// <summary>書き込み前の確かめ (親、種類、ロック、条件)。あればいまのオブジェクトを返す</summary>
        private StoreObject Write(string bucket, string key, string account, string ifMatch, bool ifNoneMatch, int conflictStatus, string conflictCode)
        {
            CheckParent(bucket, key);
            if (key.EndsWith("/") || Get(bucket, key + "/") != null)
            {
                throw new StoreError(409, "ObjectAlreadyExists", "同じ名前のフォルダーがあります。");
            }
            StoreObject existing = Get(bucket, key);
            if (existing != null)
            {
                CheckLocks(new List<StoreObject> { existing }, account);
            }
            if (ifNoneMatch && existing != null)
            {
                throw new StoreError(conflictStatus, conflictCode, "同じ名前のオブジェクトがあります。");
            }
            if (ifMatch != null && (existing == null || existing.ETag != ifMatch))
            {
                throw new StoreError(412, "PreconditionFailed", "オブジェクトが更新されています。");
            }
            if (existing != null)
            {
                // 上書きの前の内容を版として残す
                string version = Path.Combine(Dir, ".versions", existing.Meta.Id.ToString(), existing.Meta.Version.ToString());
                Directory.CreateDirectory(Path.GetDirectoryName(version));
                File.Copy(existing.File, version, true);
            }
            return existing;
        }

        private StoreObject Written(string bucket, string key, StoreObject existing, DateTime contentModified, string account)
        {
            File.SetLastWriteTimeUtc(Local(bucket, key), contentModified);
            ObjectMeta m = Meta(bucket, key);
            if (existing == null)
            {
                m.Creator = account;
            }
            else
            {
                m.Version++;
            }
            m.Modifier = account;
            m.Modified = DateTime.UtcNow;
            StoreObject obj = Get(bucket, key);
            AddLog(bucket, existing == null ? "CREATE" : "MODIFY", obj, null);
            SaveMeta();
            return obj;
        }

        private void CheckParent(string bucket, string key)
        {
            string parent = Parent(key);
            if (parent.Length > 0 && Get(bucket, parent) == null)
            {
                throw new StoreError(409, "NoSuchParentNode", "親フォルダーがありません。");
            }
        }

        /// <summary>他のアカウントがロックしているものがあれば ObjectLocked</summary>
        private static void CheckLocks(List<StoreObject> objects, string account)
        {
            StoreObject locked = objects.FirstOrDefault(o => o.Meta.LockOwner != null && o.Meta.LockOwner != account);
            if (locked != null)
            {
                throw new StoreError(403, "ObjectLocked", locked.Key + " は " + locked.Meta.LockOwner + " がロックしています。");
            }
        }

        /// <summary>オブジェクトとその配下 (キー順、自身が先頭)</summary>
        private List<StoreObject> Tree(string bucket, StoreObject obj)
        {
            List<StoreObject> tree = new List<StoreObject> { obj };
            if (obj.Type != "FILE")
            {
                tree.AddRange(List(bucket, obj.Key));
            }
            return tree;
        }

        private StoreObject Get(string bucket, string key)
        {
            string path = Local(bucket, key);
            bool folder = key.EndsWith("/");
            if (folder ? !Directory.Exists(path) : !File.Exists(path))
            {
                return null;
            }
            return new StoreObject
            {
                Bucket = bucket,
                Key = key,
                Type = !folder ? "FILE" : Parent(key).Length == 0 ? "CABINET" : "FOLDER",
                File = path,
                Size = folder ? 0 : new FileInfo(path).Length,
                ETag = folder ? "" : Md5(path),
                ContentModified = folder ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path),
                Meta = Meta(bucket, key),
            };
        }

        /// <summary>オブジェクトの情報 (なければ作る: ID を振り、作成者はバケット名、日時は内容の日時)</summary>
        private ObjectMeta Meta(string bucket, string key)
        {
            ObjectMeta m;
            if (!meta.TryGetValue(bucket + "/" + key, out m))
            {
                DateTime time = File.GetLastWriteTimeUtc(Local(bucket, key));
                m = new ObjectMeta { Id = ++metaFile.NextId, Creator = bucket, Modifier = bucket, Created = time, Modified = time };
                meta[bucket + "/" + key] = m;
                dirty = true;
            }
            return m;
        }

        private void SaveMeta()
        {
            File.WriteAllText(Path.Combine(Dir, "meta.json"), JsonConvert.SerializeObject(metaFile, Formatting.Indented));
            dirty = false;
        }

        private void AddLog(string bucket, string operation, StoreObject obj, string srcKey)
        {
            // 時刻はログの順に必ず進める (クライアントは時刻の文字列順に再生する)
            DateTime time = DateTime.UtcNow;
            if (log.Count > 0 && time <= log[log.Count - 1].Time)
            {
                time = log[log.Count - 1].Time.AddMilliseconds(1);
            }
            LogEntry entry = new LogEntry
            {
                Id = log.Count == 0 ? 1 : log[log.Count - 1].Id + 1,
                Time = new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc),
                Bucket = bucket,
                Operation = operation,
                ObjectType = obj.Type,
                Key = obj.Key,
                SrcKey = srcKey ?? "",
                ETag = obj.ETag,
                Size = obj.Size,
                ContentModified = obj.ContentModified,
            };
            log.Add(entry);
            File.AppendAllText(Path.Combine(Dir, "log.tsv"), entry + "\n");
        }

        /// <summary>キーの場所。空の段、"."、".." を含むキーは InvalidURI</summary>
        private string Local(string bucket, string key)
        {
            string[] parts = key.TrimEnd('/').Split('/');
            if (!ValidBucket(bucket) || (key.Length > 0 && !parts.All(ValidSegment)))
            {
                throw new StoreError(400, "InvalidURI", "キー名が正しくありません。");
            }
            return Path.Combine(new[] { Dir, bucket }.Concat(key.Length > 0 ? parts : new string[0]).ToArray());
        }

        private static bool ValidSegment(string name)
        {
            return name.Length > 0 && name != "." && name != "..";
        }

        /// <summary>バケット名 ('.' で始まる名前は保存領域の内部用)</summary>
        private static bool ValidBucket(string name)
        {
            return ValidSegment(name) && !name.StartsWith(".") && !name.Contains("/");
        }

        /// <summary>ETag: 内容の MD5 (小文字16進)</summary>
        private static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }
    }

    /// <summary>1 オブジェクト (その時点の姿)</summary>
    public class StoreObject
    {
        public string Bucket;
        /// <summary>キー (フォルダーは '/' で終わる)</summary>
        public string Key;
        /// <summary>FILE / FOLDER / CABINET</summary>
        public string Type;
        /// <summary>保存領域の中のファイル (フォルダーはディレクトリ)</summary>
        public string File;
        public long Size;
        /// <summary>MD5 の小文字16進 (フォルダーは "")</summary>
        public string ETag;
        /// <summary>内容の更新日時 (UTC、ファイルの更新日時)</summary>
        public DateTime ContentModified;
        public ObjectMeta Meta;
    }

    /// <summary>meta.json: 最後に振った ID と、"バケット/キー" ごとの情報</summary>
    public class MetaFile
    {
        public long NextId;
        public Dictionary<string, ObjectMeta> Objects = new Dictionary<string, ObjectMeta>();
    }

    /// <summary>オブジェクトごとの情報</summary>
    public class ObjectMeta
    {
        public long Id;
        public string Creator;
        public string Modifier;
        public DateTime Created;
        /// <summary>サーバー上の更新日時 (UTC)</summary>
        public DateTime Modified;
        /// <summary>ロックしているアカウント (なければ null)</summary>
        public string LockOwner;
        public int Version = 1;
    }

    /// <summary>操作ログの 1 件 (log.tsv の 1 行)</summary>
    public class LogEntry
    {
        public long Id;
        public DateTime Time;
        public string Bucket;
        /// <summary>CREATE / MODIFY / RENAME / MOVE / REMOVE</summary>
        public string Operation;
        public string ObjectType;
        public string Key;
        /// <summary>RENAME / MOVE の元のキー (ほかは "")</summary>
        public string SrcKey;
        public string ETag;
        public long Size;
        public DateTime ContentModified;

        /// <summary>日時の表記: UTC の固定幅 (例 2024-01-02T03:04:05.678Z)</summary>
        public static string Iso(DateTime time)
        {
            return time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return string.Join("\t", Id, Iso(Time), Bucket, Operation, ObjectType, Key, SrcKey, ETag, Size, Iso(ContentModified));
        }

        public static LogEntry Parse(string line)
        {
            string[] f = line.Split('\t');
            Func<string, DateTime> time = s => DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
            return new LogEntry
            {
                Id = long.Parse(f[0]), Time = time(f[1]), Bucket = f[2], Operation = f[3], ObjectType = f[4],
                Key = f[5], SrcKey = f[6], ETag = f[7], Size = long.Parse(f[8]), ContentModified = time(f[9]),
            };
        }
    }

    /// <summary>保存領域の操作を断る理由 (HTTP の状態とエラーコード)</summary>
    public class StoreError : Exception
    {
        public int Status { get; }
        public string Code { get; }

        public StoreError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }
}
