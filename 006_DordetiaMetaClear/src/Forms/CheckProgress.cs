/*
 * Shows a progress dialog while a background worker checks one account's folder and logs the run
 * to a file, then shows the log path. Load counts the folder's objects to set the bar's maximum
 * and starts the worker with the account. DoWork runs the check and reports one step for each
 * CheckProgressChanged event; RunWorkerCompleted shows the result and closes the form. Account
 * must be set before the form is shown, because Load reads it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;

using DordetiaMetaClear.Common;

using Constdata = DordetiaMetaClear.Common.Const;

using Path = System.IO.Path;
using File = System.IO.File;

using DordetiaMetaClear.Model;
using DordetiaMetaClear.Logic;

namespace DordetiaMetaClear.Forms
{
    public partial class CheckProgress : Form
    {
        private DordetiaAccount account;

        /// <summary>
        /// Number of progress events so far. ReportProgress receives it as the bar's raw value, not
        /// a percentage, so it counts up toward the object count set in Load.
        /// </summary>
        private int checkCount;
        /// <summary>
        /// The worker sets this only on success, and RunWorkerCompleted reads it after DoWork has
        /// finished.
        /// </summary>
        private string logfilePath;

        public DordetiaAccount Account
        {
            get { return account; }
            set { account = value; }
        }
        #region イベント処理

        #region フォームロード
        /// <summary>
        /// フォームロード
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Progress_Load(object sender, EventArgs e)
        {
            this.Text = Properties.Resources.AppName + " " + this.Text;
            labTitle.Text = string.Format("{0} のどこでもキャビネットフォルダーデータ一覧を出力しています。\r\nコンピューターの電源を切らないでください。", account.UserId);
            checkCount = 0;

            this.progressBar1.Value = 0;
            this.progressBar1.Minimum = 0;
            try
            {
                DordetiaDirectory checkSourceDordetiaDir = new DordetiaDirectory(account.DordetiaDirectory);
                // If opening or counting fails, the user sees the error and the form closes before
                // the worker is started.
                this.progressBar1.Maximum = checkSourceDordetiaDir.GetObjectCount();
            }
            catch (Exception ex)
            {
                MessageBox.Show("どこでもキャビネットフォルダーのデータ一覧出力中にエラーが発生しました。" + string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace), Constdata.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            this.backgroundWorker1.RunWorkerAsync(account);
        }
        #endregion

        #region バックグラウンドスレッド
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                //ログ準備
                using (Log log = Log.CreateInstance())
                {
                    // Set to false first so that every early return below leaves a failed result
                    // for RunWorkerCompleted.
                    e.Result = false;
                    DordetiaAccount dordetiaAccount = (DordetiaAccount)e.Argument;

                    DordetiaDirectory checkSourceDordetiaDir = null;
                    try
                    {
                        checkSourceDordetiaDir = new DordetiaDirectory(dordetiaAccount.DordetiaDirectory);
                    }
                    catch (Exception ex)
                    {
                        string errorMessage = "どこでもキャビネットフォルダーのデータ一覧出力中にエラーが発生しました。";
                        log.Write(errorMessage, ex);
                        MessageBox.Show(errorMessage + "\r\n詳細はログを確認してください。", Constdata.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The first Write on the shared log opens a new time-stamped file when none is
                    // open. Disposing at the end of the using block closes the file before the
                    // completion message shows its path.
                    log.Write(dordetiaAccount.UserId);
                    log.WriteStepStartLog("データ一覧出力");

                    //チェック処理
                    try
                    {
                        // Subscribed before the check starts, so every step raised during
                        // CheckDordetiaDirectory moves the bar.
                        checkSourceDordetiaDir.CheckProgressChanged += new System.EventHandler(dordetiaDir_CheckProgressChanged);
                        checkSourceDordetiaDir.CheckDordetiaDirectory();
                    }
                    catch (Exception ex)
                    {
                        string errorMessage = "どこでもキャビネットフォルダーのデータ一覧出力中にエラーが発生しました。";
                        log.Write(errorMessage, ex);
                        log.WriteStepEndLog("データ一覧出力", false);
                        MessageBox.Show(errorMessage + "\r\n詳細はログを確認してください。", Constdata.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    log.WriteStepEndLog("データ一覧出力", true);

                    //ログファイルパスを退避
                    logfilePath = Path.GetFullPath(Path.Combine(log.LogDir, log.LogFile));

                    System.Threading.Thread.Sleep(1000);
                    e.Result = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("どこでもキャビネットフォルダーのデータ一覧出力中にエラーが発生しました。" + string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace), Constdata.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void dordetiaDir_CheckProgressChanged(object sender, EventArgs e)
        {
            checkCount++;
            // Passing null as the user state makes ProgressChanged use the count directly as the
            // bar value.
            backgroundWorker1.ReportProgress(checkCount, null);

        }
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressData is used only when a caller passes it as the user state; the only
            // ReportProgress call in this class passes null.
            if (e.UserState != null)
            {
                ProgressData data = (ProgressData)e.UserState;
                progressBar1.Value = data.ProgressPercentage;
            }
            else
            {
                progressBar1.Value = e.ProgressPercentage;
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Result is true only when the check finished without an exception in DoWork.
            if ((bool)e.Result == true)
            {
                MessageBox.Show(string.Format("どこでもキャビネットフォルダーのデータ一覧出力が完了しました。\r\n\r\nチェック内容を以下のファイルに出力しました。\r\n\r\n{0}", logfilePath), Constdata.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            Close();
        }
        #endregion

        #endregion

        #region コンストラクタ/デストラクタ
        public CheckProgress()
        {
            InitializeComponent();
        }
        #endregion

        #region バックグラウンドへ投げる処理用の値を格納する内部クラス
        /// <summary>
        /// Pairs a progress value with a message so both can travel through ReportProgress;
        /// ProgressChanged reads only the value.
        /// </summary>
        internal class ProgressData
        {
            private int progressPercentage;
            private string progressMessage;

            public int ProgressPercentage
            {
                get { return progressPercentage; }
            }
            public string ProgressMessage
            {
                get { return progressMessage; }
            }

            public ProgressData(int progressPercentage, string progressMessage)
            {
                this.progressPercentage = progressPercentage;
                this.progressMessage = progressMessage;
            }
        }
        #endregion

    }
}
