/*
 * Decodes a change request and, for each listed path, queues a change message on the shared
 * Thread4Change queue. It then writes an empty response to the request's shared memory. An unknown
 * account or any exception releases that memory instead.
 */
using Dordetia.Common;
using DordetiaCommon;
using System;
using System.IO;

namespace RensaRex
{
	public class ChangeProcessor : DordetiaProcessorBase
	{
		public override void Process()
		{
			try
			{
				var req_body = new ChangeRequestMessage();
				req_body.Header = requestHeader;
				req_body.Read(Data);
				
				Account account = Dordetia.DB.DataHelper.GetAccountByGUID(requestHeader.Guid.ToString());
				if (account == null)
				{
					new ChangeResponseMessage().DisposeMemory(requestHeader.MemoryName);
					return;
				}

				foreach (var param in req_body.Parameters)
				{
					Message message;
					// Bit test: any attribute value that includes the Auto flag, even with other
					// flags, selects the auto-download change; every other value becomes a virtual
					// change.
					if((param.Attribute & AttributeType.Auto) == AttributeType.Auto)
					{
						message = new ChangeAutoDownloadMessage() { IsRecursive = param.IsRecursive, Hierarchy = 0 };
					}
					else
					{
						message = new ChangeVirtualMessage() { IsRecursive = param.IsRecursive, Hierarchy = 0 };
					}

					// A path that is not an existing directory, including one missing from disk,
					// is sent as a file.
					if (Directory.Exists(Path.Combine(account.DordetiaFolder, param.Path)))
					{
						message.ObjectType = ObjectType.FOLDER;
					}
					else
					{
						message.ObjectType = ObjectType.FILE;
					}
					message.Path = param.Path;
					message.Guid = requestHeader.Guid.ToString();
					message.Date = DateTime.Now;

					Static.Instance.Thread4Change.Add(message);
				}

				//-- 応答電文セット
				new ChangeResponseMessage().Write(req_body.Header.MemoryName);

			}
			catch (Exception ex)
			{
				Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
				new ChangeResponseMessage().DisposeMemory(requestHeader.MemoryName);
			}
		}
	}
}
