using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dordetia.Common;
using Dordetia.DB;
using RensaRex;
using Xunit;
using C = DordetiaCommon;
using P = PelnoNor;

namespace Tests
{
	/// <summary>
	/// 002 RensaRex がシェル拡張と Explorer 連携から受ける仕事: 版・ごみ箱・検索の画面、直接ダウンロード、ロック、
	/// タスクトレイの画面、CdmLink サービス。起動処理で起こした RensaRex とクラウドのスタンドインで。
	/// </summary>
	public class RensaRexShellJobTests
	{
		static readonly byte[] Content = Encoding.UTF8.GetBytes("中身のある文書\n");

		/// <summary>サーバーに user1 の cab1/報告書.txt, 見積書.txt を置いて起動し、最初の同期でプレースホルダーができるまで待つ</summary>
		static RensaRexRun Start()
		{
			var run = new RensaRexRun("user1", "pass", s =>
			{
				s.Store = new CloudServer.Store(TestEnv.NewTempDir());
				s.Store.CreateBucket("user1");
				s.Store.CreateFolder("user1", "cab1/", "user1");
				s.Store.Put("user1", "cab1/報告書.txt", Content, "user1");
				s.Store.Put("user1", "cab1/見積書.txt", Content, "user1");
			});
			Assert.True(RensaRexRun.Until(() => File.Exists(Path.Combine(run.Cabinet, "cab1", "見積書.txt")) && DataHelper.GetClntObjectByPathUpper(run.Guid, Path.Combine(run.Cabinet, "cab1", "見積書.txt")) != null));
			return run;
		}

