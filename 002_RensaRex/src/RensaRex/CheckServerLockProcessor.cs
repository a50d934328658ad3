/*
 * Answers a lock-check request for one path. When the account is online, it sends a HEAD request
 * for the object's key and maps the server's lock headers to no lock, own lock or another user's
 * lock, also updating the local DB lock flag. Process writes the status and owner name to shared
 * memory, or releases the memory when the check ended in Error, the account is unknown or an
 * exception escapes. CheckLock resolves the path to a DB object and retries once; CheckHeadLock
 * performs the request.
 */
using Dordetia.Common;
using Dordetia.DB;
using DordetiaCommon;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Account = Dordetia.Common.Account;

namespace RensaRex
{
	public class CheckServerLockProcessor : DordetiaProcessorBase
	{
		public async override void Process()
		{
			try
			{
				var req_body = new CheckServerLockRequestMessage();
				req_body.Header = requestHeader;
				req_body.Read(Data);

				var lockData = new LockData();
				lockData.LockStatus = LockStatus.NoLocked;
				var lockUserName = string.Empty;

				Account account;
				{
					var guid = req_body.Header.Guid;
					account = DataHelper.GetAccountByGUID(guid.ToString());
				}
				if (account == null)
				{
					new CheckServerLockResponseMessage().DisposeMemory(requestHeader.MemoryName);
					return;
				}

				//-- サーバー上のロック状態を確認する
				//-- オフライン時には定期確認しない
				if (await Utils.InternetGetConnectedState(account.GUID))
				{
					lockData = await CheckLock(account, req_body.Path);
				}

				var resp_body = new CheckServerLockResponseMessage();

				if (lockData.LockStatus != LockStatus.Error)
				{
					resp_body.LockStatus = lockData.LockStatus;
					resp_body.LockUesrName = lockData.LockUserName;
					resp_body.Write(req_body.Header.MemoryName);
				}
				else
				{
					resp_body.DisposeMemory(requestHeader.MemoryName);
				}

			}
			catch (Exception ex)
			{
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				new CheckServerLockResponseMessage().DisposeMemory(requestHeader.MemoryName);
			}
		}

		/// <summary>
		/// クラウド上のオブジェクトのロックの状態確認します
		/// </summary>
		/// <param name="account"></param>
		/// <param name="rpath"></param>
		/// <returns></returns>
		private async Task<LockData> CheckLock(Account account, string rpath)
		{
			//-- サーバー上のロック状態を確認する
			var lockData = new LockData();
			// The DB lookup takes the full local path, so the relative request path is joined to
			// the account folder first.
			ClntObject clntobj = DataHelper.GetClntObjectByPathUpper(account.GUID, Path.Combine(account.DordetiaFolder, rpath));
			if (clntobj == null)
			{
				lockData.LockStatus = LockStatus.Error;
				return lockData;
			}

			lockData = await CheckHeadLock(clntobj, account);
			if (lockData.LockStatus == LockStatus.Error)
			{
				// One retry after 100 ms; a second Error is returned as it is and makes Process
				// release the memory.
				Thread.Sleep(100);
				lockData = await CheckHeadLock(clntobj, account);
			}
			return lockData;
		}

		private async Task<LockData> CheckHeadLock(ClntObject clntobj, Account account)
		{
			var lockData = new LockData();
			bool retry_flag = false;

			// Loops only to repeat the request once after a certificate error; every other path
			// returns or breaks on the first pass.
			while (true)
			{
				try
				{
					//-- headObject リクエスト
					var _req = new HeadObjectRequest(account.IsOtgCollaborate, account.BucketName, clntobj.Key, account.GUID);
					await _req.OnExecuteAsync();
					if (_req.ExceptionConnected != null) { throw _req.ExceptionConnected; }

					//-- リクエスト実行　
					HeadObjectResponse response = (HeadObjectResponse)_req.GetResponse();

					//-- サーバー上がアンロック状態の場合
					if (response.XDordetiaLockStatus == DordetiaLockStatus.Unlocked)
					{
						lockData.LockStatus = LockStatus.NoLocked;
					}
					//-- ロック所有者IDの有無により、自端末保持か
					else if (response.XDordetiaLockOwnerId != string.Empty)
					{
						Log.Write(MethodBase.GetCurrentMethod(), $"SelfLocked:{clntobj.Key}", account, clntobj.Path);
						lockData.LockStatus = LockStatus.SelfLocked;
					}
					else
					{
						Log.Write(MethodBase.GetCurrentMethod(), $"OtherLocked:{clntobj.Key}", account, clntobj.Path);
						lockData.LockStatus = LockStatus.OtherLocked;
						lockData.LockUserName = response.XDordetiaLockOwnerName;
					}

					//-- サーバー上のロック状態によりローカルDB更新.
					if (clntobj != null && clntobj.LockFlg != (int)FlgType.OTHER)
					{
						if (lockData.LockStatus == LockStatus.SelfLocked)
						{
							if ((long)clntobj.LockFlg == (int)FlgType.OFF)
							{
								DataHelper.UpdateLock(account.GUID, clntobj.ID, DordetiaLockStatus.Locked);
							}
						}
						else if (clntobj.LockFlg == (int)FlgType.ON)//-- サーバー上がアンロックなら、ローカルDBがロック(1)ならアンロック
						{
							DataHelper.UpdateLock(account.GUID, clntobj.ID, DordetiaLockStatus.Unlocked);
						}
					}

					//-- 取得したレスポンスを閉じる
					response.Close();
				}
				//-- Web例外
				catch (WebException ex)
				{
					//-- 証明書エラー処理
					if (ex.Message.Contains("証明書") && !retry_flag && account.CertificationPassword != null && account.CertificationFile != null)
					{
						retry_flag = true;
						continue;
					}

					HttpWebResponse errRes = (HttpWebResponse)(ex.Response);
					new GetObjectResponse(errRes);
					if (errRes != null) { errRes.Close(); }
					break;
				}
				//-- 例外
				catch (Exception)
				{
					// On failure the loop ends and lockData keeps the LockStatus it was created
					// with.
					break;
				}
				return lockData;
			}
			return lockData;
		}
	}
}
