using System.Windows.Forms;

namespace MelleVia
{
    /// <summary>
    /// 結果確認フォーム
    /// </summary>
    public partial class FormResult : Form
    {
        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="result">表示する結果</param>
        public FormResult(string result)
        {
            InitializeComponent();
            textBoxResult.Text = result;
            textBoxResult.Select(0, 0);
        }
    }
}
