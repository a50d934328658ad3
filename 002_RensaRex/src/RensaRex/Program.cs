using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;
using DordetiaCommon;

namespace RensaRex
{
    public static class Program
    {
        /// <summary>Explorer 連携サービス(DordetiaCdmLinkService)のホスト</summary>
        public static ServiceHost CdmLinkHost;

        /// <summary>サーバー同期と仮想ファイルキャッシュの削除(ServerSyncSpan 分ごと)のタイマー</summary>
        public static System.Threading.Timer SyncTimer;

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Log.Initialize();
            // 1ユーザーに1つだけ起動する: ロックファイルをロックできなければ起動済み
            using (FileStream lockFile = new FileStream(Path.Combine(Path.GetTempPath(), "RensaRex." + Environment.UserName + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try
                {
                    lockFile.Lock(0, 1);
                }
                catch (IOException)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "起動済みのため終了します");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Initialize();
                Application.Run();
            }
        }

        /// <summary>
        /// 起動処理: インストール時のアカウントの登録、共有の状態、メイン画面、キュー、起動時の同期、Explorer 連携サービス
        /// </summary>
        public static void Initialize()
        {
            RegisterInstallAccount();
            Static s = new Static();
            s.Accounts = Account.GetAccounts();
            s.TempFolder = Config.Tempfolder;
            s.Ts4FE = TimeSpan.FromMilliseconds(Config.WaitAfterFsEvent);
            s.ServerSyncSpan = Config.ServerSyncSpan;
            s.IsRunning = true;
            s.IsSyncEnableInner = true;
            s.MainForm = new MainForm();
            Static.Instance = s;
            foreach (Account account in s.Accounts.Values)
            {
                DataHelper.ProcFlgAllOff(account.GUID);
            }
            s.Thread4Upload = new Thread4Process();
            s.Thread4Download = new Thread4Process();
            s.Thread4DirectDownload = new Thread4Process();
            s.Thread4Change = new Thread4Process();
            s.Thread4Exp = new Thread4Process();
            s.Thread4Sync = new Thread4Process();
            s.Thread4FEMng = new Thread4FEMng();
            foreach (Account account in s.Accounts.Values)
            {
                ResumeJobs(account);
            }
            ControlFolderService.ExecuteProcessingAtAppStrat();
            foreach (Account account in s.Accounts.Values.Where(a => a.LogInFlg == (int)LogInStatus.LogIn))
            {
                RefreshMessage msg = new RefreshMessage();
                msg.Path = account.DordetiaFolder;
                msg.Guid = account.GUID;
                msg.Date = DateTime.Now;
                msg.IsFullSync = true;
                // 止まっている間の手元の変更を拾う
                msg.IsExecSalvage = true;
                s.Thread4Exp.Add(msg);
            }
            CdmLinkHost = new ServiceHost(new DordetiaCdmLinkService(), new Uri("net.pipe://localhost/DordetiaCdmLink"));
            CdmLinkHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
            CdmLinkHost.AddServiceEndpoint(typeof(IDordetiaCdmLinkInterface), new NetNamedPipeBinding(), "Ipc");
            CdmLinkHost.Open();
            SyncTimer = new System.Threading.Timer(state => { ServerSync(); VirtualFileCache.Clear(); }, null, TimeSpan.FromMinutes(s.ServerSyncSpan), TimeSpan.FromMinutes(s.ServerSyncSpan));
        }

        /// <summary>
        /// サーバー同期: ログイン中のアカウントのキャビネットごとに、配下すべての同期をバックグラウンドで積みます
        /// (前回の同期から7日以内なら RefreshProcess が操作ログによる差分にします)。
        /// </summary>
        public static void ServerSync()
        {
            foreach (Account account in Static.Instance.Accounts.Values.Where(a => a.LogInFlg == (int)LogInStatus.LogIn))
            {
                foreach (ClntObject cabinet in DataHelper.GetSubClntObjectsUnderDordetiaFolder(account).Values.Where(c => c.FolderFlg == 1 && c.DelFlg == 0))
                {
                    Static.Instance.Thread4Exp.Add(new RefreshMessage { Path = cabinet.Path, Guid = account.GUID, Date = DateTime.Now, IsFullSync = true, IsBuckGround = true });
                }
            }
        }

