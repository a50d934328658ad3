using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace migrate
{
    /// <summary>
    /// 移行ツールのメイン画面
    /// V2の環境チェック（アカウントの認証を含む）、V2の情報の保存、ダウンロード一覧の保存を順に実行し、
    /// 各ステップとそこで読み込んだ内容を表示する
    /// </summary>
    public partial class FormMain : Form
    {
        /// <summary>
        /// V2のアカウント一覧（環境チェックで読み込む）
        /// </summary>
        public List<Account> Accounts { get; private set; }

        /// <summary>
        /// V2の設定（V2の情報の保存で読み込む）
        /// </summary>
        public Config ConfigV2 { get; private set; }

        /// <summary>
        /// アカウントごとの自動ダウンロード一覧（キーはアカウントのGUID）
        /// </summary>
        public Dictionary<string, List<string>> DownloadList { get; private set; }

        public FormMain()
        {
            InitializeComponent();
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            this.Text = Properties.Resources.AppName;
        }

        private async void FormMain_Shown(object sender, EventArgs e)
        {
            // ログ初期化
            Log.Initialize();

            string error = CheckEnvironment();
            if (error == null)
            {
                error = await Authenticate();
            }
            if (error == null)
            {
                error = SaveInfoV2();
            }
            if (error == null)
            {
                SaveDownloadList();
            }
            else
            {
                // 失敗したステップのメッセージを表示して移行を終える
                Log.Write(error);
                textBoxResult.AppendText(Properties.Resources.messAbortMigrate + Environment.NewLine);
                MessageBox.Show(this, error, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            buttonClose.Enabled = true;
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 環境チェック
        /// インストール情報、V2のserver.db、そのアカウント一覧と退避先フォルダーを確認する
        /// </summary>
        /// <returns>エラーメッセージ（正常時はnull）</returns>
        public string CheckEnvironment()
        {
            ShowStep(Properties.Resources.popCheckingEnv);
            Log.Write(Properties.Resources.logCheckEnvStart);
            try
            {
                string installInfoPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXLARIO CORPORATION"), "InstallInfo.Dordetia.xml");
                if (!File.Exists(installInfoPath))
                {
                    return Properties.Resources.messNotExistInstallInfo;
                }

                XmlNode installPath = null;
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(installInfoPath);
                    installPath = document.SelectSingleNode("/InstallInfo/InstallPath");
                }
                catch (XmlException)
                {
                }
                if (installPath == null)
                {
                    return Properties.Resources.messIncorrectInstallInfo;
                }
                if (!File.Exists(Path.Combine(installPath.InnerText, "server.db")))
                {
                    return Properties.Resources.messNotExistVer2;
                }

                Accounts = Account.Load();
                if (Accounts.Count == 0)
                {
                    return Properties.Resources.messNoAccount;
                }
                foreach (Account account in Accounts)
                {
                    ShowResult(account.USER_ID + "  " + account.DORDETIA_DIR);
                    if (!string.IsNullOrEmpty(account.ESCAPED_DIR) && Directory.Exists(account.ESCAPED_DIR))
                    {
                        return Properties.Resources.messExistEscapedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                return Properties.Resources.messCheckEnvUnkownError;
            }
            return null;
        }

        /// <summary>
        /// アカウントの認証（環境チェックの続き）
        /// V2の各アカウントのIDとパスワードで、V2のプロキシ設定を使ってクラウドのプロファイルを取得する
        /// </summary>
        /// <returns>エラーメッセージ（正常時はnull）</returns>
        public async Task<string> Authenticate()
        {
            try
            {
                Config config = new Config();
                config.Load();
                string proxyServer, proxyPort, proxyAccount, proxyPassword;
                config.GetProxy(out proxyServer, out proxyPort, out proxyAccount, out proxyPassword);

                foreach (Account account in Accounts)
                {
                    GetGetCertificationInfoRequest request = new GetGetCertificationInfoRequest(account, proxyServer, proxyPort, proxyAccount, proxyPassword);
                    await request.OnExecuteAsync(account.USER_ID, account.PASSWORD);
                    GetGetCertificationInfoResponse response = (GetGetCertificationInfoResponse)request.GetResponse();
                    if (request.ExceptionConnected != null)
                    {
                        Log.WriteException(request.ExceptionConnected);
                        // サーバーがエラーを返した場合は認証の失敗
                        return request.ExceptionConnected is StreamReadWebExceptionUserAPI ? Properties.Resources.messAuthencateError : Properties.Resources.messAuthencateUnkownError;
                    }
                    if (response == null || response.IsErrorResponse)
                    {
                        return Properties.Resources.messAuthencateUnkownError;
                    }
                    ShowResult(account.USER_ID + "  IsSecureEnabled=" + response.IsSecureEnabled + "  IsSecureRequired=" + response.IsSecureRequired);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                return Properties.Resources.messAuthencateUnkownError;
            }
            Log.Write(Properties.Resources.logCheckEnvEnd);
            return null;
        }

        /// <summary>
        /// V2の情報の保存
        /// V2のレジストリとserver.dbのCONFIGから設定を読み込んで表示する
        /// </summary>
        /// <returns>エラーメッセージ（正常時はnull）</returns>
        public string SaveInfoV2()
        {
            ShowStep(Properties.Resources.popSavingInfoV2);
            Log.Write(Properties.Resources.logSaveInfoV2Start);
            try
            {
                ConfigV2 = new Config();
                ConfigV2.Load();
                foreach (PropertyInfo property in typeof(Config).GetProperties())
                {
                    ShowResult(property.Name + " = " + property.GetValue(ConfigV2, null));
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                return Properties.Resources.messSaveInfoV2Error;
            }
            Log.Write(Properties.Resources.logSaveInfoV2End);
            return null;
        }

        /// <summary>
        /// ダウンロード一覧の保存
        /// 各アカウントの自動ダウンロード対象のファイル一覧を読み込んで表示する
        /// </summary>
        public void SaveDownloadList()
        {
            ShowStep(Properties.Resources.popSavingDownloadList);
            Log.Write(Properties.Resources.logSaveDownloadListStart);
            DownloadList = new Dictionary<string, List<string>>();
            foreach (Account account in Accounts)
            {
                DownloadList[account.GUID] = Account.GetAutoFiles(account.GUID);
                foreach (string path in DownloadList[account.GUID])
                {
                    ShowResult(account.USER_ID + "  " + path);
                }
            }
            Log.Write(Properties.Resources.logSaveDownloadListEnd);
        }

        /// <summary>
        /// ステップの開始を表示する
        /// </summary>
        private void ShowStep(string text)
        {
            progressBarStep.PerformStep();
            textBoxResult.AppendText(text + Environment.NewLine);
        }

        /// <summary>
        /// ステップで読み込んだ内容を表示する
        /// </summary>
        private void ShowResult(string text)
        {
            textBoxResult.AppendText("    " + text + Environment.NewLine);
        }
    }
}
