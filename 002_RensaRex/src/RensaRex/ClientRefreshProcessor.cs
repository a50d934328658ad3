/*
 * Puts each path of a client refresh request into the account's Thread4FEWatchs collection, unless
 * the path is already there or listed in NowSyncPaths. It then answers through shared memory.
 */
using Dordetia.Common;
using Dordetia.DB;
using DordetiaCommon;
using System;
using System.IO;
using System.Reflection;

namespace RensaRex
{
	public class ClientRefreshProcessor : DordetiaProcessorBase
	{
		public override void Process()
		{
			try
			{
				var req_body = new ClientRefreshRequestMessage();
				req_body.Header = requestHeader;
				req_body.Read(Data);

				var resp_header = new ResponseMessageHeader
				{
					Version = 100,
					ProcessCode = ProcessCode.ClientRefresh,
					Guid = requestHeader.Guid,
				};

				Account account = DataHelper.GetAccountByGUID(req_body.Header.Guid.ToString());
				if (account == null)
				{
					new ClientRefreshResponseMessage().DisposeMemory(requestHeader.MemoryName);
					return;
				}

				// Each path is handled on its own; the response is written even if some paths were
				// skipped.
				foreach (var path in req_body.PathList)
				{
					Message message = new Message();

					// Both checks look up the exact path; a skipped path is only logged, naming
					// which collection held it.
					if (!Static.Instance.Thread4FEWatchs[account.GUID].Contains(path) &&
						!Static.Instance.NowSyncPaths.ContainsKey(path))
					{
						message.Guid = account.GUID;
						message.Path = path;
						message.Date = DateTime.Now;

						try
						{
							// If Add throws, this path is skipped and the remaining paths are
							// still processed.
							Static.Instance.Thread4FEWatchs[account.GUID].Add(path, message);
						}
						catch { continue; }
					}
					else
					{
						if (Static.Instance.Thread4FEWatchs[account.GUID].Contains(path))
						{
							Log.Write(MethodBase.GetCurrentMethod(), "取りこぼしスキップ(Thread4FEWatchs)", null, path);
						}
						else if (Static.Instance.NowSyncPaths.ContainsKey(path))
						{
							Log.Write(MethodBase.GetCurrentMethod(), "取りこぼしスキップ(NowSyncPaths)", null, path);
						}
					}
				}

				//-- 応答電文セット
				new ClientRefreshResponseMessage().Write(req_body.Header.MemoryName);
			}
			catch (Exception ex)
			{
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				new ClientRefreshResponseMessage().DisposeMemory(requestHeader.MemoryName);
			}
		}
	}
}
