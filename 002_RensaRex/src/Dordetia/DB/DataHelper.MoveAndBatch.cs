/*
 * Static helpers that rewrite a per-account SQLite object database after a folder move, a
 * download, an open action and batch scans. They work on the paired tables svr_object and
 * clnt_object, whose rows share one id per object. Every method opens its own connection from the
 * account GUID and runs its statements in one Serializable transaction. All methods except
 * UpdateUnlockProcessingToLocked commit only when each update touched at least one row; otherwise
 * they return at once, and the Rollback in the finally block discards what earlier statements in
 * that call changed. InsertbyBatch allocates the shared id through the sequence table, and
 * lock_flg value 2 survives the batch updates until UpdateUnlockProcessingToLocked turns it into
 * 1.
 */
using RensaRex;
using Dordetia.Common;
using System;
using System.Data.SQLite;
using System.IO;

namespace Dordetia.DB
{
    public partial class DataHelper
    {
        /// <summary>
        /// Folderの移動系処理時にSaveした内容を修正する(ロックを解除して、ダウンロード、アップロードを再実行する)
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static long UpdateObjectsForFolderMoveJob(MoveMessage msg)
        {
            // ret carries the row count of whichever UPDATE ran last, so the caller sees that
            // single count rather than a total over the four statements.
            long ret = 0;

            // The account is looked up only for DordetiaFolder, the root that SourcePath and
            // DistinationPath are made relative to when building the LIKE keys.
            Account account = GetAccountByGUID(msg.Guid);

            using (SQLiteConnection conn = new SQLiteConnection(GetObjectConnectionString(msg.Guid)))
            {
                conn.Open();

                // All four updates share this transaction, so the move is committed as a whole or
                // not at all.
                using (SQLiteTransaction trn = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) // データベース接続時通常使用する分離レベル
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            SQLiteParameter prm;

                            //移動元の関連オブジェクトのdownload_flgを1にする
                            command.CommandText = "UPDATE clnt_object SET proc_flg = 0, lock_flg = 0, download_flg = 1, MODIFY_DATE=@MODIFY_DATE WHERE key like @key ESCAPE '?'";
                            // The same command object is reused for all four updates, so its
                            // parameters are cleared before each one is bound.
                            command.Parameters.Clear();

                            // The LIKE pattern for everything under the source folder is built
                            // from the relative path: backslashes become forward slashes and the
                            // trailing slash is dropped, so the appended "/%" yields exactly one
                            // separator.
                            string key = Utils.MakeRelativePath(account.DordetiaFolder, msg.SourcePath).Replace("\\", "/").TrimEnd('/');
                            // '%' and '_' are LIKE wildcards, so literal ones in folder names get
                            // a '?' prefix, which the ESCAPE '?' clause turns back into plain
                            // characters.
                            key = key.Replace("%", "?%");
                            key = key.Replace("_", "?_");
                            // Example: a relative path "docs\my_dir\" becomes "docs/my?_dir/%",
                            // which matches "docs/my_dir/a.txt" and deeper keys but neither the
                            // folder row "docs/my_dir" itself nor a sibling such as
                            // "docs/myXdir/a.txt".
                            key += "/%";
                            command.Parameters.Clear();
                            prm = new SQLiteParameter("@key", key);
                            command.Parameters.Add(prm);
                            // Each statement stamps its own DateTime.Now, so MODIFY_DATE can
                            // differ slightly between the four updates.
                            prm = new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(System.DateTime.Now));
                            command.Parameters.Add(prm);
                            // First update: client rows under the source are released (proc_flg
                            // and lock_flg 0) and marked with download_flg 1.
                            ret = command.ExecuteNonQuery();
                            // If no client row lies under the source, the whole move stops here;
                            // the finally Rollback leaves the database unchanged and the caller
                            // gets 0.
                            if (ret < 1) return ret;

                            //すべてのアクションからロックを外したいので、keyがマッチするサーバオブジェクトのロックを解除する
                            command.CommandText = "UPDATE svr_object SET lock_flg = 0, MODIFY_DATE=@MODIFY_DATE WHERE key like @key ESCAPE '?'";

                            // The second update reuses the source key to clear lock_flg on the
                            // matching server rows. Because it must also match at least one row, a
                            // source with client rows but no server rows aborts and undoes the
                            // first update.
                            command.Parameters.Clear();
                            prm = new SQLiteParameter("@key", key);
                            command.Parameters.Add(prm);
                            prm = new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(System.DateTime.Now));
                            command.Parameters.Add(prm);
                            ret = command.ExecuteNonQuery();
                            if (ret < 1) return ret;