		[Fact]
		public void VersionsTrashAndSearchAnswerTheBrowserUriWithItsTokenAndKeepTheSession()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = Start())
			{
				// (007 の MessageHelper は Environment.NewLine で切るが、読む側は CRLF にそろえるので、Mono では行末に \r が残る)
				string versions = RensaRexRun.Shell(() => P.MessageHelper.GetObjectVersion(run.Guid, Path.Combine(run.Cabinet, "cab1", "報告書.txt"))).TrimEnd('\r');
				Assert.Matches("^" + run.Server.Url + "/browse/user1/versions/cab1/%E5%A0%B1%E5%91%8A%E6%9B%B8.txt\\?token=[0-9a-f]{32}$", versions);
				string session = run.Server.Sessions["user1"];
				Assert.Equal(session, run.Account.SSOSessionID);

				// 保存したセッションを送るので、サーバーは同じセッションのまま
				Assert.Matches("^" + run.Server.Url + "/browse/user1/trash\\?token=[0-9a-f]{32}$", RensaRexRun.Shell(() => P.MessageHelper.GetObjectTrash(run.Guid)).TrimEnd('\r'));
				Assert.Matches("^" + run.Server.Url + "/browse/user1/search\\?token=[0-9a-f]{32}$", RensaRexRun.Shell(() => P.MessageHelper.GetObjectSearch(run.Guid)).TrimEnd('\r'));
				Assert.Equal(session, run.Server.Sessions["user1"]);
				Assert.Equal(session, run.Account.SSOSessionID);
			}
		}

		/// <summary>007 の FormDownload と同じく、前の印を消して空の一時ファイルを置いてから直接ダウンロードを頼む (応答は大きさ)</summary>
		static string DirectDownload(RensaRexRun run, string path, bool isLock)
		{
			string temp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(path));
			File.Delete(temp + ".__dcerr__");
			File.WriteAllText(temp + ".__dordetia__", "");
			return run.Ask(C.ProcessCode.DirectDownload, new P.DirectDownloadRequestMessage { DownloadPath = path, IsLock = isLock });
		}

		[Fact]
		public void DirectDownloadBringsTheContentLocksItAndHonoursTheErrorAndCancelMarkers()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = Start())
			{
				string a = Path.Combine(run.Cabinet, "cab1", "報告書.txt");
				Assert.Equal(0, new FileInfo(a).Length);
				// 応答は大きさ (中身を書く前に)、中身は一時ファイルを経てキャビネットへ、サーバーでは自分のロック
				Assert.Equal(Content.Length.ToString(), DirectDownload(run, a, true));
				Assert.True(RensaRexRun.Until(() => new FileInfo(a).Length == Content.Length && DataHelper.GetClntObjectByPathUpper(run.Guid, a).ProcFlg == 0));
				Assert.Equal(Content, File.ReadAllBytes(a));
				Assert.Equal("user1", run.Server.Store.Find("user1", "cab1/報告書.txt").Meta.LockOwner);
				Assert.Equal((int)DordetiaLockStatus.Locked, DataHelper.GetClntObjectByPathUpper(run.Guid, a).LockFlg);

				// 取消の印 (.__cncl__) があれば書かずにやめ、取ったロックを戻す
				string b = Path.Combine(run.Cabinet, "cab1", "見積書.txt");
				string cancel = Path.Combine(Path.GetTempPath(), "見積書.__cncl__");
				File.WriteAllText(cancel, "");
				DirectDownload(run, b, true);
				Assert.True(RensaRexRun.Until(() => DataHelper.GetClntObjectByPathUpper(run.Guid, b).ProcFlg == 0 && run.Server.Store.Find("user1", "cab1/見積書.txt").Meta.LockOwner == null));
				Assert.Equal(0, new FileInfo(b).Length);
				// 印は取消に使われて消え、次に開くときは取り消されない
				Assert.False(File.Exists(cancel));
				DirectDownload(run, b, false);
				Assert.True(RensaRexRun.Until(() => new FileInfo(b).Length == Content.Length && DataHelper.GetClntObjectByPathUpper(run.Guid, b).ProcFlg == 0));

				// サーバーにないファイルは、エラーの印 (.__dcerr__) にその文言
				string error = Path.Combine(Path.GetTempPath(), "見積書.__dcerr__");
				run.Server.Store.Delete("user1", "cab1/見積書.txt", "user1", null);
				DirectDownload(run, b, false);
				Assert.True(RensaRexRun.Until(() => File.Exists(error)));
				Assert.Equal(RensaRexRun.Text("errMessDirectDLGeneralError"), File.ReadAllText(error));
				File.Delete(error);
			}
		}

		[Fact]
		public void LockAndUnlockThroughTheMainProgramShowOnTheServerAndAnotherAccountsLockIsReported()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = Start())
			{
				Config.AutoLockMode = 1;
				string a = Path.Combine(run.Cabinet, "cab1", "報告書.txt");
				string b = Path.Combine(run.Cabinet, "cab1", "見積書.txt");
				// 報告書は開いて中身があり、見積書は前からあるプレースホルダー (作って 3 分以内のものは編集中とみなされる)
				DirectDownload(run, a, false);
				Assert.True(RensaRexRun.Until(() => new FileInfo(a).Length == Content.Length && DataHelper.GetClntObjectByPathUpper(run.Guid, a).ProcFlg == 0));
				File.SetCreationTime(b, DateTime.Now.AddMinutes(-10));
				File.SetLastWriteTime(b, DateTime.Now.AddMinutes(-10));
				run.Server.Store.Lock("user1", "cab1/見積書.txt", "user2", true);

				run.Ask(C.ProcessCode.Lock, new P.LockRequestMessage { PathList = { a, b } }, 0);
				Assert.True(RensaRexRun.Until(() => run.Server.Store.Find("user1", "cab1/報告書.txt").Meta.LockOwner == "user1"
					&& RensaRexRun.Balloons().Any(t => t.Contains("user2"))));
				Assert.Equal(((int)C.LockStatus.SelfLocked).ToString(), run.Ask(C.ProcessCode.CheckLock, new P.CheckLockRequestMessage { Path = a }));
				Assert.Equal(((int)C.LockStatus.SelfLocked).ToString(), run.Ask(C.ProcessCode.CheckServerLock, new P.CheckServerLockRequestMessage { Path = a }));
				// 他のアカウントのロック: 取れず (手元もロックにしない)、問い合わせにはその持ち主
				Assert.Equal(((int)C.LockStatus.NoLocked).ToString(), run.Ask(C.ProcessCode.CheckLock, new P.CheckLockRequestMessage { Path = b }));
				Assert.Equal(((int)C.LockStatus.OtherLocked) + "\r\nuser2", run.Ask(C.ProcessCode.CheckServerLock, new P.CheckServerLockRequestMessage { Path = b }));
				Assert.Equal("user2", run.Server.Store.Find("user1", "cab1/見積書.txt").Meta.LockOwner);

				// ロックの解除でサーバーのロックも手元の印も外れる
				run.Ask(C.ProcessCode.Unlock, new P.UnlockRequestMessage { PathList = { a } }, 0);
				Assert.True(RensaRexRun.Until(() => run.Server.Store.Find("user1", "cab1/報告書.txt").Meta.LockOwner == null
					&& DataHelper.GetClntObjectByPathUpper(run.Guid, a).LockFlg == (int)DordetiaLockStatus.Unlocked));
				Assert.Equal(((int)C.LockStatus.NoLocked).ToString(), run.Ask(C.ProcessCode.CheckServerLock, new P.CheckServerLockRequestMessage { Path = a }));
			}
		}

		/// <summary>通信状況の画面の user1 の行 (アップロード/ダウンロード)</summary>
		static string Counts()
		{
			var view = Application.OpenForms.OfType<FormCommunicationULStatus>().SingleOrDefault();
			ListViewItem row = view == null ? null : RensaRexRun.Control<ListView>(view, "listViewStatus").Items.Cast<ListViewItem>().SingleOrDefault(i => i.Text == "user1");
			return row == null ? null : row.SubItems[1].Text + "/" + row.SubItems[2].Text;
		}

		[Fact]
		public void TheTrayViewsShowTheQueuedJobsAndTheLockedFiles()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = Start())
			{
				foreach (int direction in new[] { 1, 1, 2 })
					DataHelper.InsertJobData(new JobData { Type = 1, Path = "x", Key = "x", OptionalData = "", Direction = direction }, run.Guid);
				// 作業スレッド (アップロードのキューに足したとき) から呼ばれても画面のスレッドで開く
				Task.Run(() => Static.Instance.MainForm.toolStripMenuItemViewCommunicationULStatus_ClickDelegate()).Wait();
				Assert.True(RensaRexRun.Until(() => Counts() == "2/1"));
				// もう一度呼ばれると同じ画面の件数が新しくなる
				DataHelper.InsertJobData(new JobData { Type = 1, Path = "y", Key = "y", OptionalData = "", Direction = 1 }, run.Guid);
				Static.Instance.MainForm.toolStripMenuItemViewCommunicationULStatus_ClickDelegate();
				Assert.Equal("3/1", Counts());
				Assert.Single(Application.OpenForms.OfType<FormCommunicationULStatus>());

				string a = Path.Combine(run.Cabinet, "cab1", "報告書.txt");
				DataHelper.UpdateLock(run.Guid, DataHelper.GetClntObjectByPathUpper(run.Guid, a).ID, DordetiaLockStatus.Locked);
				Task.Run(() => Static.Instance.MainForm.OpenEdtingFileListInvoke()).Wait();
				Assert.True(RensaRexRun.Until(() =>
				{
					var list = Application.OpenForms.OfType<FormEdtingFileList>().SingleOrDefault();
					return list != null && string.Join(",", RensaRexRun.Control<ListView>(list, "listViewFiles").Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text)) == a + "|user1";
				}));
			}
		}

		[Fact]
		public void TheCdmLinkServiceTheStartHostsSyncsAPathAndDownloadsAFile()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = Start())
			{
				var service = (DordetiaCdmLinkService)Program.CdmLinkHost.SingletonInstance;
				string a = Path.Combine(run.Cabinet, "cab1", "報告書.txt");
				DordetiaCdmLinkMessage result = service.Download(a);
				Assert.Equal(DordetiaCdmLinkMessage.RESULT_OK, result.StatusCode);
				Assert.Equal(Content, File.ReadAllBytes(a));
				ClntObject downloaded = DataHelper.GetClntObjectByPathUpper(run.Guid, a);
				Assert.Equal(1, downloaded.DownloadFlg);
				Assert.Equal(0, downloaded.ProcFlg);

				// キャビネットフォルダの同期: サーバーに増えたキャビネットがオブジェクトDB に入る
				run.Server.Store.CreateFolder("user1", "cab2/", "user1");
				result = service.Sync(run.Cabinet);
				Assert.Equal(DordetiaCdmLinkMessage.RESULT_OK, result.StatusCode);
				Assert.True(RensaRexRun.Until(() => DataHelper.GetClntObjectByPathUpper(run.Guid, Path.Combine(run.Cabinet, "cab2")) != null));

				result = service.Sync(run.Dir);
				Assert.Equal(DordetiaCdmLinkMessage.RESULT_ERR, result.StatusCode);
				Assert.Equal("どこでもキャビネットフォルダー外のパスです。", result.ErrMessage);
			}
		}

		[Fact]
		public void TheCdmLinkSyncOfAFolderBringsANewServerFileUnderIt()
		{
			if (TestEnv.InHost(this))
				return;
			using (var run = Start())
			{
				var service = (DordetiaCdmLinkService)Program.CdmLinkHost.SingletonInstance;
				run.Server.Store.Put("user1", "cab1/新規.txt", Content, "user1");
				Assert.Equal(DordetiaCdmLinkMessage.RESULT_OK, service.Sync(Path.Combine(run.Cabinet, "cab1")).StatusCode);
				Assert.True(RensaRexRun.Until(() => File.Exists(Path.Combine(run.Cabinet, "cab1", "新規.txt"))));
			}
		}
	}
}
