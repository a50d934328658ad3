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
	/// <summary>002 RensaRex の同期: 起動 (Program.Initialize) から、キャビネットフォルダとクラウドのスタンドインの間で</summary>
	public class RensaRexSyncTests : IDisposable
	{
		const string SettingKey = @"software\IXLARIO CORPORATION\RensaRexClient";
		const string Bucket = "user1";

		readonly string dir = TestEnv.NewTempDir();
		readonly string cabinet;
		readonly string guid = Guid.NewGuid().ToString();
		readonly CloudServer.Server server = new CloudServer.Server();
		bool started;

		public RensaRexSyncTests()
		{
			TestEnv.Init();
			cabinet = Path.Combine(dir, "cabinet");
			// 用意はテストを実行する AppDomain だけで (TestEnv.InHost)
			if (!TestEnv.InHostDomain)
			{
				return;
			}
			Directory.CreateDirectory(cabinet);
			RensaRexDbTests.CreateDb(guid + "_object.db", "object.sql");
			RensaRexDbTests.CreateDb(guid + "_account.db", "account.sql",
				"INSERT INTO ACCOUNT (USER_ID, SID, GUID, PASSWORD, DORDETIA_DIR, BUCKET_NAME, LOGIN_FLG) VALUES ('user1', @p2, @p0, 'synckey', @p1, 'user1', 1)",
				guid, cabinet, Utils.GetLogonUserSid());
			server.Accounts["user1"] = "synckey";
			server.Store = new CloudServer.Store(Path.Combine(dir, "store"));
			server.Start(MelleViaTests.FreePort());
			Registry.LocalMachine.DeleteSubKeyTree(SettingKey, false);
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingKey))
			{
				key.SetValue("DordetiaServerUrl", server.Url);
				key.SetValue("UserAPIUrl", server.Url);
				key.SetValue("InstallId", Guid.NewGuid().ToString());
				key.SetValue("AccountNumber", 1);
				// ファイルイベントの後の待ちを短く
				key.SetValue("WaitAfterFsEvent", 300);
				key.SetValue("WaitAfterRest", 10);
				// ダウンロードしたファイルはキャッシュの削除ですぐ仮想ファイルに戻せる
				key.SetValue("CacheAvailableHours", 0);
			}
			using (RegistryKey slot = Registry.LocalMachine.CreateSubKey(SettingKey + @"\Account00001"))
			{
				slot.SetValue("AccountID", "user1");
				slot.SetValue("SID", Utils.GetLogonUserSid());
				slot.SetValue("GUID", guid);
			}
			server.Store.CreateFolder(Bucket, "cab1/", "admin");
		}

		public void Dispose()
		{
			if (!TestEnv.InHostDomain)
			{
				Directory.Delete(dir, true);
				return;
			}
			P.Utils.InProcessReceiver = null;
			if (started)
				Program.Stop();
			server.Stop();
			SQLiteConnection.ClearAllPools();
			Registry.LocalMachine.DeleteSubKeyTree(SettingKey, false);
			foreach (string f in Directory.GetFiles(RensaRexDbTests.DataDir, guid + "_*"))
				File.Delete(f);
			Directory.Delete(dir, true);
		}

		/// <summary>RensaRex を起動し、最初のフル同期でフォルダ監視が始まるまで待つ</summary>
		void Start()
		{
			Program.Initialize();
			started = true;
			// Explorer 連携の WCF ホスト (net.pipe) はここでは使わない。Mono では開いたままだとテストの AppDomain の破棄で落ちることがある
			Program.CdmLinkHost.Close();
			WaitFor(() => Static.Instance.Thread4FEWatchs.ContainsKey(guid), "first refresh");
		}

		static void WaitFor(Func<bool> condition, string what, int seconds = 30)
		{
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
			{
				if (condition())
					return;
			}
			Assert.True(condition(), "timed out: " + what);
		}

		string Local(string relative)
		{
			return Path.Combine(cabinet, relative);
		}

		CloudServer.StoreObject Stored(string key)
		{
			return server.Store.Find(Bucket, key);
		}

		string StoredText(string key)
		{
			CloudServer.StoreObject obj = Stored(key);
			return obj == null ? null : File.ReadAllText(obj.File);
		}

		ClntObject Clnt(string relative)
		{
			return DataHelper.GetClntObjectByPathUpper(guid, Local(relative));
		}

		/// <summary>サーバーにあり、オブジェクトDBにその版 (ETag) で記録されているか</summary>
		bool Recorded(string relative)
		{
			CloudServer.StoreObject stored = Stored(relative);
			ClntObject clnt = Clnt(relative);
			return stored != null && clnt != null && clnt.Etag == stored.ETag;
		}

		[Fact]
		public void LocalChangesGoUpAsTheMatchingObjectOperations()
		{
			if (TestEnv.InHost(this))
				return;
			Start();
			Assert.True(Directory.Exists(Local("cab1")));

			// 新しいファイル、ファイルの入った新しいフォルダ
			File.WriteAllText(Local("cab1/a.txt"), "one");
			Directory.CreateDirectory(Local("cab1/docs"));
			File.WriteAllText(Local("cab1/docs/b.txt"), "bee");
			WaitFor(() => StoredText("cab1/a.txt") == "one" && StoredText("cab1/docs/b.txt") == "bee", "create");
			Assert.Equal("FOLDER", Stored("cab1/docs/").Type);
			WaitFor(() => Recorded("cab1/a.txt"), "a.txt recorded");

			// 変更
			File.WriteAllText(Local("cab1/a.txt"), "two");
			WaitFor(() => StoredText("cab1/a.txt") == "two", "change");
			// 続けての変更も (変更のアップロードの応答を閉じないと、ホストあたりの接続がふさがって次の要求が止まる)
			foreach (string text in new[] { "three", "four" })
			{
				File.WriteAllText(Local("cab1/a.txt"), text);
				WaitFor(() => StoredText("cab1/a.txt") == text && Recorded("cab1/a.txt"), "change " + text);
			}

			// 名前の変更、フォルダの移動、削除
			Directory.CreateDirectory(Local("cab1/archive"));
			WaitFor(() => Stored("cab1/archive/") != null, "archive");
			File.Move(Local("cab1/a.txt"), Local("cab1/renamed.txt"));
			WaitFor(() => Stored("cab1/renamed.txt") != null && Stored("cab1/a.txt") == null, "rename");
			Directory.Move(Local("cab1/docs"), Local("cab1/archive/docs"));
			WaitFor(() => StoredText("cab1/archive/docs/b.txt") == "bee" && Stored("cab1/docs/") == null, "move");
			File.Delete(Local("cab1/renamed.txt"));
			WaitFor(() => Stored("cab1/renamed.txt") == null, "delete");

			// エクスプローラーでのコピー: シェル拡張 (007) のコピーフックが RensaRex に知らせる
			P.Utils.InProcessReceiver = MainForm.ReceiveRequest;
			File.Copy(Local("cab1/archive/docs/b.txt"), Local("cab1/b-copy.txt"));
			P.MessageHelper.SendCopy(guid, Local("cab1/archive/docs/b.txt"), Local("cab1/b-copy.txt"));
			WaitFor(() => StoredText("cab1/b-copy.txt") == "bee", "copy");

			// オブジェクトDB: 移動先・コピー先が記録され、削除・移動元は削除済み
			WaitFor(() => Recorded("cab1/b-copy.txt"), "copy recorded");
			Assert.Equal("cab1/archive/docs/b.txt", Clnt("cab1/archive/docs/b.txt").Key);
			Assert.Equal(1, Clnt("cab1/renamed.txt").DelFlg);
			Assert.True(Clnt("cab1/docs") == null || Clnt("cab1/docs").DelFlg == 1);
			Assert.Subset(new HashSet<string>(server.Store.Log(Bucket).Select(l => l.Operation)), new HashSet<string> { "CREATE", "MODIFY", "RENAME", "MOVE", "REMOVE" });
		}

		[Fact]
		public void ServerChangesComeDownAtStartAndThenFromTheLogOnTheSyncSpan()
		{
			if (TestEnv.InHost(this))
				return;
			// 別のクライアントが置いたもの
			server.Store.Put(Bucket, "cab1/remote.txt", Encoding.UTF8.GetBytes("from server"), "user2");
			server.Store.Put(Bucket, "cab1/gone.txt", Encoding.UTF8.GetBytes("gone"), "user2");
			server.Store.CreateFolder(Bucket, "cab1/shared/", "user2");
			server.Store.Put(Bucket, "cab1/shared/s.txt", Encoding.UTF8.GetBytes("shared"), "user2");
			server.Store.CreateFolder(Bucket, "cab1/other/", "user2");

			// 起動時のフル同期: 中身のない仮想ファイル
			Start();
			WaitFor(() => File.Exists(Local("cab1/shared/s.txt")) && Directory.Exists(Local("cab1/other")), "full refresh");
			Assert.Equal(0, new FileInfo(Local("cab1/remote.txt")).Length);
			Assert.Equal(Stored("cab1/remote.txt").ETag, DataHelper.GetSvrObjectByPathUpper(guid, Local("cab1/remote.txt")).Etag);

			// 同期間隔ごとの同期: 1回目はキャビネットの一覧で同期日時を記録し、
			Program.ServerSync();
			WaitFor(() => !string.IsNullOrEmpty(Clnt("cab1").LastSyncDate), "first sync of the cabinet");
			Thread.Sleep(1100);

			// 2回目は操作ログから: 作成・名前の変更・移動・削除
			server.Store.Put(Bucket, "cab1/new.txt", Encoding.UTF8.GetBytes("new"), "user2");
			server.Store.Rename(Bucket, "cab1/remote.txt", "cab1/renamed.txt", "user2");
			server.Store.Rename(Bucket, "cab1/shared/", "cab1/other/shared/", "user2");
			server.Store.Delete(Bucket, "cab1/gone.txt", "user2", null);
			// 操作ログの問い合わせは秒単位 (この秒の操作は次の同期で)
			Thread.Sleep(1100);
			Program.ServerSync();
			WaitFor(() => File.Exists(Local("cab1/new.txt")) && File.Exists(Local("cab1/renamed.txt"))
				&& File.Exists(Local("cab1/other/shared/s.txt")) && !File.Exists(Local("cab1/gone.txt")), "log refresh");
			Assert.False(File.Exists(Local("cab1/remote.txt")));
			Assert.False(Directory.Exists(Local("cab1/shared")));
			Assert.Equal("cab1/other/shared/s.txt", Clnt("cab1/other/shared/s.txt").Key);
			Assert.Equal(1, Clnt("cab1/gone.txt").DelFlg);
		}

		/// <summary>エクスプローラーのメニューの「自動ダウンロード」「仮想に戻す」: シェル拡張 (007) が RensaRex に送る</summary>
		void SendChange(string relative, C.AttributeType attribute)
		{
			P.Utils.InProcessReceiver = MainForm.ReceiveRequest;
			var header = new P.RequestMessageHeader { Version = 100, ProcessCode = C.ProcessCode.Change, Guid = new Guid(guid), DataNum = 1, DataLength = 1, MemoryName = Guid.NewGuid() };
			var request = new P.ChangeRequestMessage { Header = header };
			request.ChangeParam.Add(new P.ChangeParameter { Attribute = (int)attribute, IsRecuresive = 1, Path = Local(relative) });
			using (P.Utils.CreateMemoryFile(header.MemoryName.ToString(), 1000))
				new P.Utils().SendMessage2Exe(request.Write());
		}

		[Fact]
		public void AutoDownloadFetchesTheFolderAndVirtualTurnsItBackIntoPlaceholders()
		{
			if (TestEnv.InHost(this))
				return;
			server.Store.CreateFolder(Bucket, "cab1/auto/", "user2");
			server.Store.Put(Bucket, "cab1/auto/f1.txt", Encoding.UTF8.GetBytes("one"), "user2");
			server.Store.CreateFolder(Bucket, "cab1/auto/sub/", "user2");
			server.Store.Put(Bucket, "cab1/auto/sub/f2.txt", Encoding.UTF8.GetBytes("two"), "user2");
			Start();
			WaitFor(() => File.Exists(Local("cab1/auto/sub/f2.txt")), "placeholders");
			Assert.Equal("", File.ReadAllText(Local("cab1/auto/f1.txt")));

			SendChange("cab1/auto", C.AttributeType.Auto);
			WaitFor(() => File.ReadAllText(Local("cab1/auto/f1.txt")) == "one" && File.ReadAllText(Local("cab1/auto/sub/f2.txt")) == "two", "auto download");
			Assert.Equal(1, Clnt("cab1/auto/sub").AutoFlg);

			// 自動ダウンロードのフォルダでは、サーバーの変更が中身ごと届く
			Program.ServerSync();
			WaitFor(() => !string.IsNullOrEmpty(Clnt("cab1").LastSyncDate), "first sync of the cabinet");
			Thread.Sleep(1100);
			server.Store.Put(Bucket, "cab1/auto/new.txt", Encoding.UTF8.GetBytes("new"), "user2");
			Thread.Sleep(1100);
			Program.ServerSync();
			WaitFor(() => File.Exists(Local("cab1/auto/new.txt")) && File.ReadAllText(Local("cab1/auto/new.txt")) == "new", "auto download of a server change");

			// 仮想に戻す: 自動ダウンロードを外し、キャッシュの削除 (同期間隔ごと) で中身のない仮想ファイルになる
			SendChange("cab1/auto", C.AttributeType.None);
			WaitFor(() => Clnt("cab1/auto/sub/f2.txt").AutoFlg == 0 && Clnt("cab1/auto/new.txt").AutoFlg == 0, "virtual");
			Static.Instance.lastDownloadDateTime = DateTime.MinValue;
			VirtualFileCache.Clear();
			Assert.Equal(0, new FileInfo(Local("cab1/auto/f1.txt")).Length);
			Assert.Equal(0, new FileInfo(Local("cab1/auto/sub/f2.txt")).Length);
			Assert.Equal(0, Clnt("cab1/auto/sub").AutoFlg);
			Assert.Equal("one", StoredText("cab1/auto/f1.txt"));
		}

		[Fact]
		public void AFileChangedOnBothSidesEndsAsAConflictCopyAndLosesNeitherSide()
		{
			if (TestEnv.InHost(this))
				return;
			Start();
			File.WriteAllText(Local("cab1/a.txt"), "base");
			WaitFor(() => StoredText("cab1/a.txt") == "base" && Recorded("cab1/a.txt"), "upload");

			// 別のクライアントがサーバーで変更し、その同期の前に手元でも変更する
			server.Store.Put(Bucket, "cab1/a.txt", Encoding.UTF8.GetBytes("theirs"), "user2");
			File.WriteAllText(Local("cab1/a.txt"), "mine");
			// 手元の変更は競合ファイル (名前_日時.txt) になってアップロードされ、元のファイルはサーバーの版の仮想ファイルに戻る
			Func<string> conflict = () => Directory.GetFiles(Local("cab1"), "a_*.txt").FirstOrDefault();
			WaitFor(() => conflict() != null && StoredText("cab1/" + Path.GetFileName(conflict())) == "mine", "conflict copy uploaded");
			Assert.Equal("mine", File.ReadAllText(conflict()));
			Assert.Equal(0, new FileInfo(Local("cab1/a.txt")).Length);
			Assert.Equal("theirs", StoredText("cab1/a.txt"));
		}

		[Fact]
		public void WithTheServerStoppedChangesWaitAndGoUpOnceItIsBack()
		{
			if (TestEnv.InHost(this))
				return;
			server.Store.CreateFolder(Bucket, "cab1/sub/", "user2");
			Start();
			File.WriteAllText(Local("cab1/sub/changed.txt"), "v1");
			WaitFor(() => Recorded("cab1/sub/changed.txt"), "upload");
			server.Stop();
			// 変更 (送る前のサーバーの ETag の確認が届かない) と、別のフォルダでの作成
			File.WriteAllText(Local("cab1/sub/changed.txt"), "v2");
			Thread.Sleep(3000);
			File.WriteAllText(Local("cab1/offline.txt"), "made offline");
			Thread.Sleep(3000);
			// 退避されずに待っている
			Assert.Equal("made offline", File.ReadAllText(Local("cab1/offline.txt")));
			Assert.Null(Stored("cab1/offline.txt"));

			server.Start(new Uri(server.Url).Port);
			WaitFor(() => StoredText("cab1/offline.txt") == "made offline" && StoredText("cab1/sub/changed.txt") == "v2", "upload after the server is back");
			Assert.Equal("made offline", File.ReadAllText(Local("cab1/offline.txt")));
		}

		/// <summary>RensaRex を止めて (その間に whileStopped を実行し)、もう一度起動する</summary>
		void Restart(Action whileStopped = null)
		{
			Program.Stop();
			whileStopped?.Invoke();
			Program.Initialize();
			// 2つ目の net.pipe ホストの Close は Mono で1分ほど待つことがあるので Abort (RensaRexRun と同じ)
			Program.CdmLinkHost.Abort();
		}

		[Fact]
		public void ARestartWithTheServerStoppedKeepsTheUnsentRenameAndSendsIt()
		{
			if (TestEnv.InHost(this))
				return;
			Start();
			File.WriteAllText(Local("cab1/a.txt"), "one");
			WaitFor(() => Recorded("cab1/a.txt"), "upload");
			server.Stop();
			// 手元のレコードは名前の変更の後になり、サーバーへの名前の変更はジョブとして届くのを待つ
			File.Move(Local("cab1/a.txt"), Local("cab1/b.txt"));
			WaitFor(() => Clnt("cab1/b.txt") != null && DataHelper.GetJobData(guid).Count == 1, "rename waiting");
			// 最初の送信が断られてリトライを待つまで (送信中に止めると、止まったことによる失敗として戻される)
			Thread.Sleep(1000);
			Restart();
			server.Start(new Uri(server.Url).Port);
			WaitFor(() => StoredText("cab1/b.txt") == "one" && Stored("cab1/a.txt") == null, "rename sent after the restart");
			Assert.Equal("one", File.ReadAllText(Local("cab1/b.txt")));
		}

		[Fact]
		public void FilesMadeWhileRensaRexWasStoppedGoUpAfterTheStart()
		{
			if (TestEnv.InHost(this))
				return;
			server.Store.CreateFolder(Bucket, "cab1/sub/", "user2");
			Start();
			WaitFor(() => Directory.Exists(Local("cab1/sub")), "full refresh");
			Restart(() =>
			{
				File.WriteAllText(Local("cab1/shut.txt"), "shut");
				File.WriteAllText(Local("cab1/sub/s.txt"), "sub");
			});
			WaitFor(() => StoredText("cab1/shut.txt") == "shut" && StoredText("cab1/sub/s.txt") == "sub", "uploads after the start");
		}

		/// <summary>アップロードのキューの代わり: 積まれたメッセージを実行せずに記録する</summary>
		class RecordingQueue : WorkerThread
		{
			public readonly List<RensaRex.Message> Messages = new List<RensaRex.Message>();

			protected override System.Threading.Tasks.Task ExecuteMain(object job)
			{
				lock (Messages)
					Messages.Add((RensaRex.Message)job);
				return System.Threading.Tasks.Task.FromResult(0);
			}
		}

		[Fact]
		public void OptimizeComparesTheFolderOnDiskWithTheObjectDb()
		{
			if (TestEnv.InHost(this))
				return;
			foreach (string name in new[] { "same.txt", "changed.txt", "gone.txt", "moved.txt" })
				server.Store.Put(Bucket, "cab1/" + name, Encoding.UTF8.GetBytes(name), "user2");
			Start();
			WaitFor(() => File.Exists(Local("cab1/moved.txt")), "placeholders");
			// アップロードのキューを記録だけのものにして、フォルダ監視から取りこぼし処理 (Optimize) に渡す
			var queue = new RecordingQueue();
			Static.Instance.Thread4Upload = queue;
			File.WriteAllText(Local("cab1/changed.txt"), "changed here");
			File.WriteAllText(Local("cab1/new.txt"), "new");
			File.WriteAllText(Local("cab1/empty.txt"), "");
			File.Move(Local("cab1/moved.txt"), Local("cab1/renamed.txt"));
			// 消したファイルの inode は Linux ではすぐ次のファイルに使われる (ID が同じなら移動と見なされる) ので、作成の後で消す
			File.Delete(Local("cab1/gone.txt"));
			WaitFor(() => queue.Messages.Count >= 4, "optimize");
			Thread.Sleep(1000);

			string[] found = queue.Messages.Select(m => m.GetType().Name + " " + (m is MoveMessage
				? Path.GetFileName(((MoveMessage)m).SourcePath) + ">" + Path.GetFileName(((MoveMessage)m).DistinationPath) : Path.GetFileName(m.Path))).Distinct().OrderBy(x => x).ToArray();
			// 変わらない仮想ファイル、空の新しいファイル、desktop.ini は積まれない
			Assert.Equal(new[] { "ChangeMessage changed.txt", "CreateMessage new.txt", "DeleteMessage gone.txt", "MoveMessage moved.txt>renamed.txt" }, found);
		}

		[Fact]
		public void LocalContentThatClashesWithTheServerIsKeptAsideAndNotOverwritten()
		{
			if (TestEnv.InHost(this))
				return;
			// 同期の前から手元にあったもの: サーバーに同じ名前がある
			Directory.CreateDirectory(Local("cab1"));
			File.WriteAllText(Local("cab1/clash.txt"), "local");
			server.Store.Put(Bucket, "cab1/clash.txt", Encoding.UTF8.GetBytes("server"), "user2");
			Start();
			// フル同期はサーバーの版の仮想ファイルを作り、手元のものは退避フォルダ ({GUID}\日時\...) へ
			WaitFor(() => File.Exists(Local("cab1/clash.txt")) && new FileInfo(Local("cab1/clash.txt")).Length == 0, "full refresh");
			string escaped = Directory.GetFiles(Utils.GetEscapeFolderName(cabinet, guid), "clash.txt", SearchOption.AllDirectories).Single();
			Assert.Equal("local", File.ReadAllText(escaped));

			// サーバーにもう同じ名前がある新しいファイル: 作成は断られ (412)、手元の内容は競合ファイルになってアップロードされる
			server.Store.Put(Bucket, "cab1/late.txt", Encoding.UTF8.GetBytes("server"), "user2");
			File.WriteAllText(Local("cab1/late.txt"), "mine");
			Func<string> conflict = () => Directory.GetFiles(Local("cab1"), "late_*.txt").FirstOrDefault();
			WaitFor(() => conflict() != null && StoredText("cab1/" + Path.GetFileName(conflict())) == "mine", "conflict copy uploaded");
			Assert.Equal("server", StoredText("cab1/late.txt"));
			Assert.Equal("server", StoredText("cab1/clash.txt"));
		}

		[Fact]
		public void AFullSyncDeletesWhatTheServerDeletedButKeepsUnsentContentAside()
		{
			if (TestEnv.InHost(this))
				return;
			Start();
			File.WriteAllText(Local("cab1/sent.txt"), "sent");
			WaitFor(() => Recorded("cab1/sent.txt"), "upload");
			// 作成の処理がサーバーへ送る前に書くレコード (処理中の印は起動時に消える)
			Static.Instance.Thread4Upload = new RecordingQueue();
			string unsent = Local("cab1/unsent.txt");
			File.WriteAllText(unsent, "unsent");
			DataHelper.InsertObjectData(unsent, "cab1/unsent.txt", ObjectType.FILE, DateTime.Now, DateTime.Now, DateTime.Now,
				Utils.CreateEtag(Utils.CreateFileHash(unsent)), 6, 0, Utils.GetFileObjectID(unsent), 0, guid);
			DataHelper.ProcFlgAllOff(guid);
			server.Store.Delete(Bucket, "cab1/sent.txt", "user2", null);

			// どちらもサーバーの一覧にない: サーバーと同じ内容は削除し、サーバーに無い内容は退避フォルダへ
			Program.ServerSync();
			WaitFor(() => !File.Exists(Local("cab1/sent.txt")) && !File.Exists(unsent), "sync");
			string escaped = Directory.GetFiles(Utils.GetEscapeFolderName(cabinet, guid), "*.txt", SearchOption.AllDirectories).Single();
			Assert.Equal("unsent", File.ReadAllText(escaped));
		}

		[Fact]
		public void TheLogRefreshReplaysOperationsInOrderAndSkipsRoundTrips()
		{
			if (TestEnv.InHost(this))
				return;
			server.Store.Put(Bucket, "cab1/stay.txt", Encoding.UTF8.GetBytes("stay"), "user2");
			server.Store.Put(Bucket, "cab1/edit.txt", Encoding.UTF8.GetBytes("v1"), "user2");
			server.Store.CreateFolder(Bucket, "cab1/old/", "user2");
			server.Store.Put(Bucket, "cab1/old/o.txt", Encoding.UTF8.GetBytes("o"), "user2");
			Start();
			WaitFor(() => File.Exists(Local("cab1/old/o.txt")), "full refresh");
			Program.ServerSync();
			WaitFor(() => !string.IsNullOrEmpty(Clnt("cab1").LastSyncDate), "first sync of the cabinet");
			Thread.Sleep(1100);

			// 行って戻る名前の変更、フォルダとその中のファイルの作成、中身の変更、中身ごとのフォルダの削除
			server.Store.Rename(Bucket, "cab1/stay.txt", "cab1/away.txt", "user2");
			server.Store.Rename(Bucket, "cab1/away.txt", "cab1/stay.txt", "user2");
			server.Store.CreateFolder(Bucket, "cab1/fresh/", "user2");
			server.Store.Put(Bucket, "cab1/fresh/f.txt", Encoding.UTF8.GetBytes("f"), "user2");
			server.Store.Put(Bucket, "cab1/edit.txt", Encoding.UTF8.GetBytes("v2"), "user2");
			server.Store.Delete(Bucket, "cab1/old/", "user2", null);
			Thread.Sleep(1100);
			Program.ServerSync();
			WaitFor(() => File.Exists(Local("cab1/fresh/f.txt")) && !Directory.Exists(Local("cab1/old")), "log refresh");

			// 行って戻った名前の変更は何もしない (行き先の行を作って消し、元を作り直すことはない)
			Assert.Null(DataHelper.GetSvrObjectByPathUpper(guid, Local("cab1/away.txt")));
			Assert.Equal(0, Clnt("cab1/stay.txt").DelFlg);
			// 仮想ファイルは中身のないまま、サーバーの版だけが新しくなる
			Assert.Equal(0, new FileInfo(Local("cab1/edit.txt")).Length);
			Assert.Equal(Stored("cab1/edit.txt").ETag, DataHelper.GetSvrObjectByPathUpper(guid, Local("cab1/edit.txt")).Etag);
			Assert.Equal(1, Clnt("cab1/old/o.txt").DelFlg);
		}
	}
}