                            //移動先の関連オブジェクトのdownload_flgを1にする
                            command.CommandText = "UPDATE clnt_object SET proc_flg = 0, download_flg = 1, MODIFY_DATE=@MODIFY_DATE WHERE key like @key ESCAPE '?'";

                            // The key is rebuilt the same way for the destination folder and
                            // serves both remaining statements.
                            key = Utils.MakeRelativePath(account.DordetiaFolder, msg.DistinationPath).Replace("\\", "/").TrimEnd('/');
                            key = key.Replace("%", "?%");
                            key = key.Replace("_", "?_");
                            key += "/%";
                            command.Parameters.Clear();
                            prm = new SQLiteParameter("@key", key);
                            command.Parameters.Add(prm);
                            prm = new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(System.DateTime.Now));
                            command.Parameters.Add(prm);
                            // Third update: client rows under the destination get proc_flg 0 and
                            // download_flg 1, while their lock_flg is left as it is, unlike the
                            // source rows.
                            ret = command.ExecuteNonQuery();
                            if (ret < 1) return ret;

                            //移動先のオブジェクトをアップロードさせたいので、keyがマッチするサーバオブジェクトのアップロードフラグを立てる
                            command.CommandText = "UPDATE svr_object SET upload_flg = 1, MODIFY_DATE=@MODIFY_DATE WHERE key like @key ESCAPE '?'";

