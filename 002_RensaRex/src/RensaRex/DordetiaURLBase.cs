/*
 * Keeps two process-wide maps from an account GUID to a base URL, one for the App server and one
 * for the user management API, behind a single lazily created instance. Every accessor is an
 * instance method, so it is reached through Instance. The first call to Instance also creates both
 * maps and the lock object, so they exist before any set, get or delete runs. Each method takes
 * the same lock and swallows every exception. A failed call leaves the maps as they were, and a
 * failed lookup yields an empty string.
 */
using System;
using System.Collections.Generic;

namespace RensaRex
{
	/// <summary>
	/// Docabサーバで利用するURLを、アカウントGUIDごとに管理する静的クラスです。
	/// App用とユーザー管理API用のURLを保持します。
	/// </summary>
	internal class DordetiaURLBase
	{
		private static DordetiaURLBase urlbase;
		private static Dictionary<string, string> docaburlbaselist;
		private static Dictionary<string, string> userapiurlbaselist;
		private static object lockobj;

		private DordetiaURLBase()
		{
		}

		/// <summary>
		/// DordetiaURLBaseのインスタンスにアクセスするための静的getアクセサです。
		/// </summary>
		public static DordetiaURLBase Instance
		{
			get
			{
				if (urlbase == null)
				{
					urlbase = new DordetiaURLBase();
					docaburlbaselist = new Dictionary<string, string>();
					userapiurlbaselist = new Dictionary<string, string>();
					lockobj = new Object();
				}

				return urlbase;
			}
		}

		/// <summary>
		/// App用DocabサーバのURLを設定します。
		/// </summary>
		/// <param name="accountGuid">アカウントGUID</param>
		/// <param name="urlbase">URL</param>
		public void SetDordetiaUrlBase(string accountGuid, string urlbase)
		{
			try
			{
				lock (lockobj)
				{
					// Assignment through the indexer adds a new key or replaces an existing URL. A
					// null GUID throws inside the try and is silently ignored.
					docaburlbaselist[accountGuid] = urlbase;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// ユーザー管理API用のURLを設定します。
		/// </summary>
		/// <param name="accountGuid">アカウントGUID</param>
		/// <param name="urlbase">URL</param>
		public void SetUserApiUrlBase(string accountGuid, string urlbase)
		{
			try
			{
				lock (lockobj)
				{
					userapiurlbaselist[accountGuid] = urlbase;
				}
			}
			catch
			{
			}
		}


		/// <summary>
		/// 指定されたアカウントGUIDのApp用DocabサーバのURLを取得します。
		/// </summary>
		/// <param name="accountGuid">アカウントGUID</param>
		/// <returns>App用DocabサーバのURL。取得できなかった場合は、空文字を返します。</returns>
		public string GetDordetiaUrlBase(string accountGuid)
		{
			string urlbase = "";

			try
			{
				lock (lockobj)
				{
					// The indexer throws KeyNotFoundException for an unknown GUID, and the empty
					// catch turns that into the empty string set above.
					urlbase = docaburlbaselist[accountGuid];
				}
			}
			catch
			{
			}

			return urlbase;
		}

		/// <summary>
		/// 指定されたアカウントGUIDのユーザー管理API用のURLを取得します。
		/// </summary>
		/// <param name="accountGuid">アカウントGUID</param>
		/// <returns>ユーザー管理API用のURL。取得できなかった場合は、空文字を返します。</returns>
		public string GetUserApiUrlBase(string accountGuid)
		{
			string urlbase = "";

			try
			{
				lock (lockobj)
				{
					// The "/usr" suffix is added on every read and never stored, so a URL stored
					// as "X" comes back as "X/usr". An unknown GUID still yields an empty string,
					// not "/usr".
					urlbase = userapiurlbaselist[accountGuid] + "/usr";
				}
			}
			catch
			{
			}

			return urlbase;
		}


		/// <summary>
		/// 指定されたアカウントGUIDのApp用DocabサーバのURLを削除します。
		/// </summary>
		/// <param name="accountGuid">アカウントGUID</param>
		public void DeleteDordetiaUrlBase(string accountGuid)
		{
			try
			{
				lock (lockobj)
				{
					// Remove returns false for a GUID that is not present, so deleting twice
					// changes nothing.
					docaburlbaselist.Remove(accountGuid);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// 指定されたアカウントGUIDのユーザー管理API用のURLを削除します。
		/// </summary>
		/// <param name="accountGuid">アカウントGUID</param>
		public void DeleteUserApiUrlBase(string accountGuid)
		{
			try
			{
				lock (lockobj)
				{
					userapiurlbaselist.Remove(accountGuid);
				}
			}
			catch
			{
			}
		}
	}
}
