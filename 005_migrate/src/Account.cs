/*
 * Loads account records from a SQLite database whose folder comes from an install-info XML file
 * under the common application data folder. Load finds the install folder, keeps it in a static
 * field, and maps every ACCOUNT row, sorted by USER_ID, to an Account object. GetAutoFiles reads
 * that same static field, so it finds the right database only after a Load call has found the
 * install path. Load passes database errors on to its caller, while GetAutoFiles swallows every
 * error and returns whatever it had collected.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Xml;

namespace migrate
{
    public class Account
    {
        //アカウントID
        public string GUID { get; set; }
        //ユーザーID
        public string USER_ID { get; set; }
        //ユーザーパスワード
        public string PASSWORD { get; set; }
        //docabの格納先ディレクトリ
        public string DORDETIA_DIR { get; set; }
        //退避ディレクトリ名称
        public string ESCAPED_DIR { get; set; }
        //Windowsアカウント名
        public string WIN_ACCOUNT_NAME { get; set; }
        //バケット名
        public string BUCKET_NAME { get; set; }
        //前回同期終了時刻
        public string LAST_SYNC_DATE { get; set; }
        //直近の同期終了時刻
        public string LAST_SYC_END_DATE { get; set; }
        //セッションID(SSO機能)
        public string SSO_SESSION_ID { get; set; }
        //企業認証用共通秘密鍵
        public string CERTIFICATION_SECRET_KEY { get; set; }
        //共通パスワード
        public string CERTIFICATION_PASSWORD { get; set; }
        //認証用キーファイル
        public string CERTIFICATION_FILE { get; set; }
        //高速アクセスフラグ(0:OFF/1:ON)
        public int IS_SECURE { get; set; }

        /// <summary>
        /// Set by Load from the InstallPath node and read by both methods. While it is still empty,
        /// Path.Combine yields a bare "server.db", which SQLite resolves against the process's
        /// current directory.
        /// </summary>
        private static string dordetiaInstallPath = "";


        /// <summary>
        /// アカウント一覧の取得
        /// </summary>
        /// <returns>アカウント一覧</returns>
        public static List<Account> Load()
        {
            // Callers get an empty list when the install info or its path node is missing. A
            // failure while reading the database is thrown to the caller.
            List<Account> accounts = new List<Account>();

            try
            {
                // The same install-info path is built again in Config.Load; a change to where it
                // lives must be made in both places.
                string installInfoPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXLARIO CORPORATION"), "InstallInfo.Dordetia.xml");
                if (File.Exists(installInfoPath))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(installInfoPath);
                    XmlNode path = document.SelectSingleNode("/InstallInfo/InstallPath");
                    // InnerText is used exactly as stored, so surrounding whitespace or a relative
                    // path in the XML goes straight into the connection string.
                    if (path != null) dordetiaInstallPath = path.InnerText;
                    else return accounts;
                }
                else
                {
                    return accounts;
                }

                //DB接続
                using (SQLiteConnection con = new SQLiteConnection("data source =\"" + Path.Combine(dordetiaInstallPath, "server.db") + "\""))
                using (SQLiteCommand cmd = con.CreateCommand())
                {
                    try
                    {
                        // Open sits inside the try so the finally block closes the connection even
                        // when Open or Fill throws.
                        con.Open();
                        //アカウント情報取得
                        cmd.CommandText = "SELECT GUID, USER_ID, PASSWORD, DORDETIA_DIR, ESCAPED_DIR," +
                                          "WIN_ACCOUNT_NAME, BUCKET_NAME, LAST_SYNC_DATE, LAST_SYC_END_DATE, SSO_SESSION_ID, " +
                                          "CERTIFICATION_SECRET_KEY, CERTIFICATION_PASSWORD, CERTIFICATION_FILE, IS_SECURE " +
                                          "FROM ACCOUNT ORDER BY USER_ID ASC ";
                        // Fill reads the whole result set into memory before any Account is built,
                        // so an error during the query leaves nothing half-mapped.
                        System.Data.DataTable dt = new System.Data.DataTable();
                        using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                        {
                            da.Fill(dt);
                        }

                        foreach (System.Data.DataRow row in dt.Rows)
                        {
                            Account account = new Account();
                            // A NULL column comes back as DBNull, whose ToString is an empty
                            // string, so these seven properties hold "" for NULL rather than null.
                            account.GUID = row["GUID"].ToString();
                            account.USER_ID = row["USER_ID"].ToString();
                            account.PASSWORD = row["PASSWORD"].ToString();
                            account.DORDETIA_DIR = row["DORDETIA_DIR"].ToString();
                            account.ESCAPED_DIR = row["ESCAPED_DIR"].ToString();
                            account.WIN_ACCOUNT_NAME = row["WIN_ACCOUNT_NAME"].ToString();
                            account.BUCKET_NAME = row["BUCKET_NAME"].ToString();
                            // The DataRow indexer returns DBNull for a NULL column, not null, so
                            // these checks let DBNull through and the properties receive "" in
                            // that case.
                            if (row["LAST_SYNC_DATE"] != null) account.LAST_SYNC_DATE = row["LAST_SYNC_DATE"].ToString();
                            if (row["LAST_SYC_END_DATE"] != null) account.LAST_SYC_END_DATE = row["LAST_SYC_END_DATE"].ToString();
                            if (row["SSO_SESSION_ID"] != null) account.SSO_SESSION_ID = row["SSO_SESSION_ID"].ToString();
                            if (row["CERTIFICATION_SECRET_KEY"] != null) account.CERTIFICATION_SECRET_KEY = row["CERTIFICATION_SECRET_KEY"].ToString();
                            if (row["CERTIFICATION_PASSWORD"] != null) account.CERTIFICATION_PASSWORD = row["CERTIFICATION_PASSWORD"].ToString();
                            if (row["CERTIFICATION_FILE"] != null) account.CERTIFICATION_FILE = row["CERTIFICATION_FILE"].ToString();
                            // A non-numeric IS_SECURE makes int.Parse throw, and the load fails.
                            if (row["IS_SECURE"] != null && row["IS_SECURE"] != DBNull.Value) account.IS_SECURE = int.Parse(row["IS_SECURE"].ToString());
                            // When IS_SECURE is NULL the guarded parse above is skipped and the
                            // property keeps its default of 0, the OFF value.
                            accounts.Add(account);
                        }
                    }
                    finally
                    {
                        // Close in finally and the enclosing using both release the connection;
                        // the double release does no harm.
                        con.Close();
                    }
                }

                return accounts;
            }
            catch (Exception)
            {
                // A partial list would make the migration skip the accounts not yet read.
                throw;
            }
        }

        /// <summary>
        /// Returns the PATH of each CLNT_OBJECT row owned by the given account GUID whose AUTO_FLG
        /// is 1 and DEL_FLG is 0, in ascending path order. Any exception is swallowed. The list
        /// then holds what was collected so far, which is empty when opening or querying fails.
        /// </summary>
        public static List<string> GetAutoFiles(string guid)
        {
            List<string> autoFiles = new List<string>();

            try
            {
                //DB接続
                using (SQLiteConnection con = new SQLiteConnection("data source =\"" + Path.Combine(dordetiaInstallPath, "server.db") + "\""))
                using (SQLiteCommand cmd = con.CreateCommand())
                {
                    try
                    {
                        con.Open();
                        //自動ファイル一覧取得
                        cmd.CommandText = "SELECT PATH FROM CLNT_OBJECT WHERE AUTO_FLG = 1 and DEL_FLG = 0 and OWNER = @owner ORDER BY PATH ASC ";
                        // Binding @owner as a parameter keeps the GUID out of the SQL text. A null
                        // guid becomes "", which matches only rows whose OWNER is an empty string.
                        cmd.Parameters.AddWithValue("@owner", guid ?? string.Empty);
                        System.Data.DataTable dt = new System.Data.DataTable();
                        using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                        {
                            da.Fill(dt);
                        }

                        foreach(System.Data.DataRow row in dt.Rows)
                        {
                           autoFiles.Add(row["PATH"].ToString());
                        }
                    }
                    finally
                    {
                        con.Close();
                    }
                }

                return autoFiles;
            }
            catch (Exception)
            {
            }
            // Reached only after the catch block above has swallowed an exception.
            return autoFiles;
        }
    }
}
