/*
 * Reads and writes the per-account SQLite databases kept under the common application data folder.
 * Each account guid has two files: an object database with client and server sync state for files
 * and folders, and an account database with the login record. Every method opens its own pooled
 * connection. Writers run inside a Serializable transaction, and most of them commit only when
 * their statement touched at least one row, leaving the finally block to roll back otherwise. Most
 * writers log exceptions and swallow them, so callers get 0 rather than an error; ProcFlgAllOff
 * and the foreign-key check in DeleteAllSequenceOfDelFlg let exceptions reach the caller. The two
 * read queries go through a LINQ to SQL DataContext built on the same connection strings.
 */
using Dordetia.Common;
using RensaRex;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Data.SQLite;

namespace Dordetia.DB
{
    public partial class DataHelper
    {
        #region NotSyncCabinet
        /// <summary>プレマウント制限リストをDBに登録する</summary> 
        public static void InsertNotSyncCabinet(string guid, List<NotSyncCabinet> notSyncCabinets)
        {
            // The guid picks the object database file, and the delete and every insert share one
            // transaction. If any insert fails, the rollback restores the rows that were there
            // before the delete.
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // An empty list clears the table and commits. A null list or an entry with
                        // a null Path throws inside the try, is logged, and the delete is rolled
                        // back with it.
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // ALL DELETE
                            command.CommandText = "DELETE FROM NotSyncCabinet";
                            command.Parameters.Clear();
                            command.ExecuteNonQuery();
                            // INSERT
                            foreach (var cln in notSyncCabinets)
                            {
                                command.CommandText =
                                    "INSERT INTO NotSyncCabinet VALUES (@Path, @IsNotSync)";
                                    // プレフィックスが付かないようにトリムする
                                command.Parameters.Clear();
                                // TrimStart removes every leading slash, so "/docs/a" and
                                // "//docs/a" are both stored as "docs/a".
                                command.Parameters.Add(new SQLiteParameter("Path", cln.Path.TrimStart('/')));
                                // The INSERT names no columns, so the two values fill the table's
                                // columns in declared order: path first, then the flag.
                                command.Parameters.Add(new SQLiteParameter("IsNotSync", cln.IsNotSync));
                                command.ExecuteNonQuery();
                            }
                            // Commit runs once, after the last insert, so the cleared table and
                            // the new rows become visible together.
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is not rethrown and the method returns normally, so the
                        // caller cannot tell that the previous contents were kept.
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        // 失敗はIgnoreされる
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
        }
        #endregion

        /// <summary>削除済みのシーケンスを削除する</summary>
        /// <param name="guid"></param>
        public static void DeleteAllSequenceOfDelFlg(string guid)
        {
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"pragma foreign_keys=1";
                    command.ExecuteNonQuery();
                    command.CommandText = @"pragma foreign_keys";
                    if ((long)command.ExecuteScalar() != 1)
                    {
                        throw new Exception("pragma foreign_keysの値を有効にできませんでした。");
                    }
                }

                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // Deletes sequence rows whose id belongs to an object with del_flg = 1
                            // in both clnt_object and svr_object; an object deleted on only one
                            // side keeps its row. With foreign keys enabled, any ON DELETE actions
                            // the schema declares against sequence run as part of this statement.
                            command.CommandText = @"delete from sequence where id in (select c.id from clnt_object c, svr_object s where (c.del_flg = 1 and s.del_flg = 1) and (c.id = s.id))";
                            command.ExecuteNonQuery();
                            // Commits even when nothing matched; this method returns no count.
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors from the delete are logged only, and the rollback in finally
                        // discards the partial work.
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
        }

