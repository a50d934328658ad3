using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;
using DordetiaCommon;
using Account = Dordetia.Common.Account;
using Log = Dordetia.Common.Log;

namespace RensaRex
{
    /// <summary>
    /// ログイン画面(再ログイン)
    /// </summary>
    public partial class FormLogin : Form
    {
        private Account account;

        public FormLogin(Account account)
        {
            this.account = account;
            InitializeComponent();
            this.Text = Properties.Resources.captionLogin + "-" + Properties.Resources.AppName;
            this.textBoxID.Text = account.ID;
        }

        /// <summary>
        /// ログインボタン: 入力されたパスワードでサーバーに確かめ、通ればログイン状態で保存します。
        /// </summary>
        private void buttonLogin_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(this.textBoxPassword.Text))
            {
                this.labelMessage.Text = Properties.Resources.errMessLoginIDOrPasswordIncorrect;
                return;
            }
            string message = Login(this.account.ID, this.textBoxPassword.Text);
            if (message != null)
            {
                this.labelMessage.Text = message;
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// ID とパスワードでサーバーにログインできるか(サービス取得API)を確かめ、
        /// できればその署名鍵をアカウントにログイン状態で保存します。
        /// </summary>
        /// <param name="id">アカウントID</param>
        /// <param name="password">パスワード</param>
        /// <returns>エラーメッセージ。ログインできた場合は null</returns>
        internal static string Login(string id, string password)
        {
            Account cached;
            if (!Static.Instance.Accounts.TryGetValue(id.ToLower(), out cached))
            {
                return Properties.Resources.errMessNoAccount;
            }
            Account account = DataHelper.GetAccountByGUID(cached.GUID);
            if (account == null)
            {
                return Properties.Resources.errMessNoAccount;
            }
            try
            {
                // 署名鍵はまだ保存しないので、入力されたパスワードで先に署名しておく
                var req = new GetDordetiaServiceRequest(false, account.GUID);
                req.Request.Date = DateTime.Now;
                req.Request.Headers.Add("Authorization", string.Format("DORDETIA {0}:{1}", account.ID, Authorization.CreateSignatureWithPassword(account.ID, password, req)));
                Task.Run(() => req.OnExecuteAsync()).Wait();
                if (req.ExceptionConnected != null)
                {
                    var sr = req.ExceptionConnected as StreamReadWebException;
                    if (sr != null && sr.DordetiaErrorCode == "SignatureDoesNotMatch")
                    {
                        return Properties.Resources.errMessSignatureDoesNotMatch;
                    }
                    return Utils.GetMessageFromWebException(req.ExceptionConnected);
                }
                req.GetResponse().Close();

                account.Password = Authorization.CreateSecretAccessKey(account.ID, password);
                account.LogInFlg = (int)LogInStatus.LogIn;
                if (1 > DataHelper.UpdateAccount(account))
                {
                    return Properties.Resources.errMessLoginFailed;
                }
                Static.Instance.Accounts[id.ToLower()] = account;
                return null;
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                return Properties.Resources.errMessLoginFailed;
            }
        }
    }
}
