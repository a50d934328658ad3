using System;
using System.Windows.Forms;

namespace DordetiaMetaClear.Common
{
    /// <summary>
    /// 定数クラス
    /// </summary>
    public static class Const
    {
        /// <summary>
        /// コンフィグファイル名
        /// </summary>
        public const string CONFIGFILE = "InstallInfo.DordetiaClient.xml";

        /// <summary>
        /// メッセージボックスのタイトル
        /// </summary>
        public static string MSGBOX_TITLE = Properties.Resources.AppName + " データ再構成ツール";

        /// <summary>
        /// イベントログのソース名
        /// </summary>
        public static string EVENTLOG_SOURCE_NAME = "DordetiaMetaClear";

        /// <summary>
        /// 処理ログ保存先
        /// </summary>
        public static string LOG_DIR = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName, "log");

        /// <summary>
        /// 処理ログ名
        /// </summary>
        public static string LOG_FILE = @"DordetiaMetaClear_{0}.txt";

        /// <summary>
        /// サービス待ち受け時間(秒)
        /// </summary>
        public static int SERVICE_WAITTIME = 30;
    }
}