                            command.Parameters.Clear();
                            prm = new SQLiteParameter("@key", key);
                            command.Parameters.Add(prm);
                            prm = new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(System.DateTime.Now));
                            command.Parameters.Add(prm);
                            // The fourth update flags the destination's server rows with
                            // upload_flg 1. A zero count here still discards the three earlier
                            // updates.
                            ret = command.ExecuteNonQuery();
                            if (ret < 1) return ret;

                            // Commit is reached only when all four updates matched at least one
                            // row.
                            trn.Commit();//コミット
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        // Any exception yields 0, including one thrown by Commit, so only a
                        // positive value means the move was committed.
                        ret = 0;
                    }
                    finally
                    {
                        try
                        {
                            // This Rollback runs on every exit, including early returns and after
                            // a successful Commit. The empty catch absorbs any error it raises
                            // when there is nothing left to roll back.
                            trn.Rollback();//例外で抜けたらロールバック
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // This returns the row count of the last statement that ran. A value of 0 or less
            // means the move was not committed, and exceptions yield 0.
            return ret;
        }

        /// <summary>
        /// データベースを修正する
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static long UpdateProcAndAuto(string guid, long id, long auto_flg, long proc_flg)
        {
            // ret becomes the number of clnt_object rows whose id matched. 0 means nothing was
            // committed.
            long ret = 0;

            using (SQLiteConnection conn = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();

                using (SQLiteTransaction trn = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) // データベース接続時通常使用する分離レベル
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // Both flags are overwritten with the caller's values exactly as
                            // given; no range check is made on auto_flg or proc_flg.
                            command.CommandText = "UPDATE clnt_object SET auto_flg = @auto_flg, proc_flg=@proc_flg WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("auto_flg", auto_flg));
                            command.Parameters.Add(new SQLiteParameter("proc_flg", proc_flg));
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            ret = command.ExecuteNonQuery();
                            // With no matching id the method returns 0 before Commit, and the
                            // finally Rollback ends the unused transaction.
                            if (ret < 1) return ret;
                            trn.Commit();//コミット

                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged and ret is not reset here, so the method
                        // returns the value last assigned before the throw.
                        Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    }
                    finally
                    {
                        try
                        {
                            // Runs on every exit path; any error it raises is ignored.
                            trn.Rollback();//例外で抜けたらロールバック
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// オープンアクション用フラグを付与する
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static long UpdateOpenFlg(string guid, string path)
        {
            // The method clears the open mark on every client row, then sets it on the rows whose
            // upper-cased path equals the given path.
            long ret = 0;

            using (SQLiteConnection conn = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();

                using (SQLiteTransaction trn = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) // データベース接続時通常使用する分離レベル
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // Clearing first means that after commit, open_flg 1 remains only on
                            // rows with the requested path.
                            command.CommandText = "UPDATE clnt_object SET open_flg = 0";
                            ret = command.ExecuteNonQuery();
                            // An empty clnt_object table returns 0 here, since the clearing update
                            // touched no rows.
                            if (ret < 1) return ret;

                            command.CommandText = "UPDATE clnt_object SET open_flg = 1 WHERE path_upper = @path_upper";
                            command.Parameters.Clear();
                            // path is upper-cased and compared with path_upper, so the match
                            // ignores letter case. A null path throws here, and the catch then
                            // returns 0.
                            command.Parameters.Add(new SQLiteParameter("path_upper", path.ToUpper()));
                            ret = command.ExecuteNonQuery();
                            // If no row has this path, the method returns 0 and the Rollback
                            // undoes the clearing, so the previous marks survive. Example: with
                            // rows A (open_flg 1) and B, calling with path C clears A, finds no C,
                            // and A keeps open_flg 1.
                            if (ret < 1) return ret;

                            // After Commit, ret is the count from the second update: the rows that
                            // now carry open_flg 1.
                            trn.Commit();//コミット
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        ret = 0;
                    }
                    finally
                    {
                        try
                        {
                            trn.Rollback();//例外で抜けたらロールバック
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// バッチ処理用のオブジェクト更新実行(ファイルがバーチャルの場合)
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="id"></param>
        /// <param name="create_date"></param>
        /// <param name="last_modify_date"></param>
        /// <param name="last_access_date"></param>
        /// <param name="etag"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static long UpdateAfterVirtualbyBatch(string guid, long id, DateTime create_date, DateTime last_modify_date, DateTime last_access_date, string etag, long size, string fs_file_id)
        {
            // The method copies file-system metadata into one client row and returns how many rows
            // matched the id.
            long ret = 0;

            using (SQLiteConnection conn = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();

                using (SQLiteTransaction trn = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) // データベース接続時通常使用する分離レベル
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // Only clnt_object is touched; the server row and every flag column
                            // stay as they are.
                            command.CommandText = "UPDATE clnt_object SET create_date = @create_date, last_modify_date = @last_modify_date, last_access_date = @last_access_date, etag = @etag, size = @size, fs_file_id = @fs_file_id WHERE id = @id";
                            command.Parameters.Clear();

                            command.Parameters.Add(new SQLiteParameter("id", id));
                            // Dates go through Utils.DateTimeTextOf, as everywhere in this class,
                            // so the columns hold that text form rather than DateTime values.
                            command.Parameters.Add(new SQLiteParameter("create_date", Utils.DateTimeTextOf(create_date)));
                            command.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                            command.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_access_date)));
                            command.Parameters.Add(new SQLiteParameter("etag", etag));
                            command.Parameters.Add(new SQLiteParameter("size", size));
                            command.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));

                            ret = command.ExecuteNonQuery();
                            // 0 means no row has this id; the method returns before Commit and
                            // nothing changes.
                            if (ret < 1) return ret;
                            trn.Commit();//コミット
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    }
                    finally
                    {
                        try
                        {
                            trn.Rollback();//例外で抜けたらロールバック
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// ダウンロード後の内容をデータベースに反映する
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="id"></param>
        /// <param name="key"></param>
        /// <param name="svr_last_modify_date"></param>
        /// <param name="svr_etag"></param>
        /// <param name="svr_size"></param>
        /// <param name="clt_last_modify_date"></param>
        /// <param name="last_access_date"></param>
        /// <param name="clt_etag"></param>
        /// <param name="clt_size"></param>
        /// <param name="fs_file_id"></param>
        /// <param name="comm_date"></param>
        /// <returns></returns>
        public static long UpdateObjectAfterDownload(string guid, long id, string key,
                                                    DateTime svr_last_modify_date, string svr_etag, long svr_size,
                                                    DateTime clt_last_modify_date, DateTime last_access_date, string clt_etag, long clt_size,
                                                    string fs_file_id, DateTime comm_date,
                                                    bool update_proc_flg
        )
        {
            // On success ret is the row count of the client update. It is 0 or less when either
            // update matched nothing or an exception occurred.
            long ret = 0;
            using (SQLiteConnection conn = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();

                using (SQLiteTransaction trn = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) // データベース接続時通常使用する分離レベル
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // The server row takes the server-side key, date, etag and size, while
                            // the client row below takes the client-side values, so the two tables
                            // record both sides of the download.
                            command.CommandText = "UPDATE svr_object SET key = @key, last_modify_date=@last_modify_date, etag=@etag,size=@size WHERE id = @id";
                            command.Parameters.Clear();

                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("key", key));
                            command.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(svr_last_modify_date)));
                            command.Parameters.Add(new SQLiteParameter("etag", svr_etag));
                            command.Parameters.Add(new SQLiteParameter("size", svr_size));

                            ret = command.ExecuteNonQuery();
                            // A missing server row stops the method before the client row is read
                            // or changed, and the finally Rollback ends the transaction.
                            if (ret < 1)
                            {
                                Log.WriteSequenceTraceLog(System.Reflection.MethodInfo.GetCurrentMethod(), string.Format("end\tret:{0}", ret));
                                return ret;
                            }
                            {
                                //対象オブジェクトがconflictフラグが建っているか確認
                                command.CommandText = "SELECT unmanaged_flg FROM clnt_object WHERE id = @id";
                                command.Parameters.Add(new SQLiteParameter("id", id));
                                SQLiteDataReader reader = command.ExecuteReader();
                                long conflict = 0;

                                while (reader.Read())
                                {
                                    // If several rows matched, the last one read wins. A NULL
                                    // value makes Convert.ToInt64 throw, which the outer catch
                                    // turns into a 0 result.
                                    conflict = Convert.ToInt64(reader[0]);              //競合フラグ
                                }
                                try
                                {
                                    // The reader is closed before the same command runs another
                                    // statement; a failure while closing is ignored.
                                    reader.Close();
                                }
                                catch(Exception ex)
                                { }
                                // update_proc_flg decides whether proc_flg is also reset to 0.
                                // Both variants set download_flg 1 and comm_ret 0 and store
                                // comm_date.
                                if (update_proc_flg)
                                {
                                    command.CommandText = "UPDATE clnt_object SET unmanaged_flg = @unmanaged_flg, conflict_flg = @conflict_flg, last_modify_date=@last_modify_date,last_access_date=@last_access_date, etag=@etag, size=@size, proc_flg=0, download_flg=1, fs_file_id=@fs_file_id, comm_date=@comm_date, comm_ret =0 WHERE id = @id";
                                }
                                else
                                {
                                    command.CommandText = "UPDATE clnt_object SET unmanaged_flg = @unmanaged_flg, conflict_flg = @conflict_flg, last_modify_date=@last_modify_date,last_access_date=@last_access_date, etag=@etag, size=@size, download_flg=1, fs_file_id=@fs_file_id, comm_date=@comm_date, comm_ret =0 WHERE id = @id";
                                }
                                    // The command still holds the parameters from the server
                                    // update and the SELECT, so they are cleared before the client
                                    // update is bound.
                                    command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(clt_last_modify_date)));
                                command.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_access_date)));
                                // Both flags receive the value read above. Example: unmanaged_flg
                                // 1 gives conflict_flg 1 and unmanaged_flg 1, while unmanaged_flg
                                // 0 clears any previous conflict_flg to 0.
                                command.Parameters.Add(new SQLiteParameter("conflict_flg", conflict));   //競合状態を保持
                                command.Parameters.Add(new SQLiteParameter("unmanaged_flg", conflict)); //競合状態を保持
                                command.Parameters.Add(new SQLiteParameter("etag", clt_etag));
                                command.Parameters.Add(new SQLiteParameter("size", clt_size));
                                command.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                                command.Parameters.Add(new SQLiteParameter("comm_date", Utils.DateTimeTextOf(comm_date)));
                                command.Parameters.Add(new SQLiteParameter("id", id));

                                ret = command.ExecuteNonQuery();
                                // If no client row has this id, the method returns here and the
                                // Rollback undoes the server update made above.
                                if (ret < 1)
                                {
                                    Log.WriteSequenceTraceLog(System.Reflection.MethodInfo.GetCurrentMethod(), string.Format("end\tret:{0}", ret));
                                    return ret;
                                }
                            }
                            // The server and client updates are committed together.
                            trn.Commit();//コミット

                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        ret = 0;
                    }
                    finally
                    {
                        try
                        {
                            trn.Rollback();//例外で抜けたらロールバック
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// ダウンロード中のアクションを片っ端からLOCKにするメソッド
        /// </summary>
        /// <param name="guid"></param>
        public static void UpdateUnlockProcessingToLocked(string guid)
        {
            // The method turns every lock_flg value 2 into 1 in both tables. It returns nothing,
            // so callers cannot tell how many rows changed or whether it failed.
            using (var conn = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();

                using (SQLiteTransaction trn = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) // データベース接続時通常使用する分離レベル
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            command.CommandText = "UPDATE clnt_object SET lock_flg=@Locked WHERE lock_flg = @UnlockProcessing";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("Locked", 1));
                            command.Parameters.Add(new SQLiteParameter("UnlockProcessing", 2));
                            // The row count is not checked. Zero matching rows is a normal outcome
                            // and does not prevent the second update or the commit.
                            command.ExecuteNonQuery();

                            // The server table gets the same 2-to-1 conversion inside the same
                            // transaction, so both tables change together.
                            command.CommandText = "UPDATE svr_object SET lock_flg=@Locked WHERE lock_flg = @UnlockProcessing";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("Locked", 1));
                            command.Parameters.Add(new SQLiteParameter("UnlockProcessing", 2));
                            command.ExecuteNonQuery();

                            trn.Commit();
                        }                        
                    }
                    catch (Exception ex)
                    {
                        // Errors are only logged; without a commit, the finally Rollback leaves
                        // both tables as they were.
                        Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    }
                    finally
                    {
                        try
                        {
                            trn.Rollback();//例外で抜けたらロールバック
                        }
                        catch
                        {
                        }
                    }

                }
            }
        }
        /// <summary>
        /// バッチ処理用のインサートを実行する
        /// </summary>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <param name="type"></param>
        /// <param name="last_modify_date"></param>
        /// <param name="etag"></param>
        /// <param name="size"></param>
        /// <param name="can_read"></param>
        /// <param name="can_write"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static long InsertbyBatch(string path, string key,
                                        long type, DateTime last_modify_date, string etag, long size,
                                        long can_read, long can_write,
                                        string guid
                                        )
        {
            // On any failure 0 or less is returned, even if id was already read before the
            // rollback.
            long ret = 0;
            // id holds the row id allocated in the sequence table. On success it is the value
            // returned, and both the svr_object and clnt_object rows inserted below use it.
            long id = 0;
            // path_upper is computed once. The sequence and svr_object rows receive it as is,
            // while the clnt_object row gets it with trailing backslashes trimmed.
            string path_upper = path.ToUpper();
            using (SQLiteConnection conn = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();

                using (SQLiteTransaction trn = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) // データベース接続時通常使用する分離レベル
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // Inserting into sequence is what allocates the new id; the row itself
                            // records only the upper-cased path.
                            command.CommandText = "INSERT INTO sequence (path_upper) values (@path_upper)";
                            command.Parameters.Clear();

                            command.Parameters.Add(new SQLiteParameter("path_upper", path_upper));

                            ret = command.ExecuteNonQuery();
                            if (ret < 1) return ret;

                            // last_insert_rowid() is scoped to the connection, so it returns the
                            // rowid of the sequence insert just made on this connection.
                            command.CommandText = "SELECT last_insert_rowid()";
                            SQLiteDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                id = Convert.ToInt64(reader[0]);
                            }
                            try
                            {
                                // The reader is closed before the command is reused for the next
                                // INSERT; errors while closing are ignored.
                                reader.Close();
                            }
                            catch(Exception ex)
                            { }
                            // The new server row starts with del_flg 0 and upload_flg 1.
                            command.CommandText = "INSERT INTO svr_object (id, path_upper, key, type, last_modify_date, etag, size, del_flg, can_read, can_write, upload_flg, CREATE_DATE, MODIFY_DATE) VALUES (@id, @path_upper, @key, @type, @last_modify_date, @etag, @size, 0, @can_read, @can_write, 1, @CREATE_DATE, @MODIFY_DATE)";
                            command.Parameters.Clear();

                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                            command.Parameters.Add(new SQLiteParameter("key", key));
                            command.Parameters.Add(new SQLiteParameter("type", type));
                            command.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                            command.Parameters.Add(new SQLiteParameter("etag", etag));
                            command.Parameters.Add(new SQLiteParameter("size", size));
                            command.Parameters.Add(new SQLiteParameter("can_read", can_read));
                            command.Parameters.Add(new SQLiteParameter("can_write", can_write));
                            command.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(System.DateTime.Now)));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(System.DateTime.Now)));

                            ret = command.ExecuteNonQuery();
                            if (ret < 1)
                            {
                                Log.WriteSequenceTraceLog(System.Reflection.MethodInfo.GetCurrentMethod(), string.Format("end\tret:{0}", ret));
                                return ret;
                            }
                            // The client row looks up its parent by parent_path_upper three times:
                            // for directory_id, for auto_flg (inherited from the parent) and for
                            // proc_flg. Folders (folder_flg 1) get proc_flg 0; other entries get 2
                            // when the parent has auto_flg 1, and 0 otherwise. Example: a file
                            // under a parent with auto_flg 1 gets auto_flg 1 and proc_flg 2.
                            // Without a parent row these subqueries yield NULL. lock_flg, size and
                            // the del, conflict and download flags start at 0.
                            command.CommandText = "INSERT INTO clnt_object (id, path, path_upper, key, directory_id, name, folder_flg, object_create_date, last_modify_date, last_access_date, size, auto_flg, lock_flg, proc_flg, del_flg, conflict_flg, download_flg, CREATE_DATE, MODIFY_DATE) VALUES (@id, @path, @path_upper, @key, (SELECT parent.id FROM clnt_object as parent WHERE parent.path_upper = @parent_path_upper), @name, @folder_flg, @object_create_date, @last_modify_date, @last_access_date, 0, (SELECT parent.auto_flg FROM clnt_object as parent WHERE parent.path_upper = @parent_path_upper), 0,case @folder_flg when 1 then 0 else (SELECT case parent.auto_flg when 1 then 2 else 0 end FROM clnt_object as parent WHERE parent.path_upper = @parent_path_upper) end, 0, 0, 0, @CREATE_DATE, @MODIFY_DATE) ";
                            command.Parameters.Clear();

                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("path", path.TrimEnd('\\')));
                            command.Parameters.Add(new SQLiteParameter("path_upper", path_upper.TrimEnd('\\')));
                            command.Parameters.Add(new SQLiteParameter("key", key));
                            // name is the last path segment, taken from the path as given.
                            command.Parameters.Add(new SQLiteParameter("name", System.IO.Path.GetFileName(path)));
                            // type is stored as folder_flg, so the value 1 marks a folder both
                            // here and in the proc_flg CASE above.
                            command.Parameters.Add(new SQLiteParameter("folder_flg", type));
                            command.Parameters.Add(new SQLiteParameter("object_create_date", Utils.DateTimeTextOf(last_modify_date))); //作成日はwindowsフォルダから取得しても1980/01/01になってしまうため、新規作成時は最終更新日と同期する。
                            command.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                            // last_access_date is also set from last_modify_date, so all three
                            // date columns start with the same value.
                            command.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_modify_date)));
                            command.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(System.DateTime.Now)));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(System.DateTime.Now)));

                            // parent_path_upper is bound once and reused by the three subqueries.
                            command.Parameters.Add(new SQLiteParameter("parent_path_upper", GetParentPathUpper(path_upper)));

                            ret = command.ExecuteNonQuery();
                            if (ret < 1)
                            {
                                Log.WriteSequenceTraceLog(System.Reflection.MethodInfo.GetCurrentMethod(), string.Format("end\tret:{0}", ret));
                                return ret;
                            }
                            // The sequence row and both object rows are kept or discarded
                            // together, since Commit runs only after all three inserts succeed.
                            trn.Commit();//コミット
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        id = 0;
                    }
                    finally
                    {
                        try
                        {
                            trn.Rollback();//例外で抜けたらロールバック
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return id;
        }
        /// <summary>
        /// バッチ処理用の更新処理を実行する
        /// </summary>
        /// <param name="id"></param>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <param name="type"></param>
        /// <param name="last_modify_date"></param>
        /// <param name="etag"></param>
        /// <param name="size"></param>
        /// <param name="can_read"></param>
        /// <param name="can_write"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        public static long UpdatebyBatch(long id, string path, string key,
                                        long type, DateTime last_modify_date, string etag, long size,
                                        long can_read, long can_write,
                                        long lock_flg, long auto_flg, bool update_auto_flg,
                                        Account account)
        {
            // On success ret is the row count of the client update. 0 or less means both tables
            // were left unchanged.
            long ret = 0;
            // The account is used only for its GUID, which selects the database.
            using (SQLiteConnection conn = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            {
                conn.Open();

                using (SQLiteTransaction trn = conn.BeginTransaction(System.Data.IsolationLevel.Serializable)) // データベース接続時通常使用する分離レベル
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // The server row is refreshed from the batch values and undeleted
                            // (del_flg 0). lock_flg takes the caller's value unless it is
                            // currently 2, which is kept for UpdateUnlockProcessingToLocked to
                            // turn into 1. Example: a stored 2 with argument 0 stays 2, while a
                            // stored 1 with argument 0 becomes 0.
                            command.CommandText = "UPDATE svr_object SET key=@key , type=@type, etag = @etag, last_modify_date = @last_modify_date, size=@size, del_flg = 0, can_read=@can_read, can_write=@can_write, MODIFY_DATE=@MODIFY_DATE, lock_flg=CASE WHEN lock_flg=2 THEN lock_flg ELSE @lock_flg END WHERE id = @id";
                            command.Parameters.Clear();

                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("key", key));
                            command.Parameters.Add(new SQLiteParameter("type", type));
                            command.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                            command.Parameters.Add(new SQLiteParameter("etag", etag));
                            command.Parameters.Add(new SQLiteParameter("size", size));
                            command.Parameters.Add(new SQLiteParameter("can_read", can_read));
                            command.Parameters.Add(new SQLiteParameter("can_write", can_write));
                            command.Parameters.Add(new SQLiteParameter("lock_flg", lock_flg));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(System.DateTime.Now)));

                            ret = command.ExecuteNonQuery();
                            // A missing server row stops the method before the client row is
                            // touched.
                            if (ret < 1)
                            {
                                Log.WriteSequenceTraceLog(System.Reflection.MethodInfo.GetCurrentMethod(), string.Format("end\tret:{0}", ret));
                                return ret;
                            }
                            // With update_auto_flg set, the client row also takes the new auto_flg
                            // and is reset to download_flg 0 and size 0. Without it, auto_flg,
                            // download_flg and size are left alone and MODIFY_DATE is stamped
                            // instead.
                            if (update_auto_flg)
                            {
                                command.CommandText = "UPDATE clnt_object SET key=@key, path=@path, lock_flg=CASE WHEN lock_flg=2 THEN lock_flg ELSE @lock_flg END, proc_flg=0,  del_flg = 0, download_flg=0, size = 0, auto_flg = @auto_flg, conflict_flg = @conflict_flg, unmanaged_flg = @unmanaged_flg WHERE id = @id";
                            }
                            else
                            {
                                command.CommandText = "UPDATE clnt_object SET key=@key, path=@path, lock_flg=CASE WHEN lock_flg=2 THEN lock_flg ELSE @lock_flg END, proc_flg=0,  del_flg = 0, conflict_flg = @conflict_flg, unmanaged_flg = @unmanaged_flg, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                            }
                            // Both variants reset proc_flg, del_flg, conflict_flg and
                            // unmanaged_flg to 0 and apply the same lock_flg rule as the server
                            // row.
                            command.Parameters.Clear();

                            command.Parameters.Add(new SQLiteParameter("path", path.TrimEnd('\\')));
                            command.Parameters.Add(new SQLiteParameter("path_upper", path.ToUpper().TrimEnd('\\')));
                            command.Parameters.Add(new SQLiteParameter("key", key));
                            command.Parameters.Add(new SQLiteParameter("lock_flg", lock_flg));
                            command.Parameters.Add(new SQLiteParameter("auto_flg", auto_flg));
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            // The zeros are cast to object so that the constructor taking a value
                            // is chosen; a bare 0 literal would convert to DbType and bind to that
                            // overload instead.
                            command.Parameters.Add(new SQLiteParameter("conflict_flg", (object)0));
                            command.Parameters.Add(new SQLiteParameter("unmanaged_flg", (object)0));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(System.DateTime.Now)));

                            ret = command.ExecuteNonQuery();
                            // If no client row has this id, the method returns here and the
                            // Rollback undoes the server update already made.
                            if (ret < 1)
                            {
                                return ret;
                            }
                            trn.Commit();//コミット
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        // Any exception returns 0, and the finally Rollback discards both updates.
                        ret = 0;
                    }
                    finally
                    {
                        try
                        {
                            trn.Rollback();//例外で抜けたらロールバック
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return ret;
        }
    }
}
