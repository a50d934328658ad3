using System;
using System.Windows.Forms;

namespace MelleVia
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // FormMainを作成して起動する
            Application.Run(new FormMain());
        }
    }
}
