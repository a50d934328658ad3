using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dordetia.Common;
using RensaRex;
using Xunit;
using C = DordetiaCommon;
using P = PelnoNor;

namespace Tests
{
	/// <summary>
	/// 002 RensaRex のアカウントの仕事: 再ログイン、パスワード不一致・期限切れ、クライアント証明書、お知らせ。
	/// 起動処理で起こした RensaRex とクラウドのスタンドインで、画面は人が押すところ (ボタン) から動かす。
	/// </summary>
	public class RensaRexAccountTests
	{
		/// <summary>サーバーに cab1/a.txt を置く (起動の同期が断られている間は手元に来ない)</summary>
		static void PutFile(CloudServer.Server server)
		{
			server.Store = new CloudServer.Store(TestEnv.NewTempDir());
			server.Store.CreateBucket("user1");
			server.Store.CreateFolder("user1", "cab1/", "user1");
			server.Store.Put("user1", "cab1/a.txt", new byte[] { 1 }, "user1");
		}

		[Fact]
		public void AFailedSignatureOpensTheResetDialogAndTheNewPasswordIsStoredAsTheSigningKey()
		{
			if (TestEnv.InHost(this))
				return;
			// ウェブでパスワードが変わった: 保存している署名鍵 (pass から) をサーバーが断る
			using (var run = new RensaRexRun("user1", "pass", s => { s.Accounts["user1"] = "pass2"; PutFile(s); }))
			{
				FormResetAccount form = RensaRexRun.Opened(() => Static.Instance.MainForm.ResetForm);

				Assert.Equal(RensaRexRun.Text("errMessNewPasswordDNotEntered"), RensaRexRun.Click(form, "buttonOK", "textBoxPassword", ""));
				Assert.Equal(RensaRexRun.Text("errMessSignatureDoesNotMatch"), RensaRexRun.Click(form, "buttonOK", "textBoxPassword", "wrong"));
				RensaRexRun.Click(form, "buttonOK", "textBoxPassword", "pass2");

				Assert.True(RensaRexRun.Until(() => Static.Instance.MainForm.ResetForm == null));
				Assert.Equal(Authorization.CreateSecretAccessKey("user1", "pass2"), run.Account.Password);
				// 仕事が続く: 同期がやり直されて通り、画面はもう開かない
				Assert.True(RensaRexRun.Until(() => File.Exists(Path.Combine(run.Cabinet, "cab1", "a.txt"))));
				Assert.Null(Static.Instance.MainForm.ResetForm);
			}
		}

