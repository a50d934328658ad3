using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;
using Microsoft.Win32;
using RensaRex;
using Xunit;
using C = DordetiaCommon;
using P = PelnoNor;

namespace Tests
{
	/// <summary>
	/// 007 シェル拡張の仕事のうち RensaRex に渡るもの: 007 のクラスが要求を送り、同じプロセスの 002 の受け口
	/// (MainForm.ReceiveRequest) とプロセッサが処理し、応答を 007 が読む。RensaRex は起動処理 (Program.Initialize) で
	/// クラウドのスタンドインに対して起こし、最初の同期でサーバーのキャビネットが手元にできてから始める。
	/// </summary>
	public class ShellExtensionTests : IDisposable
	{
		const string SettingKey = @"software\IXLARIO CORPORATION\RensaRexClient";

		readonly string dir = TestEnv.NewTempDir();
		readonly CloudServer.Server server = new CloudServer.Server();
		readonly string cabinet;
		readonly Thread ui;
		string guid;

		public ShellExtensionTests()
		{
			TestEnv.Init();
			cabinet = Path.Combine(dir, "cabinet");
			// 起動はテストを実行する AppDomain だけで (TestEnv.InHost)
			if (!TestEnv.InHostDomain)
			{
				return;
			}
			// サーバー: キャビネット cab1 (フォルダ docs にファイル 2 つ)、cab2 (フォルダ in)、cab10 (ファイル 1 つ)。
			// 更新直後のファイルは編集中とみなされる (ロックが待たされる) ので、更新日時は 1 時間前
			DateTime modified = DateTime.UtcNow.AddHours(-1);
			server.Accounts["user1"] = "pass";
			server.Store = new CloudServer.Store(Path.Combine(dir, "store"));
			server.Store.CreateBucket("user1");
			foreach (string folder in new[] { "cab1/", "cab1/docs/", "cab2/", "cab2/in/", "cab10/" })
				server.Store.CreateFolder("user1", folder, "user1");
			server.Store.Put("user1", "cab1/docs/pn-a.txt", Encoding.UTF8.GetBytes("aaa"), "user1", modified);
			server.Store.Put("user1", "cab1/docs/pn-b.txt", Encoding.UTF8.GetBytes("bbbbb"), "user1", modified);
			server.Store.Put("user1", "cab10/pn-d.txt", Encoding.UTF8.GetBytes("dddd"), "user1", modified);
			server.Start(MelleViaTests.FreePort());

			// インストーラーが置くもの (空の DB、サーバーの URL、アカウント) で起動する
			RensaRexDbTests.CreateDb(Path.Combine(Utils.GetAppDirectory(), "account.db"), "account.sql");
			RensaRexDbTests.CreateDb(Path.Combine(Utils.GetAppDirectory(), "object.db"), "object.sql");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingKey))
			{
				key.SetValue("DordetiaServerUrl", server.Url);
				key.SetValue("UserAPIUrl", server.Url);
				key.SetValue("InstallId", Guid.NewGuid().ToString());
				key.SetValue("WaitAfterFsEvent", 300);
				key.SetValue("WaitAfterRest", 10);
				key.SetValue("InstallUserId", "user1");
				key.SetValue("InstallPassword", "pass");
				key.SetValue("InstallDordetiaFolder", cabinet);
			}
			// Program.Main と同じく、起動処理のスレッドでメッセージループを回す (メイン画面のループにするのは、Dispose の ExitThread で終わらせるため)。007 の画面もこのスレッドで開く
			var started = new ManualResetEvent(false);
			ui = new Thread(() =>
			{
				TestEnv.PostToThisThread();
				Program.Initialize();
				started.Set();
				Application.Run(Static.Instance.MainForm);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			Assert.True(started.WaitOne(30000));
			guid = Static.Instance.Accounts["user1"].GUID;
			WaitUntil(() => Static.Instance.Thread4FEWatchs.ContainsKey(guid) && File.Exists(PathOf("cab10/pn-d.txt")));
			// WM_COPYDATA の SendMessage のように、要求をメイン画面のスレッドで受け口に渡し、終わるまで待つ
			P.Utils.InProcessReceiver = message => Static.Instance.MainForm.Invoke((Action)(() => MainForm.ReceiveRequest(message)));
		}

		public void Dispose()
		{
			if (ui == null)
			{
				Directory.Delete(dir, true);
				return;
			}
			P.Utils.InProcessReceiver = null;
			Static.Instance.MainForm.Invoke((Action)(() =>
			{
				Program.Stop();
				Application.ExitThread();
			}));
			ui.Join();
			server.Stop();
			RensaRexRun.DeleteInstall(guid, dir);
		}

		static void WaitUntil(Func<bool> done, int seconds = 30)
		{
			for (int i = 0; i < seconds * 10 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		string PathOf(string relative)
		{
			return Path.Combine(cabinet, relative.Replace('/', Path.DirectorySeparatorChar));
		}

		ClntObject Clnt(string relative)
		{
			return DataHelper.GetClntObjectByPathUpper(guid, PathOf(relative));
		}

		/// <summary>手元のファイルの中身 (ダウンロードで置き換えている間は null)</summary>
		string Content(string relative)
		{
			try
			{
				return File.ReadAllText(PathOf(relative));
			}
			catch (IOException)
			{
				return null;
			}
		}

		/// <summary>007 がキャビネットフォルダの desktop.ini から読むアカウント GUID</summary>
		string ShellGuid
		{
			get { return P.Utils.GetGUID(cabinet); }
		}

		/// <summary>
		/// action を画面のスレッドで動かし、終わるまで待つ。その間に出たメッセージボックスは本文を boxes に取り、
		/// 人がするように yes なら最初のボタン (はい/OK)、でなければ最後のボタン (いいえ) を押す
		/// </summary>
		void OnUiThread(Action action, List<string> boxes = null, bool yes = true)
		{
			Form main = Static.Instance.MainForm;
			IAsyncResult result = main.BeginInvoke(action);
			for (int i = 0; i < 600 && !result.IsCompleted; i++)
			{
				Thread.Sleep(100);
				main.Invoke((Action)(() =>
				{
					foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
					{
						boxes?.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
						var buttons = box.Controls.OfType<Button>().ToList();
						(yes ? buttons.First() : buttons.Last()).PerformClick();
					}
				}));
			}
			Assert.True(result.IsCompleted, "the shell extension's window did not close");
			main.EndInvoke(result);
		}

		/// <summary>Explorer が InvokeCommand に渡す構造体 (CMINVOKECOMMANDINFO)</summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct CMINVOKECOMMANDINFO
		{
			public uint cbSize;
			public uint fMask;
			public IntPtr hwnd;
			public IntPtr verb;
			public string parameters;
			public string directory;
			public int nShow;
			public uint dwHotKey;
			public IntPtr hIcon;
		}

		/// <summary>Explorer のように、選んだ項目でコンテキストメニューを作ってコマンドを実行する (画面のスレッドで)</summary>
		void RunMenuCommand(uint command, List<string> boxes, params string[] selection)
		{
			OnUiThread(() =>
			{
				var menu = new P.LinkFileContextMenuExt();
				menu.Initialize(IntPtr.Zero, new DataObject(DataFormats.FileDrop, selection.Select(PathOf).ToArray()), IntPtr.Zero);
				Assert.True(menu.QueryContextMenu(IntPtr.Zero, 0, 1000, 1100, 0) > 0);
				var ici = new CMINVOKECOMMANDINFO { cbSize = (uint)Marshal.SizeOf(typeof(CMINVOKECOMMANDINFO)), verb = (IntPtr)command };
				IntPtr pici = Marshal.AllocHGlobal((int)ici.cbSize);
				try
				{
					Marshal.StructureToPtr(ici, pici, false);
					menu.InvokeCommand(pici);
				}
				finally
				{
					Marshal.FreeHGlobal(pici);
				}
			}, boxes);
		}

		void RunMenuCommand(P.DordetiaMenuIcon command, params string[] selection)
		{
			RunMenuCommand((uint)command, null, selection);
		}

		/// <summary>Explorer がパスごとにオーバーレイを尋ねるように 4 つの IsMemberOf を呼び、付くもの (S_OK) を返す</summary>
		static string Overlay(string path)
		{
			var overlays = new P.IShellIconOverlayIdentifier[] { new P.Dordetia1Virtual(), new P.Dordetia2Auto(), new P.Dordetia3Processing(), new P.Dordetia4Unregistered() };
			return string.Join(",", overlays.Select((overlay, i) => new { i, hr = overlay.IsMemberOf(path, 0) }).Where(m => m.hr == 0).Select(m =>((P.eName)m.i).ToString()));
		}

		/// <summary>RensaRex の文言 (Properties.Resources は internal なので名前で引く)</summary>
		static string Text(string name)
		{
			return new System.Resources.ResourceManager("RensaRex.Properties.Resources", typeof(Program).Assembly).GetString(name);
		}

		[Fact]
		public void OverlayIsChosenFromTheMainProgramsState()
		{
			if (TestEnv.InHost(this))
				return;
			// 同期で来たファイルは仮想、処理中の印 (ダウンロード・アップロードの間) と自動ダウンロードはオブジェクトDB のまま
			DataHelper.UpdateProc(guid, Clnt("cab1/docs/pn-b.txt").ID, 1);
			DataHelper.UpdateProcAndAuto(guid, Clnt("cab10/pn-d.txt").ID, 1, 0);

			Assert.Equal("VIRTUAL", Overlay(PathOf("cab1/docs/pn-a.txt")));
			Assert.Equal("PROCESSING", Overlay(PathOf("cab1/docs/pn-b.txt")));
			Assert.Equal("AUTO", Overlay(PathOf("cab10/pn-d.txt")));
			Assert.Equal("UNREGISTERED", Overlay(PathOf("cab1/docs/new.txt")));
		}

		[Fact]
		public void CopyHookAllowsOrRefusesFromTheInfoReply()
		{
			if (TestEnv.InHost(this))
				return;
			const uint FO_MOVE = 1, FO_COPY = 2, FO_DELETE = 3, FO_RENAME = 4, IDYES = 6, IDNO = 7;
			// cab2 は書けないキャビネット (同期がサーバーの ACL を記録するのと同じ呼び出しで)
			DataHelper.UpdateACL("cab2/", false, true, guid);
			string outside = Path.Combine(dir, "outside");
			string escape = Utils.GetEscapeFolderName(cabinet, guid);
			var cases = new[] {
				// キャビネットフォルダ自身・キャビネットは、コピーも移動も不可
				Tuple.Create(FO_COPY, cabinet, Path.Combine(outside, "c"), IDNO),
				Tuple.Create(FO_COPY, PathOf("cab1"), Path.Combine(outside, "c"), IDNO),
				Tuple.Create(FO_MOVE, PathOf("cab1"), Path.Combine(outside, "c"), IDNO),
				// 読み取り専用のフォルダは、コピーは可、移動・名前の変更は不可、その中へは不可
				Tuple.Create(FO_COPY, PathOf("cab2/in"), Path.Combine(outside, "c"), IDYES),
				Tuple.Create(FO_MOVE, PathOf("cab2/in"), Path.Combine(outside, "c"), IDNO),
				Tuple.Create(FO_RENAME, PathOf("cab2/in"), PathOf("cab2/in2"), IDNO),
				Tuple.Create(FO_COPY, outside, PathOf("cab2/in/c"), IDNO),
				// 書けるフォルダとの間は可
				Tuple.Create(FO_MOVE, PathOf("cab1/docs"), Path.Combine(outside, "c"), IDYES),
				Tuple.Create(FO_COPY, outside, PathOf("cab1/docs/c"), IDYES),
				// 特別な先 (キャビネットフォルダの直下・退避領域) へは不可、退避領域自身は消せない
				Tuple.Create(FO_COPY, outside, PathOf("c"), IDNO),
				Tuple.Create(FO_COPY, outside, Path.Combine(escape, "c"), IDNO),
				Tuple.Create(FO_DELETE, escape, (string)null, IDNO),
				// サーバーに無い (未登録の) フォルダの名前の変更は確認なしで可
				Tuple.Create(FO_RENAME, PathOf("cab1/docs/new"), PathOf("cab1/docs/new2"), IDYES),
			};
			foreach (var c in cases)
				Assert.True(c.Item4 == new P.CopyHookExt().CopyCallback(IntPtr.Zero, c.Item1, 0, c.Item2, 0x10, c.Item3, 0),
					string.Format("{0} {1} -> {2}", c.Item1, c.Item2, c.Item3));
		}

		[Fact]
		public void StatusCommandShowsTheVirtualObjectsUnderTheSelection()
		{
			if (TestEnv.InHost(this))
				return;
			// 自動ダウンロードのものは数えない
			DataHelper.UpdateProcAndAuto(guid, Clnt("cab1/docs/pn-b.txt").ID, 1, 0);
			var boxes = new List<string>();
			RunMenuCommand((uint)P.DordetiaMenuIcon.FileStatus, boxes, "cab1");
			RunMenuCommand((uint)P.DordetiaMenuIcon.FileStatus, boxes, "cab1", "cab10");
			Assert.Equal(new[] {
				"仮想ファイルのサイズ: 3 バイト\r\nファイル数: 1\r\nキャビネット数: 0\r\nフォルダー数: 1",
				"仮想ファイルのサイズ: 7 バイト\r\nファイル数: 2\r\nキャビネット数: 0\r\nフォルダー数: 1" }, boxes);
		}

		[Fact]
		public void LockAndUnlockCommandsLockTheFileOnTheServerAndInTheMainProgram()
		{
			if (TestEnv.InHost(this))
				return;
			Config.AutoLockMode = 1;
			Func<string> owner = () => server.Store.Find("user1", "cab1/docs/pn-a.txt").Meta.LockOwner;

			RunMenuCommand(P.DordetiaMenuIcon.Lock, "cab1/docs/pn-a.txt");
			WaitUntil(() => owner() == "user1" && Clnt("cab1/docs/pn-a.txt").LockFlg == (int)DordetiaLockStatus.Locked);
			// ファイルを開く前の確認 (サーバーのロック) と、オーバーレイ・コピーフックの情報にも出る
			Assert.Equal(C.LockStatus.SelfLocked, P.MessageHelper.CheckServerLock(ShellGuid, PathOf("cab1/docs/pn-a.txt")).LockStatus);
			Assert.True(P.MessageHelper.GetInfo(ShellGuid, PathOf("cab1/docs/pn-a.txt")).HasAttribute(C.AttributeType.Lock));

			RunMenuCommand(P.DordetiaMenuIcon.Unlock, "cab1/docs/pn-a.txt");
			WaitUntil(() => owner() == null && Clnt("cab1/docs/pn-a.txt").LockFlg == (int)DordetiaLockStatus.Unlocked);
			Assert.Equal(C.LockStatus.NoLocked, P.MessageHelper.CheckServerLock(ShellGuid, PathOf("cab1/docs/pn-a.txt")).LockStatus);

			// 他の人のロックは、その人の名前とともに返る
			server.Store.Lock("user1", "cab1/docs/pn-a.txt", "user2", true);
			P.LockData other = P.MessageHelper.CheckServerLock(ShellGuid, PathOf("cab1/docs/pn-a.txt"));
			Assert.Equal(C.LockStatus.OtherLocked, other.LockStatus);
			Assert.Equal("user2", other.LockUserName);
		}

		[Fact]
		public void AutoAndVirtualCommandsDownloadTheFolderAndTurnItBack()
		{
			if (TestEnv.InHost(this))
				return;
			RunMenuCommand(P.DordetiaMenuIcon.AutoAll, "cab1/docs");
			WaitUntil(() => Content("cab1/docs/pn-a.txt") == "aaa" && Content("cab1/docs/pn-b.txt") == "bbbbb");
			WaitUntil(() => Overlay(PathOf("cab1/docs/pn-a.txt")) == "AUTO");

			RunMenuCommand(P.DordetiaMenuIcon.Virtual, "cab1/docs");
			WaitUntil(() => Clnt("cab1/docs").AutoFlg == 0 && Clnt("cab1/docs/pn-a.txt").AutoFlg == 0);
			Assert.Equal("VIRTUAL", Overlay(PathOf("cab1/docs/pn-a.txt")));
		}

		[Fact]
		public void ClientCheckCommandUploadsWhatTheWatcherMissed()
		{
			if (TestEnv.InHost(this))
				return;
			// 同期中 (監視の通知を捨てる間) に置かれたファイルは、クライアントチェックで拾われてサーバーへ
			Static.Instance.IsSyncEnableInner = false;
			File.WriteAllText(PathOf("cab1/docs/missed.txt"), "missed");
			Thread.Sleep(2000);
			Static.Instance.IsSyncEnableInner = true;
			Assert.Null(server.Store.Find("user1", "cab1/docs/missed.txt"));

			RunMenuCommand(P.DordetiaMenuIcon.ClientCheck, "cab1/docs");
			WaitUntil(() => server.Store.Find("user1", "cab1/docs/missed.txt") != null);
		}

		[Fact]
		public void SendAndReceiveCommandsAreRecordedForTheirAccount()
		{
			if (TestEnv.InHost(this))
				return;
			// 操作ログ (OperationLogger) を読む。起動の Log.Initialize の代わりに、設定済みにしてこの記録先だけを足す
			var operations = new log4net.Appender.MemoryAppender();
			var logger = (log4net.Repository.Hierarchy.Logger)log4net.LogManager.GetLogger("OperationLogger").Logger;
			bool configured = logger.Repository.Configured;
			logger.Repository.Configured = true;
			logger.AddAppender(operations);
			try
			{
				RunMenuCommand(P.DordetiaMenuIcon.FileSend, "cab1/docs/pn-a.txt", "cab10/pn-d.txt");
				RunMenuCommand(P.DordetiaMenuIcon.FileReceive, "cab1/docs");
			}
			finally
			{
				logger.RemoveAppender(operations);
				logger.Repository.Configured = configured;
			}
			var lines = operations.GetEvents().Select(e => e.RenderedMessage).ToList();
			foreach (string path in new[] { "cab1/docs/pn-a.txt", "cab10/pn-d.txt" })
				Assert.Contains(lines, l => l.StartsWith("\"ファイル送信\",") && l.Contains("\"user1\",") && l.Contains(PathOf(path)));
			Assert.Contains(lines, l => l.StartsWith("\"送信ファイルのダウンロード\","));
		}

		[Fact]
		public void OpenAndServerCheckCommandsRunTheirDownloadDialogs()
		{
			if (TestEnv.InHost(this))
				return;
			Config.AutoLockMode = 1;
			uint open = (uint)P.DordetiaMenuIcon.FileReceive + 1;
			// 1 ファイル: ロックするかに「はい」、FormDownload が %TEMP% の印を見ながら中身を待つ
			var boxes = new List<string>();
			RunMenuCommand(open, boxes, "cab1/docs/pn-a.txt");
			Assert.Single(boxes);
			Assert.Equal("aaa", File.ReadAllText(PathOf("cab1/docs/pn-a.txt")));
			WaitUntil(() => server.Store.Find("user1", "cab1/docs/pn-a.txt").Meta.LockOwner == "user1");
			// 複数: FormDownloadN がまとめて
			RunMenuCommand(open, null, "cab1/docs/pn-b.txt", "cab10/pn-d.txt");
			Assert.Equal("bbbbb", File.ReadAllText(PathOf("cab1/docs/pn-b.txt")));
			Assert.Equal("dddd", File.ReadAllText(PathOf("cab10/pn-d.txt")));
			// サーバーの確認: FormDownloadList がフォルダの同期を頼み、終わるまで待つ
			server.Store.Put("user1", "cab2/in/pn-c.txt", Encoding.UTF8.GetBytes("c"), "user1", DateTime.UtcNow.AddHours(-1));
			RunMenuCommand(P.DordetiaMenuIcon.ServerCheck, "cab2/in");
			Assert.NotNull(Clnt("cab2/in/pn-c.txt"));
		}

		[Fact]
		public void PasteCommandCopiesTheClipboardFileAndTheServerCopiesItsObject()
		{
			if (TestEnv.InHost(this))
				return;
			// 仮想ファイル (中身は空) を貼り付けると、手元は空の複写、サーバーでは元のオブジェクトの複写 (中身あり)
			OnUiThread(() => Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { PathOf("cab1/docs/pn-a.txt") }));
			RunMenuCommand((uint)P.DordetiaMenuIcon.FileReceive + 2, null, "cab10");
			Assert.Equal(0, new FileInfo(PathOf("cab10/pn-a.txt")).Length);
			WaitUntil(() => server.Store.Find("user1", "cab10/pn-a.txt") != null);
			Assert.Equal("aaa", File.ReadAllText(server.Store.Find("user1", "cab10/pn-a.txt").File));
		}
	}
}