        /// <summary>ACLをアップデートする</summary> 
        public static Int64 UpdateACL(string key, bool can_write, bool can_read, string guid)
        {
            // Returns the number of rows changed: 0 when nothing matched or an error occurred.
            Int64 return_value = 0;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // LIKE with ESCAPE '?' treats a "?%" or "?_" sequence as a literal %
                            // or _. The type condition limits the update to file and folder rows,
                            // so other object types under the same prefix keep their flags.
                            command.CommandText = "UPDATE svr_object SET can_read=@can_read, can_write=@can_write WHERE key like @key ESCAPE '?' AND (type = @type_file OR type = @type_folder)";
                            // SQLの特殊文字をエスケープする
                            key = key.Replace("%", "?%");
                            key = key.Replace("_", "?_");
                            command.Parameters.Clear();
                            // Booleans are stored as 1 or 0 integers.
                            command.Parameters.Add(new SQLiteParameter("can_read", can_read ? 1 : 0));
                            command.Parameters.Add(new SQLiteParameter("can_write", can_write ? 1 : 0));
                            // Example: key "docs/my_dir/" becomes "docs/my?_dir/" after escaping,
                            // then "docs/my?_dir" after the trim, then "docs/my?_dir/%". That
                            // pattern matches "docs/my_dir/a.txt" and deeper keys, but not the
                            // "docs/my_dir" row itself.
                            command.Parameters.Add(new SQLiteParameter("key", key.TrimEnd('/') + "/%"));
                            command.Parameters.Add(new SQLiteParameter("type_file", DordetiaObjectType.FILE));
                            command.Parameters.Add(new SQLiteParameter("type_folder", DordetiaObjectType.FOLDER));
                            // When no row matched, the method returns 0 without committing, and
                            // the finally rollback closes the empty transaction. A positive count
                            // is committed and then returned.
                            if (1 > (return_value = command.ExecuteNonQuery()))
                            {
                                return return_value;
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // If ExecuteNonQuery throws, return_value is still 0, so the caller
                        // receives 0 after the exception is logged.
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        // After a successful Commit there is nothing left to undo, and any
                        // exception this call raises is swallowed. On the early-return and error
                        // paths it discards the uncommitted work.
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
            return return_value;
            
        }

        /// <summary>LastSyncを更新する</summary> 
        public static Int64 UpdateLastSync(string guid, Int64 id)
        {
            // The timestamp used is two minutes before the current local time.
            return UpdateLastSync(guid, id, DateTime.Now.AddMinutes(-2));
        }

        /// <summary>LastSyncを更新する</summary> 
        public static Int64 UpdateLastSync(string guid, Int64 id, DateTime dateTime)
        {
            // Sets last_sync_date for the one clnt_object row with this id. An unknown id returns
            // 0 and nothing is committed.
            Int64 return_value = 0;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // The date is stored as text produced by Utils.DateTimeTextOf, the
                            // same form the by-path updates below write.
                            command.CommandText = "UPDATE clnt_object SET last_sync_date = @last_sync_date WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("last_sync_date", Utils.DateTimeTextOf(dateTime)));
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            if (1 > (return_value = command.ExecuteNonQuery()))
                            {
                                return return_value;
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
            return return_value;
        }

        /// <summary>指定したパスのおよび配下のLastSyncを更新する</summary> 
        /// ストア全体の同期日時を更新するときに使う
        public static Int64 UpdateLastSyncsByPath(Account account, string path, DateTime dateTime)
        {
            Int64 return_value = 0;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // Only live folders (folder_flg=1, del_flg=0) are stamped. Files and
                            // deleted folders under the path keep their existing last_sync_date.
                            command.CommandText =
                                "UPDATE clnt_object SET last_sync_date = @last_sync_date " +
                                "WHERE folder_flg=1 AND" +
                                      " del_flg=0 AND" +
                                      " key like @key ESCAPE '?'";
                            // The path is made relative to the account's sync folder and its
                            // separators are converted to forward slashes, to match the form in
                            // which keys are stored. For example, "C:\Dordetia\a\b" under "C:\Dordetia"
                            // would become "a/b".
                            var relative_path = Utils.MakeRelativePath(account.DordetiaFolder, path).Replace("\\", "/");
                            // SQLの特殊文字をエスケープする
                            relative_path = relative_path.Replace("%", "?%");
                            relative_path = relative_path.Replace("_", "?_");
                            // 配下を全部更新
                            relative_path = relative_path.TrimEnd('/') + "/%";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("last_sync_date", Utils.DateTimeTextOf(dateTime)));
                            command.Parameters.Add(new SQLiteParameter("key", relative_path));
                            // A result of 0 means no live folder lay under the path; nothing is
                            // committed in that case.
                            if (1 > (return_value = command.ExecuteNonQuery()))
                            {
                                return return_value;
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures are logged and the caller gets 0, or the count if the failure
                        // came after ExecuteNonQuery.
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
            return return_value;
        }

        /// <summary>指定したパスのおよび配下のLastAutoSyncを更新する</summary> 
        /// ストア全体の自動同期日時を更新するときに使う
        public static Int64 UpdateLastAutoSyncsByPath(Account account, string path, DateTime dateTime)
        {
            Int64 return_value = 0;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // Uses the same folder filter and key pattern as UpdateLastSyncsByPath
                            // but writes last_auto_sync_date, so the two timestamps can be
                            // advanced independently.
                            command.CommandText =
                                "UPDATE clnt_object SET last_auto_sync_date = @last_auto_sync_date " +
                                "WHERE folder_flg=1 AND" +
                                      " del_flg=0 AND" +
                                      " key like @key ESCAPE '?'";
                            // The path is turned into the stored key form: relative to the account
                            // folder, with forward slashes.
                            var relative_path = Utils.MakeRelativePath(account.DordetiaFolder, path).Replace("\\", "/");
                            // SQLの特殊文字をエスケープする
                            relative_path = relative_path.Replace("%", "?%");
                            relative_path = relative_path.Replace("_", "?_");
                            // 配下を全部更新
                            relative_path = relative_path.TrimEnd('/') + "/%";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("last_auto_sync_date", Utils.DateTimeTextOf(dateTime)));
                            command.Parameters.Add(new SQLiteParameter("key", relative_path));
                            // No matching live folder returns 0 without a commit.
                            if (1 > (return_value = command.ExecuteNonQuery()))
                            {
                                return return_value;
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
            return return_value;
        }

        /// <summary>proc_flgを全部0にする</summary> 
        public static Int64 ProcFlgAllOff(string guid)
        {
            Int64 return_value = 0;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // The condition skips rows that are already 0, so the returned count
                            // is the number of rows actually reset. A count of 0 is normal, and
                            // the commit still runs.
                            command.CommandText = "UPDATE clnt_object SET proc_flg = 0 where proc_flg <> 0";
                            return_value = command.ExecuteNonQuery();
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                        // This method rethrows after logging, so the caller sees the failure; the
                        // finally rollback runs before the exception leaves.
                        throw;
                    }
                    finally
                    {
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
            return return_value;
        }

        /// <summary>conflict_flgを更新する</summary> 
        public static Int64 UpdateConflictFlg(string guid, string path, int conflict_flg)
        {
            Int64 return_value = 0;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // Matches path_upper exactly, so it can update more than one row if
                            // several rows share that uppercase path.
                            command.CommandText = "UPDATE clnt_object SET conflict_flg = @conflict_flg WHERE path_upper = @path_upper";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("conflict_flg", conflict_flg));
                            // ToUpper uses the current culture, so a row matches only if its
                            // path_upper holds the same uppercase form the caller's path produces.
                            command.Parameters.Add(new SQLiteParameter("path_upper", path.ToUpper()));
                            if (1 > (return_value = command.ExecuteNonQuery()))
                            {
                                return return_value;
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
            return return_value;
        }

        /// <summary>Directory_idを更新する</summary> 
        public static Int64 UpdateDirectoryId(string guid, Int64 targetId, Int64 parentId)
        {
            Int64 return_value = 0;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // Points one clnt_object row at parentId as its directory. parentId is
                            // written as given, and the return is the affected-row count, 0 for an
                            // unknown targetId.
                            command.CommandText = "UPDATE clnt_object SET directory_id = @directory_id WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("directory_id", parentId));
                            command.Parameters.Add(new SQLiteParameter("id", targetId));
                            if (1 > (return_value = command.ExecuteNonQuery()))
                            {
                                return return_value;
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
            return return_value;
        }

        /// <summary>Object DBの物理名を返す</summary> 
        private static string GetObjectConnectionString(string guid)
        {
            // The file path is CommonApplicationData\CompanyName\ProductName\{guid}_object.db, so
            // each account guid has its own object database. The default timeout of 300 seconds
            // applies to commands. Pooling lets the many short open-and-close cycles in these
            // methods reuse connections. The ReadCommitted default is replaced by the Serializable
            // level each writer passes to BeginTransaction.
            return string.Format(
                "data source=\"{0}\";" +
                    "default timeout=300;" +
                    "enlist=false;" +
                    "default isolationlevel=ReadCommitted;" +
                    "pooling=true;" +
                    "page size=2048;" +
                    "cache size=5000;",
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                    Application.CompanyName,
                    Application.ProductName,
                    guid + "_object.db"  // Object DBはGUID
                )
            );
        }

        /// <summary>指定した仮想フォルダの下にある仮想ファイルのサイズを取得する</summary> 
        public static Int64 GetVirtualFileSizeByFolderPathUpper(string guid, string path)
        {
            Int64 return_value = 0;

            // The DataContext runs its query on this connection when Sum executes. Nothing is
            // written, so no transaction is opened.
            using (SQLiteConnection connection = new SQLiteConnection(DataHelper.GetObjectConnectionString(guid)))
            {
                using (DataContext dataContext = new DataContext(connection))
                {
                    // This is a plain prefix test on the uppercased client path. It keeps rows
                    // that are not client-deleted, not folders, and whose AutoFlg is not 1, and
                    // the orderby does not affect the total.
                    var result = from x in dataContext.GetTable<Common.VwObject>()
                                    where (x.ClntPathUpper.StartsWith(path.ToUpper()))
                                       && (x.ClntDelFlg != 1)
                                       && (x.FolderFlg != 1)
                                       && (x.AutoFlg != 1)
                                    orderby x.ID
                                    select x;
                    // SQL SUM skips null sizes and yields null when no row matches, and that null
                    // is turned into 0 below.
                    long? nResult = result.Sum( s => s.SvrSize );
                    if ( nResult.HasValue == true )
                        return_value = nResult.Value;
                    
                }
            }
            return return_value;
        }

        /// <summary>指定した仮想フォルダの下にある仮想フォルダの数を取得する</summary> 
        public static Int64 GetVirtualCountByFolderPathUpper(string guid, string path, DordetiaObjectType type)
        {
            Int64 return_value = 0;

            using (SQLiteConnection connection = new SQLiteConnection(DataHelper.GetObjectConnectionString(guid)))
            {
                using (DataContext dataContext = new DataContext(connection))
                {
                    // Counts rows of the requested type under the same prefix, excluding
                    // client-deleted and AutoFlg rows. Unlike the size query, it has no folder
                    // filter, so type alone decides whether files or folders are counted.
                    var result = from x in dataContext.GetTable<Common.VwObject>()
                                    where (x.ClntPathUpper.StartsWith(path.ToUpper()))
                                        && (x.ClntDelFlg != 1)
                                        && (x.AutoFlg != 1)
                                        && (x.Type == (int)type)
                                    orderby x.ID
                                    select x;
                    // Count returns an int, so nResult always has a value. An empty match gives 0.
                    long? nResult = result.Count();
                    if ( nResult.HasValue == true )
                        return_value = nResult.Value;
                }
            }
            return return_value;
        }

        /// <summary>Etagをアップデートする</summary> 
        public static Int64 UpdateEtagWithOldEtag(string guid, Int64 targetId, string old_etag)
        {
            Int64 return_value = 0;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            // Reuses the UpdateEtag statement text. Here @etag receives the
                            // old_etag argument, @old_etag receives an empty string, and @id
                            // selects the row to change.
                            command.CommandText = UpdateEtag;
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("etag", old_etag));
                            command.Parameters.Add(new SQLiteParameter("old_etag", ""));
                            command.Parameters.Add(new SQLiteParameter("id", targetId));
                            // No row changed returns 0 without committing.
                            if (1 > (return_value = command.ExecuteNonQuery()))
                            {
                                return return_value;
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }
            return return_value;
        }

        #region Account
        /// <summary>引数のGUIDに紐付くAccountを取得する</summary>
        /// <param name="guid">GUID</param>
        /// <returns>Account</returns>
        public static Account GetAccountByGUID(string guid)
        {
            Account return_value = null;
            // When CheckDBFile returns false, the method returns null without opening a
            // connection.
            if (CheckDBFile(guid))
            {
                using (var connection = new SQLiteConnection(GetAccountConnectionString(guid)))
                {
                    using (var context = new DataContext(connection))
                    {
                        // LINQ
                        var exsits_account = from x in context.GetTable<Account>() select x;
                        // Every row of the Account table is enumerated and each one overwrites
                        // return_value, so the last row read is returned and an empty table yields
                        // null. The guid chooses only the database file, not a row within it.
                        foreach (var account in exsits_account)
                        {
                            return_value = account;
                        }
                    }
                }
            }
            return return_value;
        }

        /// <summary>Accountテーブルを更新する</summary> 
        /// <param name="account">account</param> 
        public static Int64 UpdateAccount(Account account)
        {
            Int64 return_value = 0;
            // When CheckDBFile fails, the method returns 0 and nothing is opened or written.
            if (CheckDBFile(account.GUID))
            {
                using (var connection = new SQLiteConnection(GetAccountConnectionString(account.GUID)))
                {
                    connection.Open();
                    using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            using (SQLiteCommand command = connection.CreateCommand())
                            {
                                // The row is chosen by USER_ID, bound to account.ID. SID, GUID,
                                // DORDETIA_DIR, BUCKET_NAME and CREATE_DATE are not in the SET
                                // list and keep their stored values.
                                command.CommandText = @"UPDATE Account SET  PASSWORD = @PASSWORD ,SSO_SESSION_ID = @SSO_SESSION_ID ,CERTIFICATION_SECRET_KEY = @CERTIFICATION_SECRET_KEY ,CERTIFICATION_PASSWORD = @CERTIFICATION_PASSWORD ,CERTIFICATION_FILE = @CERTIFICATION_FILE ,IS_SECURE = @IS_SECURE ,MODIFY_DATE = @MODIFY_DATE ,LOGIN_FLG = @LOGIN_FLG ,IS_OTG_COLLABORATE = @IS_OTG_COLLABORATE ,OTG_SP_ENTITY_ID = @OTG_SP_ENTITY_ID ,OTG_USER_ID = @OTG_USER_ID ,OTG_TOKEN = @OTG_TOKEN WHERE USER_ID = @USER_ID";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("PASSWORD", account.Password));
                                command.Parameters.Add(new SQLiteParameter("SSO_SESSION_ID", account.SSOSessionID));
                                command.Parameters.Add(new SQLiteParameter("CERTIFICATION_SECRET_KEY", account.CertificationSecretKey));
                                command.Parameters.Add(new SQLiteParameter("CERTIFICATION_PASSWORD", account.CertificationPassword));
                                command.Parameters.Add(new SQLiteParameter("CERTIFICATION_FILE", account.CertificationFile));
                                command.Parameters.Add(new SQLiteParameter("IS_SECURE", account.IsSecure));
                                // MODIFY_DATE is always the current local time, not a value taken
                                // from account.
                                command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                command.Parameters.Add(new SQLiteParameter("LOGIN_FLG", account.LogInFlg));
                                command.Parameters.Add(new SQLiteParameter("IS_OTG_COLLABORATE", account.IsOtgCollaborate));
                                command.Parameters.Add(new SQLiteParameter("OTG_SP_ENTITY_ID", account.OtgSpEntityId));
                                command.Parameters.Add(new SQLiteParameter("OTG_USER_ID", account.OtgUserId));
                                command.Parameters.Add(new SQLiteParameter("OTG_TOKEN", account.OtgToken));
                                command.Parameters.Add(new SQLiteParameter("USER_ID", account.ID));

                                // A count of 0 means no row has this USER_ID; nothing is committed
                                // and 0 is returned.
                                if (1 > (return_value = command.ExecuteNonQuery()))
                                {
                                    return return_value;
                                }
                                transaction.Commit();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(MethodBase.GetCurrentMethod(), e);
                        }
                        finally
                        {
                            try { transaction.Rollback(); } catch { }
                        }
                    }
                }
            }
            return return_value;
        }

        /// <summary>Accountテーブルに新規ユーザを追加する</summary> 
        /// <param name="account">account</param> 
        public static Int64 InsertAccount(Account account)
        {
            Int64 return_value = 0;
            if (CheckDBFile(account.GUID))
            {
                using (var connection = new SQLiteConnection(GetAccountConnectionString(account.GUID)))
                {
                    connection.Open();
                    using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            using (SQLiteCommand command = connection.CreateCommand())
                            {
                                // The column list is explicit, so each value goes to the named
                                // column whatever the table's column order.
                                command.CommandText = @"INSERT INTO Account(USER_ID, SID, GUID, PASSWORD, DORDETIA_DIR,BUCKET_NAME, SSO_SESSION_ID, CERTIFICATION_SECRET_KEY,CERTIFICATION_PASSWORD, CERTIFICATION_FILE, IS_SECURE,CREATE_DATE, MODIFY_DATE, LOGIN_FLG, IS_OTG_COLLABORATE,OTG_SP_ENTITY_ID, OTG_USER_ID, OTG_TOKEN) VALUES (@USER_ID, @SID, @GUID, @PASSWORD, @DORDETIA_DIR,@BUCKET_NAME, @SSO_SESSION_ID, @CERTIFICATION_SECRET_KEY,@CERTIFICATION_PASSWORD, @CERTIFICATION_FILE, @IS_SECURE,@CREATE_DATE, @MODIFY_DATE, @LOGIN_FLG, @IS_OTG_COLLABORATE,@OTG_SP_ENTITY_ID, @OTG_USER_ID, @OTG_TOKEN) ";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("USER_ID", account.ID));
                                command.Parameters.Add(new SQLiteParameter("SID", account.SID));
                                command.Parameters.Add(new SQLiteParameter("GUID", account.GUID));
                                command.Parameters.Add(new SQLiteParameter("PASSWORD", account.Password));
                                command.Parameters.Add(new SQLiteParameter("DORDETIA_DIR", account.DordetiaFolder));
                                command.Parameters.Add(new SQLiteParameter("BUCKET_NAME", account.BucketName));
                                command.Parameters.Add(new SQLiteParameter("SSO_SESSION_ID", account.SSOSessionID));
                                command.Parameters.Add(new SQLiteParameter("CERTIFICATION_SECRET_KEY", account.CertificationSecretKey));
                                command.Parameters.Add(new SQLiteParameter("CERTIFICATION_PASSWORD", account.CertificationPassword));
                                command.Parameters.Add(new SQLiteParameter("CERTIFICATION_FILE", account.CertificationFile));
                                command.Parameters.Add(new SQLiteParameter("IS_SECURE", account.IsSecure));
                                // CREATE_DATE and MODIFY_DATE each read DateTime.Now separately,
                                // so the two texts can differ if the clock ticks between them.
                                command.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                                command.Parameters.Add(new SQLiteParameter("LOGIN_FLG", account.LogInFlg));
                                command.Parameters.Add(new SQLiteParameter("IS_OTG_COLLABORATE", account.IsOtgCollaborate));
                                command.Parameters.Add(new SQLiteParameter("OTG_SP_ENTITY_ID", account.OtgSpEntityId));
                                command.Parameters.Add(new SQLiteParameter("OTG_USER_ID", account.OtgUserId));
                                command.Parameters.Add(new SQLiteParameter("OTG_TOKEN", account.OtgToken));

                                // A failed insert, for example one that breaks a constraint,
                                // throws inside the try, is logged, and the method returns 0.
                                if (1 > (return_value = command.ExecuteNonQuery()))
                                {
                                    return return_value;
                                }
                                transaction.Commit();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(MethodBase.GetCurrentMethod(), e);
                        }
                        finally
                        {
                            try { transaction.Rollback(); } catch { }
                        }
                    }
                }
            }
            return return_value;
        }

        /// <summary>Accountテーブルを削除する</summary> 
        /// <param name="guid">GUID</param> 
        public static Int64 DeleteAccount(string guid)
        {
            Int64 return_value = 0;
            if (CheckDBFile(guid))
            {
                using (var connection = new SQLiteConnection(GetAccountConnectionString(guid)))
                {
                    connection.Open();
                    using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            using (SQLiteCommand command = connection.CreateCommand())
                            {
                                // Removes every Account row whose GUID column equals guid, and the
                                // returned count says how many were removed.
                                command.CommandText = "DELETE FROM Account WHERE GUID = @GUID";
                                command.Parameters.Clear();
                                command.Parameters.Add(new SQLiteParameter("GUID", guid));
                                // No matching row returns 0 and skips the commit.
                                if (1 > (return_value = command.ExecuteNonQuery()))
                                {
                                    return return_value;
                                }
                                transaction.Commit();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(MethodBase.GetCurrentMethod(), e);
                        }
                        finally
                        {
                            try { transaction.Rollback(); } catch { }
                        }
                    }
                }
            }
            return return_value;
        }

        /// <summary>Account DBの物理名を返す</summary> 
        /// <param name="id">ID</param> 
        private static string GetAccountConnectionString(string id)
        {
            // Uses the same settings as the object database string. Only the file name differs,
            // {id}_account.db, kept in the same folder as {guid}_object.db; callers in this class
            // pass the account guid as id.
            return string.Format(
                "data source=\"{0}\";" +
                    "default timeout=300;" +
                    "enlist=false;" +
                    "default isolationlevel=ReadCommitted;" +
                    "pooling=true;" +
                    "page size=2048;" +
                    "cache size=5000;",
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                    Application.CompanyName,
                    Application.ProductName,
                    id + "_account.db"  // Account DBはGUID
                )
            );
        }
        #endregion
    }
}
