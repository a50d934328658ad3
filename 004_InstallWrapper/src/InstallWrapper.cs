/*
 * Runs a hidden form that gates an installer on the .NET Framework registry release value,
 * launches install.exe elevated and hands its exit code back through Main. The Load handler does
 * all the work: prerequisite check, SQLite interop DLL swap on 64-bit systems, silent-mode
 * detection from the command line or a temp marker file, and an optional launch of the installed
 * program. Every path ends in Close, so Application.Run returns and Main returns ResultCode as the
 * process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Win32;

namespace InstallWrapper
{
	public partial class InstallWrapper : Form
	{
		/// <summary>
		/// Process exit code returned by Main: 0 by default, 1 on cancel or error, otherwise
		/// install.exe's exit code.
		/// </summary>
		public int ResultCode = 0;

		public InstallWrapper ()
		{
			InitializeComponent ();
		}

		private static bool existNET462 ()
		{
			bool ret = false;
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey ("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full");
				// The Release DWORD must exist and be at least 394802; a missing key or value
				// gives false.
				if (rk != null && rk.GetValue ("Release") != null && Convert.ToInt32 (rk.GetValue ("Release")) >= 394802)
				{
					ret = true;
				}
			}
			finally
			{
				if (rk != null)
				{
					rk.Close ();
				}
			}
			return ret;
		}

		private void InstallWrapper_Load (object sender, EventArgs e)
		{
			// Hides the form so only the message boxes and child processes are seen.
			Visible = false;

			string markPath = "";

			try
			{
				if (!existNET462 ())
				{
					if (MessageBox.Show (this, ".NET Framework 4.6.2 がインストールされていないため、インストールまたはアップデートできません。" +
					"\n\n" +
					"どこでもキャビネット Windowsクライアント版アプリ Ver3.1 をご利用するには、Microsoft が提供する.NET Framework 4.6.2 が必要になります。" +
					"\n\n" +
					"詳細を確認しますか？", "どこでもキャビネット Windowsクライアント版アプリ セットアップ"
					, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
					{
						// Choosing Yes opens the page and returns with ResultCode still 0.
						Process.Start ("https://vendor.example/support/tool/win_client_net462.html");
					}
					else
					{
						ResultCode = 1;
						MessageBox.Show (this, "インストールを中止しました。"
						, "どこでもキャビネット Windowsクライアント版アプリ セットアップ"
						, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					return;
				}
				else
				{
					if (Environment.Is64BitOperatingSystem)
					{
						string currentDirectory = Application.StartupPath;
						string baseSrc = Path.Combine (currentDirectory, "SQLite.Interop64.dll");
						string baseDst = Path.Combine (currentDirectory, "SQLite.Interop.dll");
						// Overwrites any existing SQLite.Interop.dll with the 64-bit copy kept
						// beside the wrapper.
						File.Copy (baseSrc, baseDst, true);
					}

					var cmd_args = Environment.GetCommandLineArgs ();

					bool is_silent = cmd_args.Contains ("/s") || cmd_args.Contains ("/S");

					if (!is_silent)
					{
						var tmp_filename = "dococab_client_update_silent";
						markPath = Path.Combine (Path.GetTempPath (), tmp_filename + ".runonce");
						// A leftover marker forces silent mode and appends "/s", so install.exe
						// receives it as if typed. markPath is set only in this non-silent branch,
						// so finally deletes the marker only then.
						if (File.Exists (markPath))
						{
							is_silent = true;
							var t = cmd_args.Length;
							Array.Resize (ref cmd_args, t + 1);
							cmd_args [t] = "/s";
						}
					}
					var psInfo = new ProcessStartInfo ();
					if (is_silent)
					{
						var tmp_path = "";
						try
						{
							// In silent mode install.exe is found next to the wrapper's own path;
							// a failure leaves tmp_path empty, giving a relative "install.exe".
							tmp_path = Path.GetDirectoryName (cmd_args [0]);
						}
						catch (Exception)
						{
						}
						psInfo.FileName = Path.Combine (tmp_path, "install.exe");
					}
					else
					{
						psInfo.FileName = Path.Combine ("install.exe");
					}
					if (is_silent)
					{
						// Only silent runs forward arguments, joining every element of cmd_args,
						// the first included.
						psInfo.Arguments = String.Join (" ", cmd_args);
					}
					psInfo.CreateNoWindow = true;
					psInfo.UseShellExecute = true;
					// Shell execute with "runas" asks for elevation.
					psInfo.Verb = "runas";
					var p = Process.Start (psInfo);
					p.WaitForExit ();
					ResultCode = p.ExitCode;

					if (!is_silent && !cmd_args.Contains ("/m") && !cmd_args.Contains ("/M"))
					{
						string cfgPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData),
							Application.CompanyName, Application.ProductName, ConfigFile);
						if (File.Exists (cfgPath))
						{
							XDocument doc = XDocument.Load (cfgPath);
							// If InstallPath is absent, Value throws and the outer catch sets
							// ResultCode to 1 after the install has already run.
							string dstPath = doc.XPathSelectElement ("InstallInfo/InstallPath").Value;
							if (Directory.Exists (dstPath))
							{
								psInfo = new ProcessStartInfo ();
								psInfo.FileName = Path.Combine (dstPath, "RensaRex.exe");
								psInfo.CreateNoWindow = true;
								psInfo.UseShellExecute = false;
								System.Diagnostics.Process.Start (psInfo);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show (this, "インストール準備時にエラーが発生しました。" +
				"\n" + ex.Message
				, "どこでもキャビネット Windowsクライアント版アプリ セットアップ"
				, MessageBoxButtons.OK, MessageBoxIcon.Error);
				ResultCode = 1;
				return;
			}
			finally
			{
				if (!string.IsNullOrEmpty (markPath))
				{
					try
					{
						File.Delete (markPath);
					}
					catch (Exception)
					{
					}
				}
				// Closing here ends Application.Run whether the handler returned early, threw or
				// finished.
				Close ();
			}
		}

		public static readonly string ConfigFile = "InstallInfo.DordetiaClient.xml";

		internal static bool existNET48 ()
		{
			bool ret = false;
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey ("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full");
				// Same check as existNET462 with a higher threshold, 528040.
				if (rk != null && rk.GetValue ("Release") != null && Convert.ToInt32 (rk.GetValue ("Release")) >= 528040)
				{
					ret = true;
				}
			}
			finally
			{
				if (rk != null)
				{
					rk.Close ();
				}
			}
			return ret;
		}
	}

	internal static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static int Main ()
		{
			var wrap = new InstallWrapper ();
			Application.Run (wrap);
			return wrap.ResultCode;
		}
	}
}
