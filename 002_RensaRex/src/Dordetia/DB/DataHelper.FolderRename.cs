/*
 * Moves a folder's records in the per-GUID SQLite object database from an old path to a new one,
 * together with the entries below it. RenameObjectDataFolder opens the connection and one
 * transaction, flags the old folder's clnt_object row as deleted, and finds or allocates a
 * sequence ID for the new path. It then inserts or revives the svr_object and clnt_object rows
 * under that ID. Next it hands the same open connection to RenameChildObject, which flags the old
 * folder's direct children with RenameOldChildObject, registers each child at its new path with
 * RenameNewChildObject, and recurses into child folders. A failed child step ends in an exception,
 * which the top method logs before the transaction is rolled back, so nothing is committed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Dordetia.Common;

namespace Dordetia.DB
{
    /// <summary>
    /// データベース操作クラス
    /// </summary>
    public partial class DataHelper
    {

        #region フォルダ更新

        /// <summary>
        /// フォルダ更新処理
        /// </summary>
        /// <param name="account"></param>
        /// <param name="old_path"></param>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <param name="folder_flg"></param>
        /// <param name="object_create_date"></param>
        /// <param name="last_modify_date"></param>
        /// <param name="last_access_date"></param>
        /// <param name="etag"></param>
        /// <param name="size"></param>
        /// <param name="auto_flg"></param>
        /// <param name="childAutoFlgMatch"></param>
        /// <param name="fs_file_id"></param>
        /// <param name="guid"></param>
        private static long RenameObjectDataFolder(Account account, string old_path, string path, string key, RensaRex.ObjectType folder_flg, DateTime object_create_date, DateTime last_modify_date, DateTime last_access_date, string etag, long? size, int auto_flg, bool childAutoFlgMatch, string fs_file_id, string guid)
        {
            // ret holds the affected-row count of the latest statement and becomes the result: at
            // least 1 on success, below 1 when a step changed no rows, and 0 after any exception.
            long ret = 0;
            // newId stays 0 until a sequence ID is read or allocated; 0 is taken to mean that the
            // new path has no sequence row yet.
            long newId = 0;

            // The guid selects the object database through GetObjectConnectionString, and this one
            // connection is later passed to the child methods so their statements run on it as
            // well.
            using (SQLiteConnection cn = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                cn.Open();
                // SQLite keeps one transaction per connection, so every command made from cn,
                // including those in RenameChildObject, RenameNewChildObject and
                // RenameOldChildObject, runs inside this transaction and is kept only by the
                // Commit at the end.
                using (SQLiteTransaction ts = cn.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand cmd = cn.CreateCommand())
                        {
                            // clnt_object
                            cmd.CommandText = "UPDATE clnt_object SET proc_flg = 1, del_flg = 1, LAST_SYNC_DATE=NULL, MODIFY_DATE=@MODIFY_DATE WHERE path_upper = @old_path_upper";
                            // The old folder's row is not removed: it is flagged del_flg = 1 and
                            // proc_flg = 1 with LAST_SYNC_DATE cleared.
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("old_path_upper", old_path.ToUpper()));
                            cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                            ret = cmd.ExecuteNonQuery();
                            // No row at the old path means there is nothing to rename, so 0 is
                            // returned; the finally block still runs and rolls the transaction
                            // back.
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // The single command object is reused for every statement, so each
                            // statement clears the parameters left by the previous one before
                            // binding its own.
                            cmd.Parameters.Clear();

                            // Paths are matched on their upper-case form, so lookups ignore case.
                            // For example, "C:\Dordetia\A" is matched as "C:\DORDETIA\A".
                            string path_upper = path.ToUpper();

                            // シーケンスID取得
                            cmd.CommandText = "SELECT ID FROM sequence WHERE path_upper = @path_upper";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                            // The sequence table maps an upper-case path to a stable ID; if
                            // several rows matched, the loop keeps the last ID read. A path that
                            // was used before, for example when a folder is renamed back to an
                            // earlier name, finds its earlier ID here.
                            SQLiteDataReader dr = cmd.ExecuteReader();
                            while (dr.Read())
                            {
                                newId = Convert.ToInt64(dr[0]);
                            }
                            try
                            {
                                // The reader is closed before the command runs its next statement;
                                // an error while closing is ignored.
                                dr.Close();
                            }
                            catch (Exception) { }

                            // シーケンス採番
                            if (newId == 0)
                            {
                                // シーケンステーブル登録
                                cmd.CommandText = "INSERT INTO sequence (path_upper) values (@path_upper)";
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                                // Only path_upper is inserted, so SQLite assigns the new ID
                                // itself.
                                ret = cmd.ExecuteNonQuery();
                                if (1 > ret) { return ret; }

                                // last_insert_rowid() is scoped to the connection, so reading it
                                // on cn right after the insert returns the ID that insert just
                                // created.
                                cmd.CommandText = "SELECT last_insert_rowid()";
                                dr = cmd.ExecuteReader();
                                while (dr.Read())
                                {
                                    newId = Convert.ToInt64(dr[0]);
                                }
                                try
                                {
                                    dr.Close();
                                }
                                catch (Exception) { }

                                // svr_object
                                cmd.CommandText = "INSERT INTO svr_object (id, path_upper, key, type, last_modify_date, size,etag, del_flg, upload_flg, can_read, can_write, CREATE_DATE, MODIFY_DATE) VALUES (@id, @path_upper, @key,@type,@last_modify_date,@size, @etag, 0, 0,(SELECT parent.can_read FROM svr_object as parent WHERE parent.path_upper = @parent_path_upper),(SELECT parent.can_write FROM svr_object as parent WHERE parent.path_upper = @parent_path_upper), @CREATE_DATE, @MODIFY_DATE)";
                                // The new svr_object row starts with del_flg 0 and upload_flg 0.
                                // Its can_read and can_write are copied from the parent folder's
                                // svr_object row through subqueries, and they become NULL when no
                                // row has the parent's path.
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("id", newId));
                                cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                                cmd.Parameters.Add(new SQLiteParameter("key", key));
                                cmd.Parameters.Add(new SQLiteParameter("type", folder_flg));
                                cmd.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                                cmd.Parameters.Add(new SQLiteParameter("size", size));
                                cmd.Parameters.Add(new SQLiteParameter("etag", etag));
                                // The parent is the text before the last backslash, for example
                                // "C:\DORDETIA\A\B" gives "C:\DORDETIA\A". A path without any backslash
                                // makes `LastIndexOf` return -1, so `Substring` throws and the
                                // catch below ends the method without a commit.
                                cmd.Parameters.Add(new SQLiteParameter("parent_path_upper", path_upper.Substring(0, path_upper.LastIndexOf(System.IO.Path.DirectorySeparatorChar))));
                                cmd.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                // Fewer than one inserted row is logged with its count and
                                // returned. The finally block then rolls back both the new
                                // sequence row and the flagging of the old row.
                                ret = cmd.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    Log.WriteSequenceTraceLog(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("end\tret:{0}", ret));

                                    return ret;
                                }

                                // clnt_object
                                cmd.CommandText = "INSERT INTO clnt_object (id, path, path_upper, key, directory_id, name, folder_flg, object_create_date, last_modify_date, last_access_date, etag, size, auto_flg, lock_flg, proc_flg, del_flg, conflict_flg, download_flg, fs_file_id, CREATE_DATE, MODIFY_DATE) VALUES (@id, @path, @path_upper, @key, (SELECT parent.id FROM clnt_object as parent WHERE parent.path_upper = @parent_path_upper), @name, @folder_flg, @object_create_date, @last_modify_date, @last_access_date, @etag, @size, @auto_flg, 0, 1, 0, 0, 2, @fs_file_id, @CREATE_DATE, @MODIFY_DATE) ";
                                // directory_id is looked up from the parent folder's clnt_object
                                // row by subquery. The row is inserted with lock_flg 0, proc_flg
                                // 1, del_flg 0, conflict_flg 0 and download_flg 2.
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("id", newId));
                                // TrimEnd turns "C:\Dordetia\B\" into "C:\Dordetia\B", so the
                                // stored path and path_upper carry no trailing separator.
                                cmd.Parameters.Add(new SQLiteParameter("path", path.TrimEnd('\\')));
                                cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper.TrimEnd('\\')));
                                cmd.Parameters.Add(new SQLiteParameter("key", key));
                                cmd.Parameters.Add(new SQLiteParameter("name", Utils.GetFileName(path)));
                                cmd.Parameters.Add(new SQLiteParameter("folder_flg", folder_flg));
                                cmd.Parameters.Add(new SQLiteParameter("object_create_date", Utils.DateTimeTextOf(object_create_date)));
                                cmd.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                                cmd.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_access_date)));
                                cmd.Parameters.Add(new SQLiteParameter("etag", etag));
                                cmd.Parameters.Add(new SQLiteParameter("size", size));
                                cmd.Parameters.Add(new SQLiteParameter("auto_flg", auto_flg));
                                // The parent is derived here in the same way as for the svr_object
                                // insert, and it must name an existing clnt_object row for
                                // directory_id to be filled.
                                cmd.Parameters.Add(new SQLiteParameter("parent_path_upper", path_upper.Substring(0, path_upper.LastIndexOf(System.IO.Path.DirectorySeparatorChar))));
                                cmd.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                                cmd.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                ret = cmd.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    Log.WriteSequenceTraceLog(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("end\tret:{0}", ret));

                                    return ret;
                                }
                            }
                            else
                            {
                                // svr_object
                                cmd.CommandText = "UPDATE svr_object set del_flg=0, upload_flg=0, MODIFY_DATE=@MODIFY_DATE where id=@id ";
                                // An existing ID means rows for the new path are already there, so
                                // they are revived instead of inserted. They end with the same
                                // flags as in the insert branch: svr_object gets del_flg 0 and
                                // upload_flg 0.
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("id", newId));
                                cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                ret = cmd.ExecuteNonQuery();
                                // If no svr_object row carries the reused ID, the update changes
                                // nothing; the method then logs and returns 0, and the rename is
                                // rolled back.
                                if (1 > ret)
                                {
                                    Log.WriteSequenceTraceLog(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("end\tret:{0}", ret));

                                    return ret;
                                }

                                // clnt_object
                                cmd.CommandText = "update clnt_object set folder_flg=@folder_flg, object_create_date=@object_create_date, last_modify_date=@last_modify_date, last_access_date=@last_access_date, etag=@etag, size=@size, auto_flg=@auto_flg, lock_flg=0, proc_flg=1, del_flg=0, conflict_flg=0, download_flg=2,fs_file_id=@fs_file_id, MODIFY_DATE=@MODIFY_DATE where id=@id";
                                // Dates, etag, size, auto_flg and fs_file_id are overwritten with
                                // the caller's values, and the flags match the insert branch.
                                // Path, key and directory_id keep the values the existing row
                                // already has.
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("id", newId));
                                cmd.Parameters.Add(new SQLiteParameter("folder_flg", folder_flg));
                                cmd.Parameters.Add(new SQLiteParameter("object_create_date", Utils.DateTimeTextOf(object_create_date)));
                                cmd.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                                cmd.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_access_date)));
                                cmd.Parameters.Add(new SQLiteParameter("etag", etag));
                                cmd.Parameters.Add(new SQLiteParameter("size", size));
                                cmd.Parameters.Add(new SQLiteParameter("auto_flg", auto_flg));
                                cmd.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                                cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                ret = cmd.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    Log.WriteSequenceTraceLog(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("end\tret:{0}", ret));

                                    return ret;
                                }
                            }

                            // 子オブジェクトリネーム
                            RenameChildObject(account, guid, newId, old_path, path, last_access_date, cn, childAutoFlgMatch ? (int?)auto_flg : null);

                            // Commit is reached only when RenameChildObject returns without
                            // throwing, because its returned count is not examined. When
                            // childAutoFlgMatch is true, auto_flg is passed down and written to
                            // every child row, so auto_flg 1 gives 1 throughout. When it is false,
                            // null is passed and each child keeps its own flag.
                            ts.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception is logged and makes the result 0, including the
                        // InvalidOperationException raised for a failed child registration.
                        Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                        ret = 0;
                    }
                    finally
                    {
                        try
                        {
                            // Rollback runs on every exit from the try, including the early
                            // returns, so those returns leave no partial rows. After a successful
                            // Commit there is nothing left to undo, and any error raised here is
                            // swallowed.
                            ts.Rollback();
                        }
                        catch
                        {
                            // Do Nothing
                        }
                    }
                }
            }
            // On success this is the row count of the last insert or update of the folder's own
            // rows; the children's counts do not reach it.
            return ret;
        }

        /// <summary>
        /// 子オブジェクトリネーム
        /// </summary>
        /// <param name="account"></param>
        /// <param name="guid"></param>
        /// <param name="newID"></param>
        /// <param name="old_path"></param>
        /// <param name="path"></param>
        /// <param name="last_access_date"></param>
        /// <param name="cn"></param>
        private static long RenameChildObject(Account account, string guid, long newID, string old_path, string path, DateTime last_access_date, SQLiteConnection cn, int? parentAutoFlg)
        {
            // ret ends as the count returned for the last child registered, or 0 when the folder
            // row or its children are not found. id and toPath receive each child's new ID and new
            // path for the recursion.
            long ret = 0, id;
            string toPath;

            //大文字化したパス取得
            string path_upper = old_path.ToUpper();
            path_upper.Replace(@"\", @"/");

            try
            {
                //呼び出しもとディレクトリのIDからならべ
                ClntObject obj = GetClntObjectByPathUpper(guid, path_upper);
                // The folder row is looked up by its old upper-case path. Its ID is what the old
                // children point to through directory_id, and without it nothing below is touched.
                if (obj != null)
                {

                    //ディレクトリIDからClntObjectを取得するVer
                    Dictionary<string, ClntObject> dir = GetClntObjectsByDirecotryID(guid, obj.ID);

                    //古いオブジェクト処理
                    RenameOldChildObject(obj.ID, cn);

                    // The children are read by the old folder's ID before RenameOldChildObject
                    // flags them deleted, so each field copied to the new rows comes from that
                    // earlier read. RenameOldChildObject's count is discarded, so a folder with no
                    // children is not a failure. Each child is registered under newID, the ID of
                    // the folder's new row, which links the new rows into one tree.
                    foreach (KeyValuePair<string, ClntObject> pair in dir)
                    {
                        //新しいオブジェクト登録
                        ret = RenameNewChildObject(account, guid, pair.Value, newID, path, last_access_date, cn, out id, out toPath, parentAutoFlg);
                        // A registration that changed no rows becomes an exception.
                        // RenameObjectDataFolder's catch then logs it and skips the commit.
                        if (1 > ret)
                        {
                            throw new InvalidOperationException(string.Format("child object registration failed\tret:{0}", ret));
                        }

                        // A child folder recurses with its old path, which finds its own children,
                        // and with its new ID and path, which place them. For example, old
                        // "C:\Dordetia\A\sub" goes with new "C:\Dordetia\B\sub". The same
                        // parentAutoFlg is passed down to every level.
                        if (pair.Value.FolderFlg == 1)
                        {
                            //フォルダだったら再帰
                            RenameChildObject(account, guid, id, pair.Value.Path, toPath, last_access_date, cn, parentAutoFlg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ret;
        }

        /// <summary>
        /// 子オブジェクト新しいモノ登録
        /// </summary>
        /// <param name="account"></param>
        /// <param name="guid"></param>
        /// <param name="clnt"></param>
        /// <param name="dirID"></param>
        /// <param name="oyaPath"></param>
        /// <param name="last_access_date"></param>
        /// <param name="cn"></param>
        /// <param name="newId"></param>
        /// <param name="newPath"></param>
        private static long RenameNewChildObject(Account account, string guid, ClntObject clnt, long dirID, string oyaPath, DateTime last_access_date, SQLiteConnection cn, out long newId, out string newPath, int? parentAutoFlg)
        {
            // ret is the row count of the last statement run. newId receives the ID of the child's
            // row at the new path, or stays 0 if the method returns before one is found or made.
            long ret = 0;
            newId = 0;

            using (SQLiteCommand cmd = cn.CreateCommand())
            {
                string parent, name;
                // Only the child's own name is taken from its old path; its parent part is
                // replaced by oyaPath.
                Utils.SplitPath(clnt.Path, out parent, out name);

                // The new path is the new parent path plus the child's own name. For example,
                // "C:\Dordetia\B" and "x.txt" give "C:\Dordetia\B\x.txt".
                newPath = System.IO.Path.Combine(oyaPath, name);
                string path_upper = newPath.ToUpper();
                // The key is the path relative to DordetiaFolder with forward slashes, and folder
                // keys always end in "/". For example, "C:\Dordetia\B\sub" gives "B/sub/".
                string key = Utils.MakeRelativePath(account.DordetiaFolder, newPath).Replace(@"\", "/");
                // File keys get no trailing slash; for example, "C:\Dordetia\B\x.txt" gives
                // "B/x.txt".
                if (clnt.FolderFlg == 1 && !key.EndsWith("/"))
                {
                    key += "/";
                }

                // fs_file_id取得
                string fs_file_id = Utils.GetFileObjectID(newPath);

                // シーケンスID取得
                cmd.CommandText = "SELECT ID FROM sequence WHERE path_upper = @path_upper";
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                // As in RenameObjectDataFolder, an existing sequence row for the new path lends
                // its ID and sends the child to the update branch; otherwise a new ID is
                // allocated.
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    newId = Convert.ToInt64(dr[0]);
                }
                try
                {
                    dr.Close();
                }
                catch (Exception) { }

                // シーケンス採番
                if (newId == 0)
                {
                    // シーケンスIDテーブル登録
                    cmd.CommandText = "INSERT INTO sequence (path_upper) values (@path_upper)";

                    cmd.Parameters.Clear();

                    cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                    ret = cmd.ExecuteNonQuery();

                    // A failed sequence insert is logged and returned before anything else is
                    // written, and RenameChildObject then throws.
                    if (1 > ret)
                    {
                        Log.WriteSequenceTraceLog(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("end\tret:{0}", ret));
                        return ret;
                    }

                    // Read on the same connection right after the insert, last_insert_rowid()
                    // yields the ID that insert created.
                    cmd.CommandText = "SELECT last_insert_rowid()";
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        newId = Convert.ToInt64(dr[0]);
                    }
                    try
                    {
                        dr.Close();
                    }
                    catch (Exception) { }

                    //サーバオブジェクト取得
                    SvrObject svr = GetSvrObjectByID(guid, clnt.ID);

                    // The server row is looked up by the child's old ID. When it exists, it is
                    // copied under the new ID with the new path_upper and key, keeping its type,
                    // last_modify_date, etag, size, del_flg and read/write rights, with upload_flg
                    // and lock_flg set to 0. When it does not exist, no svr_object row is written,
                    // and ret keeps the count from the sequence insert.
                    if (svr != null)
                    {
                        // svr_object
                        cmd.CommandText = "INSERT INTO svr_object " +
                                          "(id, path_upper, key, " +
                                          "type, last_modify_date, etag, size, del_flg, can_read, can_write, upload_flg, lock_flg, " +
                                          "CREATE_DATE, MODIFY_DATE)" +

                                          "VALUES " +
                                          "(@id, @path_upper, @key, @type, @last_modify_date, @etag, @size, @del_flg, " +
                                          "@can_read, @can_write, 0, 0, @CREATE_DATE, @MODIFY_DATE)";

                        cmd.Parameters.Clear();

                        cmd.Parameters.Add(new SQLiteParameter("id", newId));
                        cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                        cmd.Parameters.Add(new SQLiteParameter("type", svr.Type));
                        cmd.Parameters.Add(new SQLiteParameter("key", key));

                        cmd.Parameters.Add(new SQLiteParameter("last_modify_date", svr.LastModifyDate));

                        cmd.Parameters.Add(new SQLiteParameter("etag", svr.Etag));
                        cmd.Parameters.Add(new SQLiteParameter("size", svr.Size));
                        cmd.Parameters.Add(new SQLiteParameter("del_flg", svr.DelFlg));

                        cmd.Parameters.Add(new SQLiteParameter("can_read", svr.CanRead));
                        cmd.Parameters.Add(new SQLiteParameter("can_write", svr.CanWrite));

                        cmd.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                        cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                        ret = cmd.ExecuteNonQuery();

                        // A failed server-row copy returns before the clnt_object insert, and
                        // RenameChildObject turns that result into an exception.
                        if (1 > ret)
                        {
                            return ret;
                        }
                    }

                    // clnt_object
                    cmd.CommandText =
                        "INSERT INTO clnt_object " +
                        "(id, path, path_upper, key, directory_id, name, folder_flg, object_create_date, " +
                        "last_modify_date, last_access_date, etag, size, auto_flg, lock_flg, proc_flg, del_flg, conflict_flg, unmanaged_flg, download_flg, fs_file_id, CREATE_DATE, MODIFY_DATE) " +
                        "VALUES " +
                        "(@id, @path, @path_upper, @key, @directory_id, @name, @folder_flg, " +
                        "@object_create_date, @last_modify_date, @last_access_date, @etag, @size, @auto_flg, " +
                        "0, 1, @del_flg, @conflict_flg, @unmanaged_flg, 2, @fs_file_id, @CREATE_DATE, @MODIFY_DATE) ";

                    // directory_id comes from dirID, the new parent's ID, and the child's flags,
                    // dates, etag and size are copied. last_access_date and fs_file_id come from
                    // this rename, while lock_flg, proc_flg and download_flg are fixed at 0, 1 and
                    // 2.
                    cmd.Parameters.Clear();

                    cmd.Parameters.Add(new SQLiteParameter("id", newId));
                    cmd.Parameters.Add(new SQLiteParameter("path", newPath.TrimEnd('\\')));
                    cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper.TrimEnd('\\')));
                    cmd.Parameters.Add(new SQLiteParameter("key", key));
                    cmd.Parameters.Add(new SQLiteParameter("directory_id", dirID));
                    cmd.Parameters.Add(new SQLiteParameter("name", Utils.GetFileName(newPath)));
                    cmd.Parameters.Add(new SQLiteParameter("folder_flg", clnt.FolderFlg));
                    // object_create_date and last_modify_date are bound as clnt holds them, not
                    // through Utils.DateTimeTextOf as last_access_date is.
                    cmd.Parameters.Add(new SQLiteParameter("object_create_date", clnt.ObjectCreateDate));

                    cmd.Parameters.Add(new SQLiteParameter("last_modify_date", clnt.LastModifyDate));
                    cmd.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_access_date)));

                    cmd.Parameters.Add(new SQLiteParameter("etag", clnt.Etag));
                    cmd.Parameters.Add(new SQLiteParameter("size", clnt.Size));
                    // parentAutoFlg, when given, replaces the child's own flag. With parentAutoFlg
                    // 1 and clnt.AutoFlg 0 the row gets 1; with null it keeps 0.
                    cmd.Parameters.Add(new SQLiteParameter("auto_flg", parentAutoFlg ?? clnt.AutoFlg));
                    cmd.Parameters.Add(new SQLiteParameter("del_flg", clnt.DelFlg));
                    cmd.Parameters.Add(new SQLiteParameter("conflict_flg", clnt.ConflictFlg));
                    cmd.Parameters.Add(new SQLiteParameter("unmanaged_flg", clnt.UnmanagedFlg));

                    cmd.Parameters.Add(new SQLiteParameter("download_flg", clnt.DownloadFlg));

                    cmd.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));

                    cmd.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                    cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                    ret = cmd.ExecuteNonQuery();

                    if (1 > ret)
                    {
                        return ret;
                    }
                }
                else
                {
                    // svr_object
                    cmd.CommandText = "UPDATE svr_object set del_flg=@del_flg, upload_flg=0, MODIFY_DATE=@MODIFY_DATE where id=@id ";

                    cmd.Parameters.Clear();
                    // For a reused ID the server row keeps its other columns but takes the child's
                    // del_flg, so a child that was read as deleted stays deleted at the new path.
                    cmd.Parameters.Add(new SQLiteParameter("del_flg", clnt.DelFlg));

                    cmd.Parameters.Add(new SQLiteParameter("id", newId));
                    cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                    ret = cmd.ExecuteNonQuery();
                    // If no svr_object row carries the reused ID, 0 is returned, and
                    // RenameChildObject turns that into an exception.
                    if (1 > ret)
                    {
                        return ret;
                    }

                    // clnt_object
                    cmd.CommandText = "update clnt_object set folder_flg=@folder_flg, object_create_date=@object_create_date, last_modify_date=@last_modify_date, last_access_date=@last_access_date, etag=@etag, size=@size, auto_flg=@auto_flg, lock_flg=0, proc_flg=1, del_flg=@del_flg, conflict_flg=@conflict_flg, unmanaged_flg=@unmanaged_flg, download_flg=2, fs_file_id=@fs_file_id, MODIFY_DATE=@MODIFY_DATE where id=@id";
                    // The existing row's path, key and directory_id are not rewritten. The other
                    // columns get the same values the insert branch would write, including the
                    // auto_flg choice between parentAutoFlg and the child's own flag.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new SQLiteParameter("id", newId));
                    cmd.Parameters.Add(new SQLiteParameter("folder_flg", clnt.FolderFlg));
                    cmd.Parameters.Add(new SQLiteParameter("object_create_date", clnt.ObjectCreateDate));
                    cmd.Parameters.Add(new SQLiteParameter("last_modify_date", clnt.LastModifyDate));
                    cmd.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_access_date)));
                    cmd.Parameters.Add(new SQLiteParameter("etag", clnt.Etag));
                    cmd.Parameters.Add(new SQLiteParameter("size", clnt.Size));
                    cmd.Parameters.Add(new SQLiteParameter("auto_flg", parentAutoFlg ?? clnt.AutoFlg));
                    cmd.Parameters.Add(new SQLiteParameter("del_flg", clnt.DelFlg));
                    cmd.Parameters.Add(new SQLiteParameter("conflict_flg", clnt.ConflictFlg));
                    cmd.Parameters.Add(new SQLiteParameter("unmanaged_flg", clnt.UnmanagedFlg));
                    cmd.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                    cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                    ret = cmd.ExecuteNonQuery();
                    if (1 > ret)
                    {
                        return ret;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 古い子オブジェクト処理
        /// </summary>
        /// <param name="dirID"></param>
        /// <param name="cn"></param>
        private static long RenameOldChildObject(long dirID, SQLiteConnection cn)
        {
            // The result is the number of direct children flagged, and it is 0 for a folder with
            // no children.
            long ret = 0;

            using (SQLiteCommand cmd = cn.CreateCommand())
            {
                // clnt_object
                cmd.CommandText = "UPDATE clnt_object SET proc_flg = 1, del_flg = 1, LAST_SYNC_DATE=NULL, MODIFY_DATE=@MODIFY_DATE WHERE directory_id = @directory_id";
                // Every clnt_object row whose directory_id is dirID is flagged del_flg = 1 and
                // proc_flg = 1 with LAST_SYNC_DATE cleared. Only direct children are touched here;
                // deeper levels are reached through the recursion in RenameChildObject.
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SQLiteParameter("directory_id", dirID));
                cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                ret = cmd.ExecuteNonQuery();
                if (1 > ret)
                {
                    return ret;
                }
            }

            return ret;
        }
        #endregion
    }
}
