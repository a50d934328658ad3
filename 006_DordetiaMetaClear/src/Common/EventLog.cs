/*
 * Writes error and warning entries to the Windows event log under one fixed source name,
 * optionally followed by an exception's message, source and stack trace. CreateEventLogSource
 * registers that source if it is not registered yet.
 */
using System;
using C = System.Diagnostics;

namespace DordetiaMetaClear.Common
{
    /// <summary>
    /// イベントログ出力用クラス
    /// </summary>
    public static class EventLog
    {
        /// <summary>
        /// イベントログのソースを作成
        /// </summary>
        public static void CreateEventLogSource()
        {
            // The check lets the method be called repeatedly, since creating a source that is
            // already registered throws.
            if (C.EventLog.SourceExists(Const.EVENTLOG_SOURCE_NAME) == false)
            {
                C.EventLog.CreateEventSource(Const.EVENTLOG_SOURCE_NAME, "");
            }
        }

        /// <summary>
        /// エラーログを出力
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public static void WriteErrorLog(string msg)
        {
            WriteErrorLog(msg, null);
        }

        /// <summary>
        /// エラーログを出力
        /// </summary>
        /// <param name="msg">メッセージ</param>
        /// <param name="ex">エラー情報</param>
        public static void WriteErrorLog(string msg, Exception ex)
        {
            string errmsg = "";
            if (ex != null)
            {
                // The appended text puts the message, source and stack trace on separate lines,
                // with a comma before the stack trace; with no exception, only msg is written.
                errmsg = string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace);
            }
            C.EventLog.WriteEntry(Const.EVENTLOG_SOURCE_NAME, msg + errmsg, C.EventLogEntryType.Error);
        }

        /// <summary>
        /// 警告ログを出力
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public static void WriteWarnLog(string msg)
        {
            WriteWarnLog(msg, null);
        }

        /// <summary>
        /// 警告ログを出力
        /// </summary>
        /// <param name="msg">メッセージ</param>
        /// <param name="ex">エラー情報</param>
        public static void WriteWarnLog(string msg, Exception ex)
        {
            string errmsg = "";
            if (ex != null)
            {
                // Same layout as the error overload; only the entry type differs.
                errmsg = string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace);
            }
            C.EventLog.WriteEntry(Const.EVENTLOG_SOURCE_NAME, msg + errmsg, C.EventLogEntryType.Warning);
        }
    }
}
