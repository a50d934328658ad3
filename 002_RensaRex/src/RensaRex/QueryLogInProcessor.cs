/*
 * Handles a login query by starting a background task that shows a yes/no message box and, on Yes,
 * opens FormLogin modally for the account. The response is written right after the task starts,
 * without waiting for the dialog.
 */
using Dordetia.DB;
using DordetiaCommon;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Account = Dordetia.Common.Account;
using Log = Dordetia.Common.Log;

namespace RensaRex
{
	public class QueryLogInProcessor : DordetiaProcessorBase
	{
		public override void Process()
		{
			try
			{
				var req_body = new QueryLogInRequestMessage();
				req_body.Header = requestHeader;
				req_body.Read(Data);

				Account account = DataHelper.GetAccountByGUID(req_body.Header.Guid.ToString());
				if (account == null)
				{
					new QueryLogInResponseMessage().DisposeMemory(requestHeader.MemoryName);
					return;
				}

				Task.Factory.StartNew(() =>
				{
					try
					{
						// A named mutex taken with a zero timeout: if another holder has it, this
						// query shows nothing, so at most one such dialog is open at a time.
						using (var mutex = new Mutex(false, MethodBase.GetCurrentMethod().Name))
						{
							//-- ロック前にGetしてみる
							if (!mutex.WaitOne(0, false))
							{
								return;
							}

							//-- ログアウトダイアログ
							if (DialogResult.Yes == MessageBox.Show(Properties.Resources.messLogout,
																		Properties.Resources.captionLogin + "-" + Properties.Resources.AppName,
																		MessageBoxButtons.YesNo,
																		MessageBoxIcon.Question))
							{
								var frm = new FormLogin(account);
								frm.ShowDialog();
							}

							mutex.Close();
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(MethodBase.GetCurrentMethod(), ex);
					}
				});

				new QueryLogInResponseMessage().Write(req_body.Header.MemoryName);
			}
			catch (Exception ex)
			{
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				new QueryLogInResponseMessage().DisposeMemory(requestHeader.MemoryName);
			}
		}
	}
}
