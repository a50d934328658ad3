/*
 * Logs an account out in response to a query. It sets the stored login flag to LogOut, saves the
 * account, replaces its entry in the in-memory account table and writes the response.
 */
using Dordetia.DB;
using DordetiaCommon;
using System;
using System.Reflection;
using Account = Dordetia.Common.Account;
using Log = Dordetia.Common.Log;

namespace RensaRex
{
	public class QueryLogOutProcessor : DordetiaProcessorBase
	{
		public override void Process()
		{
			string id = "";
			var dt = DateTime.Now;
			try
			{
				var req_body = new QueryLogOutRequestMessage();
				req_body.Header = requestHeader;
				req_body.Read(Data);

				var resp_header = new ResponseMessageHeader
				{
					Version = 100,
					ProcessCode = ProcessCode.QueryLogOut,
					Guid = requestHeader.Guid,
				};

				Account account = DataHelper.GetAccountByGUID(req_body.Header.Guid.ToString());

				if (account == null)
				{
					//--== エラー応答電文セット ==--//
					new QueryLogOutResponseMessage().DisposeMemory(requestHeader.MemoryName);
					return;
				}

				// id stays empty when the account is not found, so the operation log written in
				// finally then has no account ID.
				id = account.ID;

				//-- ログアウト
				try
				{
					account.LogInFlg = (int)LogInStatus.LogOut;
					DataHelper.UpdateAccount(account);
					// The in-memory table is keyed by the lowercased account ID.
					Static.Instance.Accounts[id.ToLower()] = account;
					resp_header.ReturnCode = ReturnCode.Success;
				}
				catch (Exception ex)
				{
					// A failed logout is only logged; the normal response is still written below.
					Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				}

				//--== 応答電文セット ==--//
				new QueryLogOutResponseMessage().Write(req_body.Header.MemoryName);
				return;
			}
			catch (Exception ex)
			{
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				new QueryLogOutResponseMessage().DisposeMemory(requestHeader.MemoryName);
				return;
			}
			finally
			{
				Log.WriteOperation(Properties.Resources.OperationTypeLogOut, Properties.Resources.messStart, id, dt);
			}
		}
	}
}