		[Fact]
		public void LogOutAndLogInAgainThroughTheLoginForm()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = new RensaRexRun("user1", "pass"))
			{
				Assert.Equal(C.LogInStatus.LogIn, LogInStatus(run));
				run.Ask(C.ProcessCode.QueryLogOut, new P.QueryLogOutRequestMessage(), 0);
				Assert.Equal((int)C.LogInStatus.LogOut, run.Account.LogInFlg);
				Assert.Equal(C.LogInStatus.LogOut, LogInStatus(run));

				var form = new FormLogin(run.Account);
				MethodInfo login = typeof(FormLogin).GetMethod("buttonLogin_Click", BindingFlags.Instance | BindingFlags.NonPublic);
				TextBox password = RensaRexRun.Control<TextBox>(form, "textBoxPassword");
				Label message = RensaRexRun.Control<Label>(form, "labelMessage");
				login.Invoke(form, new object[] { null, EventArgs.Empty });
				Assert.Equal(RensaRexRun.Text("errMessLoginIDOrPasswordIncorrect"), message.Text);
				password.Text = "wrong";
				login.Invoke(form, new object[] { null, EventArgs.Empty });
				Assert.Equal(RensaRexRun.Text("errMessSignatureDoesNotMatch"), message.Text);
				Assert.Equal(C.LogInStatus.LogOut, LogInStatus(run));
				password.Text = "pass";
				login.Invoke(form, new object[] { null, EventArgs.Empty });
				Assert.Equal(DialogResult.OK, form.DialogResult);
				Assert.Equal(C.LogInStatus.LogIn, LogInStatus(run));
				Assert.Equal((int)C.LogInStatus.LogIn, Static.Instance.Accounts["user1"].LogInFlg);
			}
		}

		[Fact]
		public void LogOutStopsThePeriodicSyncOfTheAccount()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = new RensaRexRun("user1", "pass", PutFile))
			{
				Assert.True(RensaRexRun.Until(() => File.Exists(Path.Combine(run.Cabinet, "cab1", "a.txt"))));
				run.Ask(C.ProcessCode.QueryLogOut, new P.QueryLogOutRequestMessage(), 0);
				// ログアウトの後は、同期間隔ごとの同期がサーバーに増えたファイルを持って来ない
				run.Server.Store.Put("user1", "cab1/b.txt", new byte[] { 1 }, "user1");
				Program.ServerSync();
				Assert.False(RensaRexRun.Until(() => File.Exists(Path.Combine(run.Cabinet, "cab1", "b.txt")), 5));
			}
		}

		/// <summary>シェル拡張のログイン状態の問い合わせ (CheckLogInStatus) の答え</summary>
		static C.LogInStatus LogInStatus(RensaRexRun run)
		{
			return (C.LogInStatus)int.Parse(run.Ask(C.ProcessCode.CheckLogInStatus, new P.CheckLogInStatusRequestMessage()));
		}

		[Fact]
		public void AnExpiredPasswordIsChangedThroughTheDialog()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = new RensaRexRun("user1", "pass", s => s.ExpiredPasswords.Add("user1")))
			{
				FormChangePassword form = RensaRexRun.Opened(() => Static.Instance.MainForm.ChangePasswordForm);

				Assert.Equal(RensaRexRun.Text("errMessNewPaswordMismatch"), RensaRexRun.Click(form, "buttonOK",
					"textBoxOldPassword", "pass", "textBoxNewPassword", "new1", "textBoxConfirmPassword", "new2"));
				Assert.Equal(RensaRexRun.Text("errMessChangePasswordFailedDoesNotMatch"), RensaRexRun.Click(form, "buttonOK",
					"textBoxOldPassword", "bad", "textBoxConfirmPassword", "new1"));
				// サーバーの規則で断られた理由はその文言で
				Assert.Equal(RensaRexRun.Text("errMessChangePasswordFailedPasswordPolicyViolationSameLast"), RensaRexRun.Click(form, "buttonOK",
					"textBoxOldPassword", "pass", "textBoxNewPassword", "pass", "textBoxConfirmPassword", "pass"));
				RensaRexRun.Click(form, "buttonOK", "textBoxNewPassword", "new1", "textBoxConfirmPassword", "new1");

				Assert.True(RensaRexRun.Until(() => Static.Instance.MainForm.ChangePasswordForm == null));
				Assert.Equal("new1", run.Server.Accounts["user1"]);
				Assert.Empty(run.Server.ExpiredPasswords);
				Assert.Equal(Authorization.CreateSecretAccessKey("user1", "new1"), run.Account.Password);
				Assert.True(RensaRexRun.Until(() => RensaRexRun.Balloons().Contains(RensaRexRun.Text("okMessChangePasswordSuccess"))));
			}
		}

		[Fact]
		public void ACertificateIsDownloadedAndStoredWhenTheServiceAsksForOne()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = new RensaRexRun("user1", "pass", s => { s.CertificateSerials["user1"] = "SERIAL-1"; PutFile(s); }))
			{
				FormDLCertificate form = RensaRexRun.Opened(() => Static.Instance.MainForm.DLCertificateForm);

				Assert.Equal(RensaRexRun.Text("errMessCertificateKeyNotEntered"), RensaRexRun.Click(form, "buttonOK", "textBoxKey", "", "textBoxCertPassword", "x"));
				Assert.Equal(string.Format(RensaRexRun.Text("errMessDLCertificateFailedWithCode"), "InvalidSerialKey"),
					RensaRexRun.Click(form, "buttonOK", "textBoxKey", "SERIAL-2"));
				Assert.Equal(RensaRexRun.Text("errMessCertificationFailed"), RensaRexRun.Click(form, "buttonOK", "textBoxKey", "SERIAL-1", "textBoxCertPassword", "bad"));
				RensaRexRun.Click(form, "buttonOK", "textBoxCertPassword", "SERIAL-1");

				Assert.True(RensaRexRun.Until(() => Static.Instance.MainForm.DLCertificateForm == null));
				Account account = run.Account;
				Assert.Equal("SERIAL-1", Utils.DecryptRijndael(account.CertificationSecretKey));
				// 要求のときと同じ読み方で証明書が開ける
				var certificate = new X509Certificate2(Convert.FromBase64String(Utils.DecryptRijndael(account.CertificationFile)),
					Utils.DecryptRijndael(account.CertificationPassword), X509KeyStorageFlags.MachineKeySet);
				Assert.Contains("user1", certificate.Subject);
				Assert.Equal(1, account.IsSecure);
				// 同期がやり直され、要求は証明書付きの入口 (断られたときに知らされた URI) を通って通る
				Assert.True(RensaRexRun.Until(() => File.Exists(Path.Combine(run.Cabinet, "cab1", "a.txt"))));
			}
		}

		[Fact]
		public void EachNoticeIsShownOnceAsABalloon()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = new RensaRexRun("user1", "pass"))
			{
				run.Server.Notices.Add(new CloudServer.Notice { Text = "メンテナンスのお知らせ" });
				run.Server.Notices.Add(new CloudServer.Notice { Type = "Update", Text = "新しい版があります", File = "http://127.0.0.1/setup.exe", Version = 200 });
				Task.Run(() => NoticeService.CheckNoticeAsync()).Wait();
				Assert.True(RensaRexRun.Until(() => RensaRexRun.Balloons().Contains("メンテナンスのお知らせ\n新しい版があります")));
				CloseBalloons();

				run.Server.Notices.Add(new CloudServer.Notice { Text = "次のお知らせ" });
				Task.Run(() => NoticeService.CheckNoticeAsync()).Wait();
				Assert.True(RensaRexRun.Until(() => RensaRexRun.Balloons().Contains("次のお知らせ")));
				Assert.Equal(new[] { "次のお知らせ" }, RensaRexRun.Balloons());

				// 取得の間隔 (NextNoticeHour 時間) がたつまでは取りに行かない
				CloseBalloons();
				Config.NextNoticeHour = 1;
				run.Server.Notices.Add(new CloudServer.Notice { Text = "まだ出ない" });
				Task.Run(() => NoticeService.CheckNoticeAsync()).Wait();
				RensaRexRun.Until(() => false, 1);
				Assert.Empty(RensaRexRun.Balloons());
			}
		}

		static void CloseBalloons()
		{
			foreach (Form balloon in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").ToList())
				balloon.Close();
		}
	}
}
