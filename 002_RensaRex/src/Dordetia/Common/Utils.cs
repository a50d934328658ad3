using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Dordetia.DB;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;
using RensaRex;
using RensaRex.Properties;

namespace Dordetia.Common
{
    /// <summary>
    /// 【 Utilsクラス 】
    /// 処理内容 :共通メソッドをもつユーティリティークラス
    /// </summary>
    public static class Utils
    {
        #region メンバ変数

        /// <summary>
        /// pw暗号化アルゴリズム用key(固定値) 
        /// </summary>
        private const string ENCPASSWORD = "ENC_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// pw暗号化アルゴリズム用salt(固定値) 
        /// </summary>
        private const string SALTPASSWORD = "SALT_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// MoveFileEx のフラグ
        /// </summary>
        [Flags]
        public enum MoveFileFlags : uint
        {
            ReplaceExisting = 0x00000001
        }

        #endregion

        #region Win32

        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FileShare dwShareMode,
            IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

        [DllImport("kernel32.dll", EntryPoint = "MoveFileEx", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileExW(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>ディレクトリも開けるようにする CreateFile のフラグ</summary>
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        #endregion

        #region 日時

        /// <summary>
        /// DB に書く日時の文字列("yyyy/MM/dd HH:mm:ss")
        /// </summary>
        public static string DateTimeTextOf(DateTime dateTime)
        {
            return dateTime.ToString("yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// ミリ秒までの日時の文字列("yyyyMMddHHmmssfff")。フォルダ名に使える。
        /// </summary>
        public static string DateTimeTextWithMillisecOf(DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMddHHmmssfff", DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// DB の日時の文字列を日時にします。読めない場合は DateTime.MinValue。
        /// </summary>
        public static DateTime DateTimeOf(string text)
        {
            DateTime dateTime;
            if (DateTime.TryParse(text, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out dateTime))
            {
                return dateTime;
            }
            return DateTime.MinValue;
        }

        #endregion

        #region パス

        /// <summary>
        /// root からの相対パス(先頭の区切り文字なし)。root の外のパスはそのまま返す。
        /// </summary>
        public static string MakeRelativePath(string root, string path)
        {
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return path.Substring(root.Length).TrimStart('\\', '/');
            }
            return path;
        }

        /// <summary>
        /// 最後の区切り文字('\' または '/')の後ろの名前
        /// </summary>
        public static string GetFileName(string path)
        {
            return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// パスまたはキーを親と名前に分けます。末尾の区切り文字は無視します。
        /// </summary>
        public static void SplitPath(string path, out string directory, out string name)
        {
            string trimmed = path.TrimEnd('\\', '/');
            int index = trimmed.LastIndexOfAny(new char[] { '\\', '/' });
            directory = index < 0 ? "" : trimmed.Substring(0, index);
            name = trimmed.Substring(index + 1);
        }

        /// <summary>
        /// 短い(8.3形式の)名前を長い名前にします。できない場合はそのまま返します。
        /// </summary>
        public static string GetLongPath(string path)
        {
            try
            {
                var sb = new StringBuilder(32767);
                uint length = GetLongPathName(path, sb, (uint)sb.Capacity);
                return length == 0 ? path : sb.ToString();
            }
            catch (Exception)
            {
                // kernel32 のない環境(Mono)では短い名前がないのでそのまま
                return path;
            }
        }

        /// <summary>
        /// Windows のパス長の上限(ファイル 260、フォルダ 248 文字)を超えるか
        /// </summary>
        public static bool IsPathTooLong(string path, ObjectType type)
        {
            return path.Length >= (type == ObjectType.FILE ? 260 : 248);
        }

        /// <summary>
        /// パスのどこかに Windows の予約名(CON, PRN, AUX, NUL, COM1～9, LPT1～9)があるか
        /// </summary>
        public static bool HasReservedNames(string path)
        {
            foreach (string part in path.Split('\\', '/'))
            {
                string name = part.Split('.')[0].TrimEnd().ToUpperInvariant();
                if (name == "CON" || name == "PRN" || name == "AUX" || name == "NUL" ||
                    (name.Length == 4 && (name.StartsWith("COM") || name.StartsWith("LPT")) && name[3] >= '1' && name[3] <= '9'))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// アプリケーションの一時ファイル名か(~$ で始まる、または .tmp)。パスの無いメッセージ(移動)は false。
        /// </summary>
        public static bool IsTempFileName(string path)
        {
            if (path == null)
            {
                return false;
            }
            string name = GetFileName(path);
            return name.StartsWith("~$") || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ファイルシステム上のオブジェクトID(ファイルインデックス)。取得できない場合は "0"。
        /// </summary>
        public static string GetFileObjectID(string path)
        {
            try
            {
                using (SafeFileHandle handle = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero,
                    FileMode.Open, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
                {
                    BY_HANDLE_FILE_INFORMATION info;
                    if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info))
                    {
                        return "0";
                    }
                    return (((ulong)info.FileIndexHigh << 32) | info.FileIndexLow).ToString();
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // kernel32 のない環境(Mono)ではファイルの inode 番号を使う
                try
                {
                    Type type = Type.GetType("Mono.Unix.UnixFileInfo, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                    object info = Activator.CreateInstance(type, path);
                    return (bool)type.GetProperty("Exists").GetValue(info) ? type.GetProperty("Inode").GetValue(info).ToString() : "0";
                }
                catch (Exception)
                {
                    return "0";
                }
            }
            catch (Exception)
            {
                return "0";
            }
        }

        #endregion

        #region ハッシュ・キー

        /// <summary>
        /// ファイルの MD5 (Base64、Content-MD5 の形式)
        /// </summary>
        public static string CreateFileHash(string filePath)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            // Sharing Read, Write and Delete lets files that other processes hold open still be
            // hashed.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                return Convert.ToBase64String(md5.ComputeHash(fs));
            }
        }

        /// <summary>
        /// CreateFileHash の値から ETag (MD5 の小文字16進 32 文字)を作ります。
        /// </summary>
        public static string CreateEtag(string hash)
        {
            return BitConverter.ToString(Convert.FromBase64String(hash)).Replace("-", "").ToLower();
        }

        /// <summary>
        /// ブラウザ再認証用のワンタイムキー
        /// </summary>
        public static string CreateOneTimeKey()
        {
            byte[] bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Rijndael（AES）アルゴリズムを使った暗号化
        /// </summary>
        /// <param name="str">暗号化対象文字列</param>
        /// <returns>暗号化した文字列(Base64)</returns>
        public static string EncryptRijndael(string str)
        {
            byte[] src = Encoding.UTF8.GetBytes(str);
            RijndaelManaged rijndael = new RijndaelManaged();
            byte[] key;
            byte[] iv;
            GenerateKey(rijndael.KeySize, rijndael.BlockSize, out key, out iv);
            rijndael.Key = key;
            rijndael.IV = iv;
            ICryptoTransform encryptor = rijndael.CreateEncryptor();
            return Convert.ToBase64String(encryptor.TransformFinalBlock(src, 0, src.Length));
        }

        /// <summary>
        /// Rijndael（AES）アルゴリズムを使った復号化
        /// </summary>
        /// <param name="str">復号化対象文字列</param>
        /// <returns>復号化した文字列</returns>
        public static string DecryptRijndael(string str)
        {
            // Base64デコード
            byte[] src = Convert.FromBase64String(str);
            RijndaelManaged rijndael = new RijndaelManaged();

            // IVとキーを取得
            byte[] key;
            byte[] iv;
            GenerateKey(rijndael.KeySize, rijndael.BlockSize, out key, out iv);

            // 復号化
            rijndael.Key = key;
            rijndael.IV = iv;
            ICryptoTransform decryptor = rijndael.CreateDecryptor();
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(src, 0, src.Length));
        }

        /// <summary>
        /// パスワードより必要なキー長、ブロック長のキー（IV）を生成
        /// </summary>
        private static void GenerateKey(int keySize, int blockSize, out byte[] key, out byte[] iv)
        {
            byte[] salt = Encoding.UTF8.GetBytes(SALTPASSWORD);

            // キーを生成
            Rfc2898DeriveBytes genKey = new Rfc2898DeriveBytes(ENCPASSWORD, salt);
            genKey.IterationCount = 5;
            key = genKey.GetBytes(keySize / 8);
            iv = genKey.GetBytes(blockSize / 8);
        }

        #endregion

        #region 環境

        /// <summary>
        /// windowsログインユーザーのSIDを取得します
        /// </summary>
        /// <returns>SID文字列  取得失敗時はnull</returns>
        public static string GetLogonUserSid()
        {
            try
            {
                var cid = WindowsIdentity.GetCurrent();
                return cid.User.ToString();
            }
            catch (NotImplementedException)
            {
                // Mono には SID がないのでユーザー名を使う
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 実行中のexeファイルのあるディレクトリを取得します
        /// </summary>
        /// <returns>ディレクトリパス</returns>
        public static string GetAppDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// アプリケーション名(アセンブリ名)
        /// </summary>
        public static string GetAppName()
        {
            return Assembly.GetExecutingAssembly().GetName().Name;
        }

        /// <summary>
        /// OSバージョンを生成
        /// </summary>
        public static string CreateOSInfo()
        {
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
                    builder.Append(managementObject["Version"].ToString()
                                       .Replace(managementObject["BuildNumber"].ToString(), "")
                                       .TrimEnd('.')); // 例：6.3.9200
                    builder.Append(";");
                    builder.Append(managementObject["BuildNumber"].ToString().TrimEnd()); // 例：9200
                    if (Environment.Is64BitOperatingSystem == false)
                    {
                        builder.Append(";32");
                    }
                    if (String.IsNullOrEmpty(managementObject["CSDVersion"].ToString()))
                    {
                        break;
                    }
                    if (Environment.Is64BitOperatingSystem)
                    {
                        builder.Append(";");
                    }
                    builder.Append(";");
                    if (managementObject["CSDVersion"].ToString().StartsWith("Service Pack "))
                    {
                        builder.Append(managementObject["CSDVersion"].ToString()
                                           .Replace("Service Pack ", "SP")); // 例：SP0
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
        /// アカウントのサーバーに接続できるか(ステータスチェックAPI)
        /// </summary>
        public static Task<bool> InternetGetConnectedState(string guid)
        {
            // 呼び出し側はメイン画面のスレッドで .Result で待つため、その同期コンテキストに戻らないようスレッドプールで実行する
            return Task.Run(async () =>
            {
                try
                {
                    var account = DataHelper.GetAccountByGUID(guid);
                    var req = new GetDiagnosticRequest(account.IsOtgCollaborate, guid);
                    await req.OnExecuteAsync();
                    if (req.ExceptionConnected != null)
                    {
                        return false;
                    }
                    req.GetResponse().Close();
                    return true;
                }
                catch (Exception e)
                {
                    Log.WriteException(MethodBase.GetCurrentMethod(), e);
                    return false;
                }
            });
        }

        /// <summary>
        /// メッセージボックスを表示します。
        /// </summary>
        public static DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }

        #endregion

        #region エラー判定

        /// <summary>
        /// Web 例外の種類(再試行すべきか)を判定します。
        /// </summary>
        public static WebExceptionType CheckErrorTypeAndRetry(WebException e)
        {
            if (e == null)
            {
                return WebExceptionType.IsNotError;
            }
            switch (e.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.PipelineFailure:
                    return WebExceptionType.NetworkError;
                case WebExceptionStatus.ProtocolError:
                    var res = e.Response as HttpWebResponse;
                    if (res != null && (res.StatusCode == HttpStatusCode.InternalServerError || res.StatusCode == HttpStatusCode.BadGateway ||
                        res.StatusCode == HttpStatusCode.ServiceUnavailable || res.StatusCode == HttpStatusCode.GatewayTimeout ||
                        res.StatusCode == HttpStatusCode.RequestTimeout))
                    {
                        return WebExceptionType.RetryError;
                    }
                    return WebExceptionType.NoRetryError;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return WebExceptionType.NoRetryError;
                default:
                    return WebExceptionType.Other;
            }
        }

        /// <summary>
        /// タイムアウトによる例外か
        /// </summary>
        public static bool isTimeoutError(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                if (e is TimeoutException || (e is WebException && ((WebException)e).Status == WebExceptionStatus.Timeout))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 例外から利用者に示すメッセージを作ります(応答の本文は読みません)。
        /// </summary>
        public static string GetMessageFromWebException(Exception e)
        {
            if (isTimeoutError(e))
            {
                return Resources.errMessNetworkTimeOut;
            }
            var sr = e as StreamReadWebException;
            if (sr != null && !string.IsNullOrEmpty(sr.DordetiaErrorMessage))
            {
                return sr.DordetiaErrorMessage;
            }
            var we = e as WebException;
            if (we == null)
            {
                return Resources.errMessSystemError;
            }
            if (we.Message.Contains("証明書"))
            {
                return Resources.errMessCertificationFailed;
            }
            if (CheckErrorTypeAndRetry(we) == WebExceptionType.NetworkError)
            {
                return Resources.errMessNetworkError;
            }
            var res = we.Response as HttpWebResponse;
            if (res != null && res.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return Resources.errMessProxyAuthRequired;
            }
            if (res != null && res.StatusCode == HttpStatusCode.Forbidden)
            {
                return Resources.errMessAccessDenied;
            }
            return Resources.errMessSystemError;
        }

        /// <summary>
        /// ドキュメントAPIのエラー応答(XML の Error/Code)か
        /// </summary>
        public static bool IsDordetiaRestErrorContent(string content)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(content);
                return doc.DocumentElement.LocalName == "Error" && doc.DocumentElement["Code", doc.DocumentElement.NamespaceURI] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// エラーレスポンスの文字列か判定する
        /// </summary>
        /// <param name="content">JSON文字列</param>
        /// <returns>bool判定</returns>
        public static bool IsUserApiErrorContent(string content)
        {
            bool isErrorContent = false;
            try
            {
                JObject jobj = JObject.Parse(content);
                JToken jt = (JToken)jobj["common"];
                isErrorContent = jt != null;
            }
            catch (Exception)
            {
                isErrorContent = false;
            }
            return isErrorContent;
        }

        #endregion

        #region ファイル操作

        /// <summary>
        /// 属性を外してファイルを削除します。ファイルが無くなっていれば true。
        /// </summary>
        public static bool SafeDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, null, path);
                return false;
            }
        }

        /// <summary>
        /// 他のプロセスが開いている間は少し待ってからファイルを削除します。
        /// </summary>
        public static bool CancelableFileDelete(string path)
        {
            for (int i = 0; i < 10; i++)
            {
                if (SafeDeleteFile(path))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// ファイルを一時フォルダ(%TEMP%\tempFolder\guid)へ移してから削除します。
        /// </summary>
        public static bool SafeDeleteOldFile(string tempFolder, string guid, string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return true;
                }
                File.SetAttributes(path, FileAttributes.Normal);
                string temp = Path.Combine(GetTempDirectory(tempFolder, guid), System.Guid.NewGuid().ToString("N") + ".__dordetia__");
                File.Move(path, temp);
                return SafeDeleteFile(temp);
            }
            catch (Exception e)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
                return SafeDeleteFile(path);
            }
        }

        /// <summary>
        /// 自動ダウンロードの一時ファイルのパス (%TEMP%\拡張子を除いたファイル名_一意な値.__dordetia__) を返します。
        /// </summary>
        public static string CreateDownloadTemporaryPath(string path)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(path) + "_" + System.Guid.NewGuid().ToString("N") + ".__dordetia__");
        }

        /// <summary>
        /// フォルダを一時フォルダ(%TEMP%\tempFolder\guid)へ移してから配下ごと削除します。
        /// </summary>
        public static bool DeleteDirectory(string tempFolder, string guid, DirectoryInfo directory)
        {
            try
            {
                if (!directory.Exists)
                {
                    return true;
                }
                string temp = Path.Combine(GetTempDirectory(tempFolder, guid), System.Guid.NewGuid().ToString("N"));
                directory.MoveTo(temp);
                foreach (FileSystemInfo info in directory.GetFileSystemInfos("*", SearchOption.AllDirectories))
                {
                    info.Attributes = info is DirectoryInfo ? FileAttributes.Directory : FileAttributes.Normal;
                }
                directory.Attributes = FileAttributes.Directory;
                directory.Delete(true);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
                return false;
            }
        }

        /// <summary>
        /// アップロードのためにファイルを写す一時ファイルのパス(%TEMP%\Tempfolder\guid の中)
        /// </summary>
        public static string GetTempFileNameForTempDirectory(string path, Account account)
        {
            return Path.Combine(GetTempDirectory(Config.Tempfolder, account.GUID),
                string.Format("{0}.{1}.__dordetia__", GetFileName(path), DateTimeTextWithMillisecOf(DateTime.Now)));
        }

        /// <summary>
        /// %TEMP%\tempFolder\guid (なければ作る)
        /// </summary>
        private static string GetTempDirectory(string tempFolder, string guid)
        {
            string dir = Path.Combine(Path.GetTempPath(), tempFolder, guid);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 中身の無いファイル(仮想ファイル)を作ります。既存のファイルは中身を空にします。
        /// </summary>
        public static bool SafeCreateZeroFile(string path, Account account)
        {
            try
            {
                if (File.Exists(path))
                {
                    FileSysHelper.SafeTruncateFile(new FileInfo(path), account);
                }
                else
                {
                    using (File.Create(path)) { }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, path);
                return false;
            }
        }

        /// <summary>
        /// 中身の無いファイル(仮想ファイル)を作り、更新日時を設定します。
        /// </summary>
        public static bool SafeCreateZeroFile(string path, DateTime lastWriteTime, Account account)
        {
            if (!SafeCreateZeroFile(path, account))
            {
                return false;
            }
            try
            {
                File.SetLastWriteTime(path, lastWriteTime);
                return true;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, path);
                return false;
            }
        }

        /// <summary>
        /// フォルダを作り、desktop.ini を置きます。
        /// </summary>
        public static bool SafeCreateDirectory(string path, DordetiaObjectType type, Account account)
        {
            try
            {
                Directory.CreateDirectory(path);
                return CreateDesktopIniFile(path, type, account);
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, path);
                return false;
            }
        }

        /// <summary>
        /// 一時ファイルを元のファイル名へ移します(元のファイルは置き換え)。
        /// </summary>
        public static bool SafeMoveToFile(string source, string destination, Account account)
        {
            try
            {
                if (File.Exists(destination))
                {
                    FileAttributes attributes = File.GetAttributes(destination);
                    File.SetAttributes(destination, FileAttributes.Normal);
                    File.Delete(destination);
                    File.Move(source, destination);
                    File.SetAttributes(destination, attributes);
                }
                else
                {
                    File.Move(source, destination);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, destination);
                return false;
            }
        }

        /// <summary>
        /// ファイルを移します(移動先は置き換え)。
        /// </summary>
        public static bool MoveToFile(string source, string destination)
        {
            return SafeMoveToFile(source, destination, null);
        }

        /// <summary>
        /// Win32 の MoveFileEx。同じパスを指定するとエクスプローラーに変更が伝わります。
        /// </summary>
        public static bool MoveFileEx(string source, string destination, MoveFileFlags flags)
        {
            try
            {
                return MoveFileExW(source, destination, flags);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // kernel32 のない環境(Mono)では同じパスへの移動は何もしない
                return source == destination || MoveToFile(source, destination);
            }
        }

        /// <summary>
        /// ダウンロードの応答の本文をファイルに書きます。書いたバイト数を返し、
        /// 取消ファイル(.__cncl__)が置かれたら -1、ファイルを開けなければ -2 を返します。
        /// </summary>
        public static long CreateDummyFile(DordetiaResponseBase response, string path, FileMode mode)
        {
            string cancelFile = Path.ChangeExtension(path, ".__cncl__");
            FileStream fs;
            try
            {
                fs = new FileStream(path, mode, FileAccess.Write, FileShare.Read);
            }
            catch (Exception e)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
                return -2;
            }
            long total = 0;
            using (fs)
            using (Stream body = response.Response.GetResponseStream())
            {
                byte[] buffer = new byte[64 * 1024];
                int count;
                while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (File.Exists(cancelFile))
                    {
                        return -1;
                    }
                    fs.Write(buffer, 0, count);
                    total += count;
                }
            }
            return total;
        }

        #endregion

        #region 退避フォルダ・desktop.ini

        /// <summary>
        /// 退避フォルダ(キャビネットフォルダ\{GUID})
        /// </summary>
        public static string GetEscapeFolderName(string root, string guid)
        {
            return Path.Combine(root, "{" + guid + "}");
        }

        /// <summary>
        /// メッセージの対象が退避フォルダの中か
        /// </summary>
        public static bool IsInEscapeFolder(RensaRex.Message msg)
        {
            var account = DataHelper.GetAccountByGUID(msg.Guid);
            if (account == null)
            {
                return false;
            }
            string escape = GetEscapeFolderName(account.DordetiaFolder, account.GUID);
            string path = msg is MoveMessage ? ((MoveMessage)msg).DistinationPath : msg is CopyMessage ? ((CopyMessage)msg).DistinationPath : msg.Path;
            return path.Equals(escape, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(escape + "\\", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(escape + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ファイルを退避フォルダ\sub へ(キャビネット内と同じ相対パスで)移します。移動先を返し、失敗時は空文字。
        /// </summary>
        public static string MoveFileToEscapeFolderWithoutDB(string path, string root, string sub, Account account, ErrorStatus status)
        {
            string source = Path.Combine(root, path);
            string destination = Path.Combine(GetEscapeFolderName(root, account.GUID), sub, MakeRelativePath(root, source));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Move(source, destination);
                Log.WriteOperation(Resources.OperationTypeMoveEscapeFolder, Resources.messResultSuccess, status.ToString(), account.ID, DateTime.Now, source, destination);
                return destination;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, source);
                Log.WriteOperation(Resources.OperationTypeMoveEscapeFolder, Resources.messResultFail, Resources.errMessMoveEscapeFolder, account.ID, DateTime.Now, source, destination);
                return "";
            }
        }

        /// <summary>
        /// フォルダを退避フォルダ\sub へ(キャビネット内と同じ相対パスで)移します。移動先を返し、失敗時は空文字。
        /// </summary>
        public static string MoveFolderToEscapeFolderWithoutDB(string path, string root, string sub, Account account, ErrorStatus status)
        {
            string source = Path.Combine(root, path).TrimEnd('\\', '/');
            string destination = Path.Combine(GetEscapeFolderName(root, account.GUID), sub, MakeRelativePath(root, source));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                Directory.Move(source, destination);
                Log.WriteOperation(Resources.OperationTypeMoveEscapeFolder, Resources.messResultSuccess, status.ToString(), account.ID, DateTime.Now, source, destination);
                return destination;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), e.Message, account, source);
                Log.WriteOperation(Resources.OperationTypeMoveEscapeFolder, Resources.messResultFail, Resources.errMessMoveEscapeFolder, account.ID, DateTime.Now, source, destination);
                return "";
            }
        }

        /// <summary>
        /// 退避フォルダを作り直します(表示名の desktop.ini 付き)。
        /// </summary>
        public static bool RecreateEscapeFolder(string root, string guid)
        {
            try
            {
                string folder = GetEscapeFolderName(root, guid);
                Directory.CreateDirectory(folder);
                WriteDesktopIni(folder, "\r\n[.ShellClassInfo]\r\nLocalizedResourceName=" + Resources.EscapeFolderName + "\r\n");
                return true;
            }
            catch (Exception e)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
                return false;
            }
        }

        /// <summary>
        /// キャビネットフォルダ(ルート)の desktop.ini を作り直します。
        /// </summary>
        public static bool RecreateDordetiaFolderDesktopIniFile(string root, string guid)
        {
            try
            {
                WriteDesktopIni(root, string.Format("[.ShellClassInfo] \r\nIconResource={0},0\r\n[PelnoNor]\r\nCabinet = {1}\r\nAccount = {2}\r\n",
                    Path.Combine(GetAppDirectory(), @"Icon\RensaRex.ico"), root, "{" + guid + "}"));
                return true;
            }
            catch (Exception e)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
                return false;
            }
        }

