using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dordetia.Common;
using DordetiaCommon;

namespace RensaRex
{
    /// <summary>
    /// メイン画面(タスクトレイ常駐)
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>表示中のログイン画面</summary>
        public FormLogin loginForm;

        /// <summary>表示中のアカウント再設定画面</summary>
        public FormResetAccount ResetForm;

        /// <summary>表示中のパスワード変更画面</summary>
        public FormChangePassword ChangePasswordForm;

        /// <summary>表示中の証明書ダウンロード画面</summary>
        public FormDLCertificate DLCertificateForm;

        /// <summary>シェル拡張からの要求のウインドウメッセージ</summary>
        private const int WM_COPYDATA = 0x004A;

        /// <summary>シェル拡張からの要求の処理区分と、それを処理するプロセッサ</summary>
        private static readonly Dictionary<ProcessCode, Func<DordetiaProcessorBase>> processors = new Dictionary<ProcessCode, Func<DordetiaProcessorBase>>
        {
            { ProcessCode.Refresh, () => new RefreshProcessor() },
            { ProcessCode.ClientRefresh, () => new ClientRefreshProcessor() },
            { ProcessCode.Copy, () => new CopyProcessor() },
            { ProcessCode.Change, () => new ChangeProcessor() },
            { ProcessCode.Download, () => new DownloadProcessor() },
            { ProcessCode.DirectDownload, () => new DirectDownloadProcessor() },
            { ProcessCode.CheckLock, () => new CheckLockProcessor() },
            { ProcessCode.CheckServerLock, () => new CheckServerLockProcessor() },
            { ProcessCode.Lock, () => new LockProcessor() },
            { ProcessCode.CheckLogInStatus, () => new CheckLogInStatusProcessor() },
            { ProcessCode.QueryLogIn, () => new QueryLogInProcessor() },
            { ProcessCode.QueryLogOut, () => new QueryLogOutProcessor() },
            { ProcessCode.QueryObjectVersion, () => new QueryObjectVersionProcessor() },
            { ProcessCode.QueryObjectTrash, () => new QueryObjectTrashProcessor() },
            { ProcessCode.QueryObjectSearch, () => new QueryObjectSearchProcessor() },
            { ProcessCode.Info, () => new InfoProcessor() },
            { ProcessCode.FolderStatus, () => new FolderStatusProcessor() },
            { ProcessCode.Unlock, () => new UnlockProcessor() },
            { ProcessCode.FileSend, () => new FileSendProcessor() },
            { ProcessCode.FileReceive, () => new FileReceiveProcessor() },
        };

        /// <summary>タスクトレイのアイコン</summary>
        private NotifyIcon notifyIcon;

        public MainForm()
        {
            // シェル拡張はこのウインドウ名で要求の送り先を探す
            Text = Properties.Resources.AppName;
            ShowInTaskbar = false;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(Properties.Resources.OperationTypeCommunicationUlStatus, null, (sender, e) => toolStripMenuItemViewCommunicationULStatus_ClickDelegate());
            menu.Items.Add(Properties.Resources.OperationTypeEdtingFileList, null, (sender, e) => OpenEdtingFileListInvoke());
            menu.Items.Add("終了", null, toolStripMenuItemExit_Click);
            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = Properties.Resources.AppFullName;
            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.Visible = true;
            // 作業スレッドからの Invoke と WM_COPYDATA の受信のため、表示しないままウインドウを作る
            CreateHandle();
        }

        /// <summary>
        /// メイン画面は表示しません(タスクトレイに常駐)。
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }

        /// <summary>
        /// 終了: キューを止めてアプリケーションを終了します。
        /// </summary>
        private void toolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            Program.Stop();
            notifyIcon.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// シェル拡張からの要求(WM_COPYDATA)を受けます。
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                ReceiveRequest(cds.lpData);
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// シェル拡張からの要求を、その処理区分のプロセッサで処理します。応答はプロセッサがヘッダ部の共有メモリに書きます。
        /// </summary>
        /// <param name="message">Base64 の要求 (ヘッダ部48バイト + 本体部)</param>
        public static void ReceiveRequest(string message)
        {
            try
            {
                RequestMessageHeader header = new RequestMessageHeader();
                byte[] buf = header.Read(message);
                Func<DordetiaProcessorBase> create;
                if (!processors.TryGetValue(header.ProcessCode, out create))
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "処理区分のプロセッサがありません:" + header.ProcessCode);
                    return;
                }
                DordetiaProcessorBase processor = create();
                processor.RequestHeader = header;
                processor.Data = buf.Skip(header.HeaderLength).ToArray();
                processor.Process();
            }
            catch (Exception e)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// タスクトレイにバルーンを表示します。
        /// </summary>
        public void ShowBalloon(ToolTipIcon icon, string title, string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => ShowBalloon(icon, title, text)));
                return;
            }
            notifyIcon.ShowBalloonTip(10000, title, text, icon);
        }

        /// <summary>
        /// 通信状況(アップロード)画面を表示・更新します。
        /// </summary>
        public void toolStripMenuItemViewCommunicationULStatus_ClickDelegate()
        {
            // 作業スレッドからも呼ばれるので、画面のスレッドで開く・更新する
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)toolStripMenuItemViewCommunicationULStatus_ClickDelegate);
                return;
            }
            foreach (Form form in Application.OpenForms)
            {
                if (form is FormCommunicationULStatus)
                {
                    ((FormCommunicationULStatus)form).RefreshCounts();
                    return;
                }
            }
            new FormCommunicationULStatus().Show();
        }

        /// <summary>
        /// 編集中ファイル一覧を開きます。
        /// </summary>
        public void OpenEdtingFileListInvoke()
        {
            // 作業スレッドから呼ばれるので、画面のスレッドで開く
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)OpenEdtingFileListInvoke);
                return;
            }
            foreach (Form form in Application.OpenForms)
            {
                if (form is FormEdtingFileList)
                {
                    ((FormEdtingFileList)form).RefreshList();
                    form.Activate();
                    return;
                }
            }
            new FormEdtingFileList().Show();
        }
    }
}
