using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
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
	/// 007 シェル拡張の仕事のうち RensaRex に渡るもの: 007 のクラスから要求を送り、同じプロセスの 002 の受け口
	/// (MainForm.ReceiveRequest) とプロセッサが処理し、応答を 007 が読む。RensaRex は起動処理 (Program.Initialize) で、
	/// クラウドのスタンドインに対して立ち上げる。
	/// </summary>
	public class ShellExtensionTests : IDisposable
	{
		const string SettingKey = @"software\IXLARIO CORPORATION\RensaRexClient";
		const string Key = "ctLopN4NP8juAh5ri3tD9Lge6432oDlCuKo95j/i";

		readonly string dir = TestEnv.NewTempDir ();
		readonly CloudServer.Server server = new CloudServer.Server ();
		readonly string cabinet;
		readonly Account account;
		readonly Thread ui;
		object previousInvokeControl;

		static readonly System.Reflection.FieldInfo InvokeControl = typeof (System.Windows.Forms.WindowsFormsSynchronizationContext)
			.GetField ("invoke_control", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

		public ShellExtensionTests ()
		{
			TestEnv.Init ();
			cabinet = Path.Combine (dir, "cabinet");
			// サーバー側: キャビネット cab1 の中にフォルダ docs とファイル
			server.Accounts ["user1"] = Key;
			server.Store = new CloudServer.Store (Path.Combine (dir, "store"));
			server.Store.CreateBucket ("user1");
			server.Store.CreateFolder ("user1", "cab1/", "user1");
			server.Store.CreateFolder ("user1", "cab1/docs/", "user1");
			// 更新直後のファイルは編集中とみなされる (ロックは待たされる) ため、更新日時は 1 時間前
			DateTime modified = DateTime.UtcNow.AddHours (-1);
			server.Store.Put ("user1", "cab1/docs/a.txt", Encoding.UTF8.GetBytes ("aaa"), "user1", modified);
			server.Store.Put ("user1", "cab1/docs/b.txt", Encoding.UTF8.GetBytes ("bbbbb"), "user1", modified);
			server.Store.CreateFolder ("user1", "cab10/", "user1");
			server.Store.Put ("user1", "cab10/d.txt", Encoding.UTF8.GetBytes ("dddd"), "user1", modified);
			server.Start (MelleViaTests.FreePort ());

			// インストーラーが置くもの (RensaRexStartTests と同じ) で起動し、最初のフル同期の終わりを待つ
			RensaRexDbTests.CreateDb (Path.Combine (Utils.GetAppDirectory (), "account.db"), "account.sql");
			RensaRexDbTests.CreateDb (Path.Combine (Utils.GetAppDirectory (), "object.db"), "object.sql");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey (SettingKey)) {
				key.SetValue ("DordetiaServerUrl", server.Url);
				key.SetValue ("UserAPIUrl", server.Url);
				key.SetValue ("InstallId", Guid.NewGuid ().ToString ());
				key.SetValue ("InstallUserId", "user1");
				key.SetValue ("InstallPassword", "pass");
				key.SetValue ("InstallDordetiaFolder", cabinet);
			}
			File.WriteAllText (SyncMark, "");
			// Program.Main と同じく、起動処理のスレッドでメイン画面のメッセージループを回す
			var started = new ManualResetEvent (false);
			ui = new Thread (() => {
				// Mono の WindowsFormsSynchronizationContext は、プロセスで最初に WinForms を使ったスレッドのコントロール1つへ
				// すべてを Post する (Windows はスレッドごと)。テストごとのこのスレッドへ向け直す
				var target = new System.Windows.Forms.Control ();
				target.CreateControl ();
				previousInvokeControl = InvokeControl?.GetValue (null);
				InvokeControl?.SetValue (null, target);
				Program.Initialize ();
				started.Set ();
				System.Windows.Forms.Application.Run (Static.Instance.MainForm);
			});
			ui.SetApartmentState (ApartmentState.STA);
			ui.Start ();
			Assert.True (started.WaitOne (30000));
			account = Static.Instance.Accounts ["user1"];
			WaitUntil (() => !File.Exists (SyncMark));
			// WM_COPYDATA の SendMessage のように、要求をメイン画面のスレッドで受け口に渡し、終わるまで待つ
			P.Utils.InProcessReceiver = message => Static.Instance.MainForm.Invoke ((Action)(() => MainForm.ReceiveRequest (message)));
		}

		public void Dispose ()
		{
			P.Utils.InProcessReceiver = null;
			Static.Instance.MainForm.Invoke ((Action)(() => {
				Program.Stop ();
				System.Windows.Forms.Application.ExitThread ();
			}));
			ui.Join ();
			InvokeControl?.SetValue (null, previousInvokeControl);
			server.Stop ();
			SQLiteConnection.ClearAllPools ();
			Registry.LocalMachine.DeleteSubKeyTree (SettingKey, false);
			foreach (string f in Directory.GetFiles (RensaRexDbTests.DataDir, account.GUID + "_*"))
				File.Delete (f);
			File.Delete (Path.Combine (Utils.GetAppDirectory (), "account.db"));
			File.Delete (Path.Combine (Utils.GetAppDirectory (), "object.db"));
			Directory.Delete (dir, true);
		}

		/// <summary>同期の終わりを 007 に知らせる印 (同期が終わると 002 が消す)</summary>
		static string SyncMark {
			get { return Path.Combine (Path.GetTempPath (), "DordetiaSync.__dordetia__"); }
		}

		static void WaitUntil (Func<bool> done, int seconds = 30)
		{
			for (int i = 0; i < seconds * 10 && !done (); i++)
				Thread.Sleep (100);
			Assert.True (done ());
		}

		string PathOf (string relative)
		{
			return Path.Combine (cabinet, relative.Replace ('/', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// 同期が記録するのと同じ形で、サーバーのオブジェクト1件を管理DBに入れる (type: 0 ファイル、1 フォルダ、2 キャビネット)。
		/// downloaded はファイルの中身があるか (false なら仮想ファイル)
		/// </summary>
		int Record (string key, int type, bool canWrite = true, long auto = 0, bool downloaded = false)
		{
			string path = PathOf (key.TrimEnd ('/'));
			CloudServer.StoreObject obj = server.Store.Find ("user1", key);
			DateTime now = DateTime.Now;
			int id = (int)DataHelper.InsertObjectData (path, key, type == 0 ? ObjectType.FILE : ObjectType.FOLDER, now, now, now, obj?.ETag, 0, auto, "0", 0, account.GUID);
			DataHelper.UpdateSvrFromWebPart (id, key, type, now, obj?.ETag, obj?.Size, 1, canWrite ? 1 : 0, now, now, account.GUID, downloaded ? 1 : 0);
			return id;
		}

		/// <summary>Explorer がパスごとにオーバーレイを尋ねるように、4 つのオーバーレイの IsMemberOf を呼び、付くもの (S_OK) を返す</summary>
		static string Overlay (string path)
		{
			var overlays = new P.IShellIconOverlayIdentifier[] { new P.Dordetia1Virtual (), new P.Dordetia2Auto (), new P.Dordetia3Processing (), new P.Dordetia4Unregistered () };
			return string.Join (",", overlays.Select ((overlay, i) => new { i, hr = overlay.IsMemberOf (path, 0) }).Where (m => m.hr == 0).Select (m => ((P.eName)m.i).ToString ()));
		}

		[Fact]
		public void OverlayIsChosenFromTheMainProgramsState ()
		{
			Record ("cab1/", 2);
			Record ("cab1/docs/", 1);
			Record ("cab1/docs/a.txt", 0);
			Record ("cab1/docs/b.txt", 0, auto: 1, downloaded: true);
			DataHelper.UpdateProc (account.GUID, Record ("cab1/docs/c.txt", 0), 1);

			Assert.Equal ("VIRTUAL", Overlay (PathOf ("cab1/docs/a.txt")));
			Assert.Equal ("AUTO", Overlay (PathOf ("cab1/docs/b.txt")));
			Assert.Equal ("PROCESSING", Overlay (PathOf ("cab1/docs/c.txt")));
			Assert.Equal ("UNREGISTERED", Overlay (PathOf ("cab1/docs/new.txt")));
		}

		[Fact]
		public void CopyHookAllowsOrRefusesFromTheInfoReply ()
		{
			const uint FO_MOVE = 1, FO_COPY = 2, FO_DELETE = 3, FO_RENAME = 4, IDYES = 6, IDNO = 7;
			Record ("cab1/", 2);
			Record ("cab1/docs/", 1);
			Record ("cab1/ro/", 1, canWrite: false);
			string outside = Path.Combine (dir, "outside");
			string escape = Utils.GetEscapeFolderName (cabinet, account.GUID);
			var cases = new[] {
				// キャビネットフォルダ自身・キャビネットは、コピーも移動も不可
				Tuple.Create (FO_COPY, cabinet, Path.Combine (outside, "c"), IDNO),
				Tuple.Create (FO_COPY, PathOf ("cab1"), Path.Combine (outside, "c"), IDNO),
				Tuple.Create (FO_MOVE, PathOf ("cab1"), Path.Combine (outside, "c"), IDNO),
				// 読み取り専用のフォルダは、コピーは可、移動・名前の変更は不可、その中へは不可
				Tuple.Create (FO_COPY, PathOf ("cab1/ro"), Path.Combine (outside, "c"), IDYES),
				Tuple.Create (FO_MOVE, PathOf ("cab1/ro"), Path.Combine (outside, "c"), IDNO),
				Tuple.Create (FO_RENAME, PathOf ("cab1/ro"), PathOf ("cab1/ro2"), IDNO),
				Tuple.Create (FO_COPY, outside, PathOf ("cab1/ro/c"), IDNO),
				// 書けるフォルダとの間は可
				Tuple.Create (FO_MOVE, PathOf ("cab1/docs"), Path.Combine (outside, "c"), IDYES),
				Tuple.Create (FO_COPY, outside, PathOf ("cab1/docs/c"), IDYES),
				// 特別な先 (キャビネットフォルダの直下・退避領域) へは不可、退避領域自身は消せない
				Tuple.Create (FO_COPY, outside, PathOf ("c"), IDNO),
				Tuple.Create (FO_COPY, outside, Path.Combine (escape, "c"), IDNO),
				Tuple.Create (FO_DELETE, escape, (string)null, IDNO),
				// サーバーに無い (未登録の) フォルダの名前の変更は確認なしで可
				Tuple.Create (FO_RENAME, PathOf ("cab1/docs/new"), PathOf ("cab1/docs/new2"), IDYES),
			};
			foreach (var c in cases)
				Assert.True (c.Item4 == new P.CopyHookExt ().CopyCallback (IntPtr.Zero, c.Item1, 0, c.Item2, 0x10, c.Item3, 0),
					string.Format ("{0} {1} -> {2}", c.Item1, c.Item2, c.Item3));
		}

		[Fact]
		public void StatusCommandCountsTheVirtualObjectsUnderTheSelection ()
		{
			Record ("cab1/", 2);
			Record ("cab1/docs/", 1);
			Record ("cab1/docs/a.txt", 0);
			Record ("cab1/docs/b.txt", 0);
			Record ("cab1/docs/sub/", 1);
			Record ("cab1/auto/", 1, auto: 1);
			Record ("cab1/auto/c.txt", 0, auto: 1, downloaded: true);
			Record ("cab10/", 2);
			Record ("cab10/d.txt", 0);

			P.FolderStatusData status = P.MessageHelper.GetFolderStatus (P.Utils.GetGUID (cabinet), new List<string> { PathOf ("cab1") });
			Assert.Equal (new long[] { 3 + 5, 2, 0, 2 }, new[] { status.VirtualFileSize, status.VirtualFileCount, status.VirtualCabinetCount, status.VirtualFolderCount });
			status = P.MessageHelper.GetFolderStatus (P.Utils.GetGUID (cabinet), new List<string> { cabinet });
			Assert.Equal (new long[] { 3 + 5 + 4, 3, 2, 2 }, new[] { status.VirtualFileSize, status.VirtualFileCount, status.VirtualCabinetCount, status.VirtualFolderCount });
		}

		/// <summary>Explorer が InvokeCommand に渡す構造体 (CMINVOKECOMMANDINFO)</summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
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

		/// <summary>Explorer のように、選択した項目でコンテキストメニューを初期化し、コマンドを実行する</summary>
		static void RunMenuCommand (P.DordetiaMenuIcon command, params string[] selection)
		{
			var menu = new P.LinkFileContextMenuExt ();
			menu.Initialize (IntPtr.Zero, new System.Windows.Forms.DataObject (System.Windows.Forms.DataFormats.FileDrop, selection), IntPtr.Zero);
			Assert.True (menu.QueryContextMenu (IntPtr.Zero, 0, 1000, 1100, 0) > 0);
			var ici = new CMINVOKECOMMANDINFO { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf (typeof (CMINVOKECOMMANDINFO)), verb = (IntPtr)(int)command };
			IntPtr pici = System.Runtime.InteropServices.Marshal.AllocHGlobal ((int)ici.cbSize);
			try {
				System.Runtime.InteropServices.Marshal.StructureToPtr (ici, pici, false);
				menu.InvokeCommand (pici);
			} finally {
				System.Runtime.InteropServices.Marshal.FreeHGlobal (pici);
			}
		}

		[Fact]
		public void LockAndUnlockCommandsLockTheFileOnTheServerAndInTheMainProgram ()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey (SettingKey))
				key.SetValue ("AutoLockMode", 1);
			Record ("cab1/", 2);
			Record ("cab1/docs/", 1);
			int id = Record ("cab1/docs/a.txt", 0);
			string file = PathOf ("cab1/docs/a.txt");
			string guid = P.Utils.GetGUID (cabinet);
			Func<string> owner = () => server.Store.Find ("user1", "cab1/docs/a.txt").Meta.LockOwner;

			RunMenuCommand (P.DordetiaMenuIcon.Lock, file);
			WaitUntil (() => owner () == "user1" && DataHelper.GetClntObjectByID (account.GUID, id).LockFlg == (int)DordetiaLockStatus.Locked);
			Assert.Equal (C.LockStatus.SelfLocked, P.MessageHelper.CheckServerLock (guid, file).LockStatus);
			Assert.True (P.MessageHelper.GetInfo (guid, file).HasAttribute (C.AttributeType.Lock));

			RunMenuCommand (P.DordetiaMenuIcon.Unlock, file);
			WaitUntil (() => owner () == null && DataHelper.GetClntObjectByID (account.GUID, id).LockFlg == (int)DordetiaLockStatus.Unlocked);
			Assert.Equal (C.LockStatus.NoLocked, P.MessageHelper.CheckServerLock (guid, file).LockStatus);

			// 他の人のロックは、その人の名前とともに返る (ファイルを開く前の確認)
			server.Store.Lock ("user1", "cab1/docs/a.txt", "user2", true);
			P.LockData other = P.MessageHelper.CheckServerLock (guid, file);
			Assert.Equal (C.LockStatus.OtherLocked, other.LockStatus);
			Assert.Equal ("user2", other.LockUserName);
		}

		[Fact]
		public void VersionSearchAndTrashCommandsGetTheirPagesFromTheServer ()
		{
			Record ("cab1/", 2);
			Record ("cab1/docs/", 1);
			Record ("cab1/docs/a.txt", 0);
			string guid = P.Utils.GetGUID (cabinet);

			// メニューは返った URI (1 行目) をブラウザーで開く
			Assert.StartsWith (server.Url + "/browse/user1/versions/cab1/docs/a.txt?token=", P.MessageHelper.GetObjectVersion (guid, PathOf ("cab1/docs/a.txt")));
			Assert.StartsWith (server.Url + "/browse/user1/search?token=", P.MessageHelper.GetObjectSearch (guid));
			Assert.StartsWith (server.Url + "/browse/user1/trash?token=", P.MessageHelper.GetObjectTrash (guid));
		}

		[Fact]
		public void SendAndReceiveCommandsAreRecordedForTheirAccount ()
		{
			var operations = new log4net.Appender.MemoryAppender ();
			var logger = (log4net.Repository.Hierarchy.Logger)log4net.LogManager.GetLogger ("OperationLogger").Logger;
			// 操作ログ (OperationLogger) を読む。起動の Log.Initialize の代わりに、設定済みにしてこの記録先だけを足す
			bool configured = logger.Repository.Configured;
			logger.Repository.Configured = true;
			logger.AddAppender (operations);
			try {
				RunMenuCommand (P.DordetiaMenuIcon.FileSend, PathOf ("cab1/docs/a.txt"), PathOf ("cab1/docs/b.txt"));
				RunMenuCommand (P.DordetiaMenuIcon.FileReceive, PathOf ("cab1/docs"));
			} finally {
				logger.RemoveAppender (operations);
				logger.Repository.Configured = configured;
			}
			var lines = operations.GetEvents ().Select (e => e.RenderedMessage).ToList ();
			Assert.Contains (lines, l => l.StartsWith ("\"ファイル送信\",") && l.Contains ("\"user1\",") && l.Contains (PathOf ("cab1/docs/a.txt")));
			Assert.Contains (lines, l => l.StartsWith ("\"ファイル送信\",") && l.Contains ("\"user1\",") && l.Contains (PathOf ("cab1/docs/b.txt")));
			Assert.Contains (lines, l => l.StartsWith ("\"送信ファイルのダウンロード\","));
		}

		/// <summary>
		/// 007 のダイアログを作って ShowDialog する (RensaRex のメイン画面と同じスレッド: Mono では Post がそこへ行く)。
		/// 閉じるまで待ち、その間に出たメッセージボックスは文字を取って閉じる (人が OK を押す代わり)
		/// </summary>
		System.Windows.Forms.DialogResult ShowDialog (Func<System.Windows.Forms.Form> create, List<string> boxes = null, Action<System.Windows.Forms.Form> shown = null)
		{
			System.Windows.Forms.Form main = Static.Instance.MainForm;
			System.Windows.Forms.Form dialog = null;
			IAsyncResult result = main.BeginInvoke ((Func<System.Windows.Forms.DialogResult>)(() => {
				dialog = create ();
				if (shown != null)
					dialog.Shown += (sender, e) => shown (dialog);
				return dialog.ShowDialog ();
			}));
			for (int i = 0; i < 600 && !result.IsCompleted; i++) {
				Thread.Sleep (100);
				main.Invoke ((Action)(() => {
					foreach (var box in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form> ().Where (f => f != dialog && f != main && f.Visible).ToList ()) {
						boxes?.Add (string.Join ("\n", box.Controls.Cast<System.Windows.Forms.Control> ().Select (c => c.Text)));
						box.Close ();
					}
				}));
			}
			Assert.True (result.IsCompleted, "dialog did not close");
			return (System.Windows.Forms.DialogResult)main.EndInvoke (result);
		}

		[Fact]
		public void Explore ()
		{
			log4net.Config.BasicConfigurator.Configure ();
			Record ("cab1/", 2);
			Record ("cab1/docs/", 1);
			Record ("cab1/docs/a.txt", 0);
			Directory.CreateDirectory (PathOf ("cab1/docs"));
			Thread.Sleep (2000);
			foreach (var f in Directory.GetFileSystemEntries (cabinet, "*", SearchOption.AllDirectories))
				Console.WriteLine ("{0} {1}", f, File.Exists (f) ? new FileInfo (f).Length : -1);
			var boxes = new List<string> ();
			var r = ShowDialog (() => new P.FormDownload (PathOf ("cab1/docs/a.txt"), false, P.Utils.GetGUID (cabinet)) { IsExecute = false }, boxes);
			Console.WriteLine ("result {0} boxes {1}", r, string.Join ("|", boxes));
			foreach (var f in Directory.GetFileSystemEntries (cabinet, "*", SearchOption.AllDirectories))
				Console.WriteLine ("{0} {1}", f, File.Exists (f) ? new FileInfo (f).Length : -1);
		}
	}
}
