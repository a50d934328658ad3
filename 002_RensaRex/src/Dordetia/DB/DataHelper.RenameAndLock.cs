/*
 * Renames and locks object records in a SQLite database chosen by guid. Each object is a pair of
 * rows, one in clnt_object and one in svr_object, sharing an id taken from the sequence table,
 * which is keyed by the upper-cased path. RenameObjectData, UpdateLockWithOption and
 * UpdateSvrFromWebPart4Rename each open their own connection, run their statements in one
 * serializable transaction and commit only when every statement touched the expected number of
 * rows; otherwise a finally block rolls back. Failures are logged and come back as 0. UpdateLock
 * and RenameFolderData only forward to other methods with some arguments fixed.
 */
using System;
using System.Data.SQLite;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;

namespace Dordetia.DB
{
    public partial class DataHelper
    {

        /// <summary>
        /// オブジェクト情報のリネーム
        /// </summary>
        /// <param name="old_path"></param>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <param name="folder_flg"></param>
        /// <param name="create_date"></param>
        /// <param name="last_modify_date"></param>
        /// <param name="last_access_date"></param>
        /// <param name="etag"></param>
        /// <param name="size"></param>
        /// <param name="auto_flg"></param>
        /// <param name="fs_file_id"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        private static long RenameObjectData(string old_path, string path, string key, RensaRex.ObjectType folder_flg, DateTime create_date, DateTime last_modify_date, DateTime last_access_date, string etag, long size, long auto_flg, string fs_file_id, string guid)
        {
            // ret holds the row count of the most recent statement and is what the early returns
            // hand back; id is the sequence id that both the svr_object and clnt_object rows use.
            long ret = 0;
            long id = 0;
            // Each call opens a fresh connection for the guid, so no connection or transaction
            // state carries over between calls.
            using (SQLiteConnection db = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                db.Open();
                // All statements below commit together or not at all. An early return skips
                // Commit, and the finally block then rolls back, which also undoes the first
                // UPDATE that flagged the old path's rows as deleted.
                using (SQLiteTransaction trans = db.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = db.CreateCommand())
                        {
                            //先ず、以前にaddされたレコードは、proc_flg = 1, del_flg = 1にして、sequenceのIDを取得する。
                            //「ファイルEmpty.txtをFolder_001/sub2にmoveして見えなくなる」ケースのために当処理が必要です
                            //その後、doc_flg=1, del_flg=1の場合のケースの場合のレコードは、後直ぐUPDATEされるから、何か影響しないだろう。

                            command.CommandText = "UPDATE clnt_object SET proc_flg = 1, del_flg = 1 WHERE path_upper = @old_path_upper";
                            command.Parameters.Clear();
                            // Matching is case-insensitive because old_path is upper-cased and
                            // compared with the stored path_upper column, so "\a\B.txt" and
                            // "\A\b.TXT" hit the same rows. Every matching row is flagged, not
                            // just the first one.
                            command.Parameters.Add(new SQLiteParameter("old_path_upper", old_path.ToUpper()));
                            ret = command.ExecuteNonQuery();

                            // With no row at the old path there is nothing to rename. The method
                            // returns 0 and the transaction is rolled back.
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // This upper-cased new path is used as the sequence key and as the
                            // path_upper of the rows that get inserted.
                            string new_path_upper = path.ToUpper();

                            //シーケンスから情報を取得
                            command.CommandText = "SELECT ID FROM sequence WHERE path_upper = @path_upper";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("path_upper", new_path_upper));
                            // If several sequence rows match, the last one read wins. If none
                            // match, id stays 0, and that selects the insert branch below.
                            SQLiteDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                id = Convert.ToInt64(reader[0]);
                            }

                            try
                            {
                                // The reader is closed so the same command object can run the next
                                // statement. Any error from Close is ignored.
                                reader.Close();
                            }
                            catch (System.Exception)
                            { }

                            // An id of 0 means the new path has no sequence entry yet, so fresh
                            // sequence, svr_object and clnt_object rows are inserted. Otherwise
                            // the existing rows with that id are brought back and overwritten.
                            if (0 == id)
                            {
                                //idが取得出来ない場合は新規に登録
                                command.CommandText = "INSERT INTO sequence (path_upper) values (@path_upper)";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("path_upper", new_path_upper));
                                ret = command.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    return ret;
                                }

