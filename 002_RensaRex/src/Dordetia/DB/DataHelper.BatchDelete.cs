/*
 * Runs single-row updates against the SQLite object database chosen by guid through
 * GetObjectConnectionString, plus a string helper that derives a parent path. Each database method
 * opens its own connection and a serializable transaction, and runs parameterised statements on
 * one reused command. It commits only when every update touched at least one row. The finally
 * block always attempts Rollback: after a commit that call throws and is swallowed, while on an
 * early return or an exception it undoes the uncommitted work.
 */
using System;
using System.Data.SQLite;
using System.Reflection;
using Dordetia.Common;
using Newtonsoft.Json;

namespace Dordetia.DB
{
    public partial class DataHelper
    {
        /// <summary>
        /// Marks object id as processed in both svr_object and clnt_object, writing the supplied
        /// server metadata into svr_object. It returns the row count of the clnt_object update, or
        /// 0 when either update matches no row or an exception is caught; in those cases nothing is
        /// committed.
        /// </summary>
        public static long DeletebyBatch(long id, string key, long type, DateTime last_modify_date, string etag, long size, long can_read, long can_write, String guid)
        {
            long count = 0;

            using (SQLiteConnection conn = new
                   SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();
                using (SQLiteTransaction trans =
                       conn.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            command.CommandText = "SELECT unmanaged_flg FROM clnt_object WHERE id = @id";
                            command.Parameters.Add(new SQLiteParameter("id", id));

                            // With no matching row the loop never runs and res_unmanaged_flg stays
                            // 0, so the object is treated as managed. If several rows matched, the
                            // last one read would win. A NULL value makes Convert.ToInt64 throw,
                            // which lands in the outer catch and returns 0.
                            SQLiteDataReader reader = command.ExecuteReader();
                            long res_unmanaged_flg = 0;
                            while (reader.Read())
                            {
                                res_unmanaged_flg = Convert.ToInt64(reader[0]);
                            }
                            try
                            {
                                // The reader is closed before the same command is reused for the
                                // updates below; a failure while closing is ignored.
                                reader.Close();
                            }
                            catch (Exception)
                            {

                            }
                            

                            // The same fragment is spliced into both UPDATE statements, so the two
                            // tables agree on del_flg. For example, unmanaged_flg 0 sets del_flg =
                            // 1 in both tables, while unmanaged_flg 1 updates the metadata but
                            // leaves del_flg untouched.
                            string delflg_expr = "";
                            if (res_unmanaged_flg == 0)
                            {
                                delflg_expr = ", del_flg = 1";
                            }

                            // Besides the caller's metadata, this clears lock_flg and stamps
                            // MODIFY_DATE with the local current time.
                            command.CommandText = "UPDATE svr_object SET key=@key , type=@type, etag = @etag, last_modify_date = @last_modify_date, size=@size" + delflg_expr + ", can_read=@can_read, can_write=@can_write, MODIFY_DATE=@MODIFY_DATE, lock_flg=0 WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("key", key));
                            command.Parameters.Add(new SQLiteParameter("type", type));
                            command.Parameters.Add(new SQLiteParameter("last_modify_date", Dordetia.Common.Utils.DateTimeTextOf(last_modify_date)));
                            command.Parameters.Add(new SQLiteParameter("etag", etag));
                            command.Parameters.Add(new SQLiteParameter("size", size));
                            command.Parameters.Add(new SQLiteParameter("can_read", can_read));
                            command.Parameters.Add(new SQLiteParameter("can_write", can_write));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                            count = command.ExecuteNonQuery();

                            // A zero count means no svr_object row has this id. Returning here
                            // skips Commit, and the finally block rolls back.
                            if (1 > count)
                            {
                                return count;
                            }


                            //clnt_object側の削除
                            command.CommandText = "UPDATE clnt_object SET proc_flg = 0" + delflg_expr + ", MODIFY_DATE=@MODIFY_DATE, download_flg = 0, lock_flg=0 WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            command.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Dordetia.Common.Utils.DateTimeTextOf(DateTime.Now)));
                            // If this update matches nothing, the return below also discards the
                            // svr_object update already made in this transaction, so both tables
                            // change together or not at all.
                            count = command.ExecuteNonQuery();

                            if (1 > count)
                            {
                                return count;
                            }
                            trans.Commit();

                        }
                    }
                    catch (Exception e2)
                    {
                        // Errors are logged, not rethrown; the caller sees a count of 0 because
                        // the transaction was rolled back.
                        count = 0;
                        Log.WriteException(MethodBase.GetCurrentMethod(), e2);
                    }
                    finally
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Strips the last component from a path, ignoring trailing separators. With '/' as
        /// separator, "A/B/C/" becomes "A/B/C", then "A/B/", then "A/B"; "A/B/C" gives "A/B" too. A
        /// path with no separator gives "" because LastIndexOf returns -1 and the substring length
        /// becomes 0. A null argument throws.
        /// </summary>
        private static string GetParentPathUpper(string childpathupper)
        {
            string parentpathupper = "";

            var separator = System.IO.Path.DirectorySeparatorChar;
            
            if (childpathupper.EndsWith(separator.ToString()))
            {
                // TrimEnd removes every trailing separator, so "A/B//" is handled like "A/B/".
                parentpathupper = childpathupper.TrimEnd(separator);
                parentpathupper = parentpathupper.Substring(0, parentpathupper.LastIndexOf(separator) + 1);
            }
            else
            {
                parentpathupper = childpathupper.Substring(0, childpathupper.LastIndexOf(separator) + 1);
            }

            // The final trim drops the separator kept by the +1 above, so a one-level path such as
            // "/A" yields "" rather than "/".
            return parentpathupper.TrimEnd(separator);
        }

        /// <summary>
        /// Stores fs_file_id on the clnt_object row with this id and returns the affected row
        /// count. A count of 0 means no row matched and nothing was committed. Errors are logged,
        /// and count keeps whatever value it held when the exception occurred.
        /// </summary>
        public static long UpdateFsFileidbyId(long id, string fs_file_id, String guid)
        {
            long count = 0;

            using (SQLiteConnection conn = new
                   SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();
                using (SQLiteTransaction trans =
                       conn.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            //clnt_object側の更新
                            command.CommandText = "UPDATE clnt_object SET fs_file_id = @fs_file_id WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            count = command.ExecuteNonQuery();

                            if (1 > count)
                            {
                                return count;
                            }
                            trans.Commit();
                        }
                    }
                    catch (Exception e1)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e1);
                    }
                    finally
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Resets download_flg and clears size on one clnt_object row, so its size is no longer
        /// recorded. The return value is 1 on success and 0 when the id is missing or an error
        /// occurs. Note that guid comes first here, unlike the other methods.
        /// </summary>
        public static long UpdateDownloadFlgToZero(string guid, long id)
        {
            long count = 0;
            using (SQLiteConnection conn = new
                   SQLiteConnection(GetObjectConnectionString(guid)))
            {
                conn.Open();
                using (SQLiteTransaction trans =
                       conn.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            command.CommandText = "UPDATE clnt_object SET download_flg=0, size = null WHERE id = @id";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("id", id));
                            count = command.ExecuteNonQuery();

                            // Returning without Commit leaves the finally Rollback to end the
                            // empty transaction.
                            if (1 > count)
                            {
                                return count;
                            }
                            trans.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // Logged only; 0 is returned because nothing was committed.
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                        count = 0;
                    }
                    finally
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // count is the ExecuteNonQuery result, so for a unique id it is 0 or 1.
            return count;
        }
    }
}
