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
        }

        /// <summary>
        /// 編集中ファイル一覧を開きます。
        /// </summary>
        public void OpenEdtingFileListInvoke()
        {
        }
    }
}
