/*
 * Looks up the account for a login-status request and reads its stored login flag. It writes the
 * matching shell class ID under CLSID in the account folder's desktop.ini, so that entry follows
 * the login state. The status is then returned through shared memory; an unknown account or an
 * escaping exception releases the memory instead.
 */
using Dordetia.Common;
using Dordetia.DB;
using DordetiaCommon;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RensaRex
{
	public class CheckLogInStatusProcessor : DordetiaProcessorBase
	{
		[DllImport("kernel32.dll")]
		static extern int WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpstring, string lpFileName);

		public override void Process()
		{
			try
			{
				var req_body = new CheckLogInStatusRequestMessage();
				req_body.Header = requestHeader;
				req_body.Read(Data);

				// Stays LogOut when the stored flag cannot be converted below.
				LogInStatus logInStatus = LogInStatus.LogOut;

				Account account;
				{
					var guid = req_body.Header.Guid;
					account = DataHelper.GetAccountByGUID(guid.ToString());
				}
				if (account == null)
				{
					new CheckLogInStatusResponseMessage().DisposeMemory(requestHeader.MemoryName);
					return;
				}

				//-- レジストリ上のshellクラスIDの設定
				string path = System.IO.Path.Combine(account.DordetiaFolder, "desktop.ini");
				string section = ".ShellClassInfo";
				string key = "CLSID";

				try
				{
					logInStatus = (LogInStatus)account.LogInFlg;
				}
				catch (Exception ex)
				{
					Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				}

				try
				{
					if (logInStatus == LogInStatus.LogIn)
					{
						// The two GUID constants distinguish the logged-in and logged-out states;
						// the API creates desktop.ini if it does not exist yet.
						WritePrivateProfileString(section, key, ClantInfo.RensaRexGuid, path);
					}
					else
					{
						WritePrivateProfileString(section, key, ClantInfo.RensaRexLogoutGuid, path);
					}
				}
				catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
				{
					// kernel32 のない環境(Mono)では書かない(CLSID を読むエクスプローラーもない)
				}

				// The response carries the status read above, or LogOut if reading it failed.
				new CheckLogInStatusResponseMessage
				{
					LogInStatus = logInStatus,
				}.Write(req_body.Header.MemoryName);

			}
			catch (Exception ex)
			{
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				new CheckLogInStatusResponseMessage().DisposeMemory(requestHeader.MemoryName);
			}
		}
	}
}
