using System;
using System.Windows.Forms;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// 編集中ファイル一覧画面(ロック中のファイル)
    /// </summary>
    public partial class FormEdtingFileList : Form
    {
        public FormEdtingFileList()
        {
            InitializeComponent();
            this.Text = Properties.Resources.OperationTypeEdtingFileList + "-" + Properties.Resources.AppName;
            RefreshList();
        }

        /// <summary>
        /// ロック中のファイルを読み直して表示します。
        /// </summary>
        public void RefreshList()
        {
            this.listViewFiles.BeginUpdate();
            this.listViewFiles.Items.Clear();
            foreach (var account in Static.Instance.Accounts.Values)
            {
                foreach (var path in DataHelper.GetLockedObjects(account.GUID).Keys)
                {
                    this.listViewFiles.Items.Add(new ListViewItem(new string[] { path, account.ID }));
                }
            }
            this.listViewFiles.EndUpdate();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
