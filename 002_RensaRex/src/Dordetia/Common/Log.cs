/*
 * Sets up and writes the application's log files through log4net, and error entries to the Windows
 * event log. The files sit under a log folder in the common application data directory, below the
 * company and product names. Initialize moves aside today's held Dordetia and DordetiaOpe files
 * with ReplaceLog, loads log4net.xml, then points three named appenders at files in that folder.
 * The write methods build quoted, comma-separated lines and send them to a logger named after the
 * caller's declaring type, or to OperationLogger for operation records. DeleteOperationLog and
 * DeleteSystemLog prune files by the date in their names.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using log4net;
using log4net.Repository.Hierarchy;
using log4net.Appender;

namespace Dordetia.Common
{
    /// <summary>
    /// ログクラス
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// ログ初期化済みかどうか
        /// </summary>
        public static bool IsLogInitialized
        {
            // Becomes true at the end of Initialize even when the repository or the appenders were
            // not found, and nothing in this class sets it back to false.
            get { return _isLogInitialized; }
        }

        /// <summary>
        /// ログを出力するディレクトリ
        /// </summary>
        private static string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                     Application.CompanyName, Application.ProductName, "log");

        private static bool _isLogInitialized = false;

        /// <summary>
        /// Only WriteErrorEventLog takes this lock, so two threads cannot both check for and create
        /// the event source at the same time.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// 初期化
        /// </summary>
        public static void Initialize()
        {
            // These stay empty unless ReplaceLog finds today's file held and cannot move it; then
            // each holds a pattern such as "yyyyMMdd(1)" for the date pattern below.
            string counterDordetia = "";
            string counterDordetiaOpe = "";
            // ReplaceLog runs before log4net is configured, so today's files are probed and
            // renamed before any appender reopens them.
            bool isDordetia = ReplaceLog("Dordetia", ref counterDordetia);
            bool isDordetiaOpe = ReplaceLog("DordetiaOpe", ref counterDordetiaOpe);
            // The configuration is read from log4net.xml in the application directory; the
            // appender names used below must match the names in that file, or the lookups return
            // null and the file is left as configured.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(Utils.GetAppDirectory(), "log4net.xml")));
            var repository = LogManager.GetRepository() as Hierarchy;
            if (repository != null)
            {
                // The system log appender is taken from the root logger; the "as FileAppender"
                // cast leaves null for any other appender type, and that skips the block.
                var logFileAppender = repository.Root.GetAppender("StackTraceRollingFileAppender") as FileAppender;
                if (logFileAppender != null)
                {
                    // The base name has no date or extension here; the rolling appender's date
                    // pattern adds them, which is why ReplaceLog looks for
                    // Dordetia_<yyyyMMdd>.log.
                    logFileAppender.File = Path.Combine(logDir, "Dordetia");
                    if (!isDordetia)
                    {
                        // This runs only when ReplaceLog could not move the held file. The date
                        // token in the pattern gets the "(n)" suffix, so this process writes to
                        // Dordetia_<today>(n).log and leaves the held file alone. The cast assumes
                        // the appender is a RollingFileAppender.
                        var datePattern = ((RollingFileAppender)logFileAppender).DatePattern.Replace("yyyyMMdd", counterDordetia);
                        ((RollingFileAppender)logFileAppender).DatePattern = datePattern;
                    }
                    // ActivateOptions is what makes the new File and DatePattern take effect;
                    // without it the appender keeps the path from the XML file.
                    logFileAppender.ActivateOptions();
                }
                // GetLogger with the logger factory returns the named logger and creates it if the
                // configuration did not declare it, in which case it has no appender and the block
                // is skipped.
                logFileAppender = repository.GetLogger("OperationLogger", repository.LoggerFactory).GetAppender("OperationRollingFileAppender") as FileAppender;
                if (logFileAppender != null)
                {
                    logFileAppender.File = Path.Combine(logDir, "DordetiaOpe");
                    if (!isDordetiaOpe)
                    {
                        var datePattern = ((RollingFileAppender)logFileAppender).DatePattern.Replace("yyyyMMdd", counterDordetiaOpe);
                        ((RollingFileAppender)logFileAppender).DatePattern = datePattern;
                    }
                    logFileAppender.ActivateOptions();
                }
                // The command log is not passed through ReplaceLog, so it never gets the "(n)"
                // fallback name.
                logFileAppender = repository.GetLogger("CommandLogger", repository.LoggerFactory).GetAppender("CommandRollingFileAppender") as FileAppender;
                if (logFileAppender != null)
                {
                    logFileAppender.File = Path.Combine(logDir, "DordetiaCmd");
                    logFileAppender.ActivateOptions();
                }
            }
            _isLogInitialized = true;
        }

        /// <summary>
        /// 指定されたログファイルに名前を付けて保存(ロールオーバー)
        /// すでに同じ名前のログが存在する場合は、ログ名(n)に変更し、フラグでfalseを返す。
        /// </summary>
        /// <param name="name">ログファイル名</param>
        /// <param name="counter">フラグがfalseの場合、引数に付けたログ名のフォーマット</param>
        /// <returns>ログ操作結果(true:成功、false:失敗</returns>
        private static bool ReplaceLog(string name, ref string counter)
        {
            // The result is false only when a held file could not be moved; a missing file, a file
            // that opens, or a successful move all give true.
            bool result = true;
            var fullPath = Path.Combine(logDir, string.Format("{0}_{1}.log", name,
                                                DateTime.Now.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo)));
            // With no file for today, nothing is done and counter keeps its incoming value.
            if (File.Exists(fullPath))
            {
                try
                {
                    // Opening in Append mode and closing at once is a probe: if it works, the file
                    // is free and the appender keeps writing to it under the same name.
                    using (new FileStream(fullPath, FileMode.Append))
                    {
                    }
                }
                catch
                {
                    // This tries suffixes (1), (2), … and stops at the first name not on disk. For
                    // example, Dordetia_<today>(1).log already existing gives count 2, counter
                    // "yyyyMMdd(2)" and target Dordetia_<today>(2).log.
                    var count = 0;
                    var newFullPath = "";
                    do
                    {
                        count++;
                        counter = string.Format("yyyyMMdd({0})", count);
                        newFullPath = Path.Combine(logDir, string.Format("{0}_{1}({2}).log", name,
                                                    DateTime.Now.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo), count));
                    } while (File.Exists(newFullPath));
                    try
                    {
                        // Moving the held file to the free "(n)" name leaves today's base name
                        // free for this process; counter is still set, but Initialize reads it
                        // only when the result is false.
                        File.Move(fullPath, newFullPath);
                    }
                    catch
                    {
                        // A failed move, for example while another process still holds the file,
                        // leaves the file in place and makes Initialize switch to the "(n)" name.
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// イベントログを出力する
        /// </summary>
        /// <param name="message">出力内容</param>
        public static void WriteErrorEventLog(string message)
        {
            // The event source name comes from Utils.GetAppName(), so every entry from this method
            // shares one source.
            string source = Utils.GetAppName();
            lock (lockObject)
            {
                try
                {
                    // CreateEventSource with an empty log name registers the source under the
                    // Application log; any exception from the check, the creation or the write is
                    // swallowed, so callers never see a failure here.
                    if (EventLog.SourceExists(source) == false)
                    {
                        EventLog.CreateEventSource(source, "");
                    }
                    EventLog.WriteEntry(source, message, EventLogEntryType.Error);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// イベントログを出力する
        /// </summary>
        /// <param name="message">出力内容</param>
        /// <param name="ex">エラー内容</param>
        public static void WriteErrorEventLog(string message, Exception ex)
        {
            // A null exception falls back to the message-only overload instead of failing on
            // ex.GetType().
            if (ex == null)
            {
                WriteErrorEventLog(message);
                return;
            }
            // The entry has four parts on separate lines: the message, a fixed Japanese header
            // line, "type:message", and the stack trace. Inner exceptions are not included.
            WriteErrorEventLog(message
                + "\n" + "エラーの内容は下記の通りです"
                + "\n" + ex.GetType().FullName + ":" + ex.Message
                + "\n" + ex.StackTrace
            );
        }

        /// <summary>
        /// 操作ログ出力
        /// </summary>
        /// <param name="operation_type">実施した操作の種別</param>
        /// <param name="result">結果</param>
        /// <param name="reason">失敗の場合、失敗理由や結果等</param>
        public static void WriteOperation(string operation_type, string result, string reason, DateTime Date)
        {
            // The login name, both file paths and the rest are written as empty quoted fields, so
            // every operation record has the same seven columns.
            WriteOperation(operation_type, result, reason, "", Date, "", "");
        }

        /// <summary>
        /// 日時情報、対象ファイル者付きの操作ログ出力
        /// </summary>
        /// <param name="operation_type">実施した操作の種別</param>
        /// <param name="result">結果</param>
        /// <param name="reason">失敗の場合、失敗理由</param>
        /// <param name="filePath">操作対象のファイルパス</param>
        public static void WriteOperation(string operation_type, string result, string reason, DateTime Date, string filePath)
        {
            // Same as above, with the file path filled in and the login name left empty.
            WriteOperation(operation_type, result, reason, "", Date, filePath, "");
        }

        /// <summary>
        /// Log出力(Startup/Logout専用)
        /// </summary>
        /// <param name="operation_type">実施した操作の種別</param>
        /// <param name="result">結果</param>
        /// <param name="reason">失敗の場合、失敗理由</param>
        /// <param name="loginName">使用者</param>
        /// <param name="filePath">操作対象のファイルパス</param>
        /// <param name="filePath2">操作対象のファイルパス2(ファイルパス欄に入りきらない場合、これを使用する)</param>
        public static void WriteOperation(string operation_type, string result, string reason, string loginName, DateTime Date, string filePath = "", string filePath2 = "")
        {
            // Fields in order: type, result, reason, login name, time with milliseconds, file
            // path, file path 2.
            StringBuilder sb = new StringBuilder();

            // 処理日(hh:mm:ss.sss)
            string ProcessDate = Date.ToString("yyyy/MM/dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo);

            // csvダブルクォートだった場合をエスケープする
            reason = reason.Replace("\"", "\"\"");

            // 操作種別
            sb.Append("\"" + operation_type + "\",");
            // 結果
            sb.Append("\"" + result + "\",");
            // 失敗・成功理由
            sb.Append("\"" + reason + "\",");
            // ログインアカウント名
            sb.Append("\"" + loginName + "\",");
            // 操作日時
            sb.Append("\"" + ProcessDate + "\",");
            // 操作対象ファイルパス(対象が複数ある場合があるので、引数で受け取って使用側で編集する)
            sb.Append("\"" + filePath + "\",");
            // 操作対象ファイルパス2
            sb.Append("\"" + filePath2 + "\"");

            // Only reason has its quotes doubled, so a reason of say "hi" is written as "say
            // ""hi""", while the other fields are written as given. Reason must not be null,
            // because Replace is called on it.
            string message = sb.ToString();
            // Records go to the OperationLogger, which Initialize points at the DordetiaOpe file.
            var logger = LogManager.GetLogger("OperationLogger");
            // Records are written at Debug level, so they appear only when the operation logger's
            // threshold lets Debug through.
            logger.Debug(message);
        }

        /// <summary>
        /// エラーログを出力する
        /// </summary>
        /// <param name="method">出力元メソッド</param>
        /// <param name="ex">エラー内容</param>
        public static void WriteException(MethodBase method, Exception ex)
        {
            // The logger is named after the declaring type, so per-namespace levels and appenders
            // in log4net.xml decide where this entry goes.
            var logger = LogManager.GetLogger(method.DeclaringType);
            var message = new StringBuilder();

            // ログの出力日時
            var date = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo);
            // Only the timestamp is quoted; the exception details that follow are raw text spread
            // over several lines.
            message.Append("\"" + date + "\",");

            message.AppendFormat("{0}\n", ex.GetType().FullName);
            message.AppendFormat("{0}\n{1}\n{2}\n", ex.Message, ex.Source, ex.StackTrace);

            // Walks the chain from the outer exception inward. An exception that wraps one inner
            // exception gives two blocks, the second headed "InnerException:".
            for(Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
            {
                message.AppendFormat("InnerException:{0}\n", innerException.GetType().FullName);
                message.AppendFormat("{0}\n{1}\n{2}\n", innerException.Message, innerException.Source, innerException.StackTrace);
            }
            logger.Error(message.ToString());
        }

        /// <summary>
        /// エラーログをデバッグログに出力する
        /// </summary>
        /// <param name="method">出力元メソッド</param>
        /// <param name="ex">エラー内容</param>
        public static void WriteException2Debug(MethodBase method, Exception ex)
        {
            // Uses the same body as WriteException, but adds thread and level columns and logs at
            // Debug, so the failure lands in the debug output rather than at Error level.
            var logger = LogManager.GetLogger(method.DeclaringType);
            var message = new StringBuilder();

            // ログの出力日時
            var date = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo);
            message.Append("\"" + date + "\",");

            // スレッドID
            message.Append("\"" + Thread.CurrentThread.ManagedThreadId.ToString() + "\",");

            // レベル
            message.Append("\"ERROR\",");

            // The exception text follows the level column without surrounding quotes and contains
            // line breaks before the two trailing empty fields.
            message.AppendFormat("{0}\n", ex.GetType().FullName);
            message.AppendFormat("{0}\n{1}\n{2}\n", ex.Message, ex.Source, ex.StackTrace);

            for(Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
            {
                message.AppendFormat("InnerException:{0}\n", innerException.GetType().FullName);
                message.AppendFormat("{0}\n{1}\n{2}\n", innerException.Message, innerException.Source, innerException.StackTrace);
            }

            // 通常ログのフォーマットに合わせる
            message.Append("\"\",");

            // 通常ログのフォーマットに合わせる
            message.Append("\"\"");

            // The level column says ERROR, but log4net receives this entry at Debug level, so the
            // configured threshold decides whether it is written.
            logger.Debug(message.ToString());
        }

        /// <summary>
        /// ログの出力
        /// </summary>
        /// <param name="method">出力元メソッド</param>
        /// <param name="text">出力内容</param>
        /// <param name="account">アカウント</param>
        /// <param name="path">ログに追記する情報</param>
        public static void Write(MethodBase method, string text, Account account = null, string path = null)
        {
            // Fields in order: time, "type method", thread ID, INFO, text, account ID, path. The
            // text and path are inserted without escaping quotes.
            var logger = LogManager.GetLogger(method.DeclaringType);
            StringBuilder sb = new StringBuilder();

            // ログの出力日時
            var date = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo);
            sb.Append("\"" + date + "\",");

            // メソッド名
            sb.Append("\"" + method.DeclaringType?.ToString() + " " + method.Name + "\",");

            // スレッドID
            sb.Append("\"" + Thread.CurrentThread.ManagedThreadId.ToString() + "\",");

            // レベル
            sb.Append("\"INFO\",");

            // メッセージ
            sb.Append("\"" + text + "\",");

            // アカウントID
            if (account != null)
            {
                // A null account or a null path is written as an empty quoted field, so the column
                // count stays the same.
                sb.Append("\"" + account.ID + "\",");
            }
            else
            {
                sb.Append("\"\",");
            }

            // ファイルパス
            if (path != null)
            {
                sb.Append("\"" + path + "\"");
            }
            else
            {
                sb.Append("\"\"");
            }

            string message = sb.ToString();

            // Logged at Info level.
            logger.Info(message);
        }
        /// <summary>
        /// ログの出力
        /// </summary>
        /// <param name="method">出力元メソッド</param>
        /// <param name="text">出力内容</param>
        public static void WriteDebug(MethodBase method, string text)
        {
            // Writes the same columns as Write, except the method name column, and leaves the
            // account and path empty.
            var logger = LogManager.GetLogger(method.DeclaringType);
            StringBuilder sb = new StringBuilder();

            // ログの出力日時
            var date = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo);
            sb.Append("\"" + date + "\",");

            // スレッドID
            sb.Append("\"" + Thread.CurrentThread.ManagedThreadId.ToString() + "\",");

            // レベル
            sb.Append("\"INFO\",");

            // メッセージ
            sb.Append("\"" + text + "\",");

            // アカウントID
            sb.Append("\"\",");

            // ファイルパス
            sb.Append("\"\"");

            string message = sb.ToString();

            // The level column reads INFO, but the entry is sent at Debug level.
            logger.Debug(message);
        }

        /// <summary>
        /// 操作ログの指定日以前のファイルを削除する
        /// </summary>
        /// <param name="days">削除日数</param>
        public static void DeleteOperationLog(int days)
        {
            // "?" in Directory.GetFiles matches zero or one character, and the trailing ".log*"
            // also catches rolled files with extra suffixes. The command log is never pruned here.
            DeleteLog("DordetiaOpe_????????*.log*", days);
        }

        /// <summary>
        /// システムログの指定日以前のファイルを削除する
        /// </summary>
        /// <param name="days">削除日数</param>
        public static void DeleteSystemLog(int days)
        {
            // "Dordetia_" needs the underscore right after "Dordetia", so DordetiaOpe files do not
            // match this pattern.
            DeleteLog("Dordetia_????????*.log*", days);
        }

        /// <summary>
        /// 指定したファイルパターンの指定日以前のファイルを削除する
        /// </summary>
        /// <param name="filePattern">削除対象ファイルパターン</param>
        /// <param name="days">削除日数</param>
        private static void DeleteLog(string filePattern, int days)
        {
            // toDay includes the time of day, while a file's date is midnight. A file stamped
            // exactly days ago therefore gives a span of days plus a fraction, whose Days part is
            // days, and it is deleted.
            DateTime toDay = DateTime.Now;
            // A missing log folder makes GetFiles throw, and that exception reaches the caller
            // because it is outside the try.
            var lst = Directory.GetFiles(logDir, filePattern);
            foreach (var f in lst)
            {
                try
                {
                    var fileName = Path.GetFileName(f).ToLower();
                    var regex = new Regex(@"[0-9]{4}[0-9]{2}[0-9]{2}");

                    // The first run of eight digits in the full path is read as yyyyMMdd; a file
                    // with no such run is left alone.
                    var match = regex.Match(f);

                    if (match != null && !String.IsNullOrEmpty(match.Value))
                    {
                        var year = Convert.ToInt32(match.Value.Substring(0, 4));
                        var mouth = Convert.ToInt32(match.Value.Substring(4, 2));
                        var day = Convert.ToInt32(match.Value.Substring(6, 2));

                        // Digits that do not form a real date, such as month 13, make the
                        // constructor throw; the catch below skips that file.
                        DateTime date = new DateTime(year, mouth, day);

                        // Example with days = 30: a stamp 31 days back gives 31 ≥ 30 and is
                        // deleted, and one 29 days back is kept. With days = 0, today's files
                        // qualify too, and a held file just fails and is skipped.
                        if ((toDay - date).Days >= days)
                        {
                            File.Delete(f);
                        }
                    }
                }
                catch(Exception)
                {
                }
            }
        }



        /// <summary>
        /// ログを出力する( シーケンス追跡ログのみにしか出力しないようにする )
        /// </summary>
        /// <param name="method">呼び出し元メソッド</param>
        /// <param name="obj">出力内容</param>
        public static void WriteSequenceTraceLog(MethodBase method, object obj)
        {
            // Writes "methodName<TAB>obj" at Debug level under the declaring type's logger; a null
            // obj formats as empty. Which file receives it depends on log4net.xml.
            var logger = LogManager.GetLogger(method.DeclaringType);
            var sb = string.Format("{0}\t{1}", method.Name, obj);
            logger.Debug(sb);
        }
    }
}
