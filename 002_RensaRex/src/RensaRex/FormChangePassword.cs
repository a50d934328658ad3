using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// パスワード変更画面(パスワード期限切れ時)
    /// </summary>
    public partial class FormChangePassword : Form
    {
        private string id;

        public FormChangePassword(string id)
        {
            this.id = id;
            InitializeComponent();
            this.Text = Properties.Resources.OperationTypeChangePassword + "-" + Properties.Resources.AppName;
            this.labelGuidance.Text = Properties.Resources.errMessPasswordExpired;
            this.textBoxID.Text = id;
        }

        /// <summary>
        /// OK ボタン: サーバーのパスワードを変更し、新しい署名鍵を保存します。
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            string message = ChangePassword(this.textBoxOldPassword.Text, this.textBoxNewPassword.Text, this.textBoxConfirmPassword.Text);
            if (message != null)
            {
                this.labelMessage.Text = message;
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// パスワードを変更します(パスワード変更API)。
        /// </summary>
        /// <returns>エラーメッセージ。変更できた場合は null</returns>
        private string ChangePassword(string oldPassword, string newPassword, string confirmPassword)
        {
            if (string.IsNullOrEmpty(oldPassword))
            {
                return Properties.Resources.errMessOlsPasswordDNotEntered;
            }
            if (string.IsNullOrEmpty(newPassword))
            {
                return Properties.Resources.errMessNewPasswordDNotEntered;
            }
            if (newPassword != confirmPassword)
            {
                return Properties.Resources.errMessNewPaswordMismatch;
            }
            Account cached;
            Account account = Static.Instance.Accounts.TryGetValue(this.id.ToLower(), out cached) ? DataHelper.GetAccountByGUID(cached.GUID) : null;
            if (account == null)
            {
                return Properties.Resources.errMessNoAccount;
            }
            // 変更APIは現在のパスワードを送らないので、保存している署名鍵と照らし合わせる
            if (account.Password != Authorization.CreateSecretAccessKey(account.ID, oldPassword))
            {
                return Properties.Resources.errMessChangePasswordFailedDoesNotMatch;
            }
            try
            {
                var req = new PutChangePasswordRequest(account.IsOtgCollaborate, account.GUID, oldPassword, newPassword);
                Task.Run(() => req.OnExecuteAsync()).Wait();
                if (req.ExceptionConnected != null)
                {
                    Log.WriteOperation(Properties.Resources.OperationTypeChangePassword, Properties.Resources.messResultFail, req.ExceptionConnected.Message, account.ID, DateTime.Now);
                    var ex = req.ExceptionConnected as StreamReadWebExceptionUserAPI;
                    if (ex != null)
                    {
                        // 理由ごとのメッセージ(errMessChangePasswordFailed + 理由)、なければ共通のもの
                        return Properties.Resources.ResourceManager.GetString("errMessChangePasswordFailed" + ex.DordetiaErrorCode) ?? Properties.Resources.errMessChangePasswordFailed;
                    }
                    return Utils.GetMessageFromWebException(req.ExceptionConnected);
                }
                req.GetResponse().Close();

                account.Password = Authorization.CreateSecretAccessKey(account.ID, newPassword);
                if (1 > DataHelper.UpdateAccount(account))
                {
                    return Properties.Resources.errMessChangePasswordFailed;
                }
                Static.Instance.Accounts[this.id.ToLower()] = account;
                Log.WriteOperation(Properties.Resources.OperationTypeChangePassword, Properties.Resources.messResultSuccess, "", account.ID, DateTime.Now);
                Static.Instance.MainForm.ShowBalloon(ToolTipIcon.Info, Properties.Resources.AppName, Properties.Resources.okMessChangePasswordSuccess);
                return null;
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                return Properties.Resources.errMessChangePasswordFailed;
            }
        }
    }
}
