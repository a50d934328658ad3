/*
 * Stores and retrieves the product's settings in the Windows registry under
 * software\<CompanyName>\<ProductName>, taking both names from the WinForms Application assembly
 * attributes. Most values live in LocalMachine, the install and update values live in CurrentUser,
 * and the version is read from an XML file instead. Most accessors open the key for a single call
 * and close it in finally, so nothing is cached and each read sees what is in the registry at that
 * moment. Failures are swallowed: getters fall back to a default and setters leave the registry as
 * it was. Per-account values sit in numbered subkeys that CreateAccountKey must create before the
 * account setters can write to them, and GetProxy combines several proxy settings into one host,
 * port and credential set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using RensaRex;

namespace Dordetia.Common
{
    /// <summary>
    /// Common class to configure this Product
    /// </summary>
    public static class Config
    {
        #region Registry variable name

        /// <summary>Format of a product setting string</summary>
        static string SETTING_STRING = @"software\{0}\{1}";

        /// <summary>Format of an account setting string.{2:D5} is Setting xxxxxx filled with zero</summary>
        static string ACCOUNT_STRING = @"software\{0}\{1}\Account{2:D5}";

        #endregion

        #region Registry account key

        /// <summary>
        /// Property Of Account count
        /// </summary>
        public static int AccountNumber
        {
            // Reads the account count from the product key. When that key does not exist,
            // OpenSubKey returns null and the following GetValue throws NullReferenceException,
            // which the catch turns into 0. A missing key and a missing value therefore both read
            // as 0. Most getters below follow the same open, read, fall back and close shape.
            get
            {
                // Declared outside the try so the finally block can still reach it and close it
                // after either return path.
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // Convert.ToInt32 accepts a REG_DWORD, which arrives as an int, or a numeric
                    // REG_SZ string. A string such as "abc" throws FormatException and the catch
                    // returns 0.
                    return Convert.ToInt32(key.GetValue("AccountNumber", 0));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    // The null check is needed because OpenSubKey may have returned null or thrown
                    // before key was assigned; closing releases the registry handle whether the
                    // read succeeded or not.
                    if (key != null) key.Close();
                }
            }

            // Opens the existing product key for writing and never creates it. If the key is
            // missing, OpenSubKey returns null and SetValue throws, so the assignment is silently
            // lost. A refused write on LocalMachine is dropped the same way, and the caller is not
            // told.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    // An int value is stored as a REG_DWORD, which the getter's Convert.ToInt32
                    // reads back unchanged.
                    key.SetValue("AccountNumber", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Create account setting key
        /// </summary>
        /// <param name="counter">number of account</param>
        public static void CreateAccountKey(int counter)
        {
            // Creates the numbered account subkey, along with any missing parent keys such as the
            // product key, and opens it if it already exists. SetAccountID, SetAccountSID,
            // SetAccountGUID and DeleteAccountKey only open an existing key, so this must run
            // first for a counter or their writes are lost. This method does not change
            // AccountNumber.
            Microsoft.Win32.RegistryKey key = null;

            try
            {
                // The {2:D5} format pads the counter to at least five digits: with company C and
                // product P, counter 7 gives software\C\P\Account00007 and counter 123456 gives
                // Account123456. A negative counter -3 gives Account-00003.
                key = Microsoft.Win32.Registry.LocalMachine
                            .CreateSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (key != null) key.Close();
            }
        }
        /// <summary>
        /// Get account id setting key
        /// </summary>
        /// <param name="counter">number of account</param>
        /// <returns>account_ID</returns>
        public static string GetAccountID(int counter)
        {
            // Reads AccountID from the counter's subkey. A missing subkey, a missing value and a
            // stored empty string all return "", so a caller cannot tell them apart from the
            // result.
            Microsoft.Win32.RegistryKey key = null;

            try
            {
                key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                // The "" default covers a missing value; the catch covers a missing subkey, where
                // key is null.
                return Convert.ToString(key.GetValue("AccountID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (key != null) key.Close();
            }
        }

        /// <summary>
        /// Update account id setting key
        /// </summary>
        /// <param name="counter">number of account</param>
        /// <param name="value">account_ID</param>
        public static void SetAccountID(int counter, string value)
        {
            // Writes AccountID into an existing account subkey only. Call CreateAccountKey with
            // the same counter first; otherwise OpenSubKey returns null and the value is not
            // stored.
            Microsoft.Win32.RegistryKey key = null;

            try
            {
#pragma warning disable CS0618 // Type or member is obsolete
                key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter), true);
#pragma warning restore CS0618 // Type or member is obsolete
                // A string is stored as REG_SZ and comes back unchanged through GetAccountID.
                key.SetValue("AccountID", value);
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (key != null) key.Close();
            }
        }

        /// <summary>
        /// Get account SID setting key
        /// </summary>
        /// <param name="counter">number of account</param>
        /// <returns>SID</returns>
        public static string GetSID(int counter)
        {
            // Reads the value named SID from the account subkey; SetAccountSID writes the same
            // value name, so the two form a pair despite the different method names. Failures read
            // as "".
            Microsoft.Win32.RegistryKey key = null;

            try
            {
                key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                return Convert.ToString(key.GetValue("SID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (key != null) key.Close();
            }
        }

        /// <summary>
        /// Update account SID setting key
        /// </summary>
        /// <param name="counter">number of account</param>
        /// <param name="value">SID</param>
        public static void SetAccountSID(int counter, string value)
        {
            // Writes SID for an account whose subkey CreateAccountKey has already made; without it
            // the write is dropped silently.
            Microsoft.Win32.RegistryKey key = null;

            try
            {
#pragma warning disable CS0618 // Type or member is obsolete
                key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter), true);
#pragma warning restore CS0618 // Type or member is obsolete
                key.SetValue("SID", value);
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (key != null) key.Close();
            }
        }

        /// <summary>
        /// Get account GUID setting key
        /// </summary>
        /// <param name="counter">number of account</param>
        /// <returns>GUID</returns>
        public static string GetAccountGUID(int counter)
        {
            // Reads the GUID value of the account subkey and returns "" when the subkey or the
            // value is absent.
            Microsoft.Win32.RegistryKey key = null;

            try
            {
                key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                return Convert.ToString(key.GetValue("GUID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (key != null) key.Close();
            }
        }

        /// <summary>
        /// Update account GUID setting key
        /// </summary>
        /// <param name="counter">number of account</param>
        /// <param name="value">GUID</param>
        public static void SetAccountGUID(int counter, string value)
        {
            // Stores the GUID string as given, with no format check, into an existing account
            // subkey.
            Microsoft.Win32.RegistryKey key = null;

            try
            {
#pragma warning disable CS0618 // Type or member is obsolete
                key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter), true);
#pragma warning restore CS0618 // Type or member is obsolete
                key.SetValue("GUID", value);
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (key != null) key.Close();
            }
        }

        /// <summary>
        /// Mark account setting key as deleted
        /// </summary>
        /// <param name="counter">counter of account</param>
        public static void DeleteAccountKey(int counter)
        {
            // Marks an account as deleted without removing anything: the subkey, its AccountID,
            // SID and GUID stay in place, and only a Delete flag is added. GetAccountDeleted reads
            // that flag, and AccountNumber is not lowered here.
            Microsoft.Win32.RegistryKey key = null;

            try
            {
#pragma warning disable CS0618 // Type or member is obsolete
                key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter), true);
#pragma warning restore CS0618 // Type or member is obsolete
                // The int 1 is stored as a REG_DWORD, which the getter converts to true.
                key.SetValue("Delete", 1);
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (key != null) key.Close();
            }
        }

        /// <summary>
        /// Get account deleted flag
        /// </summary>
        /// <param name="counter">number of account</param>
        /// <returns>true if the account is marked as deleted</returns>
        public static bool GetAccountDeleted(int counter)
        {
            // Reports whether DeleteAccountKey has flagged this account. A missing subkey makes
            // key null, so the read throws and the catch returns false.
            Microsoft.Win32.RegistryKey key = null;

            try
            {
                key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                // Stored DWORD 1 gives Convert.ToBoolean(1) = true and 0 gives false. When the
                // value is absent, the default string "0" is neither "True" nor "False", so
                // Convert.ToBoolean throws FormatException and the catch returns false, which is
                // the same outcome as an unflagged account.
                return Convert.ToBoolean(key.GetValue("Delete", "0"));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (key != null) key.Close();
            }
        }

        #endregion

        #region Registry setting key

        /// <summary>
        /// Sync server span
        /// </summary>
        public static int ServerSyncSpan
        {
            // Read-only span with default 10. The GetValue default and the catch default agree, so
            // a missing value and a missing key give the same number.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("ServerSyncSpan", 10));
                }
                catch (Exception)
                {
                    return 10;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Auto Download Sync span
        /// </summary>
        public static int AutoDownloadSyncSpan
        {
            // Read-only span read as an int, with 10 on both the missing-value and failure paths.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("AutoDownloadSyncSpan", 10));
                }
                catch (Exception)
                {
                    return 10;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Auto Download Sync max number
        /// </summary>
        public static int AutoDownloadSyncMaxNumber
        {
            // Read-only limit that defaults to 0 when the value or key is absent or unreadable.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("AutoDownloadSyncMaxNumber", 0));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Auto Download Sync Count
        /// </summary>
        public static int AutoDownloadSyncCount
        {
            // Counter paired with AutoDownloadSyncMaxNumber; it reads 0 until something has been
            // written.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("AutoDownloadSyncCount", 0));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the counter as a DWORD in the existing product key; if the key is missing,
            // the new count is not kept.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("AutoDownloadSyncCount", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Background Update span
        /// </summary>
        public static int BackgroundSyncSpan
        {
            // Read-only span with default 60 on both fallback paths.
            get
            {
                        Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("BackgroundSyncSpan", 60));
                }
                catch (Exception)
                {
                    return 60;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Background Update max number
        /// </summary>
        public static int BackgroundSyncMaxNumber
        {
            // Read-only limit with default 10.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("BackgroundSyncMaxNumber", 10));
                }
                catch (Exception)
                {
                    return 10;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Background Update Count
        /// </summary>
        public static int BackgroundSyncCount
        {
            // Counter paired with BackgroundSyncMaxNumber; it is 0 when absent.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("BackgroundSyncCount", 0));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Writes the counter back as a DWORD; a missing product key means the write is
            // silently skipped.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("BackgroundSyncCount", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Dordetia Server URL
        /// </summary>
        public static string DordetiaServerUrl
        {
            // Read-only base URL of the server. GetProxy also uses it as the destination when it
            // asks the system proxy settings which proxy, if any, applies.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToString(key.GetValue("DordetiaServerUrl", "https://rest.filesync.example"));
                }
                catch (Exception)
                {
                    return "https://rest.filesync.example";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Dordetia Server UserAPI URL
        /// </summary>
        public static string UserAPIUrl
        {
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // The null-conditional ToString only matters if GetValue returned null; the
                    // result is then concatenated and passed through Convert.ToString, which
                    // leaves the string as it is.
                    return Convert.ToString(key.GetValue("UserAPIUrl", "https://api.filesync.example")?.ToString() + "/usr");
                }
                catch (Exception)
                {
                    return "https://api.filesync.example/usr";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Temporary folder name
        /// </summary>
        public static string Tempfolder
        {
            // Read-only folder name with a built-in default on both fallback paths; the value is
            // returned as stored, with no path checks.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToString(key.GetValue("Tempfolder", "DordetiaClientTemp"));
                }
                catch (Exception)
                {
                    return "DordetiaClientTemp";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Cleanup Temp 
        /// </summary>
        public static int MinKeepHours
        {
            // The default is the string "12", which Convert.ToInt32 parses, so an absent value and
            // a failed read both give 12. A stored REG_SZ that is not a number also falls to the
            // catch and gives 12.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("MinKeepHours", "12"));
                }
                catch (Exception)
                {
                    return 12;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Cleanup Temp 
        /// </summary>
        public static int MaxKeepDays
        {
            // Read-only int with string default "10" parsed by Convert.ToInt32; the catch returns
            // the same 10.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("MaxKeepDays", "10"));
                }
                catch (Exception)
                {
                    return 10;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Cleanup Temp 
        /// </summary>
        public static int MaxVolume
        {
            // Read-only int with default 1; a non-numeric stored string drops to the catch and
            // also gives 1.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("MaxVolume", "1"));
                }
                catch (Exception)
                {
                    return 1;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Cleanup Temp 
        /// </summary>
        public static int DeleteToTempTimeSpan
        {
            // Read-only int with default 120 on both paths; the unit is not shown here and the
            // number is returned as stored.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("DeleteToTempTimeSpan", "120"));
                }
                catch (Exception)
                {
                    return 120;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Wait time after a file system event
        /// </summary>
        public static int WaitAfterFsEvent
        {
            // Read-only wait value with default 10000 when absent or unreadable.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("WaitAfterFsEvent", "10000"));
                }
                catch (Exception)
                {
                    return 10000;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Wait time after a REST call
        /// </summary>
        public static int WaitAfterRest
        {
            // Read-only wait value with default 100 when absent or unreadable.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("WaitAfterRest", "100"));
                }
                catch (Exception)
                {
                    return 100;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Upload empty file flag
        /// </summary>
        public static bool UploadEmptyFile
        {
            // The default is the boxed enum FlgType.ON, which Convert.ToBoolean turns into true
            // only if its underlying value is nonzero. A stored "True" or "False" string, or a
            // DWORD, is converted directly. The catch returns true outright, and this property has
            // no setter.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToBoolean(key.GetValue("UploadEmptyFile", FlgType.ON));
                }
                catch (Exception)
                {
                    return true;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Log retention days
        /// </summary>
        public static int LogAvailableDays
        {
            // Retention in days, defaulting to 30 through the parsed string default and the catch.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("LogAvailableDays", "30"));
                }
                catch (Exception)
                {
                    return 30;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Writes the retention as a DWORD into the existing product key; the write is dropped
            // if the key is absent.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("LogAvailableDays", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Free disk space at which download stops
        /// </summary>
        public static int DLStopDiskSpace
        {
            // Disk-space threshold as an int, defaulting to 5; the unit is not shown here.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("DLStopDiskSpace", "5"));
                }
                catch (Exception)
                {
                    return 5;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the threshold as a DWORD; the write is lost if the product key cannot be
            // opened for writing.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("DLStopDiskSpace", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Acceptable time
        /// </summary>
        public static int CacheAvailableHours
        {
            // Cache lifetime in hours, defaulting to 24 on both the missing-value and failure
            // paths.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("CacheAvailableHours", "24"));
                }
                catch (Exception)
                {
                    return 24;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Writes the hours as a DWORD into the existing product key.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("CacheAvailableHours", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// management unit
        /// </summary>
        public static int CacheTotalSize
        {
            // Cache size as an int with default 30; the unit is not given by this code.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("CacheTotalSize", "30"));
                }
                catch (Exception)
                {
                    return 30;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the size as a DWORD; failures are swallowed.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("CacheTotalSize", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Move alert display flag
        /// </summary>
        public static int ShowMoveAlert
        {
            // An int flag rather than a bool. The boxed FlgType.ON default passes through
            // Convert.ToInt32 as the enum's underlying number, and the catch casts the same
            // member, so both fallbacks agree.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("ShowMoveAlert", FlgType.ON));
                }
                catch (Exception)
                {
                    return (int)FlgType.ON;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores whatever int is given, as a DWORD; nothing restricts it to FlgType values.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("ShowMoveAlert", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Notice display flag
        /// </summary>
        public static bool IsNoticeDisplay
        {
            // A bool flag that defaults to true through FlgType.ON or the catch. Its setter stores
            // the text "True" or "False", which Convert.ToBoolean parses back.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToBoolean(key.GetValue("IsNoticeDisplay", FlgType.ON));
                }
                catch (Exception)
                {
                    return true;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // RegistryKey.SetValue stores a bool through ToString as REG_SZ "True" or "False", not
            // as a DWORD, which is why the getter parses text.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("IsNoticeDisplay", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Proxy user mode
        /// </summary>
        public static int ProxyUserMode
        {
            // GetProxy compares this int with ProxyUserModeType.USEPROXY to pick manual proxy
            // settings; any other value, including the USELAN default, makes it use the system
            // proxy configuration.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("ProxyUserMode", ProxyUserModeType.USELAN));
                }
                catch (Exception)
                {
                    return (int)ProxyUserModeType.USELAN;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the mode as a DWORD; nothing limits it to ProxyUserModeType values.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("ProxyUserMode", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        ///  Proxy  Address setting
        /// </summary>
        public static string ProxyAddress
        {
            // Host used only when ProxyUserMode is USEPROXY. The "" default makes the ToString
            // call safe when the value is absent, and a missing key falls to the catch.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return key.GetValue("ProxyAddress", "").ToString();
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the address as given, with no check of its format.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("ProxyAddress", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Proxy Port setting
        /// </summary>
        public static string ProxyPort
        {
            // The port is kept as a string in both directions, and GetProxy returns it unchanged;
            // the code never parses it as a number.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return key.GetValue("ProxyPort", "").ToString();
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the port text as given, so a non-numeric port is accepted here.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("ProxyPort", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        ///  Proxy Authentication Required setting
        /// </summary>
        public static int ProxyAuthenticationRequired
        {
            // An int flag, OFF by default. GetProxy reads the account and password only when this
            // equals FlgType.ON.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("ProxyAuthenticationRequired", FlgType.OFF));
                }
                catch (Exception)
                {
                    return (int)FlgType.OFF;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the flag as a DWORD with no range check.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("ProxyAuthenticationRequired", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Proxy Authentication Account setting
        /// </summary>
        public static string ProxyAuthenticationAccount
        {
            // Proxy user name, stored in plain text; GetProxy drops it when the password reads as
            // empty.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return key.GetValue("ProxyAuthenticationAccount", "").ToString();
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the account name as given.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("ProxyAuthenticationAccount", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Proxy Authentication Password setting
        /// </summary>
        public static string ProxyAuthenticationPassword
        {
            // The stored value goes through Utils.DecryptRijndael before it is returned. If that
            // call throws, the catch returns "", which GetProxy treats as having no credentials at
            // all.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Utils.DecryptRijndael(key.GetValue("ProxyAuthenticationPassword", "").ToString());
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // The value passes through Utils.EncryptRijndael before storage, so the registry holds
            // the encrypted form and the getter must decrypt it. Writing the stored text directly
            // would not round-trip through the getter.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("ProxyAuthenticationPassword", Utils.EncryptRijndael(value));
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Auto Lock Mode
        /// </summary>
        public static int AutoLockMode
        {
            // An int mode defaulting to FlgType.OFF on both the missing-value and failure paths.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("AutoLockMode", FlgType.OFF));
                }
                catch (Exception)
                {
                    return (int)FlgType.OFF;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the mode as a DWORD.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("AutoLockMode", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Lock List Auto Open setting
        /// </summary>
        public static int LockedListAutoOpen
        {
            // An int flag defaulting to FlgType.ON when absent or unreadable.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("LockedListAutoOpen", FlgType.ON));
                }
                catch (Exception)
                {
                    return (int)FlgType.ON;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the flag as a DWORD into the existing product key.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("LockedListAutoOpen", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Auto UnLock Mode
        /// </summary>
        public static int AutoUnLockMode
        {
            // An int mode whose default is AutoUnlockModeType.NONE, converted to its underlying
            // number on both fallback paths.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("AutoUnLockMode", AutoUnlockModeType.NONE));
                }
                catch (Exception)
                {
                    return (int)AutoUnlockModeType.NONE;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the mode as a DWORD, with no check against AutoUnlockModeType.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("AutoUnLockMode", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Set the Install command line
        /// </summary>
        public static string InstallCmd
        {
            // Reads from the CurrentUser hive under an Install subkey, not from LocalMachine, so
            // the value is per user. A missing subkey makes OpenSubKey return null, the chained
            // GetValue throws, and the catch returns "".
            get
            {
                try
                {
                    return Convert.ToString(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(string.Format("software\\{0}\\{1}\\Install"
                            , Application.CompanyName, Application.ProductName)).GetValue("cmd", ""));
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Install /i command line parameter
        /// </summary>
        public static string InstallIParam
        {
            // Reads the value literally named "/i" from the same CurrentUser Install subkey;
            // absent or unreadable gives "".
            get
            {
                try
                {
                    return Convert.ToString(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(string.Format("software\\{0}\\{1}\\Install"
                            , Application.CompanyName, Application.ProductName)).GetValue("/i", ""));
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Install /u command line parameter
        /// </summary>
        public static string InstallUParam
        {
            // Reads the value named "/u" from the CurrentUser Install subkey, falling back to "".
            get
            {
                try
                {
                    return Convert.ToString(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(string.Format("software\\{0}\\{1}\\Install"
                            , Application.CompanyName, Application.ProductName)).GetValue("/u", ""));
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Install /p command line parameter
        /// </summary>
        public static string InstallPParam
        {
            // Reads the value named "/p" from the CurrentUser Install subkey, falling back to "".
            get
            {
                try
                {
                    return Convert.ToString(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(string.Format("software\\{0}\\{1}\\Install"
                            , Application.CompanyName, Application.ProductName)).GetValue("/p", ""));
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Install /f command line parameter
        /// </summary>
        public static string InstallFParam
        {
            // Reads the value named "/f" from the CurrentUser Install subkey, falling back to "".
            get
            {
                try
                {
                    return Convert.ToString(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(string.Format("software\\{0}\\{1}\\Install"
                            , Application.CompanyName, Application.ProductName)).GetValue("/f", ""));
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Remove Install Registry
        /// </summary>
        public static void RemoveInstallRegistry()
        {
            // Deletes the whole CurrentUser software\<Company>\<Product> tree, which holds the
            // Install and Update subkeys read above. The LocalMachine settings are not touched.
            // Passing false means a missing tree is not an error, and any other failure is
            // swallowed.
            try
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(string.Format(SETTING_STRING
                        , Application.CompanyName, Application.ProductName), false);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Update no-cleanup flag
        /// </summary>
        public static bool UpdateNoCleanup
        {
            // Reads NoCleanup from the CurrentUser Update subkey. The default "False" matches the
            // text form a bool setter writes, and a missing subkey ends in the catch, returning
            // false.
            get
            {
                try
                {
                    return Convert.ToBoolean(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(string.Format("software\\{0}\\{1}\\Update"
                        , Application.CompanyName, Application.ProductName)).GetValue("NoCleanup", "False"));
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // Stores the bool as REG_SZ "True" or "False" in an existing Update subkey. If that
            // subkey does not exist, OpenSubKey returns null and nothing is written.
            set
            {
                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(string.Format("software\\{0}\\{1}\\Update"
                        , Application.CompanyName, Application.ProductName), true).SetValue("NoCleanup", value);
#pragma warning restore CS0618 // Type or member is obsolete
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Install ID
        /// </summary>
        public static string InstallId
        {
            // Read-only value from the LocalMachine product key, returning "" when the key or
            // value is missing.
            get
            {
                try
                {
                    return Convert.ToString(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING
                        , Application.CompanyName, Application.ProductName)).GetValue("InstallId", ""));
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// System Version
        /// </summary>
        public static string SystemVersion
        {
            get
            {
                try
                {
                    // Builds
                    // CommonApplicationData\<Company>\<Product>\InstallInfo.DordetiaClient.xml, so
                    // the file is shared by all users of the machine.
                    var InstallInfo = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), 
                        Application.CompanyName, Application.ProductName), "InstallInfo.DordetiaClient.xml");
                    var xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.Load(InstallInfo);
                    // SelectSingleNode returns null when /InstallInfo/Version has no text node;
                    // the .Value access then throws and the catch supplies the fallback.
                    return xmlDoc.SelectSingleNode("/InstallInfo/Version/text()").Value;
                }
                catch (Exception)
                {
                    return "1.0.0.0";
                }
            }
        }

        /// <summary>
        /// Install USER ID setting
        /// </summary>
        public static string InstallUserId
        {
            // Reads InstallUserId from the LocalMachine product key, returning "" when it is
            // absent.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING
                        , Application.CompanyName, Application.ProductName));
                    return Convert.ToString(key.GetValue("InstallUserId", ""));
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Any assignment removes the InstallUserId value, whatever value is passed. After
            // that, the getter returns "".
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING
                        , Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    // DeleteValue throws ArgumentException when the value does not exist, so a
                    // second clear ends in the catch and has no effect.
                    key.DeleteValue("InstallUserId");
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Install Password setting
        /// </summary>
        public static string InstallPassword
        {
            // Reads InstallPassword as stored, with no decryption step, unlike
            // ProxyAuthenticationPassword.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING
                        , Application.CompanyName, Application.ProductName));
                    return Convert.ToString(key.GetValue("InstallPassword", ""));
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Assigning any value deletes InstallPassword from the product key, in the same way as
            // the InstallUserId setter.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING
                        , Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.DeleteValue("InstallPassword");
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Install dordetia folder setting
        /// </summary>
        public static string InstallDordetiaFolder
        {
            // Reads InstallDordetiaFolder from the LocalMachine product key, returning "" when
            // absent.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING
                        , Application.CompanyName, Application.ProductName));
                    return Convert.ToString(key.GetValue("InstallDordetiaFolder", ""));
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Any assignment deletes InstallDordetiaFolder; a missing value or a missing key is
            // swallowed by the catch.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING
                        , Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.DeleteValue("InstallDordetiaFolder");
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }


        /// <summary>
        /// Get Global Proxy
        /// </summary>
        public static void GetProxy(bool isOtgCollaborate, out string address, out string port, out string account, out string password)
        {
            // Results are gathered in temporaries and copied to the out parameters only at the
            // end. C# requires every out parameter to be assigned on each return path, which the
            // catch block and the two exits below both do.
            string tmpproxyaddress = string.Empty;
            string tmpproxyport = string.Empty;
            string tmpproxyaccount = string.Empty;
            string tmpproxypassword = string.Empty;
            try
            {
                Microsoft.Win32.RegistryKey key = null;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING
                                , Application.CompanyName, Application.ProductName));

                // In manual mode the stored address and port are used as they are, with no lookup
                // against the destination URL.
                if (ProxyUserMode == (int)ProxyUserModeType.USEPROXY)
                {
                    tmpproxyaddress = Config.ProxyAddress;
                    tmpproxyport = Config.ProxyPort;
                }
                else
                {
                    // Otherwise the system proxy settings are asked which proxy applies to the
                    // actual server URL. The otg server is used when isOtgCollaborate is true, so
                    // the two servers can get different answers.
                    System.Net.IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();
                    // A stored URL that is not a valid absolute URI makes the Uri constructor
                    // throw UriFormatException, and the catch then returns four empty strings.
                    var uri = new Uri(isOtgCollaborate ? DordetiaServerOtgUrl : DordetiaServerUrl);
                    // A null proxy or a bypassed destination means a direct connection, and this
                    // is reported as an empty address and port.
                    if (proxy == null || proxy.IsBypassed(uri))
                    {
                        tmpproxyaddress = string.Empty;
                        tmpproxyport = string.Empty;
                    }
                    else
                    {
                        Uri proxyAddr = proxy.GetProxy(uri);
                        tmpproxyaddress = proxyAddr.Host;
                        tmpproxyport = proxyAddr.Port.ToString();
                    }
                }

                // Credentials are read only when the authentication flag equals FlgType.ON;
                // otherwise they stay empty. The password getter has already decrypted the stored
                // value at this point.
                if (ProxyAuthenticationRequired == (int)FlgType.ON)
                {
                    tmpproxyaccount = Config.ProxyAuthenticationAccount;
                    tmpproxypassword = Config.ProxyAuthenticationPassword ;
                }
            }
            catch (Exception)
            {
                // Any exception in the lookup, including from the property getters or the system
                // proxy calls, resets all four outputs so that the caller gets no partial proxy
                // settings.
                address = string.Empty;
                port = string.Empty;
                account = string.Empty;
                password = string.Empty;
                return;
            }

            address = tmpproxyaddress;
            port = tmpproxyport;
            // An empty password also clears the account. For example, with authentication ON, a
            // stored account "u" and an empty or undecryptable password, the caller gets an empty
            // account and an empty password, while address and port are still returned.
            if (tmpproxypassword == string.Empty)
            {
                account = string.Empty;
                password = string.Empty;
                return;
            }
            account = tmpproxyaccount;
            // The getter has already decrypted the value, so it is passed through as is.
            password = tmpproxypassword;
        }

        /// <summary>
        /// AutoDisplayUlStatus
        /// </summary>
        public static bool IsAutoDisplayUlStatus
        {
            // A bool flag that defaults to true. It is read through Convert.ToBoolean on either
            // the stored "True"/"False" text or the FlgType.ON default.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToBoolean(key.GetValue("IsAutoDisplayUlStatus", FlgType.ON));
                }
                catch (Exception)
                {
                    return true;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Stores the bool as REG_SZ "True" or "False" in the existing product key.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("IsAutoDisplayUlStatus", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// AutoCloseUlStatus
        /// </summary>
        public static bool IsAutoCloseUlStatus
        {
            // A bool flag with the same default and conversion as IsAutoDisplayUlStatus, but under
            // its own value name.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToBoolean(key.GetValue("IsAutoCloseUlStatus", FlgType.ON));
                }
                catch (Exception)
                {
                    return true;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }

            // Writes "True" or "False" text; if the product key is missing, the value is dropped.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("IsAutoCloseUlStatus", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Next notice hour
        /// </summary>
        public static int NextNoticeHour
        {
            // An int defaulting to 0 when absent or unreadable; the code does not limit it to a
            // range of hours.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("NextNoticeHour", 0));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
            // Stores the number as a DWORD, with no range check.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("NextNoticeHour", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Last notice date
        /// </summary>
        public static string LastNoticeDate
        {
            // Returns the stored text as it is, with no parsing. When nothing is stored or the
            // read fails, it returns the current local time, so an unset value reads as "now" and
            // changes from call to call.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // The invariant format info keeps the '/' and ':' separators literal; with the
                    // current culture, the "/" in the pattern would be replaced by the culture's
                    // own date separator.
                    return Convert.ToString(key.GetValue("LastNoticeDate"
                        , DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo)));
                }
                catch (Exception)
                {
                    return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
            // Stores whatever string is given; nothing checks that it matches the yyyy/MM/dd
            // HH:mm:ss form used for the default.
            set
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
#pragma warning restore CS0618 // Type or member is obsolete
                    key.SetValue("LastNoticeDate", value);
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// Max number of expired items displayed
        /// </summary>
        public static int MaxExpiredDisplays
        {
            // Read-only int limit with default 5000 on both fallback paths.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToInt32(key.GetValue("MaxExpiredDisplays", 5000));
                }
                catch (Exception)
                {
                    return 5000;
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// otg  Url
        /// </summary>
        public static string OtgBrowserDordetiaUrl
        {
            // Read-only URL string with a built-in default, used when the value or key is missing.
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToString(key.GetValue("OtgBrowserDordetiaUrl", "https://otgb.filesync.example"));
                }
                catch (Exception)
                {
                    return "https://otgb.filesync.example";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        ///  otg　Url
        /// </summary>
        public static string DordetiaServerOtgUrl
        {
            // Read-only URL with a built-in default used on both the missing-value and failure
            // paths.
            get
            {
                Microsoft.Win32.RegistryKey key = null;
                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // GetProxy uses this otg endpoint instead of DordetiaServerUrl when
                    // isOtgCollaborate is true.
                    return Convert.ToString(key.GetValue("DordetiaServerOtgUrl", "https://otgrest.filesync.example"));
                }
                catch (Exception)
                {
                    return "https://otgrest.filesync.example";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        /// <summary>
        /// otg Dordetia Server UserAPI URL
        /// </summary>
        public static string UserApiOtgUrl
        {
            get
            {
                Microsoft.Win32.RegistryKey key = null;

                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine
                            .OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    return Convert.ToString(key.GetValue("UserApiOtgUrl", "https://otgapi.filesync.example")?.ToString() + "/usr");
                }
                catch (Exception)
                {
                    return "https://otgapi.filesync.example/usr";
                }
                finally
                {
                    if (key != null) key.Close();
                }
            }
        }

        #endregion
    }
}
