/*
 * Static data-access helpers over a SQLite database chosen by a guid, read through LINQ to SQL and
 * written with parameterised SQLiteCommand statements. Every method builds its own connection from
 * GetObjectConnectionString for the given guid or account.GUID and disposes it before returning,
 * so no connection or DataContext is shared between calls. Reads return rows of JobData,
 * ClntObject, SvrObject and VwObject either as dictionaries or as a single row. Dictionaries are
 * keyed by ID, by full path or by a path made relative to the account's DordetiaFolder, and for a
 * single row the highest-ID match wins. Writes run inside a serializable transaction, catch and
 * log exceptions through Log.WriteException and return 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Dordetia.Common;
using System.Data;
using System.Data.SQLite;
using System.Data.Linq;
using RensaRex;
using CloseReason = System.Windows.Forms.CloseReason;
using Encoding = System.Text.Encoding;

namespace Dordetia.DB
{
    public partial class DataHelper
    {
        #region 取得処理
        /// <summary>
        /// Returns every jobdata row keyed by its ID as text, in ascending ID order; an empty table
        /// yields an empty dictionary. Add throws on a repeated key, so two rows with the same ID
        /// string would abort the call.
        /// </summary>
        public static Dictionary<string, JobData> GetJobData(string guid)
        {
            var dic = new Dictionary<string, JobData>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<JobData>().OrderBy(x => x.ID))
                {
                    dic.Add(val.ID.ToString(), val);
                }
            }
            return dic;
        }

        /// <summary>
        /// Same as GetJobData but limited to jobs whose ObjectID equals Id; no match gives an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, JobData> GetJobDataByObjectID(string guid, int Id)
        {
            var dic = new Dictionary<string, JobData>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<JobData>().Where(x => x.ObjectID == Id).OrderBy(x => x.ID))
                {
                    dic.Add(val.ID.ToString(), val);
                }
            }
            return dic;
        }
        /// <summary>
        /// Inserts one job row and returns its new rowid, or 0 when jobData is null or any step
        /// throws. Example: if the insert creates row 42, last_insert_rowid yields 42, insertId
        /// becomes 42 and that is returned after Commit.
        /// </summary>
        public static long InsertJobData(JobData jobData, string guid)
        {
            long retVal = 0;
            long insertId = 0;

            if (jobData == null)
                return retVal;

            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = "INSERT INTO jobdata (object_id, type, path, key, optional_data, direction, status, priority, create_date, job_type) values (@object_id, @type, @path, @key, @optional_data, @direction, @status, @priority, @create_date, @job_type)";
                            command.Parameters.Clear();
                            command.Parameters.Add(new SQLiteParameter("object_id", jobData.ObjectID));
                            command.Parameters.Add(new SQLiteParameter("type", jobData.Type));
                            command.Parameters.Add(new SQLiteParameter("path", jobData.Path));
                            command.Parameters.Add(new SQLiteParameter("key", jobData.Key));
                            command.Parameters.Add(new SQLiteParameter("optional_data", jobData.OptionalData));
                            command.Parameters.Add(new SQLiteParameter("direction", jobData.Direction));
                            command.Parameters.Add(new SQLiteParameter("status", jobData.Status));
                            command.Parameters.Add(new SQLiteParameter("priority", jobData.Priority));
                            command.Parameters.Add(new SQLiteParameter("create_date", jobData.CreateDate));
                            command.Parameters.Add(new SQLiteParameter("job_type", jobData.JobType));

                            // ExecuteNonQuery reports affected rows; a count below 1 is returned
                            // at once, skipping Commit, so the finally block rolls the transaction
                            // back.
                            retVal = command.ExecuteNonQuery();
                            if (1 > retVal)
                            {
                                return retVal; // Databaseに処理失敗。
                            }

                            // last_insert_rowid is tracked per connection, so reading it on the
                            // same open connection inside the same transaction gives the id of the
                            // row just inserted rather than one written elsewhere.
                            command.CommandText = "SELECT last_insert_rowid()";
                            var reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                insertId = Convert.ToInt64(reader[0]);
                            }
                            reader.Close();

                        }
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), e);
                        // Resetting insertId makes any exception, including one from Commit,
                        // return 0 even if the rowid had already been read.
                        insertId = 0;
                    }
                    finally
                    {
                        // Rollback runs on every path, including after a successful Commit;
                        // anything it throws is swallowed by the empty catch, so it cannot change
                        // the value returned.
                        try
                        {
                            transaction.Rollback();
                        }
                        catch
                        {

                        }
                    }
                }
            }
            return insertId;
        }
        /// <summary>
        /// Loads all client objects keyed by their full Path, in no specified order; a repeated
        /// Path makes Add throw and the whole call fails.
        /// </summary>
        public static Dictionary<string, ClntObject> GetClntObjects(string guid)
        {
            var dic = new Dictionary<string, ClntObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<ClntObject>())
                {
                    dic.Add(val.Path, val);
                }
            }
            return dic;
        }

        /// <summary>
        /// Same full-Path keying as GetClntObjects, over VwObject rows.
        /// </summary>
        public static Dictionary<string, VwObject> GetVwObjects(string guid)
        {
            var dic = new Dictionary<string, VwObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<VwObject>())
                {
                    dic.Add(val.Path, val);
                }
            }
            return dic;
        }

        /// <summary>
        /// Upper-cases the argument and compares it with the PathUpper column, so the caller's
        /// casing does not matter. Iterating in ID order and overwriting retObjet returns the
        /// highest-ID match, or null when nothing matches.
        /// </summary>
        public static ClntObject GetClntObjectByPathUpper(string guid, string path)
        {
            ClntObject retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<ClntObject>().Where(x => x.PathUpper == path.ToUpper()).OrderBy(x => x.ID))
                {
                    retObjet = val;
                }
            }
            return retObjet;
        }

        /// <summary>
        /// Server-side counterpart of GetClntObjectByPathUpper with the same highest-ID-wins and
        /// null-on-miss behaviour.
        /// </summary>
        public static SvrObject GetSvrObjectByPathUpper(string guid, string path)
        {
            SvrObject retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<SvrObject>().Where(x => x.PathUpper == path.ToUpper()).OrderBy(x => x.ID))
                {
                    retObjet = val;
                }
            }
            return retObjet;
        }
        public static List<SvrObject> GetSvrObjectLikeByPathUpper(string guid, string path)
        {
            List<SvrObject> retObjList = new List<SvrObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                // String.Contains becomes a substring test in the generated SQL, so every server
                // object whose PathUpper contains the upper-cased argument anywhere is returned,
                // ordered by ID.
                foreach (var val in db.GetTable<SvrObject>().Where(x => x.PathUpper.Contains(path.ToUpper())).OrderBy(x => x.ID))
                {
                    retObjList.Add(val);
                }
            }
            return retObjList;
        }

        /// <summary>
        /// Exact match on Key; the highest-ID matching row is returned, or null when none matches.
        /// </summary>
        public static SvrObject GetSvrObjectByKey(string guid, string key)
        {
            SvrObject retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<SvrObject>().Where(x => x.Key == key).OrderBy(x => x.ID))
                {
                    retObjet = val;
                }
            }
            return retObjet;
        }

        public static Dictionary<string, ClntObject> GetSubClntObjectsUnderDordetiaFolder(Account account)
        {
            var dic = new Dictionary<string, ClntObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            using (var db = new DataContext(connection))
            {
                // Only rows whose DirectoryID is 0 are read, in ID order, and each is keyed by
                // Utils.MakeRelativePath against account.DordetiaFolder.
                foreach (var val in db.GetTable<ClntObject>().Where(x => x.DirectoryID == 0).OrderBy(x => x.ID))
                {
                    // Keys are paths relative to DordetiaFolder. Dictionary.Add throws on a duplicate
                    // key, so two rows that map to the same relative path abort the whole call.
                    dic.Add(Utils.MakeRelativePath(account.DordetiaFolder, val.Path), val);
                }
            }
            return dic;
        }

        /// <summary>
        /// Same relative-path keying as GetSubClntObjectsUnderDordetiaFolder, but over every client
        /// row regardless of DirectoryID.
        /// </summary>
        public static Dictionary<string, ClntObject> GetClntObjectsUnderDordetiaFolder(Account account)
        {
            var dic = new Dictionary<string, ClntObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<ClntObject>().OrderBy(x => x.ID))
                {
                    dic.Add(Utils.MakeRelativePath(account.DordetiaFolder, val.Path), val);
                }
            }
            return dic;
        }

        public static Dictionary<string, ClntObject> GetSubClntObjectsByPathUpper(Account account, string path)
        {
            var dic = new Dictionary<string, ClntObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            using (var db = new DataContext(connection))
            {
                // Self-join: y is the folder row whose PathUpper equals the upper-cased path, and
                // x are rows whose DirectoryID equals y.ID, so only direct children come back, not
                // the folder itself or deeper descendants. Example: if folder A has ID 5, rows
                // with DirectoryID 5 are returned, while a file inside a subfolder of A has that
                // subfolder's ID and is left out.
                foreach (var val in (
                                    from x in db.GetTable<ClntObject>()
                                    join y in db.GetTable<ClntObject>() on x.DirectoryID equals y.ID
                                    where y.PathUpper == path.ToUpper()
                                    orderby x.ID
                                    select x))
                {
                    dic.Add(Utils.MakeRelativePath(account.DordetiaFolder, val.Path), val);
                }
            }
            return dic;
        }

        public static Dictionary<string, ClntObject> GetClntObjectsByPathUpper(Account account, string path)
        {
            var dic = new Dictionary<string, ClntObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            using (var db = new DataContext(connection))
            {
                // Appending the directory separator keeps a sibling such as C:\DATA2 from matching
                // C:\DATA and leaves out the folder's own row; since Contains is a substring test,
                // descendants at any depth match. Example: for "C:\Data" the pattern is
                // "C:\DATA\", matching "C:\DATA\X.TXT" and "C:\DATA\SUB\Y.TXT" but not
                // "C:\DATA2\Z.TXT". No OrderBy is applied here.
                foreach (var val in db.GetTable<ClntObject>().Where(x =>  x.PathUpper.Contains(path.ToUpper()+ Path.DirectorySeparatorChar.ToString())))
                {
                    dic.Add(Utils.MakeRelativePath(account.DordetiaFolder, val.Path), val);
                }
            }
            return dic;
        }

        /// <summary>
        /// Unlike the readers that use relative paths, this one keys by full Path; rows are those
        /// whose DirectoryID equals directoryId, in ID order.
        /// </summary>
        public static Dictionary<string, ClntObject> GetClntObjectsByDirecotryID(string guid, int directoryId)
        {
            var dic = new Dictionary<string, ClntObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<ClntObject>().Where(x => x.DirectoryID == directoryId).OrderBy(x => x.ID))
                {
                    dic.Add(val.Path, val);
                }
            }
            return dic;
        }

        /// <summary>
        /// The filtered loop keeps the last row whose ID equals Id, or leaves null when none
        /// matches.
        /// </summary>
        public static ClntObject GetClntObjectByID(string guid, long Id)
        {
            ClntObject retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<ClntObject>().Where(x => x.ID == Id).OrderBy(x => x.ID))
                {
                    retObjet = val;
                }
            }
            return retObjet;
        }

        /// <summary>
        /// Same ID lookup pattern as GetClntObjectByID, over SvrObject rows.
        /// </summary>
        public static SvrObject GetSvrObjectByID(string guid, long Id)
        {
            SvrObject retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<SvrObject>().Where(x => x.ID == Id).OrderBy(x => x.ID))
                {
                    retObjet = val;
                }
            }
            return retObjet;
        }
        /// <summary>
        /// Same ID lookup pattern as GetClntObjectByID, over VwObject rows.
        /// </summary>
        public static VwObject GetVwObjectByID(string guid, long Id)
        {
            VwObject retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                foreach (var val in db.GetTable<VwObject>().Where(x => x.ID == Id).OrderBy(x => x.ID))
                {
                    retObjet = val;
                }
            }
            return retObjet;
        }

        public static ClntObject GetClntObjectByObjectID(string guid, string objectId)
        {
            ClntObject retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                // Matches FsFileID against objectId and skips rows whose DelFlg is 1, so a row
                // flagged deleted is never returned; among the rest, the highest ID wins.
                foreach (var val in db.GetTable<ClntObject>().Where(x => x.FsFileID == objectId && x.DelFlg != 1).OrderBy(x => x.ID))
                {
                    retObjet = val;
                }
            }
            return retObjet;
        }
        #endregion
        #region 更新・追加・削除処理
        /// <summary>
        /// Deletes sequence rows by id and returns the total number removed, or 0 after any
        /// exception, including a null ids array, whose foreach throws inside the try.
        /// </summary>
        public static int DeleteSequenceByIds(string guid,int[] ids)
        {
            int retVal = 0;

            try
            {
                using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
                {
                    connection.Open();

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "pragma foreign_keys=1";
                        command.ExecuteNonQuery();

                        command.CommandText = "pragma foreign_keys";
                        if ((Int64)command.ExecuteScalar() != 1)
                            throw new Exception("pragma foreign_keysの値を有効にできませんでした。");
                    }
                    using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        // All deletes share one transaction, so either every id is removed or, on
                        // an exception, none is, and the logged failure returns 0. Ids that match
                        // no row add 0; an empty array commits nothing and returns 0.
                        foreach (var id in ids)
                        {
                            // A fresh command for each id keeps the @id parameter from piling up
                            // across iterations.
                            using (var command = connection.CreateCommand())
                            {
                                command.CommandText = "delete from sequence where id = @id";

                                command.Parameters.Add(new SQLiteParameter("id", id));
                                retVal += command.ExecuteNonQuery();
                            }

                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(),ex);
                retVal = 0;
            }
            return retVal;
        }
        #endregion

        /// <summary>
        /// OBJECTSテーブルからPATHで検索できるようにする
        /// </summary>
        public static VwObject GetVWObjectByPathUpper(string guid, string path)
        {
            VwObject retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                // Unlike GetClntObjectByPathUpper, this compares against the ClntPathUpper column;
                // the highest-ID match is returned, or null when none matches.
                foreach (var val in db.GetTable<VwObject>().Where(x => x.ClntPathUpper == path.ToUpper()).OrderBy(x => x.ID))
                {
                    retObjet = val;
                }
            }
            return retObjet;
        }

        /// <summary>
        /// アクティブなファイルの位置を取得する
        /// </summary>
        public static String GetActivePath(string guid)
        {
            // Stays null when no client row has OpenFlg 1.
            String retObjet = null;
            using (var connection = new SQLiteConnection(GetObjectConnectionString(guid)))
            using (var db = new DataContext(connection))
            {
                //OpenFlg=1であれば、アクティブ。
                //複数ヒットした場合は、とりあえず後勝ち。
                foreach (var val in db.GetTable<ClntObject>().Where(x => x.OpenFlg == 1).OrderBy(x => x.ID))
                {
                    retObjet = val.Path;
                }
            }
            return retObjet;
        }

        /// <summary>
        /// 同期除外でないファイル一覧を取得する
        /// </summary>
        public static DordetiaSortedDictionary<string, ClntObject> GetAutoObjects(Account account, ObjectType type)
        {

            var dic = new DordetiaSortedDictionary<string, ClntObject>();
            using (var connection = new SQLiteConnection(GetObjectConnectionString(account.GUID)))
            using (var db = new DataContext(connection))
            {
                var objects = db.GetTable<ClntObject>();
                IQueryable<ClntObject> result;
                // ObjectType.BOTH drops the FolderFlg filter; any other value is cast to int and
                // compared with FolderFlg, so the enum's numeric values must equal the FolderFlg
                // encoding.
                if (type == ObjectType.BOTH)
                {
                    // Keeps rows with AutoFlg 1 whose DelFlg is not 1, ordered by Path.
                    result = objects.Where(x => x.AutoFlg == 1 && x.DelFlg != 1).OrderBy(x => x.Path);
                }
                else
                {
                    result = objects.Where(x => x.AutoFlg == 1 && x.FolderFlg == (int)type && x.DelFlg != 1).OrderBy(x => x.Path);
                }
                foreach (var val in result)
                {
                    // Each loaded object gets GUID and UserID from account before it is stored
                    // under its full Path, so callers receive objects tagged with the owning
                    // account.
                    val.GUID = account.GUID;
                    val.UserID = account.ID;
                    dic.Add(val.Path, val);
                }
            }
            return dic;
        }
    }

}
