using System;
using System.Windows.Forms;

namespace RensaRex
{
    /// <summary>
    /// アカウント再設定画面(パスワード不一致時)
    /// </summary>
    public partial class FormResetAccount : Form
    {
        private string id;

        public FormResetAccount(string id)
        {
            this.id = id;
            InitializeComponent();
            this.Text = Properties.Resources.AppName;
            this.labelGuidance.Text = Properties.Resources.errMessSignatureDoesNotMatch;
            this.textBoxID.Text = id;
        }

        /// <summary>
        /// OK ボタン: 新しいパスワードでサーバーに確かめ、通ればその署名鍵を保存します。
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(this.textBoxPassword.Text))
            {
                this.labelMessage.Text = Properties.Resources.errMessNewPasswordDNotEntered;
                return;
            }
            string message = FormLogin.Login(this.id, this.textBoxPassword.Text);
            if (message != null)
            {
                this.labelMessage.Text = message;
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
