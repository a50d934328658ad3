/*
 * Entry point: it turns on visual styles and GDI text rendering, then runs the Account form until
 * that form closes.
 */
using DordetiaMetaClear.Forms;
using System;
using System.Windows.Forms;

namespace DordetiaMetaClear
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
            Application.Run(new Account());
        }
    }
}
