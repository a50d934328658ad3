using System;
using System.IO;

namespace Tests
{
	/// <summary>テスト共通の環境: Mono のレジストリをテスト専用のフォルダに向け、一時フォルダを作る</summary>
	/// <remarks>Mono はレジストリの置き場所 (MONO_REGISTRY_PATH) を最初の使用時に一度だけ読むため、
	/// レジストリを使うテストはその前に <see cref="Init"/> を呼ぶ。</remarks>
	public static class TestEnv
	{
		/// <summary>このテスト実行のレジストリの置き場所</summary>
		public static readonly string RegistryPath;

		static TestEnv ()
		{
			RegistryPath = Environment.GetEnvironmentVariable ("MONO_REGISTRY_PATH");
			if (string.IsNullOrEmpty (RegistryPath))
			{
				RegistryPath = NewTempDir ();
				Environment.SetEnvironmentVariable ("MONO_REGISTRY_PATH", RegistryPath);
			}
		}

		/// <summary>静的コンストラクタを走らせる</summary>
		public static void Init ()
		{
		}

		/// <summary>新しい空の一時フォルダを作って返す</summary>
		public static string NewTempDir ()
		{
			string dir = Path.Combine (Path.GetTempPath (), "dordetia-test-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (dir);
			return dir;
		}
	}
}
