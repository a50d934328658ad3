using System.Windows.Forms;
using Dordetia.Common;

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
        }
    }
}
