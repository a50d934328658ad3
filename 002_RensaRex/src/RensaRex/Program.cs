using System;
using System.Windows.Forms;
using Dordetia.Common;

namespace RensaRex
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Log.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Static.Instance.MainForm = new MainForm();
            Application.Run(Static.Instance.MainForm);
        }
    }
}
