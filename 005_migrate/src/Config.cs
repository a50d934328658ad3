/*
 * Gathers client settings from two sources and derives connection details from them. Registry
 * values are read under a software key in HKEY_LOCAL_MACHINE, and any missing value is written
 * back with its default. Counters and limits come from the CONFIG table of the SQLite database,
 * found through the same install-info XML as Account.Load. GetProxy works from the values Load
 * fills in, so Load must run first. CreateOSInfo builds a semicolon-separated description of the
 * operating system from WMI.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Management;

namespace migrate
{
    public class Config
    {
        public string AppRestUrl { get; set; }
        /// <summary>
        /// Holds only hours and minutes, parsed by GetRegTime from an "HH:mm" registry string.
        /// </summary>
        public TimeSpan DordetiaNotifyGetTime { get; set; }
        public string DordetiaProxyPort { get; set; }
        public string DordetiaProxyServer { get; set; }
        public string DordetiaServerUrl { get; set; }
        public int ServerSyncSpan { get; set; }
        public string ProxyAuthenticationAccount { get; set; }
        public string ProxyAuthenticationPassword { get; set; }
        /// <summary>
        /// Only the value 1 makes GetProxy return the stored proxy credentials.
        /// </summary>
        public int ProxyAuthenticationRequired { get; set; }
        public string ProxyPort { get; set; }
        public string ProxyServer { get; set; }
        /// <summary>
        /// The value 2 makes GetProxy use ProxyServer and ProxyPort; any other value, including the
        /// default 1, uses the system proxy.
        /// </summary>
        public int ProxyUserMode { get; set; }
        /// <summary>
        /// This field and the five after it come from the CONFIG table. They stay 0 when Load
        /// returns early because the install info is missing.
        /// </summary>
        public int LogAvailableDays { get; set; }
        public int DLStopDiskSpace { get; set; }
        public int CacheAvailableHours { get; set; }
        public int CacheTotalSize { get; set; }
        public int LockedListAutoOpen { get; set; }
        public int AutoUnLockMode { get; set; }


        /// <summary>
        /// レジストリから設定値の取得
        /// </summary>
        public void Load()
        {
            // The registry reads come first, so they still happen when the database step later
            // returns early. The first run creates the key and its default values, which needs
            // write access to HKEY_LOCAL_MACHINE.
            AppRestUrl = GetRegString("AppRestUrl", "");
            DordetiaNotifyGetTime = GetRegTime("DordetiaNotifyGetTime", new TimeSpan(0, 0, 0));
            DordetiaProxyPort = GetRegString("DordetiaProxyPort", "");
            DordetiaProxyServer = GetRegString("DordetiaProxyServer", "");
            DordetiaServerUrl = GetRegString("DordetiaServerUrl", "");
            ServerSyncSpan = GetRegInt("ServerSyncSpan", 10);
            ProxyAuthenticationAccount = GetRegString("ProxyAuthenticationAccount", "");
            ProxyAuthenticationPassword = GetRegString("ProxyAuthenticationPassword", "");
            ProxyAuthenticationRequired = GetRegInt("ProxyAuthenticationRequired", 0);
            ProxyPort = GetRegString("ProxyPort", "");
            ProxyServer = GetRegString("ProxyServer", "");
            ProxyUserMode = GetRegInt("ProxyUserMode", 1);

            string installInfoPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXLARIO CORPORATION"), "InstallInfo.Dordetia.xml");
            string dordetiaInstallPath = "";
            // A missing install-info file or InstallPath node ends Load quietly, with the registry
            // values set and the database-backed fields left unchanged.
            if (File.Exists(installInfoPath))
            {
                XmlDocument document = new XmlDocument();
                document.Load(installInfoPath);
                XmlNode path = document.SelectSingleNode("/InstallInfo/InstallPath");
                if (path != null) dordetiaInstallPath = path.InnerText;
                else return;
            }
            else
            {
                return;
            }

            //DB接続
            using (SQLiteConnection con = new SQLiteConnection("data source =\"" + Path.Combine(dordetiaInstallPath, "server.db") + "\""))
            using (SQLiteCommand cmd = con.CreateCommand())
            {
                // There is no catch, so errors from Open, Fill or int.Parse leave Load. Fields
                // assigned before the failing parse keep their new values.
                try
                {
                    con.Open();
                    //コンフィグ情報取得
                    cmd.CommandText = "SELECT LOG_AVAILABLE_DAYS, DL_STOP_DISKSPACE, CACHE_AVAILABLE_HOURS," +
                        "CACHE_DISKSPACE, LOCKED_LIST_AUTO_OPEN, AUTO_UNLOCK FROM CONFIG";
                    System.Data.DataTable dt = new System.Data.DataTable();
                    using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }

                    // If CONFIG has several rows the last one wins; an empty table leaves all six
                    // fields unchanged.
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        // int.Parse throws on a NULL column, because DBNull becomes "", and on
                        // non-numeric text; either aborts Load.
                        LogAvailableDays = int.Parse(row["LOG_AVAILABLE_DAYS"].ToString());
                        DLStopDiskSpace = int.Parse(row["DL_STOP_DISKSPACE"].ToString());
                        CacheAvailableHours = int.Parse(row["CACHE_AVAILABLE_HOURS"].ToString());
                        CacheTotalSize = int.Parse(row["CACHE_DISKSPACE"].ToString());
                        LockedListAutoOpen = int.Parse(row["LOCKED_LIST_AUTO_OPEN"].ToString());
                        AutoUnLockMode = int.Parse(row["AUTO_UNLOCK"].ToString());
                    }
                }
                finally
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// レジストリから値を取得（文字列型）（存在しなければデフォルト値で生成）
        /// </summary>
        /// <param name="name">キー</param>
        /// <param name="defaultValue">デフォルト値</param>
        /// <returns>値</returns>
        static string GetRegString(string name, string defaultValue)
        {
            // The stored object is turned into text, so a DWORD value of 30 comes back as "30".
            return Convert.ToString(GetRegValue(name, defaultValue));
        }

        /// <summary>
        /// レジストリから値を取得（整数型）（存在しなければデフォルト値で生成）
        /// </summary>
        /// <param name="name">キー</param>
        /// <param name="defaultValue">デフォルト値</param>
        /// <returns>値</returns>
        static int GetRegInt(string name, int defaultValue)
        {
            int ret = defaultValue;
            try
            {
                // A value that cannot convert, such as the string "abc", yields defaultValue. The
                // bad value stays in the registry, because only a missing value is replaced.
                ret = Convert.ToInt32(GetRegValue(name, defaultValue));
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// レジストリから値を取得（時刻型）（存在しなければデフォルト値で生成）
        /// </summary>
        /// <param name="name">キー</param>
        /// <param name="defaultValue">デフォルト値</param>
        /// <returns>値</returns>
        static TimeSpan GetRegTime(string name, TimeSpan defaultValue)
        {
            TimeSpan ret = defaultValue;
            try
            {
                // Formats the default the same way the reader parses it: TimeSpan(0,0,0) becomes
                // "00:00", and that text is what gets stored for a missing value.
                string defaultValueString = string.Format("{0:00}:{1:00}", defaultValue.Hours, defaultValue.Minutes);
                string[] retString = GetRegString(name, defaultValueString).Split(':');
                // "07:30" gives 7 hours 30 minutes and a third part such as ":15" is ignored. Text
                // without a colon throws IndexOutOfRangeException, which is caught, and the
                // default is returned. Hours above 23 are kept, so "25:00" becomes one day and one
                // hour.
                ret = new TimeSpan(Convert.ToInt32(retString[0]), Convert.ToInt32(retString[1]), 0);

            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// レジストリから値を取得（存在しなければデフォルト値で生成）
        /// </summary>
        /// <param name="name">キー</param>
        /// <param name="defaultValue">デフォルト値</param>
        /// <returns>値</returns>
        static object GetRegValue(string name, object defaultValue)
        {
            // レジストリの読み込み
            Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(
                string.Format("software\\{0}\\{1}", "IXLARIO CORPORATION", "RensaRex"));
            // CreateSubKey opens the key if it exists and creates it otherwise, so this lookup
            // never finds the key itself missing.
            object ret = rKey.GetValue(name);
            // Only a missing value is replaced with the default. An existing empty string is
            // returned as is.
            if (ret == null)
            {
                // レジストリの読み込みに失敗した場合
                rKey.SetValue(name, defaultValue);
                ret = defaultValue;
            }
            return ret;
        }

        /// <summary>
        /// OSバージョンを生成
        /// </summary>
        public static string CreateOSInfo()
        {
            // On 64-bit Windows 7 SP1 the result would be "caption;6.1;7601;;SP1"; on 32-bit it
            // would be "caption;6.1;7601;32;SP1". The service-pack part always lands in the fifth
            // field.
            StringBuilder builder = new StringBuilder();
            ManagementClass managementClass = null;
            ManagementObjectCollection managementObjectCollection = null;

            try
            {
                managementClass = new ManagementClass("Win32_OperatingSystem");
                managementObjectCollection = managementClass.GetInstances();

                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    builder.Append(managementObject["Caption"].ToString().TrimEnd()); // 例：Microsoft Windows 8 Professional

                    builder.Append(";");

                    // Strips the build number from the full version: "6.3.9600" with build "9600"
                    // becomes "6.3.", and TrimEnd('.') leaves "6.3".
                    builder.Append(managementObject["Version"].ToString()
                                       .Replace(managementObject["BuildNumber"].ToString(), "")
                                       .TrimEnd('.')); // 例：6.3.9200

                    builder.Append(";");

                    builder.Append(managementObject["BuildNumber"].ToString().TrimEnd()); // 例：9200

                    if (Environment.Is64BitOperatingSystem == false)
                    {
                        builder.Append(";32");
                    }
                    // With no service pack the string ends after the build number, or after ";32"
                    // on 32-bit systems.
                    if (String.IsNullOrEmpty(managementObject["CSDVersion"].ToString()))
                    {
                        break;
                    }

                    // On 64-bit systems this extra separator stands in for the missing ";32"
                    // field, keeping the service pack in the same position.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        builder.Append(";");
                    }

                    builder.Append(";");

                    if (managementObject["CSDVersion"].ToString().StartsWith("Service Pack "))
                    {
                        // "Service Pack 1" becomes "SP1".
                        builder.Append(managementObject["CSDVersion"].ToString()
                                           .Replace("Service Pack ", "SP")); // 例：SP0
                        // Every path through the loop body ends in a break, so only the first WMI
                        // instance is described.
                        break;
                    }
                    else
                    {
                        builder.Append(managementObject["CSDVersion"].ToString().TrimEnd()); // 例：.1
                        break;
                    }
                }
            }
            catch { }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
                if (managementClass != null) managementClass.Dispose();
            }

            return builder.ToString();
        }

        /// <summary>
        /// プロキシ情報取得
        /// </summary>
        /// <param name="address">アドレス</param>
        /// <param name="port">ポート</param>
        /// <param name="account">アカウント</param>
        /// <param name="password">パスワード</param>
        public void GetProxy(out string address, out string port, out string account, out string password)
        {
            string ret_address = string.Empty;
            string ret_port = string.Empty;
            string ret_account = string.Empty;
            string ret_password = string.Empty;
            try
            {
                // プロキシサーバー設定
                if (this.ProxyUserMode == 2)
                {
                    // os標準ではなく独自proxyを採用する場合
                    ret_address = this.ProxyServer;
                    ret_port = this.ProxyPort;
                }
                else
                {
                    // os標準proxyを採用する場合
                    IWebProxy wp = WebRequest.GetSystemWebProxy();
                    // An empty or malformed DordetiaServerUrl makes the Uri constructor throw, and
                    // the catch below then empties all four outputs.
                    Uri serverUri = new Uri(this.DordetiaServerUrl);

                    // A missing system proxy, or a server URL on the bypass list, yields empty
                    // address and port, meaning a direct connection.
                    if (wp == null || wp.IsBypassed(serverUri))
                    {
                        ret_address = string.Empty;
                        ret_port = string.Empty;
                    }
                    else
                    {
                        Uri proxyUri = wp.GetProxy(serverUri);
                        ret_address = proxyUri.Host;
                        // The port is returned as text; a system proxy on port 8080 gives "8080".
                        ret_port = proxyUri.Port.ToString();
                    }
                }
                // プロキシサーバー認証情報取得
                if (this.ProxyAuthenticationRequired == 1)
                {
                    ret_account = this.ProxyAuthenticationAccount;
                    ret_password = this.ProxyAuthenticationPassword;
                }
            }
            catch (Exception)
            {
                // Any failure in the proxy lookup clears all four outputs, including credentials
                // that were set manually.
                address = string.Empty;
                port = string.Empty;
                account = string.Empty;
                password = string.Empty;
                return;
            }

            // プロキシ情報格納
            address = ret_address;
            port = ret_port;
            // Credentials are returned only when a password is stored; an account name without a
            // password yields both empty.
            if (ret_password == string.Empty)
            {
                account = string.Empty;
                password = string.Empty;
                return;
            }
            else
            {
                try
                {
                    account = ret_account;
                    // The stored password is decrypted by Utils.DecryptRijndael. If decryption
                    // throws, both credentials are cleared, but address and port keep the values
                    // found above.
                    password = Utils.DecryptRijndael(ret_password);
                }
                catch (Exception)
                {
                    account = string.Empty;
                    password = string.Empty;
                }
            }
        }
    }
}
