using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// クライアント証明書ダウンロード画面
    /// </summary>
    public partial class FormDLCertificate : Form
    {
        private string id;

        public FormDLCertificate(string id)
        {
            this.id = id;
            InitializeComponent();
            this.Text = Properties.Resources.OperationTypeDLCertificate + "-" + Properties.Resources.AppName;
            this.labelGuidance.Text = Properties.Resources.errMessCertificatesRequired;
            this.textBoxID.Text = id;
        }

        /// <summary>
        /// OK ボタン: 証明書をダウンロードしてアカウントに保存します。
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            string message = DownloadCertificate(this.textBoxKey.Text, this.textBoxCertPassword.Text);
            if (message != null)
            {
                this.labelMessage.Text = message;
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void FormDLCertificate_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.DialogResult != DialogResult.OK)
            {
                Log.WriteOperation(Properties.Resources.OperationTypeDLCertificate, Properties.Resources.messResultCancel, Properties.Resources.errMessDetailDLCertificateCanceled, this.id, DateTime.Now);
            }
        }

        /// <summary>
        /// 証明書の要否を確かめ(プロフィールAPI)、キーで証明書のダウンロード URL を得て(証明書取得API)、
        /// その証明書をパスワードで開けることを確かめてから暗号化して保存します。
        /// </summary>
        /// <returns>エラーメッセージ。保存できた場合は null</returns>
        private string DownloadCertificate(string key, string password)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Properties.Resources.errMessCertificateKeyNotEntered;
            }
            if (string.IsNullOrEmpty(password))
            {
                return Properties.Resources.errMessPrivateKeyNotEntered;
            }
            Account cached;
            Account account = Static.Instance.Accounts.TryGetValue(this.id.ToLower(), out cached) ? DataHelper.GetAccountByGUID(cached.GUID) : null;
            if (account == null)
            {
                return Properties.Resources.errMessNoAccount;
            }
            try
            {
                var info = new GetGetCertificationInfoRequest(account.IsOtgCollaborate, account.GUID);
                Task.Run(() => info.OnExecuteAsync()).Wait();
                if (info.ExceptionConnected != null)
                {
                    return Utils.GetMessageFromWebException(info.ExceptionConnected);
                }
                var profile = (GetGetCertificationInfoResponse)info.GetResponse();
                profile.Close();
                if (!profile.IsSecureEnabled)
                {
                    return Properties.Resources.errMessDLCertificateFailed;
                }

                // アカウントの GUID を持たない要求なので、アカウントで先に署名しておく
                var req = new GetDownloadCertificationRequest(account.IsOtgCollaborate, key);
                req.Request.Date = DateTime.Now;
                req.XDocApiContentSha256 = req.CreateXDocApiContentSha256();
                AuthorizationUserAPI.SetAuthorizationHeader(account, req);
                Task.Run(() => req.OnExecuteAsync()).Wait();
                if (req.ExceptionConnected != null)
                {
                    Log.WriteOperation(Properties.Resources.OperationTypeDLCertificate, Properties.Resources.messResultFail, req.ExceptionConnected.Message, account.ID, DateTime.Now);
                    var ex = req.ExceptionConnected as StreamReadWebExceptionUserAPI;
                    if (ex != null && !string.IsNullOrEmpty(ex.DordetiaErrorCode))
                    {
                        return string.Format(Properties.Resources.errMessDLCertificateFailedWithCode, ex.DordetiaErrorCode);
                    }
                    return Utils.GetMessageFromWebException(req.ExceptionConnected);
                }
                var res = (GetDownloadCertificationResponse)req.GetResponse();
                res.Close();

                byte[] pfx;
                using (var client = new WebClient())
                {
                    pfx = client.DownloadData(res.CertDownloadURL);
                }
                try
                {
                    new X509Certificate2(pfx, password, X509KeyStorageFlags.MachineKeySet);
                }
                catch (CryptographicException cex)
                {
                    Log.WriteException(MethodBase.GetCurrentMethod(), cex);
                    return Properties.Resources.errMessCertificationFailed;
                }

                // 要求時の読み方(RequestBase / Rest.cs: DecryptRijndael してから Base64 の PFX)に合わせて保存する
                account.CertificationSecretKey = Utils.EncryptRijndael(key);
                account.CertificationPassword = Utils.EncryptRijndael(password);
                account.CertificationFile = Utils.EncryptRijndael(Convert.ToBase64String(pfx));
                account.IsSecure = profile.IsSecureRequired ? 1 : 0;
                if (1 > DataHelper.UpdateAccount(account))
                {
                    return Properties.Resources.errMessDLCertificateFailed;
                }
                Static.Instance.Accounts[this.id.ToLower()] = account;
                Log.WriteOperation(Properties.Resources.OperationTypeDLCertificate, Properties.Resources.messResultSuccess, "", account.ID, DateTime.Now);
                return null;
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                return Properties.Resources.errMessDownloadCertificateFail;
            }
        }
    }
}
