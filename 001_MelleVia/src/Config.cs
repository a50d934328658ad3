/*
 * Reads the program's settings and per-account entries from HKEY_LOCAL_MACHINE, under a key path
 * built from the application's company and product names. Every property and method opens the key
 * afresh, reads one value and closes the key in a finally block, so nothing is cached and each
 * call sees the current registry. Any failure, including a missing key (OpenSubKey then returns
 * null and the next call throws), is caught and replaced by a fixed fallback value. GetProxy
 * combines several of these reads into one proxy address, port and credential set, and can fall
 * back to the system proxy that applies to the server URL.
 */
using System;
using System.Net;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MelleVia
{
    /// <summary>
    /// 設定値を取得するクラスです。
    /// </summary>
    public static class Config
    {
        /// <summary>設定情報登録先のレジストリのパス</summary>
        private static string SETTING_STRING = @"software\{0}\{1}";
        /// <summary>ユーザー情報登録先のレジストリのパス</summary>
        private static string ACCOUNT_STRING = @"software\{0}\{1}\Account{2:D5}";

        /// <summary>
        /// ユーザー数を取得します。
        /// </summary>
        public static int AccountNumber
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    // The settings key path is "software\{company}\{product}"; when that key does
                    // not exist, OpenSubKey yields null and the GetValue call throws, which the
                    // catch turns into 0.
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // Convert.ToInt32 accepts both a DWORD value and a numeric string value; a
                    // non-numeric string throws and also ends in 0.
                    return Convert.ToInt32(smcRegKey.GetValue("AccountNumber", 0));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// ユーザーIDを取得します。
        /// </summary>
        /// <param name="counter">ユーザ番号</param>
        /// <returns>ユーザーID</returns>
        public static string GetAccountID(int counter)
        {
            RegistryKey smcRegKey = null;

            try
            {
                // The slot number is zero-padded to five digits by the D5 format, so slot 7 reads
                // from the subkey "Account00007" under the settings key.
                smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                return Convert.ToString(smcRegKey.GetValue("AccountID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (smcRegKey != null)
                {
                    smcRegKey.Close();
                }
            }
        }

        /// <summary>
        /// ユーザーのSIDを取得します。
        /// </summary>
        /// <param name="counter">ユーザ番号</param>
        /// <returns>ユーザーID</returns>
        public static string GetSID(int counter)
        {
            RegistryKey smcRegKey = null;

            try
            {
                smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                // The SID is returned as stored; GetAccounts compares it with the logon SID by
                // exact, case-sensitive string equality.
                return Convert.ToString(smcRegKey.GetValue("SID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (smcRegKey != null)
                {
                    smcRegKey.Close();
                }
            }
        }

        /// <summary>
        /// ユーザーのGUIDを取得します。
        /// </summary>
        /// <param name="counter">ユーザ番号</param>
        /// <returns>ユーザーID</returns>
        public static string GetAccountGUID(int counter)
        {
            RegistryKey smcRegKey = null;

            try
            {
                smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                // The GUID string also names the account's database file, which DataHelper builds
                // as the GUID followed by "_account.db".
                return Convert.ToString(smcRegKey.GetValue("GUID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (smcRegKey != null)
                {
                    smcRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Reports whether an account slot is flagged as deleted. A missing flag, an unreadable
        /// flag or a missing subkey all give false, so an account counts as deleted only when the
        /// flag is present and converts to true.
        /// </summary>
        public static bool GetAccountDeleted(int counter)
        {
            RegistryKey smcRegKey = null;

            try
            {
                smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                // A DWORD value converts to true when it is nonzero. When the value is absent, the
                // string default "0" is used, which Convert.ToBoolean does not parse; the
                // resulting exception is caught and the method returns false.
                return Convert.ToBoolean(smcRegKey.GetValue("Delete", "0"));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (smcRegKey != null)
                {
                    smcRegKey.Close();
                }
            }
        }

        /// <summary>
        /// Doacbサーバーのアドレスを取得します。
        /// </summary>
        public static string DordetiaServerUrl
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // A trailing slash is added when missing, so a stored value ending in "v1"
                    // comes back ending in "v1/", and callers can append relative paths directly.
                    string url = Convert.ToString(smcRegKey.GetValue("DordetiaServerUrl", "https://rest.service.example/"));
                    if (!url.EndsWith("/", StringComparison.Ordinal))
                    {
                        url += "/";
                    }

                    return url;
                }
                catch (Exception)
                {
                    // The fallback returned here is the same as the GetValue default, so a missing
                    // key and a missing value both give the same URL.
                    return "https://rest.service.example/";
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// ユーザAPI（着ユーザAPI）のURLを取得します。
        /// </summary>
        public static string UserAPIUrl
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // Same normalisation as the server URL: the registry value or the default,
                    // always returned with one trailing slash.
                    string url = Convert.ToString(smcRegKey.GetValue("UserAPIUrl", "https://api.service.example/"));
                    if (!url.EndsWith("/", StringComparison.Ordinal))
                    {
                        url += "/";
                    }

                    return url;
                }
                catch (Exception)
                {
                    return "https://api.service.example/";
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// リクエスト後の待ち時間を取得します。
        /// </summary>
        public static int WaitAfterRest
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // The default is given as a string and converted, so a missing value gives
                    // 100; the unit depends on the callers.
                    return Convert.ToInt32(smcRegKey.GetValue("WaitAfterRest", "100"));
                }
                catch (Exception)
                {
                    return 100;
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// プロキシの利用設定を取得します。
        /// </summary>
        public static int ProxyUserMode
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // The default is the USELAN member of ProxyUserModeType; GetProxy treats every
                    // mode other than USEPROXY as "ask the system proxy".
                    return Convert.ToInt32(smcRegKey.GetValue("ProxyUserMode", ((int)ProxyUserModeType.USELAN).ToString()));
                }
                catch (Exception)
                {
                    // On failure the literal 1 is returned rather than the enum member used as the
                    // GetValue default above.
                    return 1;
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// プロキシのアドレスを取得します。
        /// </summary>
        public static string ProxyAddress
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // Address and port are returned as raw strings with no validation; an empty
                    // string means nothing is configured.
                    object value = smcRegKey.GetValue("ProxyAddress", "");
                    return value.ToString();
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// プロキシのポートを取得します。
        /// </summary>
        public static string ProxyPort
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // The port stays a string, so GetProxy can pass it through unchanged alongside
                    // a port taken from the system proxy.
                    object value = smcRegKey.GetValue("ProxyPort", "");
                    return value.ToString();
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// プロキシ認証が必要かを取得します。
        /// </summary>
        public static int ProxyAuthenticationRequired
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // The default is the FlgType.OFF member converted to int; GetProxy reads the
                    // credentials only when this equals FlgType.ON.
                    return Convert.ToInt32(smcRegKey.GetValue("ProxyAuthenticationRequired", FlgType.OFF));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// プロキシ認証アカウントを取得します。
        /// </summary>
        public static string ProxyAuthenticationAccount
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    object value = smcRegKey.GetValue("ProxyAuthenticationAccount", "");
                    return value.ToString();
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// プロキシ認証パスワードを取得します。
        /// </summary>
        public static string ProxyAuthenticationPassword
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    object value = smcRegKey.GetValue("ProxyAuthenticationPassword", "");
                    // The stored value is passed through Utils.DecryptRijndael before it is
                    // returned; if decryption throws, the caller gets an empty password.
                    return Utils.DecryptRijndael(value.ToString());
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// InstallIDを取得します。
        /// </summary>
        public static string InstallId
        {
            get
            {
                try
                {
                    // A missing settings key makes OpenSubKey return null and the chained GetValue
                    // throw, which becomes an empty string.
                    return Convert.ToString(Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName)).GetValue("InstallId", ""));
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// プロキシの設定を取得する
        /// </summary>
        /// <param name="address">プロキシアドレス[OUT]</param>
        /// <param name="port">プロキシポート[OUT]</param>
        /// <param name="account">プロキシ認証アカウント[OUT]</param>
        /// <param name="password">プロキシ認証パスワード[OUT]</param>
        /// <returns>なし</returns>
        public static void GetProxy(bool isOtgCollaborate, out string address, out string port, out string account, out string password)
        {
            // The results are gathered in locals and copied to the out parameters only at the end,
            // so a failure part-way never hands back a partial set.
            string address1 = string.Empty;
            string port1 = string.Empty;
            string account1 = string.Empty;
            string password1 = string.Empty;

            try
            {
                // In explicit proxy mode the registry address and port are used as they are, and
                // the system proxy is not consulted.
                if (ProxyUserMode == (int)ProxyUserModeType.USEPROXY)
                {
                    address1 = ProxyAddress;
                    port1 = ProxyPort;
                }
                else
                {
                    IWebProxy proxy = WebRequest.GetSystemWebProxy();
                    // The system proxy is asked about the server the caller will actually contact:
                    // the OTG server URL when isOtgCollaborate is true, the standard server URL
                    // otherwise.
                    Uri testUri = new Uri(isOtgCollaborate ? Config.DordetiaServerOtgUrl : Config.DordetiaServerUrl);
                    // When no system proxy exists or the target URL is on the bypass list, address
                    // and port stay empty, which means a direct connection.
                    if (proxy == null || proxy.IsBypassed(testUri))
                    {
                        // no proxy
                        address1 = String.Empty;
                        port1 = String.Empty;
                    }
                    else
                    {
                        // GetProxy returns the proxy URI for the target, and only its host and
                        // port are kept; for example a proxy URI on port 8080 yields port "8080".
                        Uri localProxyUri = proxy.GetProxy(testUri);
                        address1 = localProxyUri.Host;
                        port1 = localProxyUri.Port.ToString();
                    }
                }

                // Credentials are read only when authentication is switched on; otherwise account
                // and password stay empty.
                if (ProxyAuthenticationRequired == (int)FlgType.ON)
                {
                    account1 = ProxyAuthenticationAccount;
                    password1 = ProxyAuthenticationPassword;
                }
            }
            catch (Exception)
            {
                // Any exception during the lookup clears all four outputs, which callers get as
                // "no proxy, no credentials".
                address = string.Empty;
                port = string.Empty;
                account = string.Empty;
                password = string.Empty;
                return;
            }

            address = address1;
            port = port1;
            // Credentials are handed out only as a pair: an empty password also blanks the
            // account, even when an account name was read.
            if (password1 == string.Empty)
            {
                account = string.Empty;
                password = string.Empty;
            }
            else
            {
                account = account1;
                // ProxyAuthenticationPassword has already decrypted the password, so it is
                // passed on as is.
                password = password1;
            }
        }

        /// <summary>
        /// Doac他拠点データ転送型サーバのアドレスを取得します。
        /// </summary>
        public static string DordetiaServerOtgUrl
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // OTG server URL, read and normalised in the same way as DordetiaServerUrl,
                    // with its own registry value and default.
                    string url = Convert.ToString(smcRegKey.GetValue("DordetiaServerOtgUrl", "https://otgrest.service.example/"));
                    if (!url.EndsWith("/", StringComparison.Ordinal))
                    {
                        url += "/";
                    }

                    return url;
                }
                catch (Exception)
                {
                    return "https://otgrest.service.example/";
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// ユーザAPI（着ユーザAPI）他拠点データ転送型サーバのURLを取得します。
        /// </summary>
        public static string UserApiOtgUrl
        {
            get
            {
                RegistryKey smcRegKey = null;

                try
                {
                    smcRegKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // The registry value name here is "UserAPIOtgUrl", whose casing differs from
                    // that of the property; GetAccounts uses this URL for collaborating accounts.
                    string url = Convert.ToString(smcRegKey.GetValue("UserAPIOtgUrl", "https://otgapi.service.example/"));
                    if (!url.EndsWith("/", StringComparison.Ordinal))
                    {
                        url += "/";
                    }

                    return url;
                }
                catch (Exception)
                {
                    return "https://otgapi.service.example/";
                }
                finally
                {
                    if (smcRegKey != null)
                    {
                        smcRegKey.Close();
                    }
                }
            }
        }
    }
}