                                // last_insert_rowid() returns the rowid of the sequence insert
                                // just made on this connection. That rowid becomes the id shared
                                // by the two object rows.
                                command.CommandText = "SELECT last_insert_rowid()";
                                reader = command.ExecuteReader();

                                while (reader.Read())
                                {
                                    id = Convert.ToInt64(reader[0]);
                                }

                                try
                                {
                                    reader.Close();
                                }
                                catch (System.Exception)
                                { }

                                // サーバー
                                command.CommandText = "INSERT INTO svr_object (id, path_upper,key,type,last_modify_date,size,etag, del_flg, upload_flg, can_read, can_write, CREATE_DATE, MODIFY_DATE) VALUES (@id, @path_upper, @key, @type, @last_modify_date, @size,@etag, 0, 0, (SELECT parent.can_read FROM svr_object as parent WHERE parent.path_upper = @parent_path_upper),(SELECT parent.can_write FROM svr_object as parent WHERE parent.path_upper = @parent_path_upper), @CREATE_DATE, @MODIFY_DATE)";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("id", id));
                                command.Parameters.Add(new SQLiteParameter("path_upper", new_path_upper));
                                command.Parameters.Add(new SQLiteParameter("key", key));
                                // The type column of svr_object receives the folder_flg value
                                // passed in.
                                command.Parameters.Add(new SQLiteParameter("type", folder_flg));
                                command.Parameters.Add(new SQLiteParameter("last_modify_date", Dordetia.Common.Utils.DateTimeTextOf(last_modify_date)));
                                command.Parameters.Add(new SQLiteParameter("size", size));
                                command.Parameters.Add(new SQLiteParameter("etag", etag));
                                // The parent path is everything before the last directory
                                // separator. For example, "\ROOT\DOCS\A.TXT" gives "\ROOT\DOCS".
                                // can_read and can_write are copied from that parent's svr_object
                                // row and are NULL if there is no such row. If the path has no
                                // separator, LastIndexOf returns -1 and Substring throws; the
                                // catch below logs this and the method returns 0.
                                command.Parameters.Add(new SQLiteParameter("parent_path_upper", new_path_upper.Substring(0, new_path_upper.LastIndexOf(System.IO.Path.DirectorySeparatorChar))));
                                command.Parameters.Add(new SQLiteParameter("CREATE_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                                command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                                ret = command.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    return ret;
                                }

                                // クライアント
                                command.CommandText = "INSERT INTO clnt_object (id, path, path_upper, key, directory_id, name, folder_flg, object_create_date, last_modify_date, last_access_date, etag, size, auto_flg, lock_flg, proc_flg, del_flg, conflict_flg, download_flg, fs_file_id, CREATE_DATE, MODIFY_DATE) VALUES (@id, @path, @path_upper, @key, (SELECT parent.id FROM clnt_object as parent WHERE parent.path_upper = @parent_path_upper), @name, @folder_flg, @object_create_date, @last_modify_date, @last_access_date, @etag, @size, @auto_flg, 0, 1, 0, 0, 2, @fs_file_id, @CREATE_DATE, @MODIFY_DATE) ";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("id", id));
                                // Trailing backslashes are removed from both path and path_upper
                                // of the client row, so "\ROOT\DOCS\" is stored as "\ROOT\DOCS".
                                command.Parameters.Add(new SQLiteParameter("path", path.TrimEnd('\\')));
                                command.Parameters.Add(new SQLiteParameter("path_upper", new_path_upper.TrimEnd('\\')));
                                command.Parameters.Add(new SQLiteParameter("key", key));
                                command.Parameters.Add(new SQLiteParameter("name", Dordetia.Common.Utils.GetFileName(path)));
                                command.Parameters.Add(new SQLiteParameter("folder_flg", folder_flg));
                                command.Parameters.Add(new SQLiteParameter("object_create_date", Dordetia.Common.Utils.DateTimeTextOf(create_date)));
                                command.Parameters.Add(new SQLiteParameter("last_modify_date", Dordetia.Common.Utils.DateTimeTextOf(last_modify_date)));
                                command.Parameters.Add(new SQLiteParameter("last_access_date", Dordetia.Common.Utils.DateTimeTextOf(last_access_date)));
                                command.Parameters.Add(new SQLiteParameter("etag", etag));
                                command.Parameters.Add(new SQLiteParameter("size", size));
                                command.Parameters.Add(new SQLiteParameter("auto_flg", auto_flg));
                                // directory_id is the id of the parent's clnt_object row, found by
                                // the same upper-case parent path, and is NULL if there is no
                                // parent row.
                                command.Parameters.Add(new SQLiteParameter("parent_path_upper", new_path_upper.Substring(0, new_path_upper.LastIndexOf(System.IO.Path.DirectorySeparatorChar))));
                                command.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                                command.Parameters.Add(new SQLiteParameter("CREATE_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                                command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));

                                // The new client row starts with lock_flg 0, proc_flg 1, del_flg
                                // 0, conflict_flg 0 and download_flg 2. The else branch writes the
                                // same proc, del, conflict and download values, so both branches
                                // leave the row in the same state.
                                ret = command.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    return ret;
                                }
                            }
                            else
                            {
                                // Reuse branch: upload_flg is cleared only when the svr_object row
                                // with this id is marked deleted.
                                command.CommandText = "UPDATE svr_object set upload_flg=0 where id=@id and del_flg = 1 ";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("id", id));

