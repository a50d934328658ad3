using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

using DordetiaMetaClear.Common;

using Constdata = DordetiaMetaClear.Common.Const;

using DordetiaMetaClear.Model;
using DordetiaMetaClear.Logic;

namespace DordetiaMetaClear.Forms
{
    /// <summary>
    /// 開始画面。ログオンユーザーのアカウントを一覧し、選んだアカウントのデータ一覧出力とデータ再構成を行う
    /// </summary>
    public partial class Account : Form
    {
        #region イベント処理

        #region フォームロード
        /// <summary>
        /// フォームロード
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Account_Load(object sender, EventArgs e)
        {
            this.Text = Properties.Resources.AppName + " " + this.Text;
            List<DordetiaAccount> accounts = DordetiaAccount.GetAccounts();
            cmbAccount.DisplayMember = "UserId";
            cmbAccount.DataSource = accounts;
            btnCheck.Enabled = btnReconstruct.Enabled = accounts.Count > 0;
        }
        #endregion

        #region データ一覧出力
        private void btnCheck_Click(object sender, EventArgs e)
        {
            using (CheckProgress checkProgress = new CheckProgress())
            {
                checkProgress.Account = (DordetiaAccount)cmbAccount.SelectedItem;
                checkProgress.ShowDialog(this);
            }
        }
        #endregion

        #region データ再構成
        private async void btnReconstruct_Click(object sender, EventArgs e)
        {
            DordetiaAccount account = (DordetiaAccount)cmbAccount.SelectedItem;
            if (MessageBox.Show(string.Format("{0} のどこでもキャビネットフォルダーを再構成します。\r\n本体クライアントを停止し、フォルダーを退避して作り直します。\r\n退避したフォルダーの内容は、競合ファイルを除いて削除されます。\r\n\r\nよろしいですか？", account.UserId), Constdata.MSGBOX_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            this.Enabled = false;
            string message;
            MessageBoxIcon icon;
            //ログ準備
            using (Log log = Log.CreateInstance())
            {
                log.Write(account.UserId);
                log.WriteStepStartLog("データ再構成");
                try
                {
                    await Task.Run(() =>
                    {
                        Reconstruct(account);
                        DordetiaService.Start();
                    });
                    log.WriteStepEndLog("データ再構成", true);
                    message = string.Format("どこでもキャビネットフォルダーの再構成が完了しました。\r\n\r\n処理内容を以下のファイルに出力しました。\r\n\r\n{0}", Path.GetFullPath(Path.Combine(log.LogDir, log.LogFile)));
                    icon = MessageBoxIcon.Information;
                }
                catch (Exception ex)
                {
                    string errorMessage = "どこでもキャビネットフォルダーの再構成中にエラーが発生しました。";
                    log.Write(errorMessage, ex);
                    log.WriteStepEndLog("データ再構成", false);
                    message = errorMessage + "\r\n" + ex.Message + "\r\n詳細はログを確認してください。";
                    icon = MessageBoxIcon.Warning;
                }
            }
            this.Enabled = true;
            MessageBox.Show(message, Constdata.MSGBOX_TITLE, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// 本体クライアントを停止し、フォルダーを退避してログに出力し、ObjectDBを初期化し、フォルダーを作り直し、退避したフォルダーを片付ける
        /// </summary>
        /// <param name="account">DordetiaAccount</param>
        public static void Reconstruct(DordetiaAccount account)
        {
            DordetiaDirectory dordetiaDir = new DordetiaDirectory(account.DordetiaDirectory);
            DordetiaService.Stop();
            dordetiaDir.EscapeDirectory();
            dordetiaDir.CheckEscapedDirectory();
            DordetiaObject.DeleteObjects(account);
            dordetiaDir.RecreateDirectory();
            dordetiaDir.CleanupEscapedDirectory(new List<DordetiaObject>());
        }
        #endregion

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        #region コンストラクタ/デストラクタ
        public Account()
        {
            InitializeComponent();
        }
        #endregion
    }
}
