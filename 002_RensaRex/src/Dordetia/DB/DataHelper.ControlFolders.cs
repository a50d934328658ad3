/*
 * Maintains the CONTROL_FOLDER table in each account's SQLite object database. It inserts a row
 * for a folder, deletes rows by folder GUID or by path and processing flag, and loads all rows
 * keyed by GUID. Every write opens its own connection and serializable transaction, and returns 0
 * for objects whose FolderFlg is 0 or whose required identifiers are empty. Insert failures inside
 * the transaction are logged and rethrown; delete failures are logged and swallowed, so callers of
 * the deletes see only a row count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Dordetia.Common;

namespace Dordetia.DB
{
    public partial class DataHelper
    {
        /// <summary>
        /// Parameterized update that sets etag and old_etag on the clnt_object row with the given
        /// id.
        /// </summary>
        private static string UpdateEtag = "UPDATE clnt_object SET etag = @etag, old_etag = @old_etag WHERE id = @id";

        /// <summary>
        /// Reports whether &lt;id&gt;_account.db exists under the common application data folder,
        /// in a subfolder named for the running application's company and product names.
        /// </summary>
        private static bool CheckDBFile(string id)
        {
            string accountPropertyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName, id + "_account.db");
            if (File.Exists(accountPropertyFile))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the number of rows inserted, which is 1 on success; 0 means the inputs were
        /// rejected before the database was touched.
        /// </summary>
        public static long InsertControlFolder(string accountGuid, string folderGuid, ClntObject clntObject, ProcessingAtAppStrat processingAtAppStrat, int isDelSkipAtSalvage)
        {
            long ret = 0;
            if (string.IsNullOrEmpty(accountGuid) || string.IsNullOrEmpty(folderGuid) || clntObject == null)
            {
                return ret;
            }
            if (clntObject.FolderFlg == 0)
            {
                return ret;
            }

            // Each call uses its own connection, so a caller cannot group several of these writes
            // into one transaction.
            using (var conn = new SQLiteConnection(GetObjectConnectionString(accountGuid)))
            {
                conn.Open();
                using (SQLiteTransaction trn = conn.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText =
@"INSERT INTO CONTROL_FOLDER (GUID, PATH, PROCESSING_AT_APP_STRAT, IS_DEL_SKIP_AT_SALVAGE) VALUES (@guid, @path, @processingAtAppStrat, @isDelSkipAtSalvage)";
                            cmd.Parameters.Clear();
                            // The folder's GUID, not the account GUID, goes into the GUID column;
                            // the account GUID only selects the database file.
                            cmd.Parameters.Add(new SQLiteParameter("guid", folderGuid));
                            cmd.Parameters.Add(new SQLiteParameter("path", clntObject.Path));
                            cmd.Parameters.Add(new SQLiteParameter("processingAtAppStrat", processingAtAppStrat));
                            cmd.Parameters.Add(new SQLiteParameter("isDelSkipAtSalvage", isDelSkipAtSalvage));

                            ret = cmd.ExecuteNonQuery();
                            // The copy of the SQL with values substituted exists only for the
                            // error message; the command itself always runs with bound parameters.
                            if (1 > ret)
                            {
                                string cmdTemp = cmd.CommandText.Replace("@guid", folderGuid).Replace("@path", clntObject.Path).Replace("@processingAtAppStrat", processingAtAppStrat.ToString()).Replace("@isDelSkipAtSalvage", isDelSkipAtSalvage.ToString());
                                throw new Exception(string.Format("フォルダー制御情報への挿入に失敗しました。[ret={0}][CommandText={1}]", ret, cmdTemp));
                            }
                        }
                        trn.Commit();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                        throw ex;
                    }
                    finally
                    {
                        // Rollback runs in finally on every path. After a commit, any exception it
                        // raises is swallowed; after a failure, it discards the uncommitted insert
                        // before the exception continues to the caller.
                        try
                        {
                            trn.Rollback();
                        }
                        catch (Exception)
                        {
                            // 何もしない
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Removes the row for one folder GUID and returns the count deleted; clntObject is used
        /// only for its FolderFlg check, not in the query.
        /// </summary>
        public static long DeleteControlFolder(string accountGuid, string folderGuid, ClntObject clntObject)
        {
            long ret = 0;
            if (string.IsNullOrEmpty(accountGuid) || string.IsNullOrEmpty(folderGuid) || clntObject == null)
            {
                return ret;
            }
            if (clntObject.FolderFlg == 0)
            {
                return ret;
            }

            try
            {
                using (var conn = new SQLiteConnection(GetObjectConnectionString(accountGuid)))
                {
                    conn.Open();
                    using (SQLiteTransaction trn = conn.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = @"DELETE FROM CONTROL_FOLDER WHERE GUID = @guid";
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("guid", folderGuid));

                                ret = cmd.ExecuteNonQuery();
                                // Returning here skips Commit; the finally block still runs and
                                // rolls back the transaction, which changed nothing.
                                if (1 > ret)
                                {
                                    // 無くても良い
                                    return ret;
                                }
                            }
                            trn.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged but not rethrown, and the caller receives whatever
                            // count was assigned before the failure.
                            Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                        }
                        finally
                        {
                            try
                            {
                                trn.Rollback();
                            }
                            catch (Exception)
                            {
                                // 何もしない
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while opening the connection or starting the transaction end up here
                // and leave the return value at 0.
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
            return ret;
        }

        /// <summary>
        /// Deletes every row whose path and processing flag both match, so the result can exceed 1;
        /// no folder GUID plays a part.
        /// </summary>
        public static long DeleteControlFolderByPath(string accountGuid, ClntObject clntObject, ProcessingAtAppStrat processingAtAppStrat)
        {
            long ret = 0;
            if (string.IsNullOrEmpty(accountGuid) || clntObject == null)
            {
                return ret;
            }
            if (clntObject.FolderFlg == 0)
            {
                return ret;
            }

            try
            {
                using (var conn = new SQLiteConnection(GetObjectConnectionString(accountGuid)))
                {
                    conn.Open();
                    using (SQLiteTransaction trn = conn.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = @"DELETE FROM CONTROL_FOLDER WHERE PATH = @path AND PROCESSING_AT_APP_STRAT = @processingAtAppStrat";
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new SQLiteParameter("path", clntObject.Path));
                                cmd.Parameters.Add(new SQLiteParameter("processingAtAppStrat", processingAtAppStrat));

                                ret = cmd.ExecuteNonQuery();
                                if (1 > ret)
                                {
                                    // 無くても良い
                                    return ret;
                                }
                            }
                            trn.Commit();
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                        }
                        finally
                        {
                            try
                            {
                                trn.Rollback();
                            }
                            catch (Exception)
                            {
                                // 何もしない
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
            return ret;
        }

        /// <summary>
        /// Reads every ControlFolder row through a LINQ to SQL DataContext and keys the result by
        /// each row's Guid. An empty table gives an empty dictionary, and a repeated Guid makes
        /// Dictionary.Add throw to the caller.
        /// </summary>
        public static Dictionary<string, ControlFolder>  GetControlFolders(string guid)
        {
            Dictionary<string, ControlFolder> controlFolders = new Dictionary<string, ControlFolder>();
            using (var conn = new SQLiteConnection(GetObjectConnectionString(guid)))
            {
                using (var context = new DataContext(conn))
                {
                    Table<ControlFolder> controlFolders1 = context.GetTable<ControlFolder>();
                    foreach (ControlFolder controlFolder in controlFolders1)
                    {
                        controlFolders.Add(controlFolder.Guid, controlFolder);
                    }
                }
            }
            return controlFolders;
        }
    }
}
