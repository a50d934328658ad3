using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PelnoNor
{
    /// <summary>
    /// シェル拡張の共通処理: RensaRex への要求の送信と応答の読込み、キャビネットフォルダの判定
    /// </summary>
    public class Utils
    {
        /// <summary>要求を受ける RensaRex のウインドウ名</summary>
        public const string RECEIVER_WINDOW_NAME = "RensaRex";

        /// <summary>応答を待つ既定の秒数</summary>
        private const int DEFAULT_WAIT_SECONDS = 10;

        /// <summary>
        /// 同じプロセスにいる受信側 (RensaRex の要求の振り分け)。引数は WM_COPYDATA で送る Base64 の要求。
        /// ウインドウメッセージの無い環境 (Mono: user32 の FindWindow/SendMessage が無い) でだけ使う。
        /// </summary>
        public static Action<string> InProcessReceiver;

        /// <summary>要求を RensaRex のウインドウへ WM_COPYDATA で送る (処理が終わるまで戻らない)</summary>
        /// <param name="message">Base64 の要求 (ヘッダ部 + 本体部)</param>
        public void SendMessage2Exe(string message)
        {
            IntPtr hWnd;
            try
            {
                hWnd = NativeMethods.FindWindow(null, RECEIVER_WINDOW_NAME);
            }
            catch (Exception ex) when ((ex is DllNotFoundException || ex is EntryPointNotFoundException) && InProcessReceiver != null)
            {
                InProcessReceiver(message);
                return;
            }
            if (hWnd == IntPtr.Zero)
            {
                throw new ApplicationException(Properties.Resources.errMessDordetiaOffCheck);
            }

            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = IntPtr.Zero;
            cds.cbData = (IntPtr)((message.Length + 1) * 2);
            cds.lpData = message;
            NativeMethods.SendMessage(hWnd, NativeMethods.WM_COPYDATA, IntPtr.Zero, ref cds);
        }

        /// <summary>応答を受ける名前付き共有メモリを作る</summary>
        /// <param name="name">共有メモリ名 (ヘッダ部の MemoryName)</param>
        /// <param name="size">サイズ</param>
        /// <returns>共有メモリ。作れないときは null</returns>
        public static MemoryMappedFile CreateMemoryFile(string name, long size)
        {
            try
            {
                return MemoryMappedFile.CreateNew(name, size);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 共有メモリに書かれた応答 (UTF-8 の行) を読む。書かれるまで最大 seconds 秒待ち、
        /// 書かれなければ空文字を返す。末尾の改行は除く。
        /// </summary>
        /// <param name="mf">共有メモリ</param>
        /// <param name="name">共有メモリ名</param>
        /// <param name="seconds">待つ秒数</param>
        /// <returns>応答の文字列 (行の区切りは CRLF)</returns>
        public static string ReadMemoryFile(MemoryMappedFile mf, string name, int seconds = DEFAULT_WAIT_SECONDS)
        {
            using (var view = mf.CreateViewAccessor())
            {
                DateTime limit = DateTime.Now.AddSeconds(seconds);
                while (view.ReadByte(0) == 0 && DateTime.Now < limit)
                {
                    Thread.Sleep(100);
                }
                byte[] buf = new byte[view.Capacity];
                view.ReadArray(0, buf, 0, buf.Length);
                int length = Array.IndexOf(buf, (byte)0);
                string text = Encoding.UTF8.GetString(buf, 0, length < 0 ? buf.Length : length).TrimEnd('\r', '\n');
                // Mono では書く側の WriteLine の改行が "\n" になるため、CRLF に揃える
                return Environment.NewLine == "\r\n" ? text : text.Replace(Environment.NewLine, "\r\n");
            }
        }

        /// <summary>
        /// パスがキャビネットフォルダ (登録済みアカウントのフォルダ) の中にあるか。
        /// desktop.ini の [PelnoNor] Cabinet がそのフォルダ自身で、Account がレジストリのアカウントのもの
        /// </summary>
        /// <param name="path">パス</param>
        /// <param name="rootFolder">キャビネットフォルダ</param>
        public static bool IsDordetiaFolder(string path, out string rootFolder)
        {
            for (string folder = path; !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            {
                string guid = ReadDesktopIni(folder, "Account");
                if (guid.Length > 0 && IsAccountGuid(guid)
                    && ReadDesktopIni(folder, "Cabinet").TrimEnd('\\', '/').Equals(folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    rootFolder = folder;
                    return true;
                }
            }
            rootFolder = null;
            return false;
        }

        /// <summary>パスが退避領域 (キャビネットフォルダの {アカウントGUID} フォルダ) か、その中にあるか</summary>
        /// <param name="path">パス</param>
        /// <param name="root">退避領域のフォルダ</param>
        public static bool IsEscapeFolder(string path, out string root)
        {
            string cabinet;
            root = null;
            if (!IsDordetiaFolder(path, out cabinet)) return false;

            string escape = Path.Combine(cabinet, GetGUID(cabinet));
            if (!path.TrimEnd('\\', '/').Equals(escape, StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith(escape + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            root = escape;
            return true;
        }

        /// <summary>キャビネットフォルダのアカウントGUID ("{...}")</summary>
        /// <param name="rootFolder">キャビネットフォルダ</param>
        public static string GetGUID(string rootFolder)
        {
            return ReadDesktopIni(rootFolder, "Account");
        }

        /// <summary>一時ファイル (Office などの一時ファイル、ダウンロード中・キャンセル・エラーの印) の名前か</summary>
        /// <param name="path">パス</param>
        public static bool IsTempFileName(string path)
        {
            string name = Path.GetFileName(path);
            return name.StartsWith("~") || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(Const.TEMP_FILE_EXT) || name.EndsWith(Const.CANCEL_FILE_EXT) || name.EndsWith(Const.ERROR_FILE_EXT);
        }

        /// <summary>
        /// パスの状態 (RensaRex の情報の属性) がオーバーレイ name のものか。
        /// 処理中 &gt; 未登録 (メタデータなし) &gt; 自動 &gt; 仮想 の順に一つに決める。
        /// キャビネットフォルダ自身・退避領域・キャビネット外には付けない。
        /// </summary>
        /// <param name="path">パス</param>
        /// <param name="name">オーバーレイ (eName)</param>
        /// <returns>S_OK: 付ける、S_FALSE: 付けない</returns>
        public int IsMemberOf(string path, int name)
        {
            try
            {
                string root;
                string escape;
                if (!IsDordetiaFolder(path, out root) || root.Equals(path, StringComparison.OrdinalIgnoreCase) || IsEscapeFolder(path, out escape))
                {
                    return ConstValues.S_FALSE;
                }

                InfoData info = MessageHelper.GetInfo(GetGUID(root), path);
                if (info == null) return ConstValues.S_FALSE;

                eName state;
                if (info.HasAttribute(AttributeType.Processing)) state = eName.PROCESSING;
                else if (info.HasAttribute(AttributeType.NoMetaData)) state = eName.UNREGISTERED;
                else if (info.HasAttribute(AttributeType.Auto)) state = eName.AUTO;
                else state = eName.VIRTUAL;
                return (int)state == name ? ConstValues.S_OK : ConstValues.S_FALSE;
            }
            catch (Exception)
            {
                // RensaRex に届かない・応答が無いときは付けない
                return ConstValues.S_FALSE;
            }
        }

        /// <summary>文字列を終端の NUL 付きでシェルのバッファに書く (最大 size 文字)</summary>
        /// <param name="s">文字列</param>
        /// <param name="buffer">バッファ</param>
        /// <param name="size">バッファの文字数</param>
        public void WriteToIntPtr(string s, IntPtr buffer, int size)
        {
            char[] chars = (s.Length < size ? s : s.Substring(0, size - 1)).ToCharArray();
            Marshal.Copy(chars, 0, buffer, chars.Length);
            Marshal.WriteInt16(buffer, chars.Length * 2, 0);
        }

        /// <summary>フォルダの desktop.ini の [PelnoNor] の値 (無ければ空文字)</summary>
        private static string ReadDesktopIni(string folder, string key)
        {
            string ini = Path.Combine(folder, "desktop.ini");
            if (!File.Exists(ini)) return "";

            bool inSection = false;
            foreach (string line in File.ReadAllLines(ini, Encoding.Default))
            {
                string text = line.Trim();
                int eq = text.IndexOf('=');
                if (text.StartsWith("["))
                {
                    inSection = text.Equals("[PelnoNor]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && eq > 0 && text.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return text.Substring(eq + 1).Trim();
                }
            }
            return "";
        }

        /// <summary>レジストリのアカウント (削除されていないもの) の GUID か</summary>
        private static bool IsAccountGuid(string guid)
        {
            Assembly asm = typeof(Utils).Assembly;
            string settings = string.Format(@"software\{0}\{1}",
                asm.GetCustomAttribute<AssemblyCompanyAttribute>().Company, asm.GetCustomAttribute<AssemblyProductAttribute>().Product);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(settings))
            {
                if (key == null) return false;
                int count = Convert.ToInt32(key.GetValue("AccountNumber", 0));
                for (int i = 1; i <= count; i++)
                {
                    using (RegistryKey account = key.OpenSubKey(string.Format("Account{0:D5}", i)))
                    {
                        if (account == null || Convert.ToInt32(account.GetValue("Delete", 0)) == 1) continue;
                        if (Convert.ToString(account.GetValue("GUID", "")).Trim('{', '}').Equals(guid.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
