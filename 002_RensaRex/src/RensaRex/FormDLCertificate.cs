using System.Windows.Forms;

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
        }
    }
}
