using Dordetia.Common;
using DordetiaCommon;
using System;
using System.IO;
using System.Reflection;

namespace RensaRex
{
	public class DownloadProcessor : DordetiaProcessorBase
	{
		public override void Process()
		{
			try
			{
				var req_body = new DownloadRequestMessage();
				req_body.Header = requestHeader;
				req_body.Read(Data);

				Account account;
				{
					var guid = req_body.Header.Guid;
					account = Dordetia.DB.DataHelper.GetAccountByGUID(guid.ToString());
				}
				if (account == null)
				{
					new DownloadResponseMessage().DisposeMemory(requestHeader.MemoryName);
					return;
				}

				var resp_body = new DownloadResponseMessage();

				var resp_header = new ResponseMessageHeader
				{
					Version = 100,
					ProcessCode = ProcessCode.Download,
					Guid = requestHeader.Guid,
				};

				DownloadMessage message = new DownloadMessage();

				message.Path = req_body.DownloadPath;
				// The temp file name is the download's name without extension plus a unique part and
				// ".__dordetia__" in the user temp folder, so names that differ only by extension each
				// get their own temp path.
				message.TemporaryPath = Utils.CreateDownloadTemporaryPath(req_body.DownloadPath);
				message.Guid = account.GUID;
				message.Date = DateTime.Now;
				message.DownloadType = DownloadType.AUTO;

				// The download is queued with AUTO type.
				Static.Instance.Thread4Download.Add(message);
			}
			catch (Exception ex)
			{
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				new DownloadResponseMessage().DisposeMemory(requestHeader.MemoryName);
			}
		}
	}
}
