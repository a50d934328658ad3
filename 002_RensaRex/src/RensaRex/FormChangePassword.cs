using System.Windows.Forms;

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
        }
    }
}
