using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace Tests
{
	/// <summary>テスト共通の環境: Mono のレジストリをテスト専用のフォルダに向け、一時フォルダを作る</summary>
	/// <remarks>Mono はレジストリの置き場所 (MONO_REGISTRY_PATH) を最初の使用時に一度だけ読むため、
	/// レジストリを使うテストはその前に <see cref="Init"/> を呼ぶ。</remarks>
	public static class TestEnv
	{
		/// <summary>このテスト実行のレジストリの置き場所</summary>
		public static readonly string RegistryPath;

		static TestEnv()
		{
			RegistryPath = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
			if (string.IsNullOrEmpty(RegistryPath))
			{
				RegistryPath = NewTempDir();
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
			}
			// 既定の (弱参照の) 接続プールは、プールの接続を使うたびに GC.WaitForPendingFinalizers を呼ぶ。Mono では複数のスレッドが
			// 同時に呼ぶと1つが戻らないことがある (RensaRex のキューのスレッドが DB を開くところで止まる) ので、強参照のプールにする
			System.Data.SQLite.SQLiteConnection.ConnectionPool = System.Data.SQLite.SQLiteConnection.CreatePool("strong", null);
		}

		/// <summary>静的コンストラクタを走らせる</summary>
		public static void Init()
		{
		}

		const string HostName = "RensaRexHost";
		static AppDomain host;

		/// <summary>テストを実行する AppDomain (<see cref="InHost"/>) の中か</summary>
		public static bool InHostDomain { get { return AppDomain.CurrentDomain.FriendlyName == HostName; } }

		/// <summary>
		/// RensaRex を起動する (Program.Initialize) テストを、テストの実行の終わりまで破棄しない AppDomain で動かす。
		/// Mono: 起動処理が開く net.pipe の WCF ホストの受付スレッドは閉じた後も残り、その AppDomain を破棄すると testhost が落ちることがある。
		/// テストの最初で <c>if (TestEnv.InHost (this)) return;</c> と呼ぶ: その AppDomain で同じテストを新しいインスタンスで実行し、失敗はここで報告する。
		/// </summary>
		public static bool InHost(object test, [CallerMemberName] string name = null)
		{
			if (InHostDomain)
				return false;
			if (host == null)
				host = AppDomain.CreateDomain(HostName, null, AppDomain.CurrentDomain.SetupInformation);
			var runner = (HostRunner)host.CreateInstanceAndUnwrap(typeof(HostRunner).Assembly.FullName, typeof(HostRunner).FullName);
			string error = runner.Run(test.GetType().FullName, name);
			if (error != null)
				Assert.Fail(error);
			return true;
		}

		/// <summary>
		/// Mono の WindowsFormsSynchronizationContext は、AppDomain で最初に WinForms を使ったスレッドのコントロール1つへ
		/// すべてを Post する (Windows はスレッドごと)。そのスレッドは前のテストのものなので、今のスレッドへ向け直す
		/// </summary>
		public static void PostToThisThread()
		{
			var target = new System.Windows.Forms.Control();
			target.CreateControl();
			typeof(System.Windows.Forms.WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, target);
		}

		class HostRunner : MarshalByRefObject
		{
			public string Run(string type, string method)
			{
				object test = null;
				PostToThisThread();
				try
				{
					test = Activator.CreateInstance(Type.GetType(type));
					test.GetType().GetMethod(method).Invoke(test, null);
					return null;
				}
				catch (TargetInvocationException e)
				{
					return e.InnerException.ToString();
				}
				finally
				{
					(test as IDisposable)?.Dispose();
				}
			}
		}

		/// <summary>新しい空の一時フォルダを作って返す</summary>
		public static string NewTempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "dordetia-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
