/*
 * Applies changes to the per-account SQLite object database, which holds a server-side table
 * (svr_object) and a client-side table (clnt_object). Each method that touches the database opens
 * its own connection from GetObjectConnectionString for the given guid and begins a Serializable
 * transaction. It then runs one to three UPDATE statements in a fixed order, returning early
 * without committing whenever a statement reports fewer than one affected row, so earlier
 * statements in the same call are undone. Otherwise it commits and then calls Rollback in a
 * finally block, swallowing any error from that call. Callers get the affected-row count of the
 * last statement run, or 0 (or false) after an exception that is logged with the current method.
 * The methods share no in-memory state, only the database file, so they can be called in any
 * order.
 */
using System;

namespace Dordetia.DB
{
    public partial class DataHelper
    {
        /// <summary>オブジェクト基本情報を更新します（オブジェクトがWebアプリサーバ上で更新されたため）</summary>
        /// <param name="id"></param>
        /// <param name="etag"></param>
        /// <param name="size"></param>
        /// <param name="last_access_date"></param>
        public static int UpdateSvrFromWebPartFromPartData(int id, string key, long type, DateTime LastModifyDate, string etag, long? size, long can_read, long can_write
                                                        , DateTime last_access_date, DateTime comm_date, string guid, long download_flg)
        {
            // Holds the row count of the most recent UPDATE. The caller gets the clnt_object count
            // on success, the 0 from whichever UPDATE matched nothing, or 0 after a logged
            // exception. Both tables are written inside one transaction so that the server and
            // client rows for the id are saved together or not at all.
            var ret = 0;

            // using
            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(guid)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    // Every early return below leaves the transaction uncommitted, so the Rollback
                    // in the finally block discards any UPDATE already run in this call.
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            // SVRデータベースの更新
                            myCommand.CommandText = "UPDATE svr_object SET key=@key, type=@type, etag = @etag, last_modify_date = @last_modify_date,  size=@size, can_read=@can_read, can_write=@can_write, upload_flg=1 WHERE id = @id";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("key", key));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("type", type));
                            // Dates are written as text produced by DateTimeTextOf; every date
                            // column in this file is set through that helper rather than bound as
                            // a DateTime.
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("last_modify_date", Dordetia.Common.Utils.DateTimeTextOf(LastModifyDate)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("etag", etag));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("size", size));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("can_read", can_read));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("can_write", can_write));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            // Besides the caller's fields, this statement also forces upload_flg
                            // to 1 on the server row.
                            ret = myCommand.ExecuteNonQuery();
                            // Zero rows means no svr_object row has this id. Returning here skips
                            // the client-side work, and with no Commit the transaction is rolled
                            // back, so 0 reaches the caller.
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // The client row's unmanaged_flg decides which of two UPDATE texts is
                            // used next.
                            myCommand.CommandText = "SELECT unmanaged_flg FROM clnt_object WHERE id = @id";
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            var sdr = myCommand.ExecuteReader();
                            // Stays 0 when clnt_object has no row for the id, so a missing client
                            // row takes the managed branch, and the later UPDATE then matches
                            // nothing and returns 0.
                            long unmanaged = 0;
                            while (sdr.Read())
                            {
                                // If several rows come back, the value from the last row read
                                // wins.
                                unmanaged = Convert.ToInt64(sdr[0]);
                            }
                            try
                            {
                                // The reader is closed before the same command runs another
                                // statement. Any error from Close is ignored so it cannot abort
                                // the update.
                                sdr.Close();
                            }
                            catch (Exception)
                            {
                            }
                            // With flag 0 only the sync fields are refreshed. With flag 1 the same
                            // fields are written and unmanaged_flg and conflict_flg are reset to
                            // 0, turning the row back into a managed one with no conflict mark.
                            if (unmanaged == 0)
                            {// unmanaged_flgが0(管理対象)の時
                                myCommand.CommandText = "UPDATE clnt_object SET etag = @etag, size=@size, proc_flg = @proc_flg , comm_date=@comm_date , comm_ret=@comm_ret, last_access_date=@last_access_date,download_flg=@download_flg WHERE id = @id";
                            }
                            else if (unmanaged == 1)
                            {// unmanaged_flgが1(未管理対象)の時
                                myCommand.CommandText = "UPDATE clnt_object SET etag = @etag, size=@size, unmanaged_flg = 0, conflict_flg = 0, proc_flg = @proc_flg , comm_date=@comm_date , comm_ret=@comm_ret, last_access_date=@last_access_date,download_flg=@download_flg WHERE id = @id";
                            }

                            // The parameter set is rebuilt because this UPDATE uses a different
                            // set of names (proc_flg, comm_date, comm_ret, download_flg) from the
                            // statements before it.
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("etag", etag));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("size", size));
                            // The (object) cast makes C# pick the SQLiteParameter(string, object)
                            // overload. A bare literal 0 converts implicitly to an enum and would
                            // bind to the overload whose second argument is a DbType instead of a
                            // value.
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("proc_flg", (object)0));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("comm_date", Dordetia.Common.Utils.DateTimeTextOf(comm_date)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("comm_ret", (object)0));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("last_access_date", Dordetia.Common.Utils.DateTimeTextOf(last_access_date)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("download_flg", download_flg));

                            // A missing clnt_object row gives 0 here, and the svr_object change
                            // made above is rolled back with it.
                            ret = myCommand.ExecuteNonQuery();
                            if (1 > ret)
                            {
                                return ret;
                            }
                        }
                        // Commit
                        myTran.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A failure in either UPDATE, the SELECT or Commit is logged with the
                        // current method and reported to the caller as 0 affected rows.
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        ret = 0;
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            // After a successful Commit there is nothing left to roll back, and
                            // any exception from this call is swallowed. After an early return or
                            // an exception, it undoes whatever this call wrote.
                            myTran.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // On success this is the clnt_object row count from the second UPDATE.
            return ret;
        }

        /// <summary>オブジェクト基本情報 と クライアント固有情報を更新します（オブジェクトが削除されたことをクライアント上に反映するため）</summary>
        /// <param name="account"></param>
        /// <param name="id"></param>
        public static long UpdateDeleteFlg(Dordetia.Common.Account account, long id)
        {
            // The two-argument form always marks the object deleted with del_flg 1. The
            // three-argument overload lets a caller write any flag value, such as 0.
            return UpdateDeleteFlg(account, id, 1);
        }
        public static long UpdateDeleteFlg(Dordetia.Common.Account account, long id, long delFlg)
        {
            // Same return shape as the other updaters: the last row count, 0 if the server row was
            // missing, or 0 after an exception.
            long ret = 0;

            // using
            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(account.GUID)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            // The server row is updated first. If no svr_object row has this id,
                            // the client row is left untouched and nothing is committed.
                            myCommand.CommandText = "UPDATE svr_object SET del_flg=@del_flg, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("del_flg", delFlg));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            // DateTime.Now is read separately for each table, so the two
                            // MODIFY_DATE values can differ by the time that passes between the
                            // statements.
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(System.DateTime.Now)));
                            ret = myCommand.ExecuteNonQuery();
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // The client row gets the same del_flg value, with proc_flg reset to 0
                            // in the same statement.
                            myCommand.CommandText = "UPDATE clnt_object SET proc_flg = @proc_flg, del_flg=@del_flg, MODIFY_DATE=@MODIFY_DATE WHERE id = @id";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("proc_flg", (object)0));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("del_flg", delFlg));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(System.DateTime.Now)));
                            ret = myCommand.ExecuteNonQuery();
                            // Both rows must match for Commit to run; a missing client row rolls
                            // back the server change too.
                            if (1 > ret)
                            {
                                return ret;
                            }
                        }
                        // Commit
                        myTran.Commit();
                    }
                    catch (Exception ex)
                    {
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        // Forces the result to 0 even if the first UPDATE had already counted a
                        // row.
                        ret = 0;
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            myTran.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>オブジェクト基本情報 と クライアント固有情報を更新します(管理者)（開始カウントのパス変更処理のため）</summary>
        /// <param name="account"></param>
        /// <param name="oldPath"></param>
        /// <param name="newPath"></param>
        public static long UpdatePathForFolder(Dordetia.Common.Account account, string oldPath, string newPath)
        {
            // Three statements run in order. First the folder's own client row is renamed. Then
            // path and key are rewritten for every client row under the folder. Finally keys are
            // rewritten in svr_object. If any step matches zero rows, the method stops before
            // Commit and every earlier step is rolled back.
            long ret = 0;

            // using
            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(account.GUID)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            // 親フォルダの名前だけは変更しておく
                            var newName = System.IO.Path.GetFileName(newPath) + "\\";
                            // newName is the last segment of newPath plus a trailing backslash;
                            // for example, newPath C:\Root\Docs\Plans gives Plans\. The folder's
                            // row is found by comparing path_upper with the upper-cased oldPath,
                            // so that lookup ignores letter case.
                            myCommand.CommandText = "UPDATE clnt_object SET name=@new_name WHERE path_upper=@path_upper";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("new_name", newName));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("path_upper", oldPath.ToUpper()));
                            ret = myCommand.ExecuteNonQuery();
                            // If the folder's own row is not found, nothing under it is changed
                            // and 0 is returned.
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // エスケープ文字の置き換えをしておく
                            var myEscKey = Dordetia.Common.Utils.MakeRelativePath(account.DordetiaFolder, oldPath).Replace("\\", "/");
                            // The relative key is turned into a LIKE pattern with '?' as the
                            // escape character: % and _ get a '?' prefix so they match literally,
                            // and /% is appended to select keys below the folder. For a relative
                            // path docs\a_b, the pattern becomes docs/a?_b/%.
                            myEscKey = myEscKey.Replace("%", "?%");
                            myEscKey = myEscKey.Replace("_", "?_");
                            myEscKey += "/%";
                            // oldkey and newKey keep the unescaped relative form with a trailing
                            // slash, for example docs/a_b/ and docs/Plans/. The slash makes
                            // REPLACE substitute a whole folder segment rather than part of a
                            // longer name.
                            var oldkey = Dordetia.Common.Utils.MakeRelativePath(account.DordetiaFolder, oldPath).Replace("\\", "/") + "/";
                            var newKey = Dordetia.Common.Utils.MakeRelativePath(account.DordetiaFolder, newPath).Replace("\\", "/") + "/";

                            // クライアント固有情報を更新する
                            myCommand.CommandText = "UPDATE clnt_object SET proc_flg=0, path=REPLACE(path,@old_path,@new_path), key=REPLACE(key,@old_key,@new_key), MODIFY_DATE=@MODIFY_DATE WHERE key like @esc_key ESCAPE '?'";
                            // SQLite REPLACE substitutes every occurrence of the old text within a
                            // value, not only a leading one. path is rewritten with the absolute
                            // oldPath and newPath, while key is rewritten with the relative forms.
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("old_path", oldPath));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("new_path", newPath));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("old_key", oldkey));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("new_key", newKey));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("esc_key", myEscKey));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(System.DateTime.Now)));
                            ret = myCommand.ExecuteNonQuery();
                            // If no clnt_object key matches the pattern, the method returns 0 here
                            // and the name change made above is rolled back with it.
                            if (1 > ret)
                            {
                                return ret;
                            }

                            //キャビネット情報を更新する
                            myCommand.CommandText = "UPDATE svr_object SET key=REPLACE(key,@old_key,@new_key), MODIFY_DATE=@MODIFY_DATE WHERE key like @esc_key ESCAPE '?'";
                            // Only key and MODIFY_DATE change on the server side. The same keys
                            // and pattern as the client update are used, so both tables move to
                            // the new prefix together.
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("old_key", oldkey));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("new_key", newKey));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("esc_key", myEscKey));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(System.DateTime.Now)));
                            ret = myCommand.ExecuteNonQuery();
                            // A zero count means no server key lies under the folder, and the
                            // client changes are then rolled back as well.
                            if (1 > ret)
                            {
                                return ret;
                            }
                        }
                        // Commit
                        myTran.Commit();
                    }
                    catch (Exception ex)
                    {
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        ret = 0;
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            myTran.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // When all three steps committed, this is the svr_object row count.
            return ret;
        }
        /// <summary>オブジェクト基本情報 と クライアント固有情報を更新します（日報追加時に親フォルダに紐づいたオブジェクトの削除フラグを立てるため）</summary>
        /// <param name="account"></param>
        /// <param name="key"></param>
        public static long UpdateDeleteFlgForFolder(Dordetia.Common.Account account, string key)
        {
            // Marks every object under the folder key as deleted, first in svr_object and then in
            // clnt_object. Each table must match at least one row, or nothing is committed.
            long ret = 0;

            // using
            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(account.GUID)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            // キャビネット情報を更新する
                            myCommand.CommandText = "UPDATE svr_object SET del_flg=1 WHERE key like @key ESCAPE '?'";
                            // エスケープ文字の置き換えをしておく
                            key = key.Replace("%", "?%");
                            // Escaping rewrites key itself, so the second statement reuses the
                            // escaped value. For example, docs/r_1/ becomes docs/r?_1/, and after
                            // TrimEnd and the appended /% the pattern is docs/r?_1/%.
                            key = key.Replace("_", "?_");
                            myCommand.Parameters.Clear();
                            // TrimEnd('/') strips all trailing slashes before one is added back,
                            // so docs/x and docs/x/ give the same pattern.
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("key", key.TrimEnd('/') + "/%"));
                            ret = myCommand.ExecuteNonQuery();
                            // With no server rows under the folder, the client rows are left alone
                            // and 0 is returned.
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // クライアント固有情報を更新する
                            // （日報追加時に親フォルダ削除チェックをして、子フォルダが削除されていた場合、
                            //   ローカルフォルダ存在チェックで削除されそうだが、日付比較など（ハッシュ比較か？）をしてしまい、
                            //   例えばローカルフォルダのそのファイルのタイムスタンプがそのフォルダ作成時刻よりも古い場合など、
                            //   Docodeも日報データも削除されず、アップロードもされないため、ずれていく可能性がある。
                            //   このため、削除対象フォルダ以下のファイルのタイムスタンプを全てクリアするため時刻クリア）
                            myCommand.CommandText = "UPDATE clnt_object SET proc_flg=0, del_flg=1, LAST_SYNC_DATE=NULL WHERE key like @key ESCAPE '?'";
                            // エスケープ文字の置き換えはしてあるのでここでは不要
                            myCommand.Parameters.Clear();
                            // Same pattern as the server update. For each matched client row,
                            // proc_flg is reset, del_flg is set, and LAST_SYNC_DATE is cleared to
                            // NULL.
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("key", key.TrimEnd('/') + "/%"));
                            ret = myCommand.ExecuteNonQuery();
                            // A zero count here rolls back the server-side delete flags set above.
                            if (1 > ret)
                            {
                                return ret;
                            }
                        }
                        // Commit
                        myTran.Commit();
                    }
                    catch (Exception ex)
                    {
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        // Any exception makes the result 0, whatever row counts were seen before
                        // it.
                        ret = 0;
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            myTran.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>オブジェクト基本情報 と クライアント固有情報を更新します（オブジェクトのコミット処理状態を変更するため）</summary>
        /// <param name="id"></param>
        public static long UpdateProc(string guid, long id, long Proc)
        {
            // Only clnt_object is touched: proc_flg of one row is set to the value the caller
            // gives.
            long ret = 0;

            // using
            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(guid)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            myCommand.CommandText = "UPDATE clnt_object SET proc_flg = @proc_flg WHERE id = @id";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("proc_flg", Proc));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            // A result of 0 means no row has this id; that 0 is returned without a
                            // Commit.
                            ret = myCommand.ExecuteNonQuery();
                            if (1 > ret)
                            {
                                return ret;
                            }
                        }
                        // Commit
                        myTran.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged; the method then falls through and returns
                        // whatever value ret holds.
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            myTran.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>オブジェクト基本情報 と クライアント固有情報を更新します。</summary>
        /// <param name="id"></param>
        public static long UpdateDeleteFlgWithSvrUpdate(string guid, long id, string key, long type, string etag, long? size, DateTime comm_date)
        {
            // Marks one object deleted and unlocked in both tables. On svr_object it also stores
            // the key, type, etag and size the caller passes in.
            long ret = 0;

            // using
            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(guid)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            myCommand.CommandText = "UPDATE svr_object SET key=@key, type=@type, etag = @etag, size=@size, del_flg=1, lock_flg=0 WHERE id = @id";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("key", key));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("type", type));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("etag", etag));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("size", size));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            // If the server row is missing, clnt_object is not touched and 0 is
                            // returned.
                            ret = myCommand.ExecuteNonQuery();
                            if (1 > ret)
                            {
                                return ret;
                            }

                            // The client row records the communication time and resets proc_flg
                            // and comm_ret to 0 in the same statement as the delete and unlock
                            // flags.
                            myCommand.CommandText = "UPDATE clnt_object SET proc_flg = @proc_flg, comm_date=@comm_date, comm_ret=@comm_ret , del_flg=1, lock_flg=0 WHERE id = @id";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("proc_flg", (object)0));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("comm_date", Dordetia.Common.Utils.DateTimeTextOf(comm_date)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("comm_ret", (object)0));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            ret = myCommand.ExecuteNonQuery();
                            // A missing client row rolls back the server-side delete as well.
                            if (1 > ret)
                            {
                                return ret;
                            }
                        }
                        // Commit
                        myTran.Commit();
                    }
                    catch (Exception ex)
                    {
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        // Any exception makes the result 0.
                        ret = 0;
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            myTran.Rollback();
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
        /// Stores the file-system object id read from the file at path on one client row and clears
        /// its download_flg. Returns false when no row matches or an exception occurs.
        /// </summary>
        public static bool UpdateObjectAfterSyncRecreate(string guid, int id, string path)
        {
            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(guid)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            int ret = 0;

                            myCommand.CommandText = "UPDATE clnt_object SET fs_file_id = @fs_file_id,download_flg=0 WHERE id = @id";
                            myCommand.Parameters.Clear();
                            // GetFileObjectID runs before the UPDATE. If it throws, the catch logs
                            // the exception and returns false with no row changed.
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("fs_file_id", Dordetia.Common.Utils.GetFileObjectID(path)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            ret = myCommand.ExecuteNonQuery();
                            // false is returned when no row matched. Exceptions are logged
                            // and also return false.
                            if (1 > ret)
                            {
                                // This return still passes through the finally block; its Rollback
                                // has nothing to undo, because the single UPDATE matched no row.
                                return false;
                            }

                            // Commit
                            myTran.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        // Covers failures from the id lookup, the UPDATE and Commit alike.
                        return false;
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            myTran.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Reached only after Commit completed, since both failure paths return false earlier.
            return true;
        }
        /// <summary>
        /// Rewrites the two dates, etag, size and proc_flg of one clnt_object row; svr_object is
        /// not touched.
        /// </summary>
        public static long UpdateObjectData(string guid, long id, DateTime last_modify_date, DateTime last_access_date, string etag, long size, RensaRex.FlgType proc_flg)
        {
            long ret = 0;

            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(guid)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            myCommand.CommandText = "UPDATE clnt_object SET last_modify_date = @last_modify_date, last_access_date = @last_access_date, etag = @etag, size = @size, proc_flg = @proc_flg WHERE id = @id";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("last_modify_date", Dordetia.Common.Utils.DateTimeTextOf(last_modify_date)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("last_access_date", Dordetia.Common.Utils.DateTimeTextOf(last_access_date)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("etag", etag));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("size", size));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("proc_flg", proc_flg));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            // A result of 0 means no row has this id; that 0 is returned before
                            // Commit.
                            ret = myCommand.ExecuteNonQuery();

                            if (1 > ret)
                            {
                                return ret;
                            }
                        }

                        // Commit
                        myTran.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged, and the method returns the value held in ret.
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            myTran.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // The row count of the single UPDATE.
            return ret;
        }
        /// <summary>
        /// Same update as UpdateObjectData, except that old_etag is also written from the caller's
        /// value alongside the new etag.
        /// </summary>
        public static long UpdateObjectDataWithOldEtag(string guid, long id, DateTime last_modify_date, DateTime last_access_date, string etag, string old_etag, long size, RensaRex.FlgType proc_flg)
        {
            long ret = 0;

            using (var connection = new System.Data.SQLite.SQLiteConnection(GetObjectConnectionString(guid)))
            {
                // Open
                connection.Open();

                // トランザクション
                using (var myTran = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        // コマンド作成
                        using (var myCommand = connection.CreateCommand())
                        {
                            myCommand.CommandText = "UPDATE clnt_object SET last_modify_date = @last_modify_date, last_access_date = @last_access_date, etag = @etag, old_etag = @old_etag, size = @size, proc_flg = @proc_flg WHERE id = @id";
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("last_modify_date", Dordetia.Common.Utils.DateTimeTextOf(last_modify_date)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("last_access_date", Dordetia.Common.Utils.DateTimeTextOf(last_access_date)));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("etag", etag));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("old_etag", old_etag));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("size", size));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("proc_flg", proc_flg));
                            myCommand.Parameters.Add(new System.Data.SQLite.SQLiteParameter("id", id));
                            ret = myCommand.ExecuteNonQuery();

                            // A result of 0 means no row has this id, and nothing is committed.
                            if (1 > ret)
                            {
                                return ret;
                            }
                        }

                        // Commit
                        myTran.Commit();
                    }
                    catch (Exception ex)
                    {
                        Dordetia.Common.Log.WriteException(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    }
                    finally
                    {
                        // なんらかの原因でrollbackしていない場合はrollback
                        try
                        {
                            myTran.Rollback();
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
        /// Forwards every argument unchanged to RenameObjectData and supplies
        /// RensaRex.ObjectType.FILE as the object type, so callers renaming a file need not pass a
        /// type; its result is returned as is.
        /// </summary>
        public static long RenameFileData(string old_path, string path, string key, DateTime create_date, DateTime last_modify_date
            , DateTime last_access_date, string etag, long size, long auto_flg, string fs_file_id, string guid)
        {

            return RenameObjectData(old_path, path, key, RensaRex.ObjectType.FILE, create_date, last_modify_date, last_access_date, etag, size, auto_flg, fs_file_id, guid);
        }
    }
}
