/*
 * Reads and updates the per-account SQLite database reached through GetObjectConnectionString,
 * where each guid picks one database file. Queries use LINQ to SQL tables of ClntObject,
 * NotSyncCabinet and JobData, and are copied into dictionaries or arrays before the connection
 * closes. Writes use parameterised SQL commands on the sequence, svr_object, clnt_object and
 * jobdata tables. Every method opens and disposes its own connection, so calls share no state. The
 * id that InsertObjectData writes to both svr_object and clnt_object is the key that the update
 * methods later match on.
 */
using Dordetia.Common;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;

namespace Dordetia.DB
{
    public partial class DataHelper
    {
        /// <summary>
        /// Collects the account's client objects whose AutoFlg is 0 and whose DelFlg is not 1,
        /// keyed by Path and added in Path order. GetLockedAndUnlockProcessingObjects is stricter
        /// here: it requires DelFlg to be exactly 0, while this method excludes only DelFlg 1.
        /// </summary>
        public static DordetiaSortedDictionary<string, ClntObject> GetVirtualObjects(Account account, RensaRex.ObjectType type)
        {
            var d = new DordetiaSortedDictionary<string, ClntObject>();
            using (var con = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            using (var dc = new DataContext(con))
            {
                var table = dc.GetTable<ClntObject>();
                IQueryable<ClntObject> query;
                if (type == RensaRex.ObjectType.BOTH)
                {
                    // BOTH drops the folder filter, so files and folders are both returned.
                    query = table.Where(x => x.AutoFlg == 0 && x.DelFlg != 1).OrderBy(x => x.Path);
                }
                else
                {
                    // FolderFlg is compared with the integer value of type, so only objects of
                    // that one kind pass.
                    query = table.Where(x => x.AutoFlg == 0 && x.FolderFlg == (int)type && x.DelFlg != 1).OrderBy(x => x.Path);
                }
                foreach (var item in query)
                {
                    // The account's GUID and ID are copied onto each object. The query needs no
                    // owner filter because the connection is already opened for account.GUID.
                    item.GUID = account.GUID;
                    item.UserID = account.ID;
                    d.Add(item.Path, item);
                }
            }
            return d;
        }

        /// <summary>
        /// Returns every client object with LockFlg 1, keyed by Path, including rows marked
        /// deleted, because this query has no DelFlg filter. Dictionary.Add throws
        /// ArgumentException if two matching rows share a Path.
        /// </summary>
        public static Dictionary<string, ClntObject> GetLockedObjects(string guid)
        {
            var d = new Dictionary<string, ClntObject>();
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var dc = new DataContext(con))
            {
                var query_ = dc.GetTable<ClntObject>().Where(x => x.LockFlg == 1).OrderBy(x => x.ID);
                foreach (var item in query_)
                {
                    d.Add(item.Path, item);
                }
            }
            return d;
        }

        /// <summary>
        /// Works like GetLockedObjects, but also admits LockFlg 2. It drops any row whose DelFlg is
        /// not 0, so deleted objects are left out.
        /// </summary>
        public static Dictionary<string, ClntObject> GetLockedAndUnlockProcessingObjects(string guid)
        {
            var d = new Dictionary<string, ClntObject>();
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var dc = new DataContext(con))
            {
                var query_ = dc.GetTable<ClntObject>().Where(x => (x.LockFlg == 1 || x.LockFlg == 2) && x.DelFlg == 0).OrderBy(x => x.ID);
                foreach (var item in query_)
                {
                    d.Add(item.Path, item);
                }
            }
            return d;
        }

