/*
 * Applies a batch of server object records to the local object database and to the cabinet folder
 * on disk, with one serializable SQLite transaction per attempt. An entry without an ID is
 * registered: it gets a new ID from the sequence table, new svr_object and clnt_object rows, and
 * an empty placeholder file or a folder. An entry with an ID is updated: both tables are
 * rewritten, clashing items on disk are moved aside, placeholders are restored and folder
 * deletions spread to their descendants. Paths created on disk are collected in createdPath. An
 * SQLiteException abandons and rolls back the attempt and allows one retry, while other per-entry
 * errors only skip that entry.
 */
using Dordetia.Common;
using Dordetia.Formatter;
using RensaRex;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace Dordetia.DB
{
    public partial class DataHelper
    {
        /// <summary>
        /// （オフラインキャビネット）サーバ更新情報をローカルのファイル／オブジェクトに反映する
        /// サーバ側の情報を反映（SVR_OBJECTとCLNT_OBJECT）。
        /// </summary>
        /// <param name="account"></param>
        /// <param name="tempfolder"></param>
        /// <param name="svrobjs"></param>
        public static int SetObjectForSyncBatch(Account account, string tempfolder, Dictionary<string, SvrObject> svrobjs, out SortedSet<string> createdPath)
        {
            // Running row count that becomes the return value. Some statements add to it with +=
            // and others overwrite it with =, so the result is the count from whichever statement
            // last set it. A canceled attempt resets it to 0.
            var retcd = 0;
            // Created once, before the retry loop, so paths added during a canceled attempt stay
            // in the set when the second attempt runs.
            createdPath = new SortedSet<string>();
            // i is the attempt limit and t counts attempts. The loop condition isCanceled && t < i
            // allows at most two passes: t becomes 1, then 2.
            var i = 2;
            var t = 0;
            // Set only by the SQLiteException handler. It blocks the commit and drives the retry
            // condition at the bottom of the loop.
            var isCanceled = false;
            do
            {
                // A null batch returns 0 before any connection is opened, and createdPath stays
                // empty.
                if (svrobjs == null) return 0;
                t++;
                isCanceled = false;
                // Each attempt opens its own connection to the account's object database, so a
                // retry starts from a fresh connection and transaction.
                using (var cn = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
                {
                    cn.Open();
                    // Serializable isolation wraps the whole batch. All entries commit together,
                    // or none do if the attempt is canceled.
                    using (SQLiteTransaction tr = cn.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            // One command object is reused for every statement. Each step resets
                            // CommandText and clears Parameters, and readers are closed before the
                            // next statement runs on it.
                            using (var cm = cn.CreateCommand())
                            {
                                // Each dictionary key is the server key used to build the target
                                // path on disk. The value carries the ID, type, flags and its own
                                // Key and PathUpper for the database rows.
                                foreach (var row in svrobjs)
                                {
                                    // This log call sits outside the per-entry try, so an
                                    // exception here reaches the outer catch and ends the whole
                                    // attempt.
                                    Log.Write(MethodInfo.GetCurrentMethod(), "SetObjectForSyncBatch Start", account, Path.Combine(account.DordetiaFolder, row.Key.Replace('/', Path.DirectorySeparatorChar)).TrimEnd(new char[] { Path.DirectorySeparatorChar }));

                                    // Both the dictionary key and, when present, the value's Key
                                    // must resolve inside the cabinet folder. For example, a key
                                    // of "../other/x.txt" fails the check and the entry is logged
                                    // and skipped.
                                    try
                                    {
                                        // キャビネットフォルダ外を指すキーはスキップ
                                        if (!IsKeyInsideFolder(account.DordetiaFolder, row.Key) || (row.Value.Key != null && !IsKeyInsideFolder(account.DordetiaFolder, row.Value.Key)))
                                        {
                                            Log.Write(MethodInfo.GetCurrentMethod(), "キャビネットフォルダ外のパスのため、反映をスキップしました。", account, row.Key);
                                            continue;
                                        }

                                        // An ID of zero or less marks an object the local database
                                        // has not registered yet. Any positive ID takes the update
                                        // branch below.
                                        if (row.Value.ID <= 0)
                                        {
                                            try
                                            {
                                                // 登録
                                                cm.CommandText = "SELECT parent.id, auto_flg FROM clnt_object as parent WHERE parent.path_upper = @parent_path_upper";
                                                // Looks up the parent folder row by the upper-cased
                                                // parent path. It supplies directory_id and auto_flg
                                                // for the new clnt_object row.
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("parent_path_upper", GetParentPathUpper(row.Value.PathUpper)));
                                                var reader = cm.ExecuteReader();
                                                long parentid = 0;
                                                long autoFlg = 0;
                                                // If several rows matched, the values from the last
                                                // one read win. If none matched, both stay 0.
                                                while (reader.Read())
                                                {
                                                    parentid = Convert.ToInt64(reader[0]);
                                                    autoFlg = Convert.ToInt64(reader[1]);
                                                }

                                                // The reader must be closed before the same command
                                                // runs another statement. Errors while closing are
                                                // ignored.
                                                try { reader.Close(); } catch (Exception) { }

                                                // 親が存在しないならスキップ（キャビネットは除く）
                                                if (parentid <= 0 && Utils.MakeRelativePath(account.DordetiaFolder, GetParentPathUpper(row.Value.PathUpper)).Length > 0)
                                                {
                                                    // This skip happens only when no parent row was
                                                    // found and the parent's path relative to the
                                                    // cabinet folder is non-empty. Items directly under
                                                    // the cabinet folder are still registered with
                                                    // directory_id 0.
                                                    Log.Write(MethodInfo.GetCurrentMethod(), "親キャビネットまたは親フォルダが存在しないため、登録をスキップしました。", account, row.Value.PathUpper);
                                                    continue;
                                                }
                                                // sequenceを削除
                                                try
                                                {
                                                    // Removes leftover rows for the same path_upper from
                                                    // sequence, clnt_object and svr_object, so the new
                                                    // registration does not collide with stale data. A
                                                    // failure in any of these three deletes is
                                                    // swallowed.
                                                    cm.CommandText = "DELETE from sequence where path_upper = @path_upper";
                                                    cm.Parameters.Clear();
                                                    cm.Parameters.Add(new SQLiteParameter("path_upper", row.Value.PathUpper));
                                                    var ct = cm.ExecuteNonQuery();
                                                }
                                                catch
                                                {
                                                }
                                                // clnt_objectを削除
                                                try
                                                {
                                                    cm.CommandText = "DELETE from CLNT_OBJECT where path_upper = @path_upper";
                                                    cm.Parameters.Clear();
                                                    cm.Parameters.Add(new SQLiteParameter("path_upper", row.Value.PathUpper));
                                                    var ct = cm.ExecuteNonQuery();
                                                }
                                                catch
                                                {
                                                }
                                                // svr_objectを削除
                                                try
                                                {
                                                    cm.CommandText = "DELETE from SVR_OBJECT where path_upper = @path_upper";
                                                    cm.Parameters.Clear();
                                                    cm.Parameters.Add(new SQLiteParameter("path_upper", row.Value.PathUpper));
                                                    var ct = cm.ExecuteNonQuery();
                                                }
                                                catch
                                                {
                                                }

                                                // The sequence table hands out the object ID. Its
                                                // new rowid becomes the id used in both svr_object
                                                // and clnt_object.
                                                cm.CommandText = "INSERT INTO sequence (path_upper) values (@path_upper)";
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("path_upper", row.Value.PathUpper));
                                                var count = cm.ExecuteNonQuery();
                                                // A zero count leaves the method at once. The using
                                                // blocks dispose the command, transaction and
                                                // connection, and the finally block rolls back, so
                                                // nothing from this attempt is saved.
                                                if (count <= 0)
                                                    return count;

                                                // last_insert_rowid() returns the rowid of the most
                                                // recent successful insert on this connection, which
                                                // is the sequence row just added. It is written back
                                                // into row.Value.ID.
                                                cm.CommandText = "SELECT last_insert_rowid()";
                                                var reader2 = cm.ExecuteReader();
                                                while (reader2.Read())
                                                {
                                                    row.Value.ID = Convert.ToInt32(reader2[0]);
                                                }

                                                try { reader2.Close(); } catch (Exception) { }

                                                // upload_flg is fixed at 1 in the new svr_object
                                                // row. The other columns come straight from the
                                                // server record, with creation and modification
                                                // stamps set to the current local time.
                                                cm.CommandText =
                                                    "INSERT INTO svr_object (id, path_upper, key, type, etag, last_modify_date, lock_flg, del_flg, size, can_read, can_write, upload_flg, CREATE_DATE, MODIFY_DATE) "
                                                    + "VALUES (@id, @path_upper, @key, @type, @etag, @last_modify_date, @lock_flg, @del_flg, @size, @can_read, @can_write, 1, @CREATE_DATE, @MODIFY_DATE)";
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                                cm.Parameters.Add(new SQLiteParameter("path_upper", row.Value.PathUpper));
                                                cm.Parameters.Add(new SQLiteParameter("key", row.Value.Key));
                                                cm.Parameters.Add(new SQLiteParameter("type", row.Value.Type));
                                                cm.Parameters.Add(new SQLiteParameter("etag", row.Value.Etag));
                                                cm.Parameters.Add(new SQLiteParameter("last_modify_date", row.Value.LastModifyDate));
                                                cm.Parameters.Add(new SQLiteParameter("lock_flg", row.Value.LockFlg));
                                                cm.Parameters.Add(new SQLiteParameter("del_flg", row.Value.DelFlg));
                                                cm.Parameters.Add(new SQLiteParameter("size", row.Value.Size));
                                                cm.Parameters.Add(new SQLiteParameter("can_read", row.Value.CanRead));
                                                cm.Parameters.Add(new SQLiteParameter("can_write", row.Value.CanWrite));
                                                cm.Parameters.Add(new SQLiteParameter("CREATE_DATE", DateTime.Now.DateTimeTextOf()));
                                                cm.Parameters.Add(new SQLiteParameter("MODIFY_DATE", DateTime.Now.DateTimeTextOf()));
                                                cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                                // Adds the svr_object insert count to the running
                                                // total.
                                                retcd += cm.ExecuteNonQuery();

                                                // The client row mirrors the server row under the
                                                // same id. It adds the local absolute path, the
                                                // parent link and the derived display name.
                                                cm.CommandText =
                                                    "INSERT INTO clnt_object (id, path, path_upper, key, directory_id, name, folder_flg, object_create_date, last_modify_date, last_access_date, size, auto_flg, lock_flg, proc_flg, del_flg, conflict_flg, download_flg, fs_file_id, unmanaged_flg, CREATE_DATE, MODIFY_DATE) "
                                                        + "VALUES (@id, @path, @path_upper, @key, @directory_id, @name, @folder_flg, @object_create_date, @last_modify_date, @last_access_date, @size, @auto_flg, @lock_flg, @proc_flg, @del_flg, @conflict_flg, @download_flg, @fs_file_id, @unmanaged_flg, @CREATE_DATE, @MODIFY_DATE)";
                                                // The local path joins the cabinet folder and the
                                                // value's Key, with '/' turned into the platform
                                                // separator.
                                                var itempath = Path.Combine(account.DordetiaFolder, row.Value.Key.Replace('/', Path.DirectorySeparatorChar));
                                                var itemname = row.Value.Key;
                                                // Folder keys end in '/'. For "docs/reports/",
                                                // trimming gives "docs/reports", prefixing '/' gives
                                                // "/docs/reports", and the text after the last '/'
                                                // is "reports", which becomes "reports\" with the
                                                // marker backslash.
                                                if (itemname.EndsWith("/"))
                                                {
                                                    itemname = itemname.TrimEnd(new char[] { '/' });
                                                    itemname = "/" + itemname;
                                                    itemname = itemname.Substring(itemname.LastIndexOf("/") + 1);
                                                    // フォルダの場合は、ファイル名の末尾に「\\」を付ける。(単数・複数ファイル判定用)
                                                    itemname = itemname + "\\";
                                                }
                                                else
                                                {
                                                    // For a file key such as "docs/a.txt" the name is
                                                    // "a.txt". A key without '/' gives LastIndexOf -1,
                                                    // so the whole key is kept.
                                                    itemname = itemname.Substring(itemname.LastIndexOf("/") + 1);
                                                }
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                                // Trailing separators are trimmed from path and
                                                // path_upper, so folders are stored without the
                                                // final separator.
                                                cm.Parameters.Add(new SQLiteParameter("path", itempath.TrimEnd(new char[] { Path.DirectorySeparatorChar })));
                                                cm.Parameters.Add(new SQLiteParameter("path_upper", row.Value.PathUpper.TrimEnd(new char[] { Path.DirectorySeparatorChar })));
                                                cm.Parameters.Add(new SQLiteParameter("key", row.Value.Key));
                                                cm.Parameters.Add(new SQLiteParameter("directory_id", parentid));
                                                cm.Parameters.Add(new SQLiteParameter("name", itemname));
                                                // Only type 0 is stored as a non-folder. Types 1 and
                                                // 2 both set folder_flg to 1.
                                                cm.Parameters.Add(new SQLiteParameter("folder_flg", row.Value.Type == 0 ? 0 : 1));
                                                cm.Parameters.Add(new SQLiteParameter("object_create_date", row.Value.LastModifyDate));
                                                cm.Parameters.Add(new SQLiteParameter("last_modify_date", row.Value.LastModifyDate));
                                                cm.Parameters.Add(new SQLiteParameter("last_access_date", row.Value.LastModifyDate));
                                                // A null server size is stored as 0 in clnt_object.
                                                // svr_object above receives the raw value.
                                                cm.Parameters.Add(new SQLiteParameter("size", row.Value.Size == null ? 0 : row.Value.Size));
                                                // auto_flg is inherited from the parent row found
                                                // earlier, or 0 when there was none.
                                                cm.Parameters.Add(new SQLiteParameter("auto_flg", autoFlg));
                                                cm.Parameters.Add(new SQLiteParameter("lock_flg", row.Value.LockFlg));
                                                cm.Parameters.Add(new SQLiteParameter("proc_flg", (object)0));
                                                cm.Parameters.Add(new SQLiteParameter("del_flg", (object)0));
                                                cm.Parameters.Add(new SQLiteParameter("conflict_flg", (object)0));
                                                cm.Parameters.Add(new SQLiteParameter("download_flg", (object)0));
                                                cm.Parameters.Add(new SQLiteParameter("fs_file_id", (object)0)); //ダウンロード時点では0で、後で取得しています
                                                cm.Parameters.Add(new SQLiteParameter("unmanaged_flg", (object)0));
                                                cm.Parameters.Add(new SQLiteParameter("CREATE_DATE", DateTime.Now.DateTimeTextOf()));
                                                cm.Parameters.Add(new SQLiteParameter("MODIFY_DATE", DateTime.Now.DateTimeTextOf()));
                                                cm.ExecuteNonQuery();
                                            }
                                            catch
                                            {
                                                // Rethrowing sends the error to the per-entry
                                                // handlers. An SQLiteException cancels the attempt,
                                                // and any other exception skips the entry while its
                                                // earlier inserts stay in the open transaction.
                                                throw;
                                            }

                                            try
                                            {
                                                // The disk target comes from the dictionary key, not
                                                // the value's Key, with trailing separators trimmed.
                                                var newpath = Path.Combine(account.DordetiaFolder, row.Key.Replace('/', Path.DirectorySeparatorChar)).TrimEnd(new char[] { Path.DirectorySeparatorChar });
                                                if (File.Exists(newpath))
                                                {
                                                    // 新パスにファイルが存在した場合は、退避フォルダへ移動
                                                    var escapeSubFolder = Utils.DateTimeTextWithMillisecOf(DateTime.Now);
                                                    // Whatever already occupies the target, file or
                                                    // folder, is moved into a timestamped escape
                                                    // subfolder and marked as a conflict. Only then is
                                                    // the placeholder created.
                                                    Utils.MoveFileToEscapeFolderWithoutDB(row.Key.Replace('/', Path.DirectorySeparatorChar).TrimEnd(new char[] { Path.DirectorySeparatorChar }), account.DordetiaFolder, escapeSubFolder, account, ErrorStatus.CONFLICT);
                                                }
                                                else if (Directory.Exists(newpath))
                                                {
                                                    // 新パスにフォルダが存在した場合は、退避フォルダへ移動
                                                    var escapeSubFolder = Utils.DateTimeTextWithMillisecOf(DateTime.Now);
                                                    Utils.MoveFolderToEscapeFolderWithoutDB(row.Key.Replace('/', Path.DirectorySeparatorChar), account.DordetiaFolder, escapeSubFolder, account, ErrorStatus.CONFLICT);
                                                }

                                                // Stays true unless a placeholder was actually
                                                // created. A type other than 0, 1 or 2 also leaves
                                                // it true and is logged as path-too-long.
                                                var isPtlInvalidDL = true;
                                                switch (row.Value.Type)
                                                {
                                                    case 0:
                                                        //[0.9.1.15 対応]普通のファイルにシステム属性ファイルをセットするとアクセスが滞留する不具合を回避
                                                        if (File.Exists(newpath) && File.GetAttributes(newpath).HasFlag(FileAttributes.Hidden))
                                                        {
                                                            //システム属性ファイルの場合は退避あるいは削除
                                                            Utils.SafeDeleteOldFile(tempfolder, account.GUID, newpath);
                                                        }
                                                        // Type 0 gets an empty file stamped with the
                                                        // server's last modify date, and only when the path
                                                        // passes the length check for files.
                                                        if (!Utils.IsPathTooLong(newpath, ObjectType.FILE))
                                                        {
                                                            Utils.SafeCreateZeroFile(newpath, Utils.DateTimeOf(row.Value.LastModifyDate), account);
                                                            createdPath.Add(newpath);
                                                            isPtlInvalidDL = false;
                                                        }
                                                        break;
                                                    case 1:
                                                        DordetiaObjectType objType1 = DordetiaObjectType.FOLDER;
                                                        // Folders and cabinets both use the FOLDER length
                                                        // limit. They differ only in the DordetiaObjectType
                                                        // passed to SafeCreateDirectory.
                                                        if (!Utils.IsPathTooLong(newpath, ObjectType.FOLDER))
                                                        {
                                                            Utils.SafeCreateDirectory(newpath, objType1, account);
                                                            createdPath.Add(newpath);
                                                            isPtlInvalidDL = false;
                                                        }
                                                        break;
                                                    case 2:
                                                        DordetiaObjectType objType2 = DordetiaObjectType.CABINET;
                                                        if (!Utils.IsPathTooLong(newpath, ObjectType.FOLDER))
                                                        {
                                                            Utils.SafeCreateDirectory(newpath, objType2, account);
                                                            createdPath.Add(newpath);
                                                            isPtlInvalidDL = false;
                                                        }
                                                        break;
                                                }
                                                // A path that is too long is recorded in both the
                                                // debug log and the operation log as a failed sync.
                                                // The database rows stay in place.
                                                if (isPtlInvalidDL)
                                                {
                                                    Log.Write(MethodInfo.GetCurrentMethod(), RensaRex.Properties.Resources.errMessDLPathTooLong, account, newpath);
                                                    Log.WriteOperation(RensaRex.Properties.Resources.OperationTypeSync, RensaRex.Properties.Resources.messResultFail, RensaRex.Properties.Resources.errMessDLPathTooLong, account.ID, DateTime.Now, newpath, "");
                                                }
                                                //ファイルシステムIDをセットする
                                                cm.CommandText = "UPDATE clnt_object SET fs_file_id = @fs_file_id WHERE id = @id";
                                                // Records the file-system ID of whatever is now at
                                                // newpath. This runs even when no placeholder could
                                                // be created.
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("fs_file_id", Utils.GetFileObjectID(newpath)));
                                                cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                                // Overwrites retcd with the count from this update
                                                // rather than adding to it.
                                                retcd = cm.ExecuteNonQuery();
                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                        }
                                        else
                                        {
                                            // Set when the client row is flagged unmanaged before
                                            // this update clears that flag.
                                            var doesExistsClntObjInDB = false;

                                            //更新
                                            cm.CommandText =
                                                "UPDATE svr_object SET key=@key, type=@type, etag=@etag, last_modify_date=@last_modify_date, del_flg=@del_flg, size=@size, can_read=@can_read, can_write=@can_write, upload_flg=1, lock_flg=CASE WHEN lock_flg=2 OR @lock_flg=2 THEN lock_flg ELSE @lock_flg END ,MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                                            // The CASE keeps the stored lock_flg whenever either
                                            // side is 2. Stored 2 with incoming 0 stays 2, stored
                                            // 1 with incoming 2 stays 1, and stored 0 with
                                            // incoming 1 becomes 1.
                                            cm.Parameters.Clear();
                                            cm.Parameters.Add(new SQLiteParameter("key", row.Value.Key));
                                            cm.Parameters.Add(new SQLiteParameter("type", row.Value.Type));
                                            cm.Parameters.Add(new SQLiteParameter("etag", row.Value.Etag));
                                            cm.Parameters.Add(new SQLiteParameter("last_modify_date", row.Value.LastModifyDate));
                                            cm.Parameters.Add(new SQLiteParameter("del_flg", row.Value.DelFlg));
                                            cm.Parameters.Add(new SQLiteParameter("size", row.Value.Size));
                                            cm.Parameters.Add(new SQLiteParameter("can_read", row.Value.CanRead));
                                            cm.Parameters.Add(new SQLiteParameter("can_write", row.Value.CanWrite));
                                            cm.Parameters.Add(new SQLiteParameter("lock_flg", row.Value.LockFlg));
                                            cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                            cm.Parameters.Add(new SQLiteParameter("MODIFY_DATE", DateTime.Now.DateTimeTextOf()));
                                            retcd += cm.ExecuteNonQuery();

                                            // 不整合データかのチェック
                                            cm.CommandText = "SELECT cl_a.id FROM CLNT_OBJECT cl_a WHERE id = @id AND unmanaged_flg = 1";
                                            // This check must run before the clnt_object update
                                            // below, because that update resets unmanaged_flg to 0
                                            // and would hide the state being tested.
                                            cm.Parameters.Clear();
                                            cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                            var resultA = cm.ExecuteReader();
                                            while (resultA.Read())
                                            {
                                                doesExistsClntObjInDB = true;
                                            }

                                            try { resultA.Close(); } catch (Exception) { }

                                            //サーバ側に情報が更新されていた場合、クライアントの情報も最新にする
                                            cm.CommandText =
                                                "UPDATE clnt_object SET key=@key, path=@path, path_upper=@path_upper, del_flg=@del_flg, lock_flg=CASE WHEN lock_flg=2 OR @lock_flg=2 THEN lock_flg ELSE @lock_flg END, conflict_flg = @conflict_flg, unmanaged_flg = @unmanaged_flg, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                                            // Brings the client row's key, path and delete flag in
                                            // line with the server. It applies the same lock_flg
                                            // rule and clears conflict_flg and unmanaged_flg.
                                            cm.Parameters.Clear();
                                            cm.Parameters.Add(new SQLiteParameter("del_flg", row.Value.DelFlg));
                                            cm.Parameters.Add(new SQLiteParameter("path", Path.Combine(account.DordetiaFolder, row.Value.Key.Replace('/', Path.DirectorySeparatorChar)).TrimEnd(new char[] { Path.DirectorySeparatorChar })));
                                            cm.Parameters.Add(new SQLiteParameter("path_upper", row.Value.PathUpper.TrimEnd(new char[] { Path.DirectorySeparatorChar })));
                                            cm.Parameters.Add(new SQLiteParameter("key", row.Value.Key));
                                            cm.Parameters.Add(new SQLiteParameter("lock_flg", row.Value.LockFlg));
                                            cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                            cm.Parameters.Add(new SQLiteParameter("conflict_flg", (object)0));
                                            cm.Parameters.Add(new SQLiteParameter("unmanaged_flg", (object)0));
                                            cm.Parameters.Add(new SQLiteParameter("MODIFY_DATE", DateTime.Now.DateTimeTextOf()));
                                            cm.ExecuteNonQuery();

                                            // The client object is read after the update by id.
                                            // Its DelFlg, ConflictFlg and FsFileID drive the disk
                                            // handling below.
                                            var clnt = GetClntObjectByID(account.GUID, row.Value.ID);
                                            // Like newpath in the registration branch, the target
                                            // is built from the dictionary key with trailing
                                            // separators trimmed.
                                            var destPath = Path.Combine(account.DordetiaFolder, row.Key.Replace('/', Path.DirectorySeparatorChar)).TrimEnd(new char[] { Path.DirectorySeparatorChar });
                                            // A type mismatch on disk is resolved by moving the
                                            // blocking item aside. A file in the place of an
                                            // incoming folder or cabinet is escaped, and so is a
                                            // folder in the place of an incoming file.
                                            if ((row.Value.Type == 1 || row.Value.Type == 2) && File.Exists(destPath))
                                            {
                                                // 移動先フォルダにファイルが干渉した場合
                                                var escapeSubFolder = Utils.DateTimeTextWithMillisecOf(DateTime.Now);
                                                Utils.MoveFileToEscapeFolderWithoutDB(row.Key.Replace('/', Path.DirectorySeparatorChar).TrimEnd(new char[] { Path.DirectorySeparatorChar }), account.DordetiaFolder, escapeSubFolder, account, ErrorStatus.CONFLICT);
                                            }
                                            else if (row.Value.Type == 0 && Directory.Exists(destPath))
                                            {
                                                // 移動先にフォルダがすでに存在（0.9.0.45,0.9.1.11対応）
                                                var escapeSubFolder = Utils.DateTimeTextWithMillisecOf(DateTime.Now);
                                                Utils.MoveFolderToEscapeFolderWithoutDB(row.Key.Replace('/', Path.DirectorySeparatorChar), account.DordetiaFolder, escapeSubFolder, account, ErrorStatus.CONFLICT);
                                            }
                                            else if (row.Value.Type == 0 && !Directory.Exists(destPath) && doesExistsClntObjInDB)
                                            {
                                                // A file entry that was unmanaged and has no folder
                                                // in its way counts as created, so the caller sees
                                                // its path even though nothing was written here.
                                                createdPath.Add(destPath);
                                            }

                                            var isInvalidPath = false;
                                            // Without a client row, no placeholder or file-system
                                            // ID work is done for this entry.
                                            if (clnt != null)
                                            {
                                                // データベースにクライアントオブジェクトが存在した場合
                                                if (clnt.DelFlg != 0)
                                                {
                                                    // A client row marked deleted is recreated on disk
                                                    // like a new registration. The flag starts true and
                                                    // is cleared only when creation succeeds.
                                                    isInvalidPath = true;
                                                    switch (row.Value.Type)
                                                    {
                                                        case 0:
                                                            //[0.9.1.15 対応]普通のファイルにシステム属性ファイルをセットするとアクセスが滞留する不具合を回避
                                                            if (File.Exists(destPath) && File.GetAttributes(destPath).HasFlag(FileAttributes.Hidden))
                                                            {
                                                                //システム属性ファイルの場合は退避あるいは削除
                                                                Utils.SafeDeleteOldFile(tempfolder, account.GUID, destPath);
                                                            }
                                                            if (!Utils.IsPathTooLong(destPath, ObjectType.FILE))
                                                            {
                                                                Utils.SafeCreateZeroFile(destPath, Utils.DateTimeOf(row.Value.LastModifyDate), account);
                                                                createdPath.Add(destPath);
                                                                isInvalidPath = false;
                                                            }
                                                            break;
                                                        case 1:
                                                            DordetiaObjectType objType1 = DordetiaObjectType.FOLDER;
                                                            if (!Utils.IsPathTooLong(destPath, ObjectType.FOLDER))
                                                            {
                                                                Utils.SafeCreateDirectory(destPath, objType1, account);
                                                                createdPath.Add(destPath);
                                                                isInvalidPath = false;
                                                            }
                                                            break;
                                                        case 2:
                                                            DordetiaObjectType objType2 = DordetiaObjectType.CABINET;
                                                            if (!Utils.IsPathTooLong(destPath, ObjectType.FOLDER))
                                                            {
                                                                Utils.SafeCreateDirectory(destPath, objType2, account);
                                                                createdPath.Add(destPath);
                                                                isInvalidPath = false;
                                                            }
                                                            break;
                                                    }
                                                    // Same path-too-long reporting as in the
                                                    // registration branch.
                                                    if (isInvalidPath)
                                                    {
                                                        Log.Write(MethodInfo.GetCurrentMethod(), RensaRex.Properties.Resources.errMessDLPathTooLong, account, destPath);
                                                        Log.WriteOperation(RensaRex.Properties.Resources.OperationTypeSync, RensaRex.Properties.Resources.messResultFail, RensaRex.Properties.Resources.errMessDLPathTooLong, account.ID, DateTime.Now, destPath, "");
                                                    }
                                                    //クライアントのIDをセットする
                                                    cm.CommandText = "UPDATE clnt_object SET fs_file_id = @fs_file_id WHERE id = @id";
                                                    cm.Parameters.Clear();
                                                    cm.Parameters.Add(new SQLiteParameter("fs_file_id", Utils.GetFileObjectID(destPath)));
                                                    cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                                    // As in registration, retcd is overwritten by this
                                                    // count.
                                                    retcd = cm.ExecuteNonQuery();
                                                }
                                                else
                                                {
                                                    // Starts from the file-system ID already stored for
                                                    // the client row, or empty when none is stored.
                                                    var fileID = "";
                                                    if (!string.IsNullOrEmpty(clnt.FsFileID))
                                                    {
                                                        fileID = clnt.FsFileID;
                                                    }

                                                    // When set, the delete handling below is skipped for
                                                    // this entry.
                                                    var isSkipDelFlgCheck = false;
                                                    // The entry qualifies when nothing non-hidden sits
                                                    // at the target, no folder is there, the client row
                                                    // has no conflict or delete flag, access is not both
                                                    // read- and write-denied, and no file-system ID is
                                                    // stored yet.
                                                    if (!File.Exists(destPath) || (File.Exists(destPath) && File.GetAttributes(destPath).HasFlag(FileAttributes.Hidden)))
                                                    {
                                                        // ディレクトリが存在しないかつ、競合・削除フラグが立っていない
                                                        if (!Directory.Exists(destPath) && clnt.ConflictFlg == 0 && clnt.DelFlg == 0)
                                                        {
                                                            // かつ、アクセス権情報が読み書きともに不可ではなく、ファイルシステムIDが空である場合
                                                            if (!(row.Value.CanRead == 0 && row.Value.CanWrite == 0) && string.IsNullOrEmpty(fileID))
                                                            {
                                                                // Only type 0 acts here, by removing a hidden file
                                                                // at the target. Folders and cabinets just set the
                                                                // skip flag.
                                                                switch (row.Value.Type)
                                                                {
                                                                    case 1:
                                                                    case 2:
                                                                        break;
                                                                    case 0:
                                                                        if (File.Exists(destPath) && File.GetAttributes(destPath).HasFlag(FileAttributes.Hidden))
                                                                        {
                                                                            //システム属性ファイルの場合は退避あるいは削除
                                                                            Utils.SafeDeleteOldFile(tempfolder, account.GUID, destPath);
                                                                        }
                                                                        break;
                                                                }
                                                                isSkipDelFlgCheck = true;
                                                            }
                                                        }
                                                    }

                                                    // Runs only when the server reports a nonzero delete
                                                    // flag and the skip condition above was not met.
                                                    if (!isSkipDelFlgCheck && row.Value.DelFlg != 0)
                                                    {
                                                        // Only a value other than FILE takes the desktop.ini
                                                        // branch; type 0 falls through to the file branch.
                                                        var isPitInvalidDowndload = DordetiaObjectType.FILE;
                                                        switch (row.Value.Type)
                                                        {
                                                            case 1:
                                                                isPitInvalidDowndload = DordetiaObjectType.FOLDER;
                                                                break;
                                                            case 2:
                                                                isPitInvalidDowndload = DordetiaObjectType.CABINET;
                                                                break;
                                                        }
                                                        // For a folder or cabinet, desktop.ini is recreated
                                                        // first. MoveFileEx is then called with the same
                                                        // source and destination, and only if the directory
                                                        // exists.
                                                        if (isPitInvalidDowndload != DordetiaObjectType.FILE) // フォルダ・キャビネット
                                                        {
                                                            Utils.RecreateDesktopIniFile(destPath, isPitInvalidDowndload, account);
                                                            if (Directory.Exists(destPath))
                                                            {
                                                                Utils.MoveFileEx(destPath, destPath, Utils.MoveFileFlags.ReplaceExisting);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // For a file, the same same-path MoveFileEx call
                                                            // runs only when the file exists.
                                                            if (File.Exists(destPath))
                                                            {
                                                                Utils.MoveFileEx(destPath, destPath, Utils.MoveFileFlags.ReplaceExisting);
                                                            }
                                                        }
                                                    }

                                                    // Any delete flag other than exactly 1 refreshes
                                                    // fs_file_id, including 0 and values such as 2.
                                                    if (row.Value.DelFlg != 1)
                                                    {
                                                        var atmp = Utils.GetFileObjectID(destPath);
                                                        // A result of "0" keeps the previous value. With a
                                                        // stored ID "123" and GetFileObjectID returning "0",
                                                        // "123" is written back.
                                                        if (atmp != "0") fileID = atmp;
                                                        //ファイルシステムIDをセットする
                                                        cm.CommandText = "UPDATE clnt_object SET fs_file_id = @fs_file_id WHERE id = @id";
                                                        cm.Parameters.Clear();
                                                        cm.Parameters.Add(new SQLiteParameter("fs_file_id", fileID));
                                                        cm.Parameters.Add(new SQLiteParameter("id", row.Value.ID));
                                                        cm.ExecuteNonQuery();
                                                    }
                                                }
                                            }

                                            // A deleted folder or cabinet marks every descendant
                                            // as deleted in both tables, including the folder's
                                            // own rows.
                                            if (row.Value.Type == 1 || row.Value.Type == 2)
                                            {
                                                // フォルダを削除した場合には、すべて削除するため、消したことにする
                                                if (row.Value.DelFlg == 1)
                                                {
                                                    // The key is used as a LIKE prefix with '?' as the
                                                    // escape character. "docs/50%_off/" becomes
                                                    // "docs/50?%?_off/%", so '%' and '_' in names match
                                                    // literally.
                                                    cm.CommandText = "UPDATE svr_object SET del_flg=1, can_read = @can_read , can_write=@can_write WHERE key like @key ESCAPE '?'";
                                                    var key = row.Value.Key.Replace("%", "?%");
                                                    key = key.Replace("_", "?_");
                                                    cm.Parameters.Clear();
                                                    cm.Parameters.Add(new SQLiteParameter("can_read", row.Value.CanRead));
                                                    cm.Parameters.Add(new SQLiteParameter("can_write", row.Value.CanWrite));
                                                    cm.Parameters.Add(new SQLiteParameter("key", key + "%"));
                                                    cm.ExecuteNonQuery();

                                                    // The same escaped prefix marks the matching
                                                    // clnt_object rows deleted. The server's can_read
                                                    // and can_write are copied only into svr_object.
                                                    cm.CommandText = "UPDATE clnt_object SET del_flg=1 WHERE key like @key ESCAPE '?'";
                                                    cm.Parameters.Clear();
                                                    cm.Parameters.Add(new SQLiteParameter("key", key + "%"));
                                                    cm.ExecuteNonQuery();
                                                }
                                            }
                                        }

                                        {
                                            // 最終ステータスチェック
                                            var svr2 = GetSvrObjectByPathUpper(account.GUID, row.Value.PathUpper);
                                            // Reconciles the stored server type with the incoming
                                            // one after the branches above. An incoming file whose
                                            // stored row is a folder or cabinet marks the key and
                                            // every key that starts with it as deleted.
                                            if (row.Value.Type == 0 && svr2 != null && svr2.Type != 0)
                                            {
                                                var key = row.Value.Key;
                                                cm.CommandText = "UPDATE svr_object SET del_flg=1 WHERE key like @key ESCAPE '?'";
                                                key = key.Replace("%", "?%");
                                                key = key.Replace("_", "?_");
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("key", key + "%"));
                                                retcd = cm.ExecuteNonQuery();

                                                cm.CommandText = "UPDATE clnt_object SET del_flg=1  WHERE key like @key ESCAPE '?'";
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("key", key + "%"));
                                                retcd = cm.ExecuteNonQuery();
                                            }
                                            else if (row.Value.Type != 0 && svr2 != null && svr2.Type == 0)
                                            {
                                                // An incoming folder or cabinet whose stored row is
                                                // a file marks only the row with that exact
                                                // path_upper as deleted, upper-cased and without a
                                                // trailing separator.
                                                var key = row.Value.PathUpper.TrimEnd(new char[] { Path.DirectorySeparatorChar });
                                                cm.CommandText = "UPDATE svr_object SET del_flg=1 WHERE path_upper = @path_upper";
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("path_upper", key.ToUpper()));
                                                retcd = cm.ExecuteNonQuery();

                                                cm.CommandText = "UPDATE clnt_object SET del_flg=1  WHERE path_upper = @path_upper";
                                                cm.Parameters.Clear();
                                                cm.Parameters.Add(new SQLiteParameter("path_upper", key.ToUpper()));
                                                retcd = cm.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                    catch (SQLiteException ex)
                                    {
                                        // A SQLite error, such as a locking conflict, abandons the
                                        // rest of the batch. It sets the cancel flag, zeroes retcd
                                        // and breaks out of the loop over entries.
                                        Log.WriteException(MethodInfo.GetCurrentMethod(), ex);

                                        // 競合しロックが発生
                                        isCanceled = true;
                                        retcd = 0;
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        // その他エラー
                                        Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                                        // Any other error skips only this entry. Statements it
                                        // already ran stay in the transaction and are committed
                                        // with the rest.
                                        continue;
                                    }
                                }
                            }
                            // A canceled attempt is never committed. The finally block then rolls
                            // it back.
                            if (!isCanceled)
                            {
                                tr.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // その他エラー
                            Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                            // In a do-while loop, continue jumps to the loop condition. The
                            // attempt ends without a commit, and it retries only if isCanceled is
                            // true and fewer than two attempts have run.
                            continue;

                        }
                        finally
                        {
                            try
                            {
                                // Runs after every attempt. After a successful commit there is
                                // nothing left to undo, and any exception from this call is
                                // swallowed.
                                tr.Rollback();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            } while (isCanceled && t < i);
            // Returns 0 when the last attempt was canceled. Otherwise it returns the count from
            // the statement that last set retcd.
            return retcd;
        }

        /// <summary>
        /// Resolves key under baseFolder and checks that the result stays within it, comparing
        /// case-insensitively. A null or empty baseFolder is treated as the current directory, and
        /// a null key as empty.
        /// </summary>
        private static bool IsKeyInsideFolder(string baseFolder, string key)
        {
            // The root is normalized to end with exactly one separator. "C:\Cab\" and "C:\Cab"
            // both become "C:\Cab\".
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(new char[] { Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so "a/../../x" escapes the root and fails. When
            // the key is rooted, such as "D:\x", Path.Combine returns the key itself, which also
            // fails.
            var full = Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder, (key ?? "").Replace('/', Path.DirectorySeparatorChar))).TrimEnd(new char[] { Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar;
            // The appended separator makes an empty key, which resolves to the root itself, pass.
            // It also keeps "C:\Cab2\x" from matching the root "C:\Cab\".
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
