/*
 * Loads a single Account row from a per-account SQLite file under the common application data
 * folder, named from the GUID. GetAccountByGUID first asks CheckDBFile whether the file exists,
 * then opens it with the connection string from GetAccountConnectionString; both build the same
 * path, so changing one means changing the other.
 */
using Dordetia.Common;
using System;
using System.Windows.Forms;

namespace Dordetia.DB
{
    /// 
    /// dordetia.dbの接続情報を保持している。
    /// 
    public class DataHelper
    {
        /// <summary>
        /// 指定のアカウントを取得する
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static Account GetAccountByGUID(string guid)
        {
            // Stays null when the file is absent or its ACCOUNT table is empty; GetAccounts then
            // omits the account.
            Account rlt = null;

            //ファイル確認
            if (CheckDBFile(guid))
            {
                // Both using blocks dispose the context and the connection before returning, even
                // if the query throws; the exception itself reaches the caller.
                using (
                    System.Data.SQLite.SQLiteConnection conn
                        = new System.Data.SQLite.SQLiteConnection(GetAccountConnectionString(guid)))
                using (
                    System.Data.Linq.DataContext context = new System.Data.Linq.DataContext(conn)
                )
                {
                    var table = context.GetTable<Dordetia.Common.Account>();
                    // Every row is enumerated and each overwrites rlt, so with several rows the
                    // last one returned by the query wins.
                    foreach (var record in table)
                    {
                        rlt = record;
                    }
                }
            }
            return rlt;
        }

        /// <summary>
        /// ドキャブを識別するIDのDB接続情報の文字列取得
        /// </summary>
        /// <returns></returns>
        private static string GetAccountConnectionString(string id)
        {
            // Builds a path like
            // "<CommonApplicationData>\<CompanyName>\<ProductName>\<id>_account.db" with a 300
            // second timeout. It must name the same file that CheckDBFile tests.
            // (Path.Combine で結合: "\\" の結合は Mono ではファイル名の一部になり、SQLite が別のファイルを開く)
            return string.Format(
                "data source=\"{0}{1}\";default timeout={2};enlist=false;default isolationlevel=ReadCommitted;pooling=true;page size=2048;cache size=5000;",
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Application.CompanyName,
                    Application.ProductName,
                    id),
                "_account.db",
                300);
        }

        /// <summary>
        /// Returns true only if that exact file exists; the suffix is appended to the last path
        /// segment, so a GUID "g1" gives a file named g1_account.db.
        /// </summary>
        private static bool CheckDBFile(string id)
        {
            //ファイルチェック
            string file = string.Format("{0}{1}",
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                            Application.CompanyName,
                                            Application.ProductName,
                                            id),
                            "_account.db");
            if (System.IO.File.Exists(file))
            {
                return true;
            }
            return false;
        }
    }
}