        /// <summary>
        /// 前回の終了時にサーバーの処理を待っていたアップロード(JOBDATA に残ったジョブ)をキューに戻します。
        /// 作成・コピー・移動先のレコード(サーバーにまだ無い)は処理中にして、起動時の同期が削除しないようにします。
        /// ダウンロードのジョブは消します(同期がやり直す)。
        /// </summary>
        static void ResumeJobs(Account account)
        {
            foreach (JobData job in DataHelper.GetJobData(account.GUID).Values)
            {
                if (job.Direction != (int)JobDirection.Upload)
                {
                    DataHelper.DeleteJobDataByID(job.ID, account.GUID);
                    continue;
                }
                ClntObject target = DataHelper.GetClntObjectByPathUpper(account.GUID, job.Path);
                Message msg;
                switch ((JobDataType)job.Type)
                {
                    case JobDataType.CREATE:
                        msg = new CreateMessage { Path = job.Path };
                        break;
                    case JobDataType.CHANGE:
                        msg = new ChangeMessage { Path = job.Path };
                        break;
                    case JobDataType.DELETE:
                        msg = new DeleteMessage { Path = job.Path };
                        break;
                    case JobDataType.COPY:
                        msg = new CopyMessage { SourcePath = job.OptionalData, DistinationPath = job.Path };
                        break;
                    default:
                        msg = new MoveMessage { SourcePath = job.OptionalData, DistinationPath = job.Path };
                        break;
                }
                msg.Guid = account.GUID;
                msg.Date = DateTime.Now;
                msg.ObjectType = target == null ? ObjectType.FILE : (ObjectType)target.FolderFlg;
                msg.ObjectID = Utils.GetFileObjectID(job.Path);
                msg.JobID = job.ID;
                if (target != null && job.Type != (int)JobDataType.CHANGE && job.Type != (int)JobDataType.DELETE)
                {
                    DataHelper.UpdateProc(account.GUID, target.ID, (long)FlgType.ON);
                }
                Static.Instance.Thread4Upload.Add(msg);
            }
        }

        /// <summary>
        /// キューとフォルダ監視、Explorer 連携サービスを止めます(処理中のジョブは最後まで実行されます)。
        /// </summary>
        public static void Stop()
        {
            Static s = Static.Instance;
            s.IsRunning = false;
            SyncTimer.Dispose();
            foreach (WorkerThread queue in new WorkerThread[] { s.Thread4Upload, s.Thread4Download, s.Thread4DirectDownload, s.Thread4Change, s.Thread4Exp, s.Thread4Sync, s.Thread4FEMng }
                .Concat(s.Thread4FEWatchs.Values))
            {
                queue.Dispose();
            }
            CdmLinkHost.Close();
        }

        /// <summary>
        /// インストーラーが設定したアカウント(InstallUserId / InstallPassword / InstallDordetiaFolder)を登録し、設定を消します。
        /// DB はインストールフォルダの空の account.db / object.db から作り、パスワードは署名に使うキーにして保存します。
        /// </summary>
        static void RegisterInstallAccount()
        {
            string id = Config.InstallUserId;
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            string sid = Utils.GetLogonUserSid();
            if (!Account.isExistAccount(sid, id))
            {
                Account account = new Account();
                account.ID = id;
                account.SID = sid;
                account.GUID = Guid.NewGuid().ToString();
                account.Password = Authorization.CreateSecretAccessKey(id, Config.InstallPassword);
                account.DordetiaFolder = Config.InstallDordetiaFolder;
                account.BucketName = id;
                account.LogInFlg = (int)LogInStatus.LogIn;
                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName);
                File.Copy(Path.Combine(Utils.GetAppDirectory(), "account.db"), Path.Combine(dataFolder, account.GUID + "_account.db"));
                File.Copy(Path.Combine(Utils.GetAppDirectory(), "object.db"), Path.Combine(dataFolder, account.GUID + "_object.db"));
                DataHelper.InsertAccount(account);
                int counter = Config.AccountNumber + 1;
                Config.CreateAccountKey(counter);
                Config.SetAccountID(counter, id);
                Config.SetAccountSID(counter, sid);
                Config.SetAccountGUID(counter, account.GUID);
                Config.AccountNumber = counter;
                Directory.CreateDirectory(account.DordetiaFolder);
                Utils.RecreateDordetiaFolderDesktopIniFile(account.DordetiaFolder, account.GUID);
                Utils.RecreateEscapeFolder(account.DordetiaFolder, account.GUID);
                Log.WriteOperation(Properties.Resources.OperationTypeAddAccount, Properties.Resources.messResultSuccess, "", id, DateTime.Now, account.DordetiaFolder);
            }
            Config.InstallUserId = "";
            Config.InstallPassword = "";
            Config.InstallDordetiaFolder = "";
        }
    }
}
