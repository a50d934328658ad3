using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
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
	/// <summary>002 RensaRex の起動 (Program の起動処理) と、シェル拡張の要求の受け口 (MainForm の振り分け)</summary>
	public class RensaRexStartTests : IDisposable
	{
		const string SettingKey = @"software\IXLARIO CORPORATION\RensaRexClient";

		readonly string dir = TestEnv.NewTempDir();
		readonly CloudServer.Server server = new CloudServer.Server();
		string guid;

		public RensaRexStartTests()
		{
			TestEnv.Init();
		}

		public void Dispose()
		{
			P.Utils.InProcessReceiver = null;
			RensaRexRun.DeleteInstall(guid, dir);
		}

		[Fact]
		public void StartRegistersTheInstalledAccountAndRunsItsFirstFullRefresh()
		{
			if (TestEnv.InHost(this))
				return;
			// インストーラーが置くもの: インストールフォルダの空のDB、サーバーの URL と Install* の値
			RensaRexDbTests.CreateDb(Path.Combine(Utils.GetAppDirectory(), "account.db"), "account.sql");
			RensaRexDbTests.CreateDb(Path.Combine(Utils.GetAppDirectory(), "object.db"), "object.sql");
			string cabinet = Path.Combine(dir, "cabinet");
			server.Accounts["user1"] = "ctLopN4NP8juAh5ri3tD9Lge6432oDlCuKo95j/i";
			server.Start(MelleViaTests.FreePort());
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingKey))
			{
				key.SetValue("DordetiaServerUrl", server.Url);
				key.SetValue("UserAPIUrl", server.Url);
				key.SetValue("InstallId", Guid.NewGuid().ToString());
				key.SetValue("InstallUserId", "user1");
				key.SetValue("InstallPassword", "pass");
				key.SetValue("InstallDordetiaFolder", cabinet);
			}
			int slot = Config.AccountNumber + 1;

			Program.Initialize();
			try
			{
				Account account = Static.Instance.Accounts["user1"];
				guid = account.GUID;
				Assert.Equal("user1", account.ID);
				// パスワードは署名に使うキーとして保存される
				Assert.Equal("ctLopN4NP8juAh5ri3tD9Lge6432oDlCuKo95j/i", account.Password);
				Assert.Equal(cabinet, account.DordetiaFolder);
				Assert.Equal(slot, Config.AccountNumber);
				Assert.Equal(guid, Config.GetAccountGUID(slot));
				Assert.Equal(Utils.GetLogonUserSid(), Config.GetSID(slot));
				Assert.True(File.Exists(Path.Combine(RensaRexDbTests.DataDir, guid + "_object.db")));
				Assert.True(File.Exists(Path.Combine(cabinet, "desktop.ini")));
				Assert.True(Directory.Exists(Utils.GetEscapeFolderName(cabinet, guid)));
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingKey))
					Assert.Empty(new[] { "InstallUserId", "InstallPassword", "InstallDordetiaFolder" }.Intersect(key.GetValueNames()));

				// 最初のフル同期がキューで実行され、フォルダ監視が始まる
				// メイン画面のスレッドとして (Application.Run のように) メッセージを処理しながら待つ
				RensaRexRun.Until(() => Static.Instance.Thread4FEWatchs.ContainsKey(guid));
				Assert.True(Static.Instance.Thread4FEWatchs.ContainsKey(guid));
				Assert.Equal(0, Static.Instance.Thread4Exp.Count);
			}
			finally
			{
				Program.Stop();
				server.Stop();
			}
		}

		[Fact]
		public void ARequestFromTheShellExtensionReachesItsProcessorAndTheReplyLandsInTheNamedMap()
		{
			if (TestEnv.InHost(this))
				return;
			guid = Guid.NewGuid().ToString();
			RensaRexDbTests.CreateDb(guid + "_object.db", "object.sql");
			RensaRexDbTests.CreateDb(guid + "_account.db", "account.sql",
				"INSERT INTO ACCOUNT (USER_ID, SID, GUID, PASSWORD, DORDETIA_DIR, BUCKET_NAME, LOGIN_FLG) VALUES ('user1', 'root', @p0, 'key', @p1, 'user1', 1)",
				guid, dir);
			DateTime now = DateTime.Now;
			long id = DataHelper.InsertObjectData(Path.Combine(dir, "a.txt"), "a.txt", ObjectType.FILE, now, now, now, "e1", 0, 0, "0", 0, guid);
			DataHelper.UpdateLock(guid, id, DordetiaLockStatus.Locked);

			// シェル拡張 (007) と同じく要求を組み立てて送る: Mono では WM_COPYDATA が無いので同じプロセスの受け口へ
			P.Utils.InProcessReceiver = MainForm.ReceiveRequest;
			var header = new P.RequestMessageHeader { Version = 100, ProcessCode = C.ProcessCode.CheckLock, Guid = new Guid(guid), DataNum = 1, DataLength = 1, MemoryName = Guid.NewGuid() };
			var request = new P.CheckLockRequestMessage { Header = header, Path = "a.txt" };
			using (var map = P.Utils.CreateMemoryFile(header.MemoryName.ToString(), 1000))
			{
				new P.Utils().SendMessage2Exe(request.Write());
				Assert.Equal(((int)C.LockStatus.SelfLocked).ToString(), P.Utils.ReadMemoryFile(map, header.MemoryName.ToString(), 1).Trim((char)0));
			}
		}
	}
}
