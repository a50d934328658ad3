/*
 * Lets the user pick one account loaded by Account.GetAccounts and an empty destination folder,
 * then opens FormTrashCopy as a modal dialog for that account and folder. Load starts logging,
 * Shown fills the combo box from Accounts and closes the form when no account is usable, and the
 * copy button proceeds only when textBoxCopyPath holds a path accepted by
 * buttonSelectFolder_Click. Accounts is filled in FormMain_Shown and read later by
 * IsDordetiaFolder and buttonCopy_Click. sbResult is cleared when the account changes or a copy
 * starts and is passed to FormResult by the result button; no method in this class appends to it.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;

namespace MelleVia
{
    /// <summary>
    /// メインフォーム
    /// </summary>
    public partial class FormMain : Form
    {
        /// <summary>
        /// アカウント情報
        /// </summary>
        private Dictionary<string, Account> Accounts;
        /// <summary>
        /// 出力結果
        /// </summary>
        public StringBuilder sbResult = new StringBuilder();

        /// <summary>
        /// コンストラクター
        /// </summary>
        public FormMain()
        {
            // Every event handler in this class is attached inside InitializeComponent, so none of
            // them can run before this call.
            InitializeComponent();
        }

        /// <summary>
        /// ロード時処理
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void FormMain_Load(
            object sender,
            EventArgs e)
        {
            // Removes the two sample entries the designer puts in the list, so the combo box holds
            // only the accounts added in FormMain_Shown.
            comboBoxLoginID.Items.Clear();
            // Tracks whether Log.Initialize finished, so a failure inside Initialize itself is
            // only shown in the message box and not written through Log.
            bool logInitialized = false;
            try
            {
                // ログ初期化
                Log.Initialize();
                logInitialized = true;
                // 起動ログ
                string version = Application.ProductVersion;
                Log.Write($"{Text}起動[{version}]");
            }
            catch (Exception ex)
            {
                if (logInitialized)
                {
                    Log.WriteException(ex);
                }
                // Any startup failure ends the tool: the error text from Utils.GetExceptionMessage
                // is shown, then the form is closed.
                MessageBox.Show(this, $"初期処理中にエラーが発生しました。\n\n{Utils.GetExceptionMessage(ex)}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// 表示済時処理
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void FormMain_Shown(
            object sender,
            EventArgs e)
        {
            // logInAccounts counts accounts whose LogInFlg is nonzero; logOutAccounts collects the
            // display names of accounts with LogInFlg 0, one per line, for the warning messages
            // below.
            int logInAccounts = 0;
            string logOutAccounts = "";

            try
            {
                Log.Write("アカウント情報取得");
                // Accounts is assigned only here; if GetAccounts throws, the catch below closes
                // the form.
                Accounts = Account.GetAccounts();
                if (Accounts.Count > 0)
                {
                    foreach (KeyValuePair<string, Account> account in Accounts)
                    {
                        // The combo box lists display names from Utils.GetAccountName, not
                        // dictionary keys; buttonCopy_Click turns the selected name back into a
                        // key with Utils.GetAccountID.
                        string accountName = Utils.GetAccountName(account.Value);
                        comboBoxLoginID.Items.Add(accountName);
                        // ログアウトアカウント判定
                        if (account.Value.LogInFlg == 0)
                        {
                            logOutAccounts += accountName + "\n";
                        }
                        else
                        {
                            logInAccounts++;
                        }
                    }
                    // Safe because Count > 0 here; setting the index raises
                    // comboBoxLoginID_SelectedIndexChanged, which clears the path and sbResult.
                    comboBoxLoginID.SelectedIndex = 0;
                    // Three outcomes: no account logged in gives a warning and closes; some logged
                    // out gives a warning listing them while the form stays open and those
                    // accounts stay selectable; all logged in shows nothing. With three accounts
                    // of which one has LogInFlg 0, logInAccounts is 2 < 3, so only the second
                    // warning appears.
                    if (logInAccounts == 0)
                    {
                        Log.Write($"ログインアカウントなし");

                        // メッセージ
                        MessageBox.Show(this,
                            $"ログインしているアカウントがありません。\n{logOutAccounts}\nどこでもキャビネットフォルダーを開き、ログインしてからやり直してください。",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Close();
                    }
                    else if (logInAccounts < Accounts.Count)
                    {
                        Log.Write($"ログインアカウントなし");
                        // メッセージ
                        MessageBox.Show(this,
                            $"以下のアカウントはログインしていません。\n{logOutAccounts}\nこれらアカウントを対象にしたい場合は、どこでもキャビネットフォルダーを開き、ログインしてから、このツールを一旦終了後やり直してください。",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    // An empty dictionary leaves nothing to select, so the tool ends after the
                    // message.
                    Log.Write($"有効なアカウントなし");
                    MessageBox.Show(this, "有効なアカウントがありません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                }
            }
            catch (Exception ex)
            {
                Log.Write("アカウント情報取得エラー");
                Log.WriteException(ex);
                MessageBox.Show(this, $"アカウント情報取得時にシステムエラーが発生しました。\n\n{Utils.GetExceptionMessage(ex)}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }
        /// <summary>
        /// ログインID変更時イベント
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void comboBoxLoginID_SelectedIndexChanged(
            object sender,
            EventArgs e)
        {
            // ダウンロードパスクリア
            textBoxCopyPath.Text = "";
            // This handler also runs from FormMain_Shown through SelectedIndex = 0, so focus is
            // requested only when the button can take it.
            if (buttonSelectFolder.CanFocus)
            {
                buttonSelectFolder.Focus();
            }
            // The result button is hidden because the results it would show belong to the previous
            // account and are cleared next.
            buttonLog.Visible = false;
            // 結果クリア
            sbResult.Clear();
        }

        /// <summary>
        /// ダウンロードパス変更時イベント
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void textBoxCopyPath_TextChanged(
            object sender,
            EventArgs e)
        {
            // The text box is read-only, so its text changes only from code; the look of
            // buttonCopy follows it (gray on white when empty, white on blue otherwise) while the
            // button stays enabled, and buttonCopy_Click checks for an empty path itself.
            if (string.IsNullOrEmpty(textBoxCopyPath.Text))
            {
                buttonCopy.ForeColor = Color.Gray;
                buttonCopy.BackColor = Color.White;
                if (buttonSelectFolder.CanFocus)
                {
                    buttonSelectFolder.Focus();
                }
            }
            else
            {
                buttonCopy.ForeColor = Color.White;
                buttonCopy.BackColor = Color.Blue;
                if (buttonCopy.CanFocus)
                {
                    buttonCopy.Focus();
                }
            }
        }

        /// <summary>
        /// フォルダー指定ボタンクリックイベント
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void buttonSelectFolder_Click(
            object sender,
            EventArgs e)
        {
            // ログ出力
            Log.Write("フォルダー選択");
            // Any exception here, for example from listing an unreadable folder, is only logged;
            // no message is shown and textBoxCopyPath keeps its previous value.
            try
            {
                // フォルダーブラウザー設定
                folderBrowserDialog1.RootFolder = Environment.SpecialFolder.MyComputer;
                // 初期表示フォルダー設定
                if (string.IsNullOrEmpty(textBoxCopyPath.Text))
                {
                    // With no path chosen yet the dialog opens at the user's Personal (Documents)
                    // folder; otherwise it reopens at the current choice.
                    folderBrowserDialog1.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                else
                {
                    folderBrowserDialog1.SelectedPath = textBoxCopyPath.Text;
                }
                folderBrowserDialog1.Description = "どこでもキャビネットサーバー上のごみ箱にあるファイルをダウンロードするパスを指定します。";
                folderBrowserDialog1.ShowNewFolderButton = true;
                if (folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
                {
                    // フォルダー選択
                    string newCopyPath = folderBrowserDialog1.SelectedPath;
                    // 指定パス確認
                    if (IsDordetiaFolder(newCopyPath))
                    {
                        // 複製先のdocabルートフォルダー
                        Log.Write("どこでもキャビネットフォルダー配下指定");
                        // Checks run in order: IsDordetiaFolder, then the special folders, then
                        // emptiness; the first match rejects the choice and textBoxCopyPath is
                        // left unchanged.
                        MessageBox.Show(this, "どこでもキャビネットフォルダー配下は指定できません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else if (IsUnderSpecialFolder(newCopyPath, Environment.GetEnvironmentVariable(Environment.Is64BitOperatingSystem ? "ProgramW6432" : "ProgramFiles")) ||
                        IsUnderSpecialFolder(newCopyPath, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) ||
                        IsUnderSpecialFolder(newCopyPath, Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
                    {
                        // 特殊フォルダー
                        Log.Write("Windows特殊フォルダー配下指定");
                        // The prefixes checked are the native Program Files (read from
                        // ProgramW6432 on a 64-bit OS so a 32-bit process does not get the x86
                        // folder instead), CommonApplicationData and the Windows directory.
                        MessageBox.Show(this, "Windowsの特殊フォルダー配下は指定できません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else if (Directory.EnumerateFileSystemEntries(newCopyPath).Any())
                    {
                        // 空ではないフォルダー
                        Log.Write("空でないフォルダー指定");
                        // Any entry, file or subfolder, rejects the folder; Any() stops after the
                        // first entry, so large folders are not fully listed.
                        MessageBox.Show(this, "空ではないフォルダーは指定できません。\n" + newCopyPath, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        // 画面表示
                        textBoxCopyPath.Text = newCopyPath;
                        // ログ出力
                        Log.Write($"フォルダー選択終了[{newCopyPath}]");
                    }
                }
                else
                {
                    // 処理キャンセル
                    Log.Write("フォルダー選択キャンセル");
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
        }

        /// <summary>
        /// docabフォルダー判定
        /// </summary>
        /// <param name="path">パス</param>
        private bool IsDordetiaFolder(string path)
        {
            bool result = false;
            // With no accounts the loop is skipped and false is returned, so every path passes
            // this check.
            if (Accounts.Count > 0)
            {
                foreach (var account in Accounts)
                {
                    // Both sides get a trailing separator so the folder itself and anything under
                    // it match, but a sibling that only shares the prefix does not. With
                    // DordetiaFolder "C:\Cab", "C:\Cab\a" and "C:\Cab" match, while "C:\Cab2" does
                    // not.
                    if ((path + Path.DirectorySeparatorChar).StartsWith(account.Value.DordetiaFolder + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The first account whose folder contains the path decides; the comparison
                        // ignores case under the current culture.
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 特殊フォルダー配下判定
        /// </summary>
        /// <param name="path">パス</param>
        /// <param name="specialFolder">特殊フォルダー（Mono では空や未設定のものがあり、それは配下とみなさない）</param>
        private static bool IsUnderSpecialFolder(string path, string specialFolder)
        {
            // Unlike IsDordetiaFolder, no separator is appended, so any path sharing the text
            // prefix matches: with specialFolder "C:\Windows", both "C:\Windows\Temp" and
            // "C:\WindowsApps" return true.
            return !string.IsNullOrEmpty(specialFolder) && path.StartsWith(specialFolder, true, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// ファイル複製ボタンクリックイベント
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void buttonCopy_Click(
            object sender,
            EventArgs e)
        {
            // 複製先選択事前チェック
            if (string.IsNullOrEmpty(textBoxCopyPath.Text))
            {
                // フォルダー未選択
                MessageBox.Show(this, "フォルダーが選択されていません。\n\n空のフォルダーを選択してください。",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Focus is sent back to the folder button and the method returns before buttonCopy
                // is disabled, so nothing needs restoring.
                if (buttonSelectFolder.CanFocus)
                {
                    // 複製先指定へフォーカス設定
                    buttonSelectFolder.Focus();
                }
                return;
            }

            // ファイル複製ボタン使用不可
            buttonCopy.Enabled = false;
            // 結果クリア
            sbResult.Clear();
            // buttonCopy was disabled just above and is re-enabled after the catch, so it comes
            // back on every path through this block, including exceptions.
            try
            {
                // ログインID
                string logInUser = Utils.GetAccountID(comboBoxLoginID.Text);
                // Accounts is keyed by lowercase ID, so the ID taken from the display name is
                // lowered before lookup; a missing key throws KeyNotFoundException, which the
                // catch below only logs.
                Account account = Accounts[logInUser.ToLower()];
                // LogInFlg is the value read by GetAccounts in FormMain_Shown and is never
                // reloaded here, which is why the message asks the user to restart the tool after
                // logging in.
                if (account.LogInFlg == 0)
                {
                    // ログアウトしている
                    Log.Write("ログアウトアカウント[" + account.ID + "]");
                    MessageBox.Show(this, $"ログインしていないアカウントです。\n{Utils.GetAccountName(account)}\n\nどこでもキャビネットフォルダーを開き、ログインしてから、このツールを一旦終了後やり直してください。",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    // ダウンロード先フォルダー
                    string dstPath = textBoxCopyPath.Text;
                    // ファイル複製
                    if (Directory.EnumerateFileSystemEntries(dstPath).Any())
                    {
                        // 空ではないフォルダー
                        MessageBox.Show(this, "指定されたフォルダーは空ではありません。\n" + dstPath + "\n\n空のフォルダーを選択し直してください。",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        // ファイル複製画面
                        using (Form formProgress = new FormTrashCopy(account, textBoxCopyPath.Text))
                        {
                            // タイトルバーの[X]ボタンでの終了が可能な画面の場合、以下を指定する
                            formProgress.StartPosition = FormStartPosition.CenterParent;
                            // Reached only after the emptiness check above is repeated, since the
                            // folder may have gained entries after it was selected; ShowDialog
                            // blocks until FormTrashCopy closes, and the using block disposes it
                            // afterwards.
                            formProgress.ShowDialog(this);
                        }
                        // ログ表示
                        buttonLog.Visible = true;
                        // The result button becomes visible after every completed dialog, whatever
                        // its outcome, and keeps focus so the results can be opened directly.
                        if (buttonLog.CanFocus)
                        {
                            // ログボタンにフォーカスを設定
                            buttonLog.Focus();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the user sees no message and the result button stays
                // in its previous state.
                Log.WriteException(ex);
            }
            // ファイル複製ボタン使用可能
            buttonCopy.Enabled = true;
        }

        /// <summary>
        /// 閉じるボタンクリックイベント
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void buttonClose_Click(
            object sender,
            EventArgs e)
        {
            // Close raises FormMain_FormClosing, which writes the exit log entry.
            Close();
        }

        /// <summary>
        /// クローズ時イベント
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void FormMain_FormClosing(
            object sender,
            FormClosingEventArgs e)
        {
            // ログ出力
            Log.Write($"{Text}終了");
        }

        /// <summary>
        /// 結果の確認ボタンクリックイベント
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void buttonLog_Click(
            object sender,
            EventArgs e)
        {
            // FormResult receives a string copy of sbResult taken at click time and is disposed
            // after its modal dialog closes.
            using (Form formResult = new FormResult(sbResult.ToString()))
            {
                formResult.ShowDialog(this);
            }
        }
        /// <summary>
        /// ログファイル開く
        /// </summary>
        private void OpneLogFile()
        {
            // ログ出力
            Log.Write($"ログファイルオープン");
            // Exceptions from building the path or from Process.Start are logged only.
            try
            {
                // ログパスにあるログファイルを開く
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"IXLARIO CORPORATION\RensaRexClient\log\DordetiaTrash_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                // Only the file named with today's date in yyyyMMdd form under
                // CommonApplicationData is looked for; if it does not exist, that is just logged.
                if (File.Exists(logPath))
                {
                    // Process.Start is given the log file path itself rather than a program to
                    // run.
                    Process.Start(logPath);
                }
                else
                {
                    Log.Write($"ログファイルなし[{logPath}]");
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
        }

        /// <summary>
        /// リンクラベルリンクスルーイベント
        /// </summary>
        /// <param name="sender">イベント発生元</param>
        /// <param name="e">イベント引数</param>
        private void linkLabelHelp_LinkClicked(
            object sender,
            LinkLabelLinkClickedEventArgs e)
        {
            // ログ出力
            Log.Write("ヘルプオープン");
            try
            {
                // The help page is opened by passing its address to Process.Start; any failure is
                // logged and the form stays open.
                Process.Start("https://dococab.veltatro.com/support/v3/trashtool.html");
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
        }
    }
}
