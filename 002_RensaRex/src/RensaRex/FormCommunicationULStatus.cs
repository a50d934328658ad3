using System;
using System.Windows.Forms;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// 通信状況画面(アカウントごとのアップロード・ダウンロード待ちの件数)
    /// </summary>
    public partial class FormCommunicationULStatus : Form
    {
        public FormCommunicationULStatus()
        {
            InitializeComponent();
            this.Text = Properties.Resources.OperationTypeCommunicationStatus + "-" + Properties.Resources.AppName;
            RefreshCounts();
        }

        /// <summary>
        /// 件数を読み直して表示します(ジョブデータの方向ごとの件数)。
        /// </summary>
        public void RefreshCounts()
        {
            this.listViewStatus.BeginUpdate();
            this.listViewStatus.Items.Clear();
            foreach (var account in Static.Instance.Accounts.Values)
            {
                this.listViewStatus.Items.Add(new ListViewItem(new string[] {
                    account.ID,
                    DataHelper.GetUploadCount(account.GUID).ToString(),
                    DataHelper.GetDownloadCount(account.GUID).ToString() }));
            }
            this.listViewStatus.EndUpdate();
        }

        private void timerRefresh_Tick(object sender, EventArgs e)
        {
            RefreshCounts();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