        /// <summary>
        /// キャビネット・フォルダの desktop.ini を作ります(アイコンの指定)。
        /// </summary>
        public static bool CreateDesktopIniFile(string path, DordetiaObjectType type, Account account)
        {
            try
            {
                WriteDesktopIni(path, string.Format("[.ShellClassInfo]\r\nIconResource={0},0\r\n", Path.Combine(GetAppDirectory(), @"Icon\RensaRex.ico")));
                return true;
            }
            catch (Exception e)
            {
                Log.Write(MethodBase.GetCurrentMethod(), type + ":" + e.Message, account, path);
                return false;
            }
        }

        /// <summary>
        /// desktop.ini を消してから作り直します。
        /// </summary>
        public static bool RecreateDesktopIniFile(string path, DordetiaObjectType type, Account account)
        {
            SafeDeleteFile(Path.Combine(path, "desktop.ini"));
            return CreateDesktopIniFile(path, type, account);
        }

        /// <summary>
        /// desktop.ini を書き(読み取り専用・隠し・システム)、フォルダにシステム属性を付けます
        /// (エクスプローラーはその場合だけ desktop.ini を読む)。
        /// </summary>
        private static void WriteDesktopIni(string folder, string text)
        {
            string file = Path.Combine(folder, "desktop.ini");
            if (File.Exists(file))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            File.WriteAllText(file, text, Encoding.GetEncoding("Shift_JIS"));
            File.SetAttributes(file, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
            var dir = new DirectoryInfo(folder);
            dir.Attributes |= FileAttributes.System;
        }

        #endregion
    }
}
