/*
 * Reads the application's account settings from the local machine registry under
 * software\<company>\<product>, with one subkey per account numbered by counter. Each getter picks
 * the Wow6432Node form of the path when Is64BitRegistry says so, opens the key read-only, reads
 * one value and closes the key in finally. Any failure, including a missing key, where OpenSubKey
 * returns null and the value read throws, is caught and turned into a default: 0, empty string or
 * false. Account.GetAccounts calls AccountNumber first and then the per-counter getters for
 * counters 1 through that number.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace Dordetia.Common
{
    /// <summary>
    /// アプリケーション設定
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Format strings take company name and product name; the Account forms add the counter,
        /// padded by D5 to five digits, so counter 7 becomes "Account00007".
        /// </summary>
        private static string SETTING_STRING = @"software\{0}\{1}";
        private static string SETTING_STRING64 = @"software\Wow6432Node\{0}\{1}";
        private static string ACCOUNT_STRING = @"software\{0}\{1}\Account{2:D5}";
        private static string ACCOUNT_STRING64 = @"software\Wow6432Node\{0}\{1}\Account{2:D5}";

        /// <summary>
        /// Wow6432Node のパスを読む 64bit OS か。Mono は 64bit と答えるが Wow6432Node がなく (リダイレクトもない)、
        /// 本体は素のパスに書くので、Wow6432Node がない時は素のパスを読む
        /// </summary>
        internal static bool Is64BitRegistry
        {
            get
            {
                // Opens and disposes this key on every read, and every getter below reads this
                // property once per call.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"software\Wow6432Node"))
                {
                    return Environment.Is64BitOperatingSystem && rk != null;
                }
            }
        }

        /// <summary>
        /// アカウント件数
        /// </summary>
        public static int AccountNumber
        {
            // Reads the count from the product's root key, not from an Account subkey.
            get
            {
                RegistryKey rk = null;
                try
                {
                    string rkName = "";
                    // The same branch appears in every getter; the two forms differ only by the
                    // Wow6432Node segment.
                    if (Is64BitRegistry)
                    {
                        //64bit
                        rkName = string.Format(SETTING_STRING64,
                                        Application.CompanyName,
                                        Application.ProductName);
                    }
                    else
                    {
                        //32bit
                        rkName = string.Format(SETTING_STRING,
                                        Application.CompanyName,
                                        Application.ProductName);
                    }

                    //レジストリを開く
                    rk = Registry.LocalMachine.OpenSubKey(rkName);


                    //アカウント件数を取得
                    return Convert.ToInt32(rk.GetValue("AccountNumber", 0));
                }
                catch (Exception)
                {
                    // Reached when the key is missing (rk is null) or the value can't be converted
                    // to an int; callers then see no accounts.
                    return 0;
                }
                finally
                {
                    // rk stays null when opening failed, so the check keeps Close from throwing
                    // inside finally.
                    if (rk != null) { rk.Close(); }
                }
            }
            // The setter opens the key writable and uses the plain path without Wow6432Node; a
            // missing key or lacking write access is caught and ignored, so a set can fail without
            // notice.
            set
            {
                RegistryKey rk = null;
                try
                {
                    //レジストリを開く
                    rk = Registry.LocalMachine.OpenSubKey(
                                                    string.Format(SETTING_STRING,
                                                    Application.CompanyName,
                                                    Application.ProductName),
                                                    true);

                    //アカウント件数を設定
                    rk.SetValue("AccountNumber", value);
                }
                catch (Exception)
                {
                    //無視
                }
                finally
                {
                    // Closing here runs whether SetValue succeeded or threw.
                    if (rk != null) { rk.Close(); }
                }
            }
        }

        /// <summary>
        /// アカウントID
        /// </summary>
        /// <returns></returns>
        public static string GetAccountID(int counter)
        {
            RegistryKey rk = null;
            try
            {
                string rkName = "";
                // Counter is not range-checked; any value with no matching subkey just yields an
                // empty string.
                if (Is64BitRegistry)
                {
                    //64bit
                    rkName = string.Format(ACCOUNT_STRING64,
                                                Application.CompanyName,
                                                Application.ProductName,
                                                counter);
                }
                else
                {
                    //32bit
                    rkName = string.Format(ACCOUNT_STRING,
                                               Application.CompanyName,
                                               Application.ProductName,
                                               counter);
                }

                //レジストリを開く
                rk = Registry.LocalMachine.OpenSubKey(rkName);


                //アカウントIDを取得
                string tmp = Convert.ToString(rk.GetValue("AccountID", ""));
                if (tmp == null) { return string.Empty; }
                return tmp;
            }
            catch (Exception)
            {
                // An empty result makes Account.GetAccounts skip this counter.
                return "";
            }
            finally
            {
                if (rk != null) { rk.Close(); }
            }
        }

        /// <summary>
        /// ユーザーSID
        /// </summary>
        /// <returns></returns>
        public static string GetSID(int counter)
        {
            RegistryKey rk = null;
            try
            {
                string rkName = "";
                // SID comes from the same account subkey as the ID; GetAccounts appends it to the
                // ID to form its dictionary key.
                if (Is64BitRegistry)
                {
                    //64bit
                    rkName = string.Format(ACCOUNT_STRING64,
                                                Application.CompanyName,
                                                Application.ProductName,
                                                counter);
                }
                else
                {
                    //32bit
                    rkName = string.Format(ACCOUNT_STRING,
                                               Application.CompanyName,
                                               Application.ProductName,
                                               counter);
                }

                //レジストリを開く
                rk = Registry.LocalMachine.OpenSubKey(rkName);


                //SIDを取得
                string tmp = Convert.ToString(rk.GetValue("SID", ""));
                if (tmp == null) { return string.Empty; }
                return tmp;
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (rk != null) { rk.Close(); }
            }
        }

        /// <summary>
        /// アカウントGUID
        /// </summary>
        /// <returns></returns>
        public static string GetAccountGUID(int counter)
        {
            RegistryKey rk = null;
            try
            {
                string rkName = "";
                // The GUID names the account's database file, which DataHelper looks for as
                // <guid>_account.db.
                if (Is64BitRegistry)
                {
                    //64bit
                    rkName = string.Format(ACCOUNT_STRING64,
                                                Application.CompanyName,
                                                Application.ProductName,
                                                counter);
                }
                else
                {
                    //32bit
                    rkName = string.Format(ACCOUNT_STRING,
                                               Application.CompanyName,
                                               Application.ProductName,
                                               counter);
                }

                //レジストリを開く
                rk = Registry.LocalMachine.OpenSubKey(rkName);


                //GUIDを取得
                string tmp = Convert.ToString(rk.GetValue("GUID", ""));
                if (tmp == null) { return string.Empty; }
                // A GUID that is blank here makes GetAccounts skip the counter before any database
                // lookup.
                return tmp;
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (rk != null) { rk.Close(); }
            }
        }

        /// <summary>
        /// アカウント削除フラグ
        /// </summary>
        /// <param name="counter"></param>
        /// <returns></returns>
        public static bool GetAccountDeleted(int counter)
        {
            RegistryKey rk = null;
            try
            {
                // For a numeric (DWORD) Delete value, Convert.ToBoolean treats nonzero as deleted
                // and zero as kept.
                string rkName = "";
                if (Is64BitRegistry)
                {
                    //64bit
                    rkName = string.Format(ACCOUNT_STRING64,
                                                Application.CompanyName,
                                                Application.ProductName,
                                                counter);
                }
                else
                {
                    //32bit
                    rkName = string.Format(ACCOUNT_STRING,
                                               Application.CompanyName,
                                               Application.ProductName,
                                               counter);
                }

                //レジストリを開く
                rk = Registry.LocalMachine.OpenSubKey(rkName);


                //削除フラグを取得
                return Convert.ToBoolean(rk.GetValue("Delete", "0"));
            }
            catch (Exception)
            {
                // Any failure, including a missing key or a value that can't be converted, reads
                // as not deleted, so the account stays in the scan.
                return false;
            }
            finally
            {
                if (rk != null) { rk.Close(); }
            }
        }
    }
}