                                ret = command.ExecuteNonQuery();
                                // Zero or one changed row is accepted here. A count above one is
                                // returned as is, and the finally block rolls everything back.
                                if (ret > 1)
                                {
                                    //ただし1行無い場合もある（「ファイルEmpty.txtをFolder_001/sub2にmoveして見えなくなる」ケースのため）
                                    return ret;
                                }


                                // del_flg is cleared whatever its previous value. The svr_object
                                // row must exist, otherwise 0 is returned and the transaction is
                                // rolled back.
                                command.CommandText = "UPDATE svr_object set del_flg=0, MODIFY_DATE=@MODIFY_DATE where id=@id ";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                                command.Parameters.Add(new SQLiteParameter("id", id));

                                ret = command.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    return ret;
                                }
                                // Rewrites the clnt_object row with this id in place and sets
                                // del_flg back to 0. If the first UPDATE flagged this same row as
                                // deleted, it becomes visible again under the new path.
                                command.CommandText = "update clnt_object set key=@key, path=@path, name=@name, folder_flg=@folder_flg, object_create_date=@object_create_date, last_modify_date=@last_modify_date, last_access_date=@last_access_date, etag=@etag, size=@size, auto_flg=@auto_flg, proc_flg=1, del_flg=0, conflict_flg=0, download_flg=2,fs_file_id=@fs_file_id, MODIFY_DATE=@MODIFY_DATE where id=@id";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("id", id));
                                command.Parameters.Add(new SQLiteParameter("key", key));
                                command.Parameters.Add(new SQLiteParameter("path", path.TrimEnd('\\')));
                                command.Parameters.Add(new SQLiteParameter("name", Dordetia.Common.Utils.GetFileName(path)));
                                command.Parameters.Add(new SQLiteParameter("folder_flg", folder_flg));
                                command.Parameters.Add(new SQLiteParameter("object_create_date", Dordetia.Common.Utils.DateTimeTextOf(create_date)));
                                command.Parameters.Add(new SQLiteParameter("last_modify_date", Dordetia.Common.Utils.DateTimeTextOf(last_modify_date)));
                                command.Parameters.Add(new SQLiteParameter("last_access_date", Dordetia.Common.Utils.DateTimeTextOf(last_access_date)));
                                command.Parameters.Add(new SQLiteParameter("etag", etag));
                                command.Parameters.Add(new SQLiteParameter("size", size));
                                command.Parameters.Add(new SQLiteParameter("auto_flg", auto_flg));
                                command.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                                command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                                ret = command.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    return ret;
                                }
                            }

                            // Commit is reached only after every statement in the chosen branch
                            // passed its row-count check.
                            trans.Commit();
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Setting id to 0 makes a failure look the same to the caller as "old path
                        // not found".
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                        id = 0;
                    }
                    finally
                    {
                        try
                        {
                            // Rollback runs on every path. After an early return or an exception
                            // it discards the transaction's changes. After a successful Commit
                            // there is nothing left to undo, and any exception Rollback throws is
                            // swallowed.
                            trans.Rollback();
                        }
                        catch { }
                    }
                }
            }

            // On success the method returns id; after a logged exception it returns 0. The early
            // returns above return ret instead, which is then 0 or a row count, never an id.
            return id;
        }

        /// <summary>
        /// Sets only the lock state. Passing OFF as updateAutoFlg leaves auto_flg untouched, so the
        /// OFF value given for auto_flg is never written.
        /// </summary>
        public static long UpdateLock(string guid, long id, RensaRex.DordetiaLockStatus lock_flg)
        {
            return UpdateLockWithOption(guid, id, lock_flg, RensaRex.FlgType.OFF, RensaRex.FlgType.OFF);
        }

        /// <summary>
        /// ロック情報の更新
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="id"></param>
        /// <param name="lock_flg"></param>
        /// <param name="updateAutoFlg"></param>
        /// <param name="auto_flg"></param>
        /// <returns></returns>
        public static long UpdateLockWithOption(string guid, long id, RensaRex.DordetiaLockStatus lock_flg, RensaRex.FlgType updateAutoFlg, RensaRex.FlgType auto_flg)
        {
            long ret = 0;
            using (SQLiteConnection db = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                db.Open();
                using (SQLiteTransaction trans = db.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = db.CreateCommand())
                        {
                            // With ON, the same statement also writes auto_flg. Parameters are
                            // bound by name, so adding them in a different order in each branch
                            // does not matter.
                            if (updateAutoFlg == RensaRex.FlgType.ON)
                            {
                                command.CommandText = "UPDATE clnt_object SET auto_flg = @auto_flg, lock_flg=@lock_flg, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("auto_flg", auto_flg));
                            }
                            else
                            {
                                command.CommandText = "UPDATE clnt_object SET lock_flg=@lock_flg, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                                command.Parameters.Clear();
                            }
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                            command.Parameters.Add(new SQLiteParameter("lock_flg", lock_flg));
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            // The client row is updated first. If no row has this id, 0 is
                            // returned, the rollback runs and the server row is never touched.
                            ret = command.ExecuteNonQuery();
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // The server row with the same id must exist too. On success its row
                            // count, normally 1, becomes the return value.
                            command.CommandText = "UPDATE svr_object SET lock_flg=@lock_flg, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("lock_flg", lock_flg));
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                            ret = command.ExecuteNonQuery();
                            if (1 > ret)
                            {
                                return ret;
                            }

                            trans.Commit();
                        }
                    }
                    catch (System.Exception e)
                    {
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                        // Any exception is logged and turned into 0, the same result as a missing
                        // row, and the finally block rolls back.
                        ret = 0;
                    }
                    finally
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch { }
                    }
                }
            }

            // Returns the svr_object row count after a commit, or 0 when either row was missing or
            // a statement threw.
            return ret;
        }

        /// <summary>
        /// Webアクセス後の情報更新（リネーム）
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="id"></param>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <param name="can_read"></param>
        /// <param name="can_write"></param>
        /// <param name="last_access_date"></param>
        /// <param name="comm_date"></param>
        /// <returns></returns>
        public static long UpdateSvrFromWebPart4Rename(
             string guid
            , long id
            , string path
            , string key
            , long can_read
            , long can_write
            , DateTime last_access_date
            , DateTime comm_date
            )
        {
            long ret = 0;
            using (SQLiteConnection db = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                db.Open();
                using (SQLiteTransaction trans = db.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = db.CreateCommand())
                        {
                            // Renames the server row by id, writing the upper-cased path, key and
                            // permission values. It sets upload_flg to 1, where RenameObjectData
                            // leaves it at 0.
                            command.CommandText = "UPDATE svr_object SET path_upper=@path_upper, key=@key, can_read=@can_read, can_write=@can_write, upload_flg = 1, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("path_upper", path.ToUpper()));
                            command.Parameters.Add(new SQLiteParameter("key", key));
                            command.Parameters.Add(new SQLiteParameter("can_read", can_read));
                            command.Parameters.Add(new SQLiteParameter("can_write", can_write));
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                            ret = command.ExecuteNonQuery();
                            // If no svr_object row has this id, 0 is returned and nothing is
                            // committed.
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // The client row gets proc_flg 0 and download_flg 1, replacing the 1
                            // and 2 that RenameObjectData writes, and comm_ret is reset to 0. The
                            // path is stored exactly as passed, without trimming trailing
                            // backslashes.
                            command.CommandText = "UPDATE clnt_object SET path=@path, path_upper=@path_upper, key=@key, proc_flg = 0, download_flg = 1, comm_date=@comm_date, comm_ret = 0, last_access_date=@last_access_date, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("path", path));
                            command.Parameters.Add(new SQLiteParameter("path_upper", path.ToUpper()));
                            command.Parameters.Add(new SQLiteParameter("key", key));
                            command.Parameters.Add(new SQLiteParameter("comm_date", Dordetia.Common.Utils.DateTimeTextOf(comm_date)));
                            command.Parameters.Add(new SQLiteParameter("last_access_date", Dordetia.Common.Utils.DateTimeTextOf(last_access_date)));
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                            ret = command.ExecuteNonQuery();
                            if (1 > ret)
                            {
                                return ret;
                            }
                            // Both rows are committed together, so the server and client rows of
                            // the id are never left with different paths.
                            trans.Commit();
                        }
                    }
                    catch (System.Exception e)
                    {
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e);
                        // Any exception is logged and becomes 0, and the finally block rolls back
                        // both updates.
                        ret = 0;
                    }
                    finally
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch { }
                    }
                }
            }

            // Returns the clnt_object row count after a commit, or 0 on a missing row or an
            // exception.
            return ret;
        }


        /// <summary>
        /// フォルダ情報のリネーム
        /// </summary>
        /// <param name="account"></param>
        /// <param name="old_path"></param>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <param name="create_date"></param>
        /// <param name="last_modify_date"></param>
        /// <param name="last_access_date"></param>
        /// <param name="etag"></param>
        /// <param name="size"></param>
        /// <param name="auto_flg"></param>
        /// <param name="childAutoFlgMatch"></param>
        /// <param name="fs_file_id"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static long RenameFolderData(Dordetia.Common.Account account, string old_path, string path, string key, DateTime create_date, DateTime last_modify_date, DateTime last_access_date, string etag, long? size, int auto_flg, bool childAutoFlgMatch, string fs_file_id, string guid)
        {
            // Forwards every argument unchanged, including account, the nullable size and the int
            // auto_flg, to RenameObjectDataFolder with the object type fixed to FOLDER, and
            // returns its result.
            return RenameObjectDataFolder(account, old_path, path, key, RensaRex.ObjectType.FOLDER, create_date, last_modify_date, last_access_date, etag, size, auto_flg, childAutoFlgMatch, fs_file_id, guid);
        }
    }
}
