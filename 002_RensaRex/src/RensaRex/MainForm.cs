using System.Windows.Forms;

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

        /// <summary>
        /// タスクトレイにバルーンを表示します。
        /// </summary>
        public void ShowBalloon(ToolTipIcon icon, string title, string text)
        {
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
