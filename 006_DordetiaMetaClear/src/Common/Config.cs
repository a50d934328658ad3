/*
 * Reads and writes this application's settings under HKEY_LOCAL_MACHINE: the account count at
 * software\{CompanyName}\{ProductName}, and each account's ID, SID, GUID and deleted flag in a
 * numbered Account subkey below it. Each member opens its key, reads or writes one value, and
 * closes the key in finally, so no registry handle is kept between calls. Failures, including a
 * missing key, are caught and turned into a default of 0, an empty string or false, and the setter
 * ignores them.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace DordetiaMetaClear.Common
{
    /// <summary>
    /// レジストリ操作クラス
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// 同期アカウント数取得
        /// </summary>
        /// <returns></returns>
        public static int AccountNumber
        {
            get
            {
                RegistryKey rkey = null;
                try
                {
                    // OpenSubKey returns null when the key is absent; the following GetValue then
                    // throws, and the catch reports 0 accounts.
                    rkey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));

                    // Convert.ToInt32 accepts a DWORD or a numeric string; any other stored value
                    // throws and also yields 0.
                    return System.Convert.ToInt32(rkey.GetValue("AccountNumber", 0));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    if (rkey != null)
                        rkey.Close();
                }
            }
            set
            {
                RegistryKey rkey = null;
                try
                {
                    // OpenSubKey does not create the key: if it is missing, null comes back, the
                    // write throws, and the catch leaves the registry unchanged without telling
                    // the caller.
                    rkey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);

                    rkey.SetValue("AccountNumber", value);
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (rkey != null)
                        rkey.Close();
                }
            }
        }

        /// <summary>
        /// アカウントID取得
        /// </summary>
        /// <param name="counter"></param>
        /// <returns></returns>
        public static string GetAccountID(int counter)
        {
            RegistryKey rkey = null;
            try
            {
                // The counter is padded to five digits, so counter 3 opens ...\Account00003;
                // GetSID, GetAccountGUID and GetAccountDeleted build the same path.
                rkey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));

                return System.Convert.ToString(rkey.GetValue("AccountID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (rkey != null)
                    rkey.Close();
            }
        }

        /// <summary>
        /// SID取得
        /// </summary>
        /// <param name="counter"></param>
        /// <returns></returns>
        public static string GetSID(int counter)
        {
            RegistryKey rkey = null;
            try
            {
                rkey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));

                return System.Convert.ToString(rkey.GetValue("SID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (rkey != null)
                    rkey.Close();
            }
        }

        /// <summary>
        /// アカウントGUID取得
        /// </summary>
        /// <param name="counter"></param>
        /// <returns></returns>
        public static string GetAccountGUID(int counter)
        {
            RegistryKey rkey = null;
            try
            {
                rkey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));

                return System.Convert.ToString(rkey.GetValue("GUID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (rkey != null)
                    rkey.Close();
            }
        }

        /// <summary>
        /// アカウント削除状態取得
        /// </summary>
        /// <param name="counter"></param>
        /// <returns></returns>
        public static bool GetAccountDeleted(int counter)
        {
            RegistryKey rkey = null;
            try
            {
                rkey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));

                // A missing value yields the default string "0", which Convert.ToBoolean cannot
                // parse, so the catch returns false. A DWORD converts to true when it is non-zero,
                // and a string value must read "True" or "False".
                return System.Convert.ToBoolean(rkey.GetValue("Delete", "0"));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (rkey != null)
                    rkey.Close();
            }
        }

        // レジストリキー
        private static string SETTING_STRING = @"software\{0}\{1}";
        /// <summary>
        /// {0} is the company name, {1} the product name and {2} the account counter, formatted
        /// with D5.
        /// </summary>
        private static string ACCOUNT_STRING = @"software\{0}\{1}\Account{2:D5}";
    }
}
