using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dordetia.Common;
using Microsoft.Win32;
using RensaRex;

namespace Tests
{
	/// <summary>
	/// クラウドのスタンドインと、インストーラーが置いたアカウント 1 件で、RensaRex を起動処理 (Program.Initialize) で起こす。
	/// Dispose で止めて、作ったものを消す。
	/// </summary>
	class RensaRexRun : IDisposable
	{
		const string SettingKey = @"software\IXLARIO CORPORATION\RensaRexClient";

		public readonly CloudServer.Server Server = new CloudServer.Server();
		public readonly string Dir = TestEnv.NewTempDir();
		public readonly string Id;
		public string Cabinet { get { return Path.Combine(Dir, "cabinet"); } }
		public string Guid { get { return Static.Instance.Accounts[Id].GUID; } }

		/// <summary>サーバーにアカウントを置き (setup でほかの状態も)、インストーラーの値 (ID とパスワード) で起動する</summary>
		public RensaRexRun(string id, string password, Action<CloudServer.Server> setup = null)
		{
			TestEnv.Init();
			Log.Initialize();
			Id = id;
			RensaRexDbTests.CreateDb(Path.Combine(Utils.GetAppDirectory(), "account.db"), "account.sql");
			RensaRexDbTests.CreateDb(Path.Combine(Utils.GetAppDirectory(), "object.db"), "object.sql");
			Server.Accounts[id] = password;
			if (setup != null)
				setup(Server);
			Server.Start(MelleViaTests.FreePort());
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingKey))
			{
				key.SetValue("DordetiaServerUrl", Server.Url);
				key.SetValue("UserAPIUrl", Server.Url);
				key.SetValue("InstallId", System.Guid.NewGuid().ToString());
				key.SetValue("WaitAfterRest", "10");
				key.SetValue("InstallUserId", id);
				key.SetValue("InstallPassword", password);
				key.SetValue("InstallDordetiaFolder", Cabinet);
			}
			Program.Initialize();
			// Explorer 連携の WCF ホスト (net.pipe) はテストでは使わない (Mono では呼べない。サービスのオブジェクトは
			// SingletonInstance で使う)。Mono ではその Close が待ったままになることがあるので、ここで Abort しておく
			Program.CdmLinkHost.Abort();
		}

		public void Dispose()
		{
			string guid = Guid;
			Program.Stop();
			// 開いたままの画面を閉じる (ほかのスレッドの画面はそのスレッドで。止まったスレッドの画面は待たない)
			foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != Static.Instance.MainForm).ToList())
			{
				if (form.InvokeRequired)
					form.BeginInvoke((MethodInvoker)form.Close);
				else
					form.Close();
			}
			Server.Stop();
			PelnoNor.Utils.InProcessReceiver = null;
			DeleteInstall(guid, Dir);
			if (Directory.Exists(Server.Store.Dir))
				Directory.Delete(Server.Store.Dir, true);
		}

		/// <summary>インストールと起動が置いたもの (設定、アカウントの DB、インストールフォルダの空の DB) とテストのフォルダを消す</summary>
		public static void DeleteInstall(string guid, string dir)
		{
			SQLiteConnection.ClearAllPools();
			Registry.LocalMachine.DeleteSubKeyTree(SettingKey, false);
			foreach (string f in Directory.GetFiles(RensaRexDbTests.DataDir, guid + "_*"))
				File.Delete(f);
			File.Delete(Path.Combine(Utils.GetAppDirectory(), "account.db"));
			File.Delete(Path.Combine(Utils.GetAppDirectory(), "object.db"));
			Directory.Delete(dir, true);
		}

		/// <summary>アカウント DB の今の行</summary>
		public Account Account { get { return Dordetia.DB.DataHelper.GetAccountByGUID(Guid); } }

		/// <summary>
		/// シェル拡張 (007) の側の処理を別のスレッドで動かし、終わるまでこの (MainForm の) スレッドでメッセージを処理する。
		/// 007 の要求は、WM_COPYDATA と同じく MainForm のスレッドで受け口 (MainForm.ReceiveRequest) に渡る (Mono ではウインドウメッセージがないので Invoke で)。
		/// </summary>
		public static T Shell<T>(Func<T> shell)
		{
			PelnoNor.Utils.InProcessReceiver = message => Static.Instance.MainForm.Invoke((MethodInvoker)(() => MainForm.ReceiveRequest(message)));
			Task<T> task = Task.Run(shell);
			Until(() => task.IsCompleted, 60);
			return task.Result;
		}

		/// <summary>シェル拡張 (007) の送り方で要求を送り、応答の共有メモリの中身を返す</summary>
		public string Ask(DordetiaCommon.ProcessCode code, PelnoNor.DordetiaMessageRequestBodyBase body, int seconds = 10)
		{
			body.Header = new PelnoNor.RequestMessageHeader { Version = 100, ProcessCode = code, Guid = new System.Guid(Guid), DataNum = body.DataNum, DataLength = 1, MemoryName = System.Guid.NewGuid() };
			return Shell(() =>
			{
				using (var map = PelnoNor.Utils.CreateMemoryFile(body.Header.MemoryName.ToString(), 1000))
				{
					new PelnoNor.Utils().SendMessage2Exe(body.Write());
					return PelnoNor.Utils.ReadMemoryFile(map, body.Header.MemoryName.ToString(), seconds).Trim((char)0);
				}
			});
		}

		/// <summary>cond が true になるまで (この画面のスレッドのメッセージを処理しながら) 待つ</summary>
		public static bool Until(Func<bool> cond, int seconds = 30)
		{
			DateTime limit = DateTime.Now.AddSeconds(seconds);
			while (!cond())
			{
				if (DateTime.Now > limit)
					return false;
				Application.DoEvents();
				Thread.Sleep(50);
			}
			return true;
		}

		/// <summary>作業スレッドが開いた画面 (MainForm のフィールド) が表示されるまで待つ</summary>
		public static T Opened<T>(Func<T> field) where T : Form
		{
			T form = null;
			if (!Until(() =>(form = field()) != null && form.IsHandleCreated && form.Visible))
				throw new TimeoutException(typeof(T).Name + " が開きません");
			return form;
		}

		/// <summary>人がするように、画面のテキストボックスに入力してボタンを押す (画面のスレッドで)。押した後のメッセージ欄を返す</summary>
		public static string Click(Form form, string button, params string[] textBoxAndText)
		{
			string message = null;
			form.Invoke((MethodInvoker)delegate
			{
				for (int i = 0; i < textBoxAndText.Length; i += 2)
					Control<TextBox>(form, textBoxAndText[i]).Text = textBoxAndText[i + 1];
				Control<Button>(form, button).PerformClick();
				if (!form.IsDisposed)
					message = Control<Label>(form, "labelMessage").Text;
			});
			return message;
		}

		/// <summary>画面の部品 (デザイナーのフィールド)</summary>
		public static T Control<T>(Form form, string name)
		{
			return (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
		}

		/// <summary>RensaRex の文言 (Properties.Resources は internal なので名前で引く)</summary>
		public static string Text(string name)
		{
			return new System.Resources.ResourceManager("RensaRex.Properties.Resources", typeof(Program).Assembly).GetString(name);
		}

		/// <summary>今表示されているバルーンの本文 (Mono の NotifyIcon はバルーンを画面として開く)</summary>
		public static string[] Balloons()
		{
			return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").Select(f => f.Text).ToArray();
		}
	}
}
