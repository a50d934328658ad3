// スタンドイン: Windows Script Host の COM クラス IWshRuntimeLibrary.WshShell (ショートカットの読み書き) の代わり。
// Mono には COM がないため、ショートカットファイルにリンク先のパスを 1 行のテキストで持たせて読み書きする
// (Windows の .lnk 形式ではない)。呼び出し側が使う CreateShortcut と、各パートの IWshShortcut の
// メンバー (FullName, TargetPath) だけを持つ。使うパートの IWshShortcut.cs と一緒にコンパイルする。
namespace IWshRuntimeLibrary {
    using System.IO;
    using System.Text;

    /// <summary>
    /// WshShell の代わり
    /// </summary>
    public class WshShell {
        /// <summary>
        /// ショートカットを開く。ファイルがあればそのリンク先を読み、なければ空のショートカットになる
        /// </summary>
        /// <param name="PathLink">ショートカットファイルのパス</param>
        /// <returns>IWshShortcut にキャストできるショートカット</returns>
        public object CreateShortcut(string PathLink) {
            return new WshShortcut(Path.GetFullPath(PathLink));
        }
    }

    /// <summary>
    /// ショートカット (IWshShortcut の実体)
    /// </summary>
    public class WshShortcut : IWshShortcut {
        private string targetPath = "";

        internal WshShortcut(string fullName) {
            FullName = fullName;
            if (File.Exists(fullName)) {
                targetPath = File.ReadAllText(fullName, Encoding.UTF8).TrimEnd('\r', '\n');
            }
        }

        /// <summary>
        /// ショートカットファイルのフルパス
        /// </summary>
        public string FullName { get; }

        /// <summary>
        /// リンク先のパス。設定するとショートカットファイルに書き込む (COM の Save に当たるものが IWshShortcut にないため)
        /// </summary>
        public string TargetPath {
            get { return targetPath; }
            set {
                targetPath = value;
                File.WriteAllText(FullName, value, Encoding.UTF8);
            }
        }
    }
}
