/*
 * Finds the accounts that belong to the logged-on Windows user and reads each one's folder from
 * its own SQLite file. GetAccounts walks the numbered account entries of Config and keeps only
 * those that have a user ID and SID, whose SID equals the logon user's, that have a GUID and that
 * are not marked deleted. GetAccountByGUID then reads <guid>_account.db in the common application
 * data folder through LINQ to SQL. Entries whose database is missing, empty or unreadable are
 * dropped without raising an error.
 */
using DordetiaMetaClear.Common;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

namespace DordetiaMetaClear.Model
{
    /// <summary>
    /// Accountをラップし、Modelを操作する系きます
    /// </summary>
    public class DordetiaAccount
    {
        private Guid guid;
        private string userId;
        private string password;
        private string dordetiaDirectory;

        public Guid Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        public string UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public string DordetiaDirectory
        {
            get { return dordetiaDirectory; }
            set { dordetiaDirectory = value; }
        }

        public DordetiaAccount()
        {
        }

        private DordetiaAccount(Guid guid, string userId, string password, string dordetiaDirectory)
        {
            this.guid = guid;
            this.userId = userId;
            this.password = password;
            this.dordetiaDirectory = dordetiaDirectory;
        }

        public static List<DordetiaAccount> GetAccounts()
        {
            List<DordetiaAccount> accounts = new List<DordetiaAccount>();

            //ログオンユーザーのSID
            string logonUserSid = Utils.GetLogonUserSid();

            //アカウント数を取得して、順番に読み込む
            int accountNumber = Common.Config.AccountNumber;
            // Entries are numbered from 1 to AccountNumber inclusive, so a count of zero or less
            // gives an empty list.
            for (int i = 1; i <= accountNumber; i++)
            {
                //ユーザーID
                string accountUserId = Common.Config.GetAccountID(i);
                if (string.IsNullOrEmpty(accountUserId)) continue;
                //SID
                string accountSid = Common.Config.GetSID(i);
                if (string.IsNullOrEmpty(accountSid)) continue;
                //ログオンユーザーのSIDとアカウントのSIDが一致しなければスキップ
                if (logonUserSid != accountSid) continue;

                //アカウントのGUID
                string guidstring = Common.Config.GetAccountGUID(i);
                if (string.IsNullOrEmpty(guidstring)) continue;

                //削除済みアカウントではない
                if (Common.Config.GetAccountDeleted(i)) continue;

                DordetiaAccount account = null;
                // Any exception from the database read, including a malformed GUID column, is
                // swallowed so that one bad account does not stop the others.
                try
                {
                    account = DordetiaAccount.GetAccountByGUID(guidstring);
                }
                catch (Exception)
                {
                }
                if (account != null)
                {
                    accounts.Add(account);
                }
            }
            return accounts;
        }

        /// <summary>
        /// GUIDからAccount取得
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <returns>Account</returns>
        public static DordetiaAccount GetAccountByGUID(string guid)
        {
            DordetiaAccount dordetiaAccount = null;
            // Returns null when the database file is absent or when the ACCOUNT table has no rows.
            if (CheckDBFile(guid))
            {
                using (SQLiteConnection connection = new SQLiteConnection(GetAccountConnectionString(guid)))
                using (DataContext dc = new DataContext(connection))
                {
                    // Each row overwrites the result, so with several rows the last one read wins.
                    // Password is never filled in.
                    foreach (Account account in dc.GetTable<Account>())
                    {
                        dordetiaAccount = new DordetiaAccount();
                        dordetiaAccount.DordetiaDirectory = account.DordetiaFolder;
                        dordetiaAccount.UserId = account.ID;
                        // new Guid throws on a malformed value; GetAccounts catches that
                        // exception.
                        dordetiaAccount.Guid = new Guid(account.GUID);
                    }
                }
            }
            return dordetiaAccount;
        }

        private static string GetAccountConnectionString(string id)
        {
            string filePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Application.CompanyName,
                Application.ProductName);

            return string.Format("data source=\"{0}\";default timeout=300;enlist=false;default isolationlevel=ReadCommitted;pooling=true;page size=2048;cache size=5000;", System.IO.Path.Combine(filePath, id + "_account.db"));
        }

        /// <summary>
        /// Builds the same path as GetAccountConnectionString: CommonApplicationData, CompanyName,
        /// ProductName, then &lt;id&gt;_account.db, using the id exactly as passed, so a braced
        /// GUID names a different file from the bare form.
        /// </summary>
        private static bool CheckDBFile(string id)
        {
            string filePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Application.CompanyName,
                Application.ProductName);

            if (File.Exists(System.IO.Path.Combine(filePath, id + "_account.db")))
                return true;

            return false;
        }
    }
}
