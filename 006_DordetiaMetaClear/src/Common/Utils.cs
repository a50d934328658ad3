/*
 * Stateless helpers that do four separate jobs: get the current user's SID, start a console
 * program and optionally wait for its exit code, poll until every process with a given name has
 * ended within a timeout, and hash a file with MD5 into lowercase hex.
 */
using System;
using System.Diagnostics;

namespace DordetiaMetaClear.Common
{
    /// <summary>
    /// 共通処理
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// ログオンしているユーザーのSIDを取得
        /// </summary>
        /// <returns>ユーザーIDを文字列型で返す</returns>
        public static string GetLogonUserSid()
        {
            try
            {
                // Returns the SID in string form (S-1-5-...). Where the runtime has no SIDs, the
                // user name is returned instead, and any other failure returns null.
                return System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString();
            }
            catch (NotImplementedException)
            {
                // Mono にはSIDが無いため、ユーザー名をSIDとして使う
                return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// コマンドライン呼び出し
        /// </summary>
        /// <param name="command">コマンド</param>
        /// <param name="args">引数</param>
        /// <param name="workingDir">実行ディレクトリ</param>
        /// <param name="wait">wait有無</param>
        /// <returns></returns>
        public static int CallCommandLine(string command, string args, string workingDir, bool wait)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = command;
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.Arguments = args;
            if (string.IsNullOrEmpty(workingDir) == false)
            {
                startInfo.WorkingDirectory = workingDir;
            }

            // When wait is false, the method returns 0 at once, so 0 does not then mean the
            // program succeeded.
            Process p = Process.Start(startInfo);
            //wait呼び出しの場合
            if (wait == true)
            {
                // Reading the redirected output to the end before WaitForExit keeps the child from
                // blocking on a full output pipe while this side waits for it to exit.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// プロセスの終了を待機
        /// </summary>
        /// <param name="processName">プロセス名</param>
        /// <param name="waitTimeout">タイムアウト時間</param>
        /// <returns>終了していればtrue、プロセスが終了していなければfalse</returns>
        public static bool ProcessWait(string processName, int waitTimeout)
        {
            DateTime stopT = DateTime.Now;
            // waitTimeout is in seconds. With 30, the process list is checked at about 0, 5, …, 25
            // seconds and once more after the loop, and the last sleep can stretch the wait
            // slightly past the limit.
            var timeout = new TimeSpan(0, 0, waitTimeout);
            bool loopOut = false;
            do
            {
                // プロセスのチェック
                if (Process.GetProcessesByName(processName).Length == 0)
                {
                    //プロセスが無くなった
                    loopOut = true;
                }
                else if (DateTime.Now - stopT < timeout)
                {
                    // プロセスが無くならず、タイムアウトしていない場合は待機
                    System.Threading.Thread.Sleep(5000);
                }
                // prosessが無くならず、タイムアウトの場合ループアウト
            } while (loopOut == false && DateTime.Now - stopT < timeout);

            bool ret;
            // The result comes from a fresh check, so a process that exits during the last sleep
            // still counts as ended.
            if (Process.GetProcessesByName(processName).Length != 0)
            {
                //プロセスが残ってる場合はエラーを返す
                ret = false;
            }
            else
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// ファイルハッシュを求める
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <returns>ファイルハッシュ</returns>
        public static string CreateFileHash(string filePath)
        {

            // ファイルハッシュを計算

            string base64;

            // MD5CryptoServiceProviderオブジェクトを作成
            System.Security.Cryptography.MD5CryptoServiceProvider md5CSP =
                new System.Security.Cryptography.MD5CryptoServiceProvider();

            // The share flags let the file be hashed while other handles have it open for writing
            // or deletion.
            using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
            {
                // ハッシュ値を計算する
                byte[] bs = md5CSP.ComputeHash(fs);
                // string型のハッシュ値に変換
                base64 = Convert.ToBase64String(bs);
            }

            // The 16 digest bytes become 32 lowercase hex characters without dashes; the Base64
            // round trip leaves the bytes unchanged.
            return System.BitConverter.ToString(Convert.FromBase64String(base64)).Replace("-", "").ToLower();
        }
    }
}