        /// <summary>
        /// Returns all NotSyncCabinet rows whose IsNotSync is 1. They are copied into an array so
        /// the result outlives the connection; no match gives an empty array.
        /// </summary>
        public static NotSyncCabinet[] GetNotSyncCabinet(string guid)
        {
            var d = new List<NotSyncCabinet>();
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var dc = new DataContext(con))
            {
                var table = dc.GetTable<NotSyncCabinet>();
                var query = table.Where(x => x.IsNotSync == 1);
                foreach (var item in query)
                {
                    d.Add(item);
                }
            }
            return d.ToArray();
        }

        /// <summary>
        /// Finds client objects whose Key contains key, ignoring case, by upper-casing both sides
        /// inside the query. The rows are read fully while the connection is open, then sorted in
        /// memory by Key length, longest first. For key "ab", the keys "dir/AB/x" (8 chars) and
        /// "Ab" (2 chars) come back in that order.
        /// </summary>
        public static ClntObject[] GetClntObjectsByKeyContains(string guid, string key)
        {
            var cmds = new List<ClntObject>();
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var dc = new DataContext(con))
            {
                var table = dc.GetTable<ClntObject>();
                var datas = table.Where(x => x.Key.ToUpper().Contains(key.ToUpper()));
                foreach (var data in datas)
                {
                    cmds.Add(data);
                }
            }
            var values = new List<ClntObject>();
            // The sort is LINQ to Objects and therefore stable, so keys of equal length keep the
            // order the database returned them in.
            var query = from s in cmds.ToArray() orderby s.Key.Length descending select s;
            foreach (var s in query)
            {
                values.Add(s);
            }
            return values.ToArray();
        }

        /// <summary>
        /// The filter is a prefix match on PathUpper. pathUpper is not upper-cased here, so callers
        /// pass it already upper-cased to match the ToUpper values that InsertObjectData stores. A
        /// prefix without a trailing separator also matches siblings, for example C:\DATA\A also
        /// matches C:\DATA\AB.TXT. Results are ordered by Key length, longest first.
        /// </summary>
        public static ClntObject[] GetClntObjectsByPathUpperContains(string guid, string pathUpper)
        {
            var cmds = new List<ClntObject>();
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var dc = new DataContext(con))
            {
                var table = dc.GetTable<ClntObject>();
                var datas = table.Where(x => x.PathUpper.StartsWith(pathUpper));
                foreach (var data in datas)
                {
                    cmds.Add(data);
                }
            }
            var values = new List<ClntObject>();
            var query = from s in cmds.ToArray() orderby s.Key.Length descending select s;
            foreach (var s in query)
            {
                values.Add(s);
            }
            return values.ToArray();
        }

        public static int GetUploadCount(string guid)
        {
            int count = 0;
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var dc = new DataContext(con))
            {
                // Counts JobData rows with Direction 1; GetDownloadCount counts Direction 2, so a
                // job with any other Direction is counted by neither.
                count = dc.GetTable<JobData>().Where(x => x.Direction == 1).Count();
            }
            return count;
        }

        public static int GetDownloadCount(string guid)
        {
            int count = 0;
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var dc = new DataContext(con))
            {
                count = dc.GetTable<JobData>().Where(x => x.Direction == 2).Count();
            }
            return count;
        }

        /// <summary>
        /// Registers the object at path in both the server and the client table under one id,
        /// replacing any earlier rows for the same upper-cased path. The id comes from the sequence
        /// table keyed by path_upper, so inserting the same path again reuses its earlier id.
        /// Returns that id after commit. When a step affects no row it returns that count below 1,
        /// and any exception returns 0; in both cases the finally rollback undoes the work.
        /// </summary>
        public static long InsertObjectData(string path, string key, RensaRex.ObjectType folder_flg, DateTime create_date, DateTime last_modify_date, DateTime last_access_date, string etag, long size, long auto_flg, string fs_file_id, long conflict_flg, string guid)
        {
            long ret_save = 0;
            long updId = 0;
            // Example: path C:\Data\a.txt gives path_upper C:\DATA\A.TXT and parent_path_upper
            // C:\DATA, which the parent subqueries below look up.
            var path_upper = path.ToUpper();
            var parent_path_upper = System.IO.Path.GetDirectoryName(path).ToUpper();
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                con.Open();
                using (var tr = con.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = "SELECT ID FROM sequence WHERE path_upper = @path_upper";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                            var dr = cmd.ExecuteReader();
                            // If several sequence rows share this path_upper, the last one read
                            // wins. If there is none, updId stays 0, which triggers allocation of
                            // a new id.
                            while (dr.Read())
                            {
                                updId = Convert.ToInt64(dr[0]);
                            }
                            // Closing the reader frees the command to run the next statement;
                            // errors from closing are ignored.
                            try { dr.Close(); } catch (Exception) { }
                            if (updId == 0)
                            {
                                // With no id yet, a new sequence row is inserted. Its rowid, read
                                // back with last_insert_rowid() on the same connection and inside
                                // the same transaction, becomes the id.
                                cmd.CommandText = "INSERT INTO sequence (path_upper) values (@path_upper)";
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                                ret_save = cmd.ExecuteNonQuery();
                                // A failed sequence insert is logged with its count and returned;
                                // the rollback in finally discards it.
                                if (ret_save < 1)
                                {
                                    Log.WriteSequenceTraceLog(MethodBase.GetCurrentMethod(), $"end\tret:{ret_save}");
                                    return ret_save;
                                }
                                cmd.CommandText = "SELECT last_insert_rowid()";
                                dr = cmd.ExecuteReader();
                                while (dr.Read())
                                {
                                    updId = Convert.ToInt64(dr[0]);
                                }
                                try { dr.Close(); } catch (Exception) { }
                            }
                            // The old server row is deleted however many rows match, so a first
                            // insert with nothing to delete carries on.
                            cmd.CommandText = "DELETE FROM svr_object WHERE path_upper = @path_upper";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                            ret_save = cmd.ExecuteNonQuery();

                            // The new server row takes can_read and can_write from the parent
                            // folder's svr_object row; if there is no parent row, both subqueries
                            // yield NULL. del_flg and upload_flg start at 0.
                            cmd.CommandText = "INSERT INTO svr_object (id, path_upper, key, type, last_modify_date, del_flg, upload_flg,can_read,can_write, CREATE_DATE, MODIFY_DATE) VALUES (@id, @path_upper, @key, @type, @last_modify_date, 0, 0,(SELECT parent.can_read FROM svr_object as parent WHERE parent.path_upper = @parent_path_upper),(SELECT parent.can_write FROM svr_object as parent WHERE parent.path_upper = @parent_path_upper), @CREATE_DATE, @MODIFY_DATE)";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("id", updId));
                            cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper));
                            cmd.Parameters.Add(new SQLiteParameter("key", key));
                            cmd.Parameters.Add(new SQLiteParameter("type", folder_flg));
                            cmd.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                            cmd.Parameters.Add(new SQLiteParameter("parent_path_upper", parent_path_upper));
                            cmd.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                            cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                            ret_save = cmd.ExecuteNonQuery();
                            // If the server insert affects no row, the method returns without
                            // touching clnt_object, and the rollback removes the sequence and
                            // delete steps too.
                            if (ret_save < 1)
                            {
                                return ret_save;
                            }

                            // Unlike svr_object, which keeps path_upper as given, the client table
                            // stores the path with trailing backslashes removed. For C:\DATA\DOCS\
                            // the client row is keyed C:\DATA\DOCS.
                            cmd.CommandText = "DELETE FROM clnt_object WHERE path_upper = @path_upper";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper.TrimEnd('\\')));
                            ret_save = cmd.ExecuteNonQuery();

                            // directory_id links the client row to the id of its parent's
                            // clnt_object row, or to NULL if the parent has none. The row starts
                            // with lock_flg 0, proc_flg 1, del_flg 0 and download_flg 2. auto_flg
                            // and conflict_flg come from the caller, and name is Utils.GetFileName
                            // of the untrimmed path.
                            cmd.CommandText = "INSERT INTO clnt_object (id, path, path_upper, key, directory_id, name, folder_flg, object_create_date, last_modify_date, last_access_date, etag, size, auto_flg, lock_flg, proc_flg, del_flg, conflict_flg, download_flg, fs_file_id, CREATE_DATE, MODIFY_DATE) VALUES (@id, @path, @path_upper, @key, (SELECT parent.id FROM clnt_object as parent WHERE parent.path_upper = @parent_path_upper), @name, @folder_flg, @object_create_date, @last_modify_date, @last_access_date, @etag, @size, @auto_flg, 0, 1, 0, @conflict_flg, 2, @fs_file_id, @CREATE_DATE, @MODIFY_DATE) ";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("id", updId));
                            cmd.Parameters.Add(new SQLiteParameter("path", path.TrimEnd('\\')));
                            cmd.Parameters.Add(new SQLiteParameter("path_upper", path_upper.TrimEnd('\\')));
                            cmd.Parameters.Add(new SQLiteParameter("key", key));
                            cmd.Parameters.Add(new SQLiteParameter("name", Utils.GetFileName(path)));
                            cmd.Parameters.Add(new SQLiteParameter("folder_flg", folder_flg));
                            cmd.Parameters.Add(new SQLiteParameter("object_create_date", Utils.DateTimeTextOf(create_date)));
                            cmd.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(last_modify_date)));
                            cmd.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_access_date)));
                            cmd.Parameters.Add(new SQLiteParameter("etag", etag));
                            cmd.Parameters.Add(new SQLiteParameter("size", size));
                            cmd.Parameters.Add(new SQLiteParameter("auto_flg", auto_flg));
                            cmd.Parameters.Add(new SQLiteParameter("parent_path_upper", parent_path_upper));
                            cmd.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                            cmd.Parameters.Add(new SQLiteParameter("conflict_flg", conflict_flg));
                            cmd.Parameters.Add(new SQLiteParameter("CREATE_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                            cmd.Parameters.Add(new SQLiteParameter("MODIFY_DATE", Utils.DateTimeTextOf(DateTime.Now)));
                            ret_save = cmd.ExecuteNonQuery();
                            if (ret_save < 1)
                            {
                                return ret_save;
                            }
                        }
                        // Commit runs only when all three writes affected a row. The finally still
                        // calls Rollback afterwards, and any exception from that call is
                        // swallowed.
                        tr.Commit();
                    }
                    catch (Exception e)
                    {
                        // An exception makes the method return 0 instead of the id, and the
                        // transaction is not committed.
                        updId = 0;
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try
                        {
                            tr.Rollback();
                        }
                        catch { }
                    }
                }
            }
            return updId;
        }

        /// <summary>
        /// Marks the object with this id as a conflict. The server row gets lock_flg 0 and
        /// upload_flg 0, and the client row gets conflict_flg 1 with proc_flg and download_flg 0.
        /// Both rows must exist: if either update affects nothing, the method logs and returns that
        /// count, and the rollback also discards the first update. On success it returns the client
        /// update's row count; on exception it returns 0.
        /// </summary>
        public static long UpdateConflictFile(long id, string guid)
        {
            long ret_save = 0;
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                con.Open();
                using (var tr = con.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE svr_object SET lock_flg = 0, upload_flg = 0 WHERE id = @id";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("id", id));
                            ret_save = cmd.ExecuteNonQuery();
                            if (ret_save < 1)
                            {
                                Log.WriteSequenceTraceLog(MethodBase.GetCurrentMethod(), $"end\tret:{ret_save}");
                                return ret_save;
                            }
                            cmd.CommandText = "UPDATE clnt_object SET proc_flg = 0, conflict_flg = 1, download_flg = 0 WHERE id = @id";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("id", id));
                            ret_save = cmd.ExecuteNonQuery();
                            if (ret_save < 1)
                            {
                                Log.WriteSequenceTraceLog(MethodBase.GetCurrentMethod(), $"end\tret:{ret_save}");
                                return ret_save;
                            }
                        }
                        tr.Commit();
                    }
                    catch (Exception e)
                    {
                        ret_save = 0;
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try
                        {
                            tr.Rollback();
                        }
                        catch { }
                    }
                }
            }
            return ret_save;
        }

        /// <summary>
        /// Sets the client row's unmanaged_flg and conflict_flg together, both to 1 when flag is
        /// true and both to 0 when false. Returns the number of rows updated; 0 means no row has
        /// this id, and nothing is committed.
        /// </summary>
        public static long UpdateUnmanagedFile(long id, bool flag, string guid)
        {
            long ret_save = 0;
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                con.Open();
                using (var tr = con.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (var cmd = con.CreateCommand())
                        {
                            if (flag)
                            {
                                cmd.CommandText = "UPDATE clnt_object SET unmanaged_flg = 1, conflict_flg = 1 WHERE id = @id";
                            }
                            else
                            {
                                cmd.CommandText = "UPDATE clnt_object SET unmanaged_flg = 0, conflict_flg = 0 WHERE id = @id";
                            }
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("id", id));
                            ret_save = cmd.ExecuteNonQuery();
                            if (ret_save < 1)
                            {
                                return ret_save;
                            }
                        }
                        tr.Commit();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try
                        {
                            tr.Rollback();
                        }
                        catch { }
                    }
                }
            }
            return ret_save;
        }

        /// <summary>
        /// Replaces the client row's fs_file_id. No row-count check is made, so an unknown id still
        /// commits and returns 0.
        /// </summary>
        public static long UpdateFsFileIdbyId(long id, string fs_file_id, string guid)
        {
            long ret_save = 0;
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                con.Open();
                using (var tr = con.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE clnt_object SET fs_file_id = @fs_file_id WHERE id = @id";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("fs_file_id", fs_file_id));
                            cmd.Parameters.Add(new SQLiteParameter("id", id));
                            ret_save = cmd.ExecuteNonQuery();
                        }
                        tr.Commit();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try
                        {
                            tr.Rollback();
                        }
                        catch { }
                    }
                }
            }
            return ret_save;
        }

        /// <summary>
        /// Deletes one jobdata row by id and returns how many rows were removed: 1 for an existing
        /// job, 0 when the id is absent.
        /// </summary>
        public static long DeleteJobDataByID(long jobid, string guid)
        {
            long ret_save = 0;
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                con.Open();
                using (var tr = con.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = "DELETE FROM jobdata where id = @id";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("id", jobid));
                            ret_save = cmd.ExecuteNonQuery();
                        }
                        tr.Commit();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try
                        {
                            tr.Rollback();
                        }
                        catch { }
                    }
                }
            }
            return ret_save;
        }

        public static int UpdateSvrFromWebPart(int id, string key, long type, DateTime LastModifyDate, string etag, long? size, long can_read, long can_write, DateTime last_access_date, DateTime comm_date, string guid)
        {
            // Calls the full overload with download_flg set to 1.
            return UpdateSvrFromWebPart(id, key, type, LastModifyDate, etag, size, can_read, can_write, last_access_date, comm_date, guid, 1);
        }

        /// <summary>
        /// Copies server metadata into the svr_object row with this id and sets its upload_flg to
        /// 1, then refreshes the clnt_object row with the same id, all in one transaction. A
        /// missing server row returns 0 at once. A missing client row leaves unmanaged_flg at 0, so
        /// the plain update runs, touches nothing and returns 0, and the server change is rolled
        /// back. Returns the client update's row count, or 0 on exception.
        /// </summary>
        public static int UpdateSvrFromWebPart(int id, string key, long type, DateTime LastModifyDate, string etag, long? size, long can_read, long can_write, DateTime last_access_date, DateTime comm_date, string guid, long download_flg)
        {
            int retVal = 0;
            using (var con = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                con.Open();
                using (var tr = con.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE svr_object SET key=@key, type=@type, etag = @etag, last_modify_date = @last_modify_date,  size=@size, can_read=@can_read, can_write=@can_write, upload_flg=1 WHERE id = @id";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("key", key));
                            cmd.Parameters.Add(new SQLiteParameter("type", type));
                            cmd.Parameters.Add(new SQLiteParameter("last_modify_date", Utils.DateTimeTextOf(LastModifyDate)));
                            cmd.Parameters.Add(new SQLiteParameter("etag", etag));
                            cmd.Parameters.Add(new SQLiteParameter("size", size));
                            cmd.Parameters.Add(new SQLiteParameter("can_read", can_read));
                            cmd.Parameters.Add(new SQLiteParameter("can_write", can_write));
                            cmd.Parameters.Add(new SQLiteParameter("id", id));
                            retVal = cmd.ExecuteNonQuery();
                            if (retVal > 0)
                            {
                                // unmanaged_flg chooses which client update runs next. A row read
                                // as 0 gets only the sync fields. A row read as 1 is also reset to
                                // unmanaged_flg 0 and conflict_flg 0.
                                cmd.CommandText = "SELECT unmanaged_flg FROM clnt_object WHERE id = @id";
                                cmd.Parameters.Add(new SQLiteParameter("id", id));
                                var dr = cmd.ExecuteReader();
                                long unmanaged_flg = 0;                                
                                while (dr.Read())
                                {
                                    unmanaged_flg = Convert.ToInt64(dr[0]);
                                }
                                try { dr.Close(); } catch (Exception) { }
                                if (unmanaged_flg == 0)                                    
                                {
                                    cmd.CommandText = "UPDATE clnt_object SET proc_flg = @proc_flg , comm_date=@comm_date , comm_ret=@comm_ret, last_access_date=@last_access_date,download_flg=@download_flg WHERE id = @id";
                                }
                                else if(unmanaged_flg == 1)
                                {
                                    cmd.CommandText = "UPDATE clnt_object SET unmanaged_flg = 0, conflict_flg = 0, proc_flg = @proc_flg , comm_date=@comm_date , comm_ret=@comm_ret, last_access_date=@last_access_date,download_flg=@download_flg WHERE id = @id";
                                }

                                // proc_flg and comm_ret are reset to 0 and comm_date stores the
                                // time passed in. download_flg comes from the caller, and is 1
                                // when called through the shorter overload.
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("proc_flg", (object)0));
                                cmd.Parameters.Add(new SQLiteParameter("comm_date", Utils.DateTimeTextOf(comm_date)));
                                cmd.Parameters.Add(new SQLiteParameter("comm_ret", (object)0));
                                cmd.Parameters.Add(new SQLiteParameter("last_access_date", Utils.DateTimeTextOf(last_access_date)));
                                cmd.Parameters.Add(new SQLiteParameter("id", id));
                                cmd.Parameters.Add(new SQLiteParameter("download_flg", download_flg));
                                retVal = cmd.ExecuteNonQuery();
                                // If the client update touches no row, the method returns that
                                // count before Commit, and the svr_object change is rolled back
                                // with it.
                                if (retVal <= 0)
                                {
                                    return retVal;
                                }
                            }
                            else
                            {
                                return retVal;
                            }
                         }
                        tr.Commit();
                    }
                    catch (Exception e)
                    {
                        retVal = 0;
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    }
                    finally
                    {
                        try
                        {
                            tr.Rollback();
                        }
                        catch { }
                    }
                }
            }
            return retVal;
        }
    }
}
