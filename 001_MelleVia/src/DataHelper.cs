/*
 * Opens one SQLite file per account, stored under the common application data folder and named
 * from the account GUID, and reads its ACCOUNT table through LINQ to SQL. The existence check runs
 * before the connection is opened, so a missing file gives null instead of creating a new
 * database.
 */
using System;
using System.Data.Linq;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

namespace MelleVia
{
    /// <summary>
    /// ローカルDB接続用のクラスです。
    /// </summary>
    public class DataHelper
    {
        /// <summary>
        /// GUIDからAccount情報を取得
        /// </summary>
        /// <param name="guid">GUID</param>
        public static Account GetAccountByGUID(string guid)
        {
            Account account = null;
            // The file check must come first; opening a connection to a path that does not exist
            // would normally create an empty database file there.
            if (CheckDBFile(guid))
            {
                using (SQLiteConnection connection = new SQLiteConnection(GetAccountConnectionString(guid)))
                {
                    using (DataContext context = new DataContext(connection))
                    {
                        // Every row is enumerated and each one overwrites the last, so the result
                        // is the final row returned; an empty table leaves null.
                        foreach (Account userdata in context.GetTable<Account>())
                        {
                            account = userdata;
                        }
                    }
                }
            }

            return account;
        }

        /// <summary>
        /// Accountテーブル(db)の接続文字列を取得します。
        /// </summary>
        /// <param name="id">対象ID</param>
        /// <returns></returns>
        private static string GetAccountConnectionString(string id)
        {
            // The path is quoted so that folders containing spaces or semicolons stay intact; for
            // a GUID g the file is "g_account.db" under CommonApplicationData\company\product.
            return "data source=\"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName, id + "_account.db") + "\";" +
            "default timeout=300;" +
            "enlist=false;" +
            "default isolationlevel=ReadCommitted;" +
            "pooling=true;" +
            "page size=2048;" +
            "cache size=5000;";
        }

        /// <summary>
        /// Accountテーブル(db)の存在チェック
        /// </summary>
        /// <param name="id">対象ID</param>
        /// <returns>true:存在する  false:存在しない</returns>
        private static bool CheckDBFile(string id)
        {
            string strAccountDBPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName, id + "_account.db");
            return File.Exists(strAccountDBPath);
        }
    }
}
