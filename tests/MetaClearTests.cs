using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using DordetiaMetaClear.Common;
using DordetiaMetaClear.Logic;
using DordetiaMetaClear.Model;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>006 データ再構成ツール: アカウント一覧、データ一覧出力、データ再構成</summary>
	public class MetaClearTests : IDisposable
	{
		/// <summary>Mono の ProgramData\IXLARIO CORPORATION\RensaRexClient</summary>
		static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXLARIO CORPORATION", "RensaRexClient");
		static readonly string InstallInfo = Path.Combine(DataDir, "InstallInfo.DordetiaClient.xml");
		static readonly Encoding Sjis = Encoding.GetEncoding("Shift_JIS");

		readonly string temp = TestEnv.NewTempDir();
		readonly List<string> made = new List<string>();
		string savedInstallInfo;

		public MetaClearTests()
		{
			TestEnv.Init();
			Directory.CreateDirectory(DataDir);
		}

		public void Dispose()
		{
			Log log = Log.CreateInstance();
			log.Dispose();
			if (log.LogFile != null)
				made.Add(Path.Combine(log.LogDir, log.LogFile));
			foreach (string f in made)
				File.Delete(f);
			if (savedInstallInfo != null)
				File.WriteAllText(InstallInfo, savedInstallInfo);
			foreach (string p in Directory.GetFileSystemEntries(temp, "*", SearchOption.AllDirectories).Concat(new[] { temp }))
				File.SetAttributes(p, FileAttributes.Normal);
			Directory.Delete(temp, true);
		}

		/// <summary>002 の DB スキーマ (リポジトリの 002_RensaRex/src/Dordetia/DB/*.sql) で DB を作る</summary>
		static void CreateDb(string file, string schema, string sql = null, params object[] values)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "002_RensaRex")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			using (var con = new SQLiteConnection("data source=\"" + file + "\""))
			{
				con.Open();
				using (var cmd = con.CreateCommand())
				{
					cmd.CommandText = File.ReadAllText(Path.Combine(dir, "002_RensaRex", "src", "Dordetia", "DB", schema));
					cmd.ExecuteNonQuery();
					if (sql == null)
						return;
					cmd.CommandText = sql;
					for (int i = 0; i < values.Length; i++)
						cmd.Parameters.AddWithValue("@p" + i, values[i]);
					cmd.ExecuteNonQuery();
				}
			}
		}

		static long Count(string file, string table)
		{
			using (var con = new SQLiteConnection("data source=\"" + file + "\""))
			{
				con.Open();
				using (var cmd = con.CreateCommand())
				{
					cmd.CommandText = "SELECT COUNT(*) FROM " + table;
					return (long)cmd.ExecuteScalar();
				}
			}
		}

		/// <summary>examples/make-account.sh と同じ形のキャビネットフォルダー: desktop.ini、{GUID} フォルダー、入れ子のフォルダーとファイル</summary>
		string MakeCabinet(Guid guid)
		{
			string cab = Path.Combine(temp, "Dordetia");
			Directory.CreateDirectory(Path.Combine(cab, "sub", "deeper"));
			Directory.CreateDirectory(Path.Combine(cab, "{" + guid + "}"));
			File.WriteAllText(Path.Combine(cab, "desktop.ini"), "[.ShellClassInfo] \r\nIconResource=Icon\\RensaRex.ico,0\r\n[PelnoNor]\r\nCabinet = " + cab + "\r\nAccount = {" + guid + "}\r\n", Sjis);
			File.WriteAllText(Path.Combine(cab, "{" + guid + "}", "desktop.ini"), "\r\n[.ShellClassInfo]\r\nLocalizedResourceName=x\r\n", Sjis);
			File.WriteAllText(Path.Combine(cab, "a.txt"), "hello\n");
			File.WriteAllText(Path.Combine(cab, "sub", "b.txt"), "abc");
			File.WriteAllText(Path.Combine(cab, "sub", "deeper", "c.bin"), "");
			return cab;
		}

		static string Stamp(FileSystemInfo info)
		{
			return info.LastWriteTime.ToString("yyyyMMddHHmmss");
		}

		static string[] Sorted(params string[] items)
		{
			return items.OrderBy(i => i, StringComparer.Ordinal).ToArray();
		}

		static string[] LogLines(Log log)
		{
			log.Dispose();
			return File.ReadAllLines(Path.Combine(log.LogDir, log.LogFile), Sjis);
		}

		[Fact]
		public void StartFormListsOnlyTheLogonUsersLiveAccounts()
		{
			string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
			Guid live = Guid.NewGuid(), other = Guid.NewGuid(), deleted = Guid.NewGuid(), noDb = Guid.NewGuid();
			var slots = new[] { Tuple.Create("D000001", user, live, 0), Tuple.Create("D000002", "S-1-5-21-1", other, 0), Tuple.Create("D000003", user, deleted, 1), Tuple.Create("D000004", user, noDb, 0) };
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"software\IXLARIO CORPORATION\RensaRexClient"))
			{
				key.SetValue("AccountNumber", slots.Length);
				for (int i = 0; i < slots.Length; i++)
				{
					using (RegistryKey slot = key.CreateSubKey(string.Format("Account{0:D5}", i + 1)))
					{
						slot.SetValue("AccountID", slots[i].Item1);
						slot.SetValue("SID", slots[i].Item2);
						slot.SetValue("GUID", slots[i].Item3.ToString());
						slot.SetValue("Delete", slots[i].Item4);
					}
					if (slots[i].Item3 == noDb)
						continue;
					string db = Path.Combine(DataDir, slots[i].Item3 + "_account.db");
					made.Add(db);
					CreateDb(db, "account.sql", "INSERT INTO ACCOUNT (USER_ID, SID, GUID, DORDETIA_DIR, LOGIN_FLG) VALUES (@p0, @p1, @p2, @p3, 1)", slots[i].Item1, slots[i].Item2, slots[i].Item3.ToString(), "/cab/" + slots[i].Item1);
				}
			}
			try
			{
				var accounts = DordetiaAccount.GetAccounts();
				var only = Assert.Single(accounts);
				Assert.Equal("D000001", only.UserId);
				Assert.Equal(live, only.Guid);
				Assert.Equal("/cab/D000001", only.DordetiaDirectory);
			}
			finally
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"software\IXLARIO CORPORATION\RensaRexClient", true))
				{
					key.DeleteValue("AccountNumber");
					for (int i = 0; i < slots.Length; i++)
						key.DeleteSubKeyTree(string.Format("Account{0:D5}", i + 1));
				}
			}
		}

		[Fact]
		public void DataListWritesEachFolderAndFileWithSizeAndMd5()
		{
			Guid guid = Guid.NewGuid();
			string cab = MakeCabinet(guid);

			// CheckProgress と同じ順: 数を数えて進捗の最大にし、チェックし、ログのパスを示す
			var dir = new DordetiaDirectory(cab);
			int max = dir.GetObjectCount(), reported = 0;
			dir.CheckProgressChanged += (s, e) => reported++;
			Log log = Log.CreateInstance();
			dir.CheckDordetiaDirectory();
			string[] lines = LogLines(log);

			Func<string, string> folder = p => p + @"\,,," + Stamp(new DirectoryInfo(p));
			Func<string, string, string, string> file = (p, size, md5) => p + "," + size + "," + md5 + "," + Stamp(new FileInfo(p));
			var expected = new[] {
				folder(cab), folder(Path.Combine(cab, "{" + guid + "}")), folder(Path.Combine(cab, "sub")), folder(Path.Combine(cab, "sub", "deeper")),
				file(Path.Combine(cab, "a.txt"), "6", "b1946ac92492d2347c6235b4d2611184"),
				file(Path.Combine(cab, "sub", "b.txt"), "3", "900150983cd24fb0d6963f7d28e17f72"),
				file(Path.Combine(cab, "sub", "deeper", "c.bin"), "0", "d41d8cd98f00b204e9800998ecf8427e"),
			};
			Assert.Equal(Sorted(expected), Sorted(lines));
			Assert.StartsWith(Path.Combine(DataDir, "log", "DordetiaMetaClear_"), Path.Combine(log.LogDir, log.LogFile));
			Assert.Equal(7, max);
			Assert.Equal(max, reported);
		}

		[Fact]
		public void ReconstructionRecreatesTheCabinetAndPutsABlankObjectDb()
		{
			Guid guid = Guid.NewGuid();
			string cab = MakeCabinet(guid);
			File.WriteAllText(Path.Combine(cab, "{" + guid + "}", "conflicted.txt"), "mine");

			// インストールフォルダーの空の object.db と、行のある古い <guid>_object.db
			string install = Path.Combine(temp, "install");
			Directory.CreateDirectory(install);
			CreateDb(Path.Combine(install, "object.db"), "object.sql");
			if (File.Exists(InstallInfo))
				savedInstallInfo = File.ReadAllText(InstallInfo);
			else
				made.Add(InstallInfo);
			File.WriteAllText(InstallInfo, "<InstallInfo><InstallPath>" + install + "</InstallPath><Version>1.0.0.0</Version></InstallInfo>");
			string objectDb = Path.Combine(DataDir, guid + "_object.db");
			made.Add(objectDb);
			CreateDb(objectDb, "object.sql", "INSERT INTO SEQUENCE (PATH_UPPER) VALUES (@p0)", "A.TXT");
			File.WriteAllText(objectDb + "-journal", "");

			var account = new DordetiaAccount { Guid = guid, UserId = "D000001", DordetiaDirectory = cab };
			Log log = Log.CreateInstance();
			DordetiaMetaClear.Forms.Account.Reconstruct(account);
			string[] lines = LogLines(log);

			// 作り直したキャビネット: desktop.ini と {GUID}\desktop.ini だけ、desktop.ini は元のアカウントを指す
			string conflictDir = Path.Combine(cab, "{" + guid + "}");
			Assert.Equal(Sorted(Path.Combine(cab, "desktop.ini"), conflictDir, Path.Combine(conflictDir, "desktop.ini")),
				Sorted(Directory.GetFileSystemEntries(cab, "*", SearchOption.AllDirectories)));
			Assert.Equal(guid, DesktopIni.Load(cab).AccountGuid);
			Assert.Equal(cab, DesktopIni.Load(cab).CabinetPath);
			Assert.Contains("LocalizedResourceName=退避_", File.ReadAllText(Path.Combine(conflictDir, "desktop.ini"), Sjis));

			// 退避したコピー: 競合ファイルだけが残り、消したものと退避時の一覧がログにある
			string aside = cab + "_";
			Assert.Equal(Sorted(Path.Combine(aside, "{" + guid + "}"), Path.Combine(aside, "{" + guid + "}", "conflicted.txt")),
				Sorted(Directory.GetFileSystemEntries(aside, "*", SearchOption.AllDirectories)));
			Assert.Contains(lines, l => l.StartsWith(Path.Combine(aside, "sub", "b.txt") + ",3,900150983cd24fb0d6963f7d28e17f72,"));
			Assert.Contains(Path.Combine(aside, "a.txt"), lines);
			Assert.Contains(Path.Combine(aside, "sub") + @"\", lines);

			// 空の object DB に置き換わり、古いジャーナルは消えている
			Assert.Equal(0, Count(objectDb, "SEQUENCE"));
			Assert.Equal(0, Count(objectDb, "VW_OBJECT"));
			Assert.False(File.Exists(objectDb + "-journal"));
		}

		[Fact]
		public void EscapeNameAndAnExistingAsideFolder()
		{
			string cab = MakeCabinet(Guid.NewGuid());
			Assert.Equal(cab + "_", new DordetiaDirectory(cab).EscapedDirectory);
			var dir = new DordetiaDirectory(cab + Path.DirectorySeparatorChar);
			Assert.Equal(cab + "_", dir.EscapedDirectory);

			// 同名の退避先があれば何も動かさずに止める
			Directory.CreateDirectory(cab + "_");
			var ex = Assert.Throws<EscapedDirectoryException>(() => dir.EscapeDirectory());
			Assert.Contains(cab + "_", ex.Message);
			Assert.True(File.Exists(Path.Combine(cab, "sub", "b.txt")));
			Assert.True(File.Exists(Path.Combine(cab, "desktop.ini")));
		}

		[Fact]
		public void DesktopIniAccountIsReadInEveryWrittenFormAndRequired()
		{
			Guid guid = Guid.NewGuid();
			string cab = Path.Combine(temp, "c");
			Directory.CreateDirectory(cab);
			string ini = Path.Combine(cab, "desktop.ini");

			File.WriteAllText(ini, "[.ShellClassInfo]\r\nAccount = {0}\r\n[pelnonor]\r\nCabinet=" + cab + "\r\naccount={{" + guid + "}}\r\n", Sjis);
			DesktopIni read = DesktopIni.Load(cab);
			Assert.Equal(guid, read.AccountGuid);
			Assert.Equal(cab, read.CabinetPath);
			Assert.Equal("{" + guid + "}", read.ConflictDirectoryName);

			// 再構成で書いたものを読み返せる
			read.CreateDesktopIni(cab);
			Assert.Equal(guid, DesktopIni.Load(cab).AccountGuid);

			// Account が無ければ何かを動かす前に止まる
			File.SetAttributes(cab, FileAttributes.Normal);
			File.SetAttributes(ini, FileAttributes.Normal);
			File.WriteAllText(ini, "[PelnoNor]\r\nCabinet = " + cab + "\r\n", Sjis);
			Assert.Throws<FormatException>(() => new DordetiaDirectory(cab));
		}
	}
}
