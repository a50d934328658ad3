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
        }
    }
}
