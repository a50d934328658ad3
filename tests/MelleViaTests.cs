using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using MelleVia;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>001 ごみ箱ダウンロードツール: アカウントの読み込みからごみ箱のダウンロードまで (クラウドのスタンドインを相手に)</summary>
	public class MelleViaTests : IDisposable
	{
		const string SettingKey = @"software\IXLARIO CORPORATION\RensaRexClient";
		readonly CloudServer.Server server = new CloudServer.Server();
		readonly string trash = TestEnv.NewTempDir();
		readonly string guid = Guid.NewGuid().ToString();
		string db;

		public MelleViaTests()
		{
			TestEnv.Init();
			server.Accounts["user1"] = "secret1";
			server.Trash = new CloudServer.Trash(trash);
			server.PageSize = 2;
			server.Start(FreePort());
		}

		public void Dispose()
		{
			server.Stop();
			Registry.LocalMachine.DeleteSubKeyTree(SettingKey, false);
			if (db != null)
				File.Delete(db);
		}

		[Fact]
		public async Task DownloadsEveryTrashFileWithClashRenamedAndContentsTime()
		{
			DateTime t1 = new DateTime(2023, 4, 5, 6, 7, 8, 123), t2 = new DateTime(2023, 5, 6, 7, 8, 9, 456), t3 = new DateTime(2024, 1, 2, 3, 4, 5, 0);
			PutTrash(1, "cab1/a.txt", "first a", t1);
			PutTrash(2, "cab1/a.txt", "second a", t2);
			PutTrash(3, "cab1/docs/b.txt", "b", t3);
			Account account = SignIn("secret1");
			string dl = TestEnv.NewTempDir();

			// FormTrashCopy_Shown の順: 一覧を取り、1 件ずつダウンロードする
			DococabApi api = new DococabApi(account.IsOtgCollaborate);
			TrashFilesResult result = await api.GetTrashFilesAsync(account, CancellationToken.None);
			Assert.False(result.IsExceptionError, result.Exception?.ToString());
			Assert.Equal(HttpStatusCode.OK, result.HttpStatusCode);
			Assert.Equal(3, result.TotalCount);
			foreach (TrashFile file in result.TrashFiles)
			{
				DococabApiResult down = await api.DownloadTrashFileAsync(account, file, dl, new Progress<int>(), CancellationToken.None);
				Assert.False(down.IsExceptionError, down.Exception?.ToString());
				Assert.Equal(HttpStatusCode.OK, down.HttpStatusCode);
			}

			Assert.Equal("first a", File.ReadAllText(Path.Combine(dl, "cab1", "a.txt")));
			Assert.Equal("second a", File.ReadAllText(Path.Combine(dl, "cab1", "a(1).txt")));
			Assert.Equal("b", File.ReadAllText(Path.Combine(dl, "cab1", "docs", "b.txt")));
			Assert.Equal(t1, File.GetLastWriteTime(Path.Combine(dl, "cab1", "a.txt")));
			Assert.Equal(t2, File.GetLastWriteTime(Path.Combine(dl, "cab1", "a(1).txt")));
			Assert.Equal(t3, File.GetLastWriteTime(Path.Combine(dl, "cab1", "docs", "b.txt")));
			Assert.Equal(3, Directory.GetFiles(dl, "*", SearchOption.AllDirectories).Length);
		}

		[Fact]
		public async Task WrongPasswordIsRefusedWithSignatureDoesNotMatch()
		{
			PutTrash(1, "cab1/a.txt", "a", DateTime.Now);
			Account account = SignIn("not the secret");

			TrashFilesResult result = await new DococabApi(false).GetTrashFilesAsync(account, CancellationToken.None);

			// FormTrashCopy は「通信エラー({HttpReasonPhrase}:{ApiErrorReason})」と出す
			Assert.False(result.IsExceptionError, result.Exception?.ToString());
			Assert.Equal(HttpStatusCode.Forbidden, result.HttpStatusCode);
			Assert.Equal("Forbidden:SignatureDoesNotMatch", result.HttpReasonPhrase + ":" + result.ApiErrorReason);
			Assert.Empty(result.TrashFiles);
		}

		[Fact]
		public void DownloadFolderRules()
		{
			// キャビネットフォルダーとその配下は不可、名前の先頭が同じだけの隣は可。空の特殊フォルダー (Mono) は何も含まない
			using (FormMain form = new FormMain())
			{
				Account cabinet = new Account { DordetiaFolder = "/home/u/Cabinet" };
				typeof(FormMain).GetField("Accounts", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new Dictionary<string, Account> { { "u", cabinet } });
				MethodInfo isCabinet = typeof(FormMain).GetMethod("IsDordetiaFolder", BindingFlags.NonPublic | BindingFlags.Instance);
				Assert.True((bool)isCabinet.Invoke(form, new object[] { "/home/u/Cabinet" }));
				Assert.True((bool)isCabinet.Invoke(form, new object[] { "/home/u/Cabinet/sub" }));
				Assert.False((bool)isCabinet.Invoke(form, new object[] { "/home/u/Cabinet2" }));
			}
			MethodInfo isSpecial = typeof(FormMain).GetMethod("IsUnderSpecialFolder", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.True((bool)isSpecial.Invoke(null, new object[] { "/usr/share/x", "/usr/share" }));
			Assert.False((bool)isSpecial.Invoke(null, new object[] { "/tmp/x", "" }));
			Assert.False((bool)isSpecial.Invoke(null, new object[] { "/tmp/x", null }));
		}

		[Fact]
		public void TheProxyPasswordSavedByTheMainProgramIsHandedOnAsTyped()
		{
			// 本体 (002) の設定は認証パスワードを暗号化して保存し、002 と 001 の GetProxy は読んだ平文をそのまま渡す
			Registry.LocalMachine.CreateSubKey(SettingKey).Close();
			Dordetia.Common.Config.ProxyUserMode = (int)RensaRex.ProxyUserModeType.USEPROXY;
			Dordetia.Common.Config.ProxyAddress = "proxy.example";
			Dordetia.Common.Config.ProxyPort = "3128";
			Dordetia.Common.Config.ProxyAuthenticationRequired = 1;
			Dordetia.Common.Config.ProxyAuthenticationAccount = "puser";
			Dordetia.Common.Config.ProxyAuthenticationPassword = "ppass";
			string address, port, account, password;
			Dordetia.Common.Config.GetProxy(false, out address, out port, out account, out password);
			Assert.Equal(new[] { "proxy.example", "3128", "puser", "ppass" }, new[] { address, port, account, password });
			Config.GetProxy(false, out address, out port, out account, out password);
			Assert.Equal(new[] { "proxy.example", "3128", "puser", "ppass" }, new[] { address, port, account, password });
		}

		/// <summary>ごみ箱に 1 件置く: &lt;trash&gt;/&lt;objectId&gt;/&lt;keyName&gt;</summary>
		void PutTrash(long objectId, string keyName, string text, DateTime contentsTime)
		{
			string file = Path.Combine(trash, objectId.ToString(), keyName);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
			File.SetLastWriteTime(file, contentsTime);
		}

		/// <summary>本体クライアントがサインインした形 (レジストリの枠とアカウントDB) を作り、FormMain と同じく読み込む</summary>
		Account SignIn(string password)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingKey))
			{
				key.SetValue("AccountNumber", 1);
				key.SetValue("InstallId", Guid.NewGuid().ToString());
				key.SetValue("UserAPIUrl", server.Url);
				using (RegistryKey slot = key.CreateSubKey("Account00001"))
				{
					slot.SetValue("AccountID", "user1");
					slot.SetValue("SID", WindowsIdentity.GetCurrent().Name);
					slot.SetValue("GUID", guid);
				}
			}
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXLARIO CORPORATION", "RensaRexClient");
			Directory.CreateDirectory(dir);
			db = Path.Combine(dir, guid + "_account.db");
			using (SQLiteConnection connection = new SQLiteConnection("data source=\"" + db + "\""))
			using (SQLiteCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = File.ReadAllText(Schema()) +
					"INSERT INTO ACCOUNT (USER_ID, SID, GUID, PASSWORD, DORDETIA_DIR, BUCKET_NAME, LOGIN_FLG) VALUES (@id, @sid, @guid, @password, @dir, @id, 1);";
				command.Parameters.AddWithValue("@id", "user1");
				command.Parameters.AddWithValue("@sid", WindowsIdentity.GetCurrent().Name);
				command.Parameters.AddWithValue("@guid", guid);
				command.Parameters.AddWithValue("@password", password);
				command.Parameters.AddWithValue("@dir", TestEnv.NewTempDir());
				command.ExecuteNonQuery();
			}
			SQLiteConnection.ClearAllPools();
			return Account.GetAccounts()["user1"];
		}

		static string Schema()
		{
			for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
			{
				string schema = Path.Combine(dir.FullName, "002_RensaRex", "src", "Dordetia", "DB", "account.sql");
				if (File.Exists(schema))
					return schema;
			}
			throw new FileNotFoundException("account.sql");
		}

		internal static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
