extern alias RenneLor;

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using FormMain = RenneLor::RenneLor.FormMain;
using WshShortcut = RenneLor::IWshRuntimeLibrary.WshShortcut;
using WshShell = RenneLor::IWshRuntimeLibrary.WshShell;

namespace Tests
{
	/// <summary>008 のアンインストーラー: Shown が確認の後に順に実行する処理を、一時フォルダに置いたインストールに対して実行する</summary>
	/// <remarks>処理は CommonApplicationData (Mono では /usr/share) の下を消すので、前からあったものは退避して戻す。
	/// StopDordetia は "RensaRex" という名前のプロセスを終了させる。再起動の問い合わせ (Reboot) は呼ばない。</remarks>
	public class RenneLorTests : IDisposable
	{
		const string SettingKey = @"software\IXLARIO CORPORATION\RensaRexClient";
		const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
		const string Panel = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
		static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXLARIO CORPORATION", "RensaRexClient");
		static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

		readonly string guid = Guid.NewGuid().ToString(), install, cabinet, lnk;
		readonly string made;
		readonly bool madeDesktop;
		readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();
		readonly FormMain form = new FormMain();

		public RenneLorTests()
		{
			TestEnv.Init();
			made = new[] { Path.GetDirectoryName(Data), Data, Path.Combine(Data, "log") }.FirstOrDefault(d => !Directory.Exists(d));
			madeDesktop = !Directory.Exists(Desktop);
			Directory.CreateDirectory(Path.Combine(Data, "log"));
			Directory.CreateDirectory(Desktop);
			// このマシンに前からある、処理が消すファイルは退避して後で戻す
			foreach (string f in new[] { "InstallInfo.DordetiaClient.xml", "delown.bat" }.Select(f => Path.Combine(Data, f)).Where(File.Exists)
				.Concat(Directory.GetFiles(Path.Combine(Data, "log"), "Dordetia*_*.log", SearchOption.AllDirectories)))
			{
				saved[f] = File.ReadAllBytes(f);
			}
			File.Delete(Path.Combine(Data, "InstallInfo.DordetiaClient.xml"));
			install = TestEnv.NewTempDir();
			cabinet = TestEnv.NewTempDir();
			lnk = Path.Combine(Desktop, guid + ".lnk");

			// 本体のインストールが置くもの: プログラムファイル、アカウントの枠、キャビネットフォルダ、デスクトップのショートカット
			foreach (string f in new[] { "RensaRex.exe", "log4net.dll", "PelnoNor.dll", "account.db", "Icon/RensaRex.ico", "RensaRex.exe.WebView2/EBWebView/x" })
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(install, f)));
				File.WriteAllText(Path.Combine(install, f), "x");
			}
			using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(SettingKey))
			{
				rk.SetValue("AccountNumber", 1);
				rk.SetValue("InstallId", Guid.NewGuid().ToString());
			}
			using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(SettingKey + @"\Account00001"))
			{
				rk.SetValue("AccountID", "D000001");
				rk.SetValue("SID", Environment.UserName);
				rk.SetValue("GUID", guid);
			}
			Directory.CreateDirectory(Path.Combine(cabinet, "{" + guid + "}", "sub"));
			File.WriteAllText(Path.Combine(cabinet, "desktop.ini"), "[PelnoNor]\r\nAccount = {" + guid + "}\r\n");
			File.WriteAllText(Path.Combine(cabinet, "{" + guid + "}", "desktop.ini"), "[.ShellClassInfo]\r\n");
			File.WriteAllText(Path.Combine(cabinet, "{" + guid + "}", "sub", "dococabi.ini"), "");
			((WshShortcut)new WshShell().CreateShortcut(lnk)).TargetPath = cabinet;
		}

		public void Dispose()
		{
			form.Dispose();
			foreach (string f in new[] { "delown.bat", guid + "_account.db", "InstallInfo.DordetiaClient.xml", @"log/Dordetia_20240101.log", @"log/DordetiaOpe_20240101.log" })
			{
				File.Delete(Path.Combine(Data, f));
			}
			File.Delete(lnk);
			File.Delete(Path.Combine(Desktop, guid + "-other.lnk"));
			foreach (var kv in saved.Where(kv => !File.Exists(kv.Key)))
			{
				File.WriteAllBytes(kv.Key, kv.Value);
			}
			if (made != null)
			{
				Directory.Delete(made, true);
			}
			if (madeDesktop)
			{
				Directory.Delete(Desktop, true);
			}
			foreach (string dir in new[] { install, cabinet }.Where(Directory.Exists))
			{
				Directory.Delete(dir, true);
			}
			using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RunOnceKey))
			{
				rk.DeleteValue("RensaRexClient", false);
			}
			Registry.LocalMachine.DeleteSubKeyTree(SettingKey, false);
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\{" + guid.ToUpper() + "}", false);
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{" + guid.ToUpper() + "}", false);
			using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Panel, true))
			{
				rk?.DeleteValue("{" + guid.ToUpper() + "}", false);
			}
		}

		/// <summary>本体の DB 層のスキーマ (002 の account.sql) で &lt;GUID&gt;_account.db を作り、アカウントを 1 行入れる</summary>
		void CreateAccountDb([CallerFilePath] string here = "")
		{
			string sql = File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "..", "002_RensaRex", "src", "Dordetia", "DB", "account.sql"));
			using (var conn = new SQLiteConnection("data source=\"" + Path.Combine(Data, guid + "_account.db") + "\";pooling=false"))
			{
				conn.Open();
				new SQLiteCommand(sql, conn).ExecuteNonQuery();
				var cmd = new SQLiteCommand("INSERT INTO ACCOUNT (USER_ID, SID, GUID, PASSWORD, DORDETIA_DIR, LOGIN_FLG) VALUES ('D000001', @sid, @guid, 'key', @dir, 1)", conn);
				cmd.Parameters.AddWithValue("@sid", Environment.UserName);
				cmd.Parameters.AddWithValue("@guid", guid);
				cmd.Parameters.AddWithValue("@dir", cabinet);
				cmd.ExecuteNonQuery();
			}
		}

		void WriteInstallInfo(string body)
		{
			File.WriteAllText(Path.Combine(Data, "InstallInfo.DordetiaClient.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<InstallInfo>" + body + "</InstallInfo>");
		}

		/// <summary>FormMain の処理 (private async Task&lt;ResultCode&gt;) を 1 つ実行し、結果の名前を返す</summary>
		/// <remarks>スレッドプールから呼ぶ: フォームを作ったこのスレッドにはメッセージループがなく、処理の await がここに戻れない</remarks>
		string Step(string name)
		{
			// 画面のスレッドで動く Uninstall と違い、await の続きはプールで (前のテストが画面を作ったスレッドの同期コンテキストを拾わない)
			object task = Task.Run(() =>
			{
				SynchronizationContext.SetSynchronizationContext(null);
				return typeof(FormMain).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
			}).Result;
			return task.GetType().GetProperty("Result").GetValue(task).ToString();
		}

		[Fact]
		public void UninstallRemovesTheInstall()
		{
			CreateAccountDb();
			WriteInstallInfo("<InstallPath>" + install + "</InstallPath><Version>3.1.0.0</Version>");
			// 本体のログ (002 は log フォルダに書く) とナビゲーションウィンドウの登録
			File.WriteAllText(Path.Combine(Data, "log", "Dordetia_20240101.log"), "");
			File.WriteAllText(Path.Combine(Data, "log", "DordetiaOpe_20240101.log"), "");
			string other = Path.Combine(Desktop, guid + "-other.lnk");
			((WshShortcut)new WshShell().CreateShortcut(other)).TargetPath = install;
			string g = "{" + guid.ToUpper() + "}";
			Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + g).Close();
			Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + g).Close();
			using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(Panel))
			{
				rk.SetValue(g, 1);
			}

			// Uninstall と同じ順 (RemoveShellExt が InstallPath を読み、後の処理がそれを使う)
			foreach (string step in new[] { "StopDordetia", "Delete2StartUp", "RemoveShellExt", "ReloadExp", "DeleteLogs", "DeletePrograms",
				"DeleteFolder2StartMenu", "DeleteRegistry", "DeleteConfigXml", "SetDeleteUninstaller" })
			{
				Assert.Equal("OK", Step(step));
			}

			Assert.False(Directory.Exists(install));
			Assert.False(File.Exists(Path.Combine(Data, "InstallInfo.DordetiaClient.xml")));
			Assert.Empty(Directory.GetFiles(Path.Combine(Data, "log"), "Dordetia*_20240101.log"));
			Assert.Null(Registry.LocalMachine.OpenSubKey(SettingKey));
			Assert.False(File.Exists(lnk));
			Assert.True(File.Exists(other));
			Assert.Empty(Directory.GetFiles(cabinet, "*.ini", SearchOption.AllDirectories));
			Assert.True(Directory.Exists(Path.Combine(cabinet, "Dordetia{" + guid + "}", "sub")));
			Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + g));
			Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + g));
			using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Panel))
			{
				Assert.Null(rk.GetValue(g));
			}
			// 次の起動で一度だけ、残ったファイルと ProgramData のフォルダを消すバッチ
			Assert.Contains("rd \"" + install + "\"", File.ReadAllText(Path.Combine(Data, "delown.bat")));
			using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(RunOnceKey))
			{
				Assert.Equal("\"" + Data + "\\delown.bat\"", rk.GetValue("RensaRexClient"));
			}
		}

		[Fact]
		public void AnInstallFolderWithAnAmpersandInItsNameIsRemovedToo()
		{
			// インストール情報の XML では & は &amp; と書かれている
			string folder = install + "&co";
			Directory.Move(install, folder);
			WriteInstallInfo("<InstallPath>" + install + "&amp;co</InstallPath><Version>3.1.0.0</Version>");
			Assert.Equal("OK", Step("RemoveShellExt"));
			Assert.Equal("OK", Step("DeletePrograms"));
			bool left = File.Exists(Path.Combine(folder, "RensaRex.exe"));
			if (Directory.Exists(folder))
				Directory.Move(folder, install);
			Assert.False(left);
		}

		[Fact]
		public void MissingAccountDbOrInstallInfoIsReportedAsTheCodeDoes()
		{
			// アカウントの DB がなければその枠は読まれず、キャビネットとショートカットは残る。
			// インストール情報がなければ InstallPath が空のままで、プログラムファイルも残る (どちらも OK)
			Assert.Equal("OK", Step("RemoveShellExt"));
			Assert.Equal("OK", Step("DeletePrograms"));
			Assert.True(File.Exists(lnk));
			Assert.True(File.Exists(Path.Combine(cabinet, "desktop.ini")));
			Assert.True(Directory.Exists(Path.Combine(cabinet, "{" + guid + "}")));
			Assert.True(File.Exists(Path.Combine(install, "RensaRex.exe")));

			// InstallPath のないインストール情報はエラーで、Uninstall はそこで止まる
			WriteInstallInfo("<Version>3.1.0.0</Version>");
			Assert.Equal("Error", Step("RemoveShellExt"));
		}
	}
}
