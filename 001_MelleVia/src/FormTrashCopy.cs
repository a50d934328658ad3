/*
 * Downloads every file in an account's trash to a local folder behind a cancellable progress
 * dialog. When the form is shown, it fetches the trash list from the server and asks the user to
 * confirm. It then downloads the files one at a time, updates the labels and progress bar, and
 * appends result lines to the owner's sbResult. At the end it closes itself. The Shown handler and
 * FormClosing share isConnecting and cancellationTokenSource: while a request is awaited, a close
 * attempt is refused and turned into a cancellation, which surfaces in Shown as an
 * OperationCanceledException result.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelleVia
{
	public partial class FormTrashCopy : Form
	{
		Account account;
		string downloadPath;
		/// <summary>
		/// Created in Shown, then disposed and set to null before the final Close, which is why
		/// FormClosing checks it for null.
		/// </summary>
		CancellationTokenSource cancellationTokenSource;
		/// <summary>
		/// True only while a server call is being awaited; FormClosing uses it to decide whether to
		/// block closing and offer cancellation.
		/// </summary>
		bool isConnecting;

		/// <summary>
		/// Static and public, so it is readable without an instance; it is true only while the
		/// cancel confirmation box in FormClosing is open.
		/// </summary>
		public static bool isCancelChecking = false;

		/// <summary>
		/// Leaves account and downloadPath null; Shown reads account.IsOtgCollaborate, so showing
		/// the form depends on the two-argument constructor.
		/// </summary>
		public FormTrashCopy()
		{
			InitializeComponent();
		}

		public FormTrashCopy(Account _account, string _downloadPath)
		{
			InitializeComponent();

			account = _account;
			downloadPath = _downloadPath;
		}

		/// <summary>
		/// Hides the file detail rows and the progress bar until the download phase shows them, and
		/// moves the window 100 pixels down.
		/// </summary>
		private void FormTrashCopy_Load(object sender, EventArgs e)
		{
			labelGuidance.Text = "";
			labelPath.Visible = labelPathName.Visible = labelFile.Visible = labelFileName.Visible = false;
			progressBarCopy.Visible = false;

			this.Top += 100;
		}

		/// <summary>
		/// Runs the whole workflow as an async void handler. Every branch falls through to the
		/// cleanup at the end, so the token source is always released and the form closes. Owner
		/// must be a FormMain, or the cast throws.
		/// </summary>
		private async void FormTrashCopy_Shown(object sender, EventArgs e)
		{
			FormMain frmMain = (FormMain)Owner;

			// キャンセル用
			cancellationTokenSource = new CancellationTokenSource();

			DococabApi api = new DococabApi(account.IsOtgCollaborate);

			Log.Write("ごみ箱情報取得[" + account.ID + "]");
			isConnecting = true;
			labelGuidance.Text = "ごみ箱の情報をサーバーから取得しています。";

			progressBarCopy.Visible = true;
			// Uses Marquee style because no file total is known until the list arrives.
			progressBarCopy.Style = ProgressBarStyle.Marquee;
			TrashFilesResult result = await api.GetTrashFilesAsync(account, cancellationTokenSource.Token);
			progressBarCopy.Visible = false;

			isConnecting = false;

			// エラー応答
			if (result.IsExceptionError)
			{
				// A cancellation made in FormClosing ends here; it is only logged, with no error
				// box.
				if (result.Exception is OperationCanceledException)
				{
					// キャンセルされていた
					Log.Write("ごみ箱情報取得中断");
				}
				else
				{
					MessageBox.Show(this, string.Format("ごみ箱情報取得時にシステムエラーが発生しました。\n\n{0}", Utils.GetExceptionMessage(result.Exception)), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					Log.WriteException(result.Exception);
				}
			}
			else
			{
				// 成功応答
				if (result.HttpStatusCode == HttpStatusCode.OK)
				{
					// A TotalCount of zero skips the download and reports an empty trash instead.
					if (result.TotalCount > 0)
					{
						string message = string.Format("ごみ箱内のファイル総数 = {0}\nごみ箱内のファイル総サイズ = {1} KB\n\nファイルをダウンロードしますか？", result.TotalCount.ToString("N0"), Utils.ConvertKB(result.TotalSize).ToString("N0"));
						if (MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
						{
							Log.Write("ごみ箱ファイルダウンロード開始[" + account.ID + "]");
							isConnecting = true;

							labelPath.Visible = labelPathName.Visible = labelFile.Visible = labelFileName.Visible = true;
							progressBarCopy.Visible = true;
							progressBarCopy.Style = ProgressBarStyle.Blocks;

							int successCount = 0;
							for (int i = 0; i < result.TrashFiles.Count; i++)
							{
								// The remaining count leaves out the current file: with 5 files
								// and i = 0 it shows 4 left.
								labelGuidance.Text = string.Format("{0}個のファイルをダウンロードしています。（残り{1}個）", result.TrashFiles.Count.ToString("N0"), (result.TrashFiles.Count - i - 1).ToString("N0"));
								// Turns keyName slashes into backslashes under downloadPath and
								// keeps the directory part. For example, downloadPath C:\dl with
								// keyName a/b/c.txt gives C:\dl\a\b. This label text is reused
								// below as the logged and recorded path.
								labelPathName.Text = System.IO.Path.GetDirectoryName(System.IO.Path.Combine(downloadPath, result.TrashFiles[i].keyName.Replace("/", "\\")));
								labelFileName.Text = result.TrashFiles[i].name;
								progressBarCopy.Value = 0;

								// Created on the UI thread, so Progress<int> posts each report
								// back to it. The bar keeps its default 0 to 100 range, because
								// the designer sets no Maximum.
								Progress<int> progress = new Progress<int>(persent =>
								{
									progressBarCopy.Value = persent;
								});

								Log.Write(System.IO.Path.Combine(labelPathName.Text, labelFileName.Text));
								DococabApiResult downloadResult = await api.DownloadTrashFileAsync(account, result.TrashFiles[i], downloadPath, progress, cancellationTokenSource.Token);

								// Every break below stops all remaining files, so successCount
								// ends up below the total and the failure summary is shown.
								if (downloadResult.IsExceptionError)
								{
									if (downloadResult.Exception is OperationCanceledException)
									{
										// キャンセルされていた
										Log.Write("ごみ箱ファイルダウンロード中断");
										break;
									}
									else
									{
										Log.WriteException(downloadResult.Exception);

										MessageBox.Show(this, string.Format("ごみ箱ファイルダウンロード時にシステムエラーが発生しました。\n\n{0}", Utils.GetExceptionMessage(downloadResult.Exception)), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
										break;
									}
								}
								else
								{
									// 成功応答
									if (downloadResult.HttpStatusCode == HttpStatusCode.OK)
									{
										// Only an HTTP OK response counts as a success and is
										// recorded in the owner's result text.
										frmMain.sbResult.AppendLine(System.IO.Path.Combine(labelPathName.Text, labelFileName.Text));
										successCount++;

										// 他のユーザーが同じタイミングでファイルをダウンロードしても IXLARIO GATE で止まらないように少し待つ
										await Task.Delay(Config.WaitAfterRest);
									}
									else
									{
										// An authentication timeout reason stops the loop with a
										// login warning; any other non-OK status stops it with a
										// communication error.
										if (downloadResult.ApiErrorReason.Equals("OtsGateAuthenticationTimeout"))
										{
											// IXLARIO GATEのログイン切れ
											Log.Write("ごみ箱ファイルダウンロード時OTSUKA GATE認証タイムアウト");
											MessageBox.Show(this, string.Format("ログインしていないアカウントです。\n{0}\n\nどこでもキャビネットフォルダーを開き、ログインしてから、このツールを一旦終了後やり直してください。", Utils.GetAccountName(account)), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
											break;
										}
										else
										{
											Log.Write(string.Format("ごみ箱ファイルダウンロード時通信エラー({0}:{1})", downloadResult.HttpReasonPhrase, downloadResult.ApiErrorReason));
											MessageBox.Show(this, string.Format("ごみ箱ファイルダウンロード時に通信エラーが発生しました。({0}:{1})", downloadResult.HttpReasonPhrase, downloadResult.ApiErrorReason), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
											break;
										}
									}
								}
							}

							// Cleared before the summary boxes, so closing is no longer
							// intercepted from this point.
							isConnecting = false;
							// Skipped files count as failures. For example, with 10 files and a
							// break after 7 successes, the summary reports 3 failed.
							if (successCount == result.TrashFiles.Count)
							{
								Log.Write(string.Format("ごみ箱ファイルダウンロード終了({0}/{1})", successCount, result.TrashFiles.Count));
								MessageBox.Show(this, string.Format("ダウンロードを完了しました。\n{0}個のファイルすべてをダウンロードしました。", result.TrashFiles.Count.ToString("N0")), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
								frmMain.sbResult.AppendLine(string.Format("{0}個のファイルすべてをダウンロードしました。", result.TrashFiles.Count.ToString("N0")));
							}
							else
							{
								Log.Write(string.Format("ごみ箱ファイルダウンロード終了({0}/{1})", successCount, result.TrashFiles.Count));
								MessageBox.Show(this, string.Format("ダウンロードを終了しました。\n{0}個のファイルはダウンロードに失敗しました。", (result.TrashFiles.Count - successCount).ToString("N0")), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								frmMain.sbResult.AppendLine(string.Format("{0}個のファイルをダウンロードしました。", successCount.ToString("N0")));
								frmMain.sbResult.AppendLine(string.Format("{0}個のファイルはダウンロードに失敗しました。", (result.TrashFiles.Count - successCount).ToString("N0")));
							}

							labelGuidance.Text = "";
							labelPath.Visible = labelPathName.Visible = labelFile.Visible = labelFileName.Visible = false;
							progressBarCopy.Value = 0;
							progressBarCopy.Visible = false;
						}
						else
						{
							// Reached when the user answers No to the download confirmation.
							frmMain.sbResult.AppendLine("ファイルのダウンロードを中止しました。");
						}
					}
					else
					{
						MessageBox.Show(this, "ごみ箱にファイルはありません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
						Log.Write("ごみ箱ファイルなし");
						frmMain.sbResult.AppendLine("ごみ箱にファイルはありませんでした。");
					}
				}
				else
				{
					// 失敗応答
					if (result.ApiErrorReason.Equals("OtsGateAuthenticationTimeout"))
					{
						// IXLARIO GATEのログイン切れ
						Log.Write("ごみ箱取得時OTSUKA GATE認証タイムアウト");
						MessageBox.Show(this, string.Format("ログインしていないアカウントです。\n{0}\n\nどこでもキャビネットフォルダーを開き、ログインしてから、このツールを一旦終了後やり直してください。", Utils.GetAccountName(account)), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
					else
					{
						MessageBox.Show(this, string.Format("ごみ箱取得時に通信エラーが発生しました。({0}:{1})", result.HttpReasonPhrase, result.ApiErrorReason), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
						Log.Write(string.Format("ごみ箱取得時通信エラー({0}:{1})", result.HttpReasonPhrase, result.ApiErrorReason));
					}
				}
			}

			labelGuidance.Text = "";

			// CancellationTokenSource を破棄
			if (cancellationTokenSource != null)
			{
				cancellationTokenSource.Dispose();
				cancellationTokenSource = null;
			}
			// isConnecting is false here, so FormClosing lets this close go through.
			Close();
		}

		/// <summary>
		/// Disabled so repeated clicks cannot stack confirmation boxes; FormClosing re-enables it
		/// if the user declines to cancel. The same path runs on Escape, because this is the form's
		/// CancelButton.
		/// </summary>
		private void buttonCancel_Click(object sender, EventArgs e)
		{
			buttonCancel.Enabled = false;

			// 取得準備中でも、閉じるメソッドを呼ぶだけでいい。
			// キャンセルチェックは FormClosing メソッドで実施している
			Close();
		}

		private void FormTrashCopy_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Any close attempt during a server call is vetoed. On Yes the token is cancelled, and
			// the form then closes through the Close call at the end of Shown once the awaited
			// call returns.
			if (isConnecting)
			{
				// キャンセルするかチェック
				isCancelChecking = true;
				// The default button is No, so pressing Enter keeps the download running.
				DialogResult result = MessageBox.Show(this, "ダウンロードを中止しますか？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
				isCancelChecking = false;

				if (result == DialogResult.Yes)
				{
					if (cancellationTokenSource != null)
					{
						cancellationTokenSource.Cancel();
					}
				}
				else
				{
					buttonCancel.Enabled = true;
				}

				e.Cancel = true;
				return;
			}
		}

		/// <summary>
		/// Opens today's log file, if it exists, with Process.Start; any exception is logged
		/// instead of thrown.
		/// </summary>
		private void OpenLogFile()
		{
			Log.Write("ログファイルオープン");

			try
			{
				// The file name ends with the current date in yyyyMMdd form, under the
				// CommonApplicationData folder.
				string filePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"IXLARIO CORPORATION\RensaRexClient\log\DordetiaTrash_" + System.DateTime.Now.ToString("yyyyMMdd") + ".log");
				if (System.IO.File.Exists(filePath))
				{
					Process.Start(filePath);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex);
			}
		}
	}
}
