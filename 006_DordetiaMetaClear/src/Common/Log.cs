using System;
using System.Text;
using System.IO;

namespace DordetiaMetaClear.Common
{
    /// <summary>
    /// ログ出力用クラス
    /// </summary>
    public class Log : IDisposable
    {
        /// <summary>
        /// インスタンス
        /// </summary>
        private static Log instance = null;

        /// <summary>
        /// ログ保存ディレクトリ
        /// </summary>
        private string logdir;

        /// <summary>
        /// ログ保存ファイル
        /// </summary>
        private string logfile;

        /// <summary>
        /// ストリーム
        /// </summary>
        private StreamWriter stream;

        /// <summary>
        /// ログの保存ディレクトリ
        /// </summary>
        public string LogDir
        {
            get { return this.logdir; }
        }

        /// <summary>
        /// ログの保存ファイル
        /// </summary>
        public string LogFile
        {
            get { return this.logfile; }
        }

        /// <summary>
        /// ログファイルを開いているかどうか
        /// </summary>
        public bool IsLogFileOpened
        {
            get
            {
                return this.stream != null;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="logdir">ログ保存先ディレクトリ</param>
        private Log(string logdir)
        {
            this.logdir = logdir;
            this.stream = null;
        }

        /// <summary>
        /// インスタンスを作成する
        /// </summary>
        /// <returns>インスタンス</returns>
        public static Log CreateInstance()
        {
            // Every caller gets the same instance. Dispose only closes the file, so a later Write
            // on this instance opens a new timestamped file.
            if (instance == null)
            {
                instance = new Log(Const.LOG_DIR);
            }
            return instance;
        }

        /// <summary>
        /// ログファイルを作成
        /// </summary>
        private void CreateLogFile()
        {
            // 一時ログ保存場所が無かったら
            if (Directory.Exists(this.logdir) == false)
            {
                Directory.CreateDirectory(this.logdir);
            }

            // ログファイルストリームオープン
            this.logfile = string.Format(Const.LOG_FILE, DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo));
            // The file name carries the time to the second, e.g.
            // DordetiaMetaClear_yyyyMMdd_HHmmss.txt; a second file opened within the same second
            // replaces the first, because append is false.
            string filePath = System.IO.Path.Combine(this.logdir, this.logfile);
            // Shift_JIS output: characters that the encoding cannot represent are written as
            // replacement characters.
            this.stream = new StreamWriter(filePath, false, Encoding.GetEncoding("Shift_JIS"));
        }

        /// <summary>
        /// ログを書き込む
        /// </summary>
        /// <param name="text">ログに書き込むメッセージ</param>
        public void Write(string text)
        {
            Write(text, null);
        }

        /// <summary>
        /// ログを書き込む
        /// </summary>
        /// <param name="text">ログに書き込むメッセージ</param>
        /// <param name="ex">例外エラーオブジェクト</param>
        public void Write(string text, Exception ex)
        {
            string errmsg = "";
            if (ex != null)
            {
                errmsg = string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace);
            }

            // The lock serializes writers, and the lazy open happens inside it, so only one file
            // is opened per session.
            lock (this)
            {
                // ストリームがなければ開く
                if (this.stream == null)
                {
                    this.CreateLogFile();
                }
                // ログ出力
                this.stream.WriteLine(text + errmsg);
                // Flushing after every line keeps the file complete even if the process ends
                // without Dispose.
                this.stream.Flush();
            }
        }

        /// <summary>
        /// 処理結果を書き込む(開始ログ)
        /// </summary>
        /// <param name="stepName"></param>
        public void WriteStepStartLog(string stepName)
        {
            // Tab-separated: timestamp, step name with [開始], then an empty field.
            this.Write(string.Format("{0}\t{1}[開始]\t", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo), stepName));
        }

        /// <summary>
        /// 処理結果を書き込む(終了ログ)
        /// </summary>
        /// <param name="stepName"></param>
        /// <param name="success"></param>
        public void WriteStepEndLog(string stepName, bool success)
        {
            this.Write(string.Format("{0}\t{1}[終了]\t{2}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo), stepName, success == true ? "OK" : "NG"));
        }

        /// <summary>
        /// チェック結果を書き込む
        /// </summary>
        /// <param name="path">パス</param>
        /// <param name="size">サイズ</param>
        /// <param name="fileHash">ファイルハッシュ</param>
        /// <param name="lastModifiedDate">最終更新日時</param>
        public void WriteCheckLog(string path, string size, string fileHash, string lastModifiedDate)
        {
            // The fields are joined with commas as given, without quoting.
            this.Write(string.Format("{0},{1},{2},{3}", path, size, fileHash, lastModifiedDate));
        }

        /// <summary>
        /// ログファイルを閉じる
        /// </summary>
        public void CloseLogFile()
        {
            if (this.stream != null)
            {
                this.stream.Flush();
                // ログファイルストリームクローズ
                this.stream.Close();
                // Setting the stream to null makes IsLogFileOpened false and lets the next Write
                // open a new file.
                this.stream = null;
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            //ログファイルを閉じる
            this.CloseLogFile();
        }
    }
}
