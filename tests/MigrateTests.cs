using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>005 移行ツール: FormMain のステップを、テストが作った旧クライアント (V2) のインストールと、
	/// 空いたポートで動かすクラウドのスタンドインに対して実行する</summary>
	/// <remarks>移行ツールは UserAPIUrl を app.config (ConfigurationManager.AppSettings) から読む。Mono は一度読んだ構成を
	/// 読み直さないので、UserAPIUrl を書いた構成ファイルで別の AppDomain を作り、その中で FormMain を動かす。</remarks>
	public class MigrateTests : IDisposable
	{
		private readonly string dir = TestEnv.NewTempDir();
		private readonly string companyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXLARIO CORPORATION");
		private readonly string installInfo;
		private readonly bool madeCompanyDir;
		private readonly CloudServer.Server server = new CloudServer.Server();
		private readonly AppDomain domain;
		private readonly Steps form;

		public MigrateTests()
		{
			TestEnv.Init();
			// <ProgramData>\IXLARIO CORPORATION\InstallInfo.Dordetia.xml → 旧インストールのフォルダー
			madeCompanyDir = !Directory.Exists(companyDir);
			Directory.CreateDirectory(companyDir);
			installInfo = Path.Combine(companyDir, "InstallInfo.Dordetia.xml");
			File.WriteAllText(installInfo, "<InstallInfo><InstallPath>" + dir + "</InstallPath></InstallInfo>");
			// server.db: 2 アカウント、自動ダウンロードの行 (一覧に出ない行も)、CONFIG
			using (SQLiteConnection con = new SQLiteConnection("data source=" + Path.Combine(dir, "server.db")))
			{
				con.Open();
				Execute(con, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.sql")));
				Execute(con, "INSERT INTO CONFIG VALUES (30, 500, 24, 1024, 1, 0)");
				foreach (string id in new[] { "user1", "user2" })
				{
					Execute(con, "INSERT INTO ACCOUNT (GUID, USER_ID, PASSWORD, DORDETIA_DIR, ESCAPED_DIR) VALUES (@id, @id, @key, @dir, @escaped)",
						"@id", id, "@key", "key-" + id, "@dir", Path.Combine(dir, id), "@escaped", Path.Combine(dir, id + "_old"));
				}
				foreach (string[] row in new[] { new[] { "user1", "cab/b.txt", "1", "0" }, new[] { "user1", "cab/a.txt", "1", "0" },
					new[] { "user1", "cab/manual.txt", "0", "0" }, new[] { "user1", "cab/deleted.txt", "1", "1" }, new[] { "user2", "x/c.txt", "1", "0" } })
				{
					Execute(con, "INSERT INTO CLNT_OBJECT (OWNER, PATH, AUTO_FLG, DEL_FLG) VALUES (@owner, @path, @auto, @del)",
						"@owner", row[0], "@path", row[1], "@auto", row[2], "@del", row[3]);
				}
			}
			// 旧クライアントのレジストリ
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"software\IXLARIO CORPORATION\RensaRex"))
			{
				key.SetValue("DordetiaServerUrl", "http://127.0.0.1:1");
				key.SetValue("ServerSyncSpan", 20);
			}
			// スタンドインはアカウントの PASSWORD 列を署名鍵として知っている
			server.Accounts["user1"] = "key-user1";
			server.Accounts["user2"] = "key-user2";
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			server.Start(port);
			string config = Path.Combine(dir, "migrate.exe.config");
			File.WriteAllText(config, "<configuration><appSettings><add key=\"UserAPIUrl\" value=\"" + server.Url + "\" /></appSettings></configuration>");
			domain = AppDomain.CreateDomain("migrate", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
			form = (Steps)domain.CreateInstanceAndUnwrap(typeof(Steps).Assembly.FullName, typeof(Steps).FullName);
		}

		public void Dispose()
		{
			form.Dispose();
			AppDomain.Unload(domain);
			server.Stop();
			Registry.LocalMachine.DeleteSubKeyTree(@"software\IXLARIO CORPORATION\RensaRex", false);
			File.Delete(installInfo);
			if (madeCompanyDir && !Directory.EnumerateFileSystemEntries(companyDir).Any())
			{
				Directory.Delete(companyDir);
			}
			Directory.Delete(dir, true);
		}

		[Fact]
		public void StepsCheckAuthenticateAndReadTheOldInstall()
		{
			Assert.Null(form.CheckEnvironment());
			Assert.Equal(new[] { "user1", "user2" }, form.AccountIds());
			Assert.Null(form.Authenticate());
			Assert.Null(form.SaveInfoV2());
			Assert.Equal("http://127.0.0.1:1", form.Setting("DordetiaServerUrl"));
			Assert.Equal("20", form.Setting("ServerSyncSpan"));
			Assert.Equal("1024", form.Setting("CacheTotalSize"));
			Assert.Equal(new[] { "cab/a.txt", "cab/b.txt" }, form.SaveDownloadList("user1"));
			Assert.Equal(new[] { "x/c.txt" }, form.SaveDownloadList("user2"));
		}

		[Fact]
		public void WrongPasswordEndsInAuthenticateError()
		{
			server.Accounts["user2"] = "another key";
			Assert.Null(form.CheckEnvironment());
			Assert.Equal(Resource("messAuthencateError"), form.Authenticate());
		}

		[Fact]
		public void CheckEnvironmentReportsMissingInstallInfoExistingEscapedPathAndAnUnreadableAccount()
		{
			File.Delete(installInfo);
			Assert.Equal(Resource("messNotExistInstallInfo"), form.CheckEnvironment());
			File.WriteAllText(installInfo, "<InstallInfo><InstallPath>" + dir + "</InstallPath></InstallInfo>");
			Directory.CreateDirectory(Path.Combine(dir, "user2_old"));
			Assert.Equal(Resource("messExistEscapedPath"), form.CheckEnvironment());
			// 2 件目のアカウントの行が読めない (IS_SECURE が int に入らない) とき、1 件目だけで先へ進まない
			Directory.Delete(Path.Combine(dir, "user2_old"));
			using (SQLiteConnection con = new SQLiteConnection("data source=" + Path.Combine(dir, "server.db")))
			{
				con.Open();
				Execute(con, "UPDATE ACCOUNT SET IS_SECURE = 4294967296 WHERE GUID = 'user2'");
			}
			Assert.Equal(Resource("messCheckEnvUnkownError"), form.CheckEnvironment());
		}

		private static string Resource(string name)
		{
			return new ResourceManager("migrate.Properties.Resources", typeof(migrate.FormMain).Assembly).GetString(name);
		}

		private static void Execute(SQLiteConnection con, string sql, params string[] parameters)
		{
			using (SQLiteCommand cmd = con.CreateCommand())
			{
				cmd.CommandText = sql;
				for (int i = 0; i < parameters.Length; i += 2)
				{
					cmd.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
				}
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>移行ツールの AppDomain の中で FormMain のステップを呼び、結果を AppDomain を越えられる形で返す</summary>
		public class Steps : MarshalByRefObject, IDisposable
		{
			private readonly migrate.FormMain form = new migrate.FormMain();

			public string CheckEnvironment() { return form.CheckEnvironment(); }
			public string[] AccountIds() { return form.Accounts.Select(a => a.USER_ID).ToArray(); }
			public string Authenticate() { return Task.Run(() => form.Authenticate()).Result; }
			public string SaveInfoV2() { return form.SaveInfoV2(); }
			public string Setting(string name) { return Convert.ToString(typeof(migrate.Config).GetProperty(name).GetValue(form.ConfigV2, null)); }
			/// <summary>一覧を読み、そのうち guid のアカウントの分を返す</summary>
			public string[] SaveDownloadList(string guid) { form.SaveDownloadList(); return form.DownloadList[guid].ToArray(); }
			public void Dispose() { form.Dispose(); }
		}
	}
}
