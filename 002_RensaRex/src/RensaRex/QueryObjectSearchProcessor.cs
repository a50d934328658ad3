/*
 * Gets a browser search URL for the account's bucket from the server and returns it through shared
 * memory. Outside collaboration mode, the one-time redirect token is appended to the URL. The
 * returned session cookie is passed back field by field and saved as the account's SSO session ID,
 * which the next search sends. Web errors are reported to the user and the memory is released; an
 * operation log entry is written in finally on every exit.
 */
using Dordetia.Common;
using Dordetia.DB;
using DordetiaCommon;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using Account = Dordetia.Common.Account;
using Log = Dordetia.Common.Log;
using Utils = Dordetia.Common.Utils;

namespace RensaRex
{
	public class QueryObjectSearchProcessor : DordetiaProcessorBase
	{
		public override async void Process()
		{
			string id = "";
			var dt = DateTime.Now;
			try
			{
				var req_body = new QueryObjectSearchRequestMessage();
				req_body.Header = requestHeader;
				req_body.Read(Data);

				Account account = DataHelper.GetAccountByGUID(req_body.Header.Guid.ToString());

				if (account == null)
				{
					//--== エラー応答電文セット ==--//
					new QueryObjectSearchResponseMessage().DisposeMemory(requestHeader.MemoryName);
					return;
				}

				var resp_body = new QueryObjectSearchResponseMessage();

				var resp_header = new ResponseMessageHeader
				{
					Version = 100,
					ProcessCode = ProcessCode.QueryObjectSearch,
					Guid = requestHeader.Guid,
				};

				id = account.ID;
				bool retry_flag = false;

				while (true)
				{
					var b = string.Empty;

					try
					{
						//-- getObjectリクエスト
						var _req = new GetBucketSearchRequest(account.IsOtgCollaborate, account.BucketName, requestHeader.Guid.ToString());
						
						// A session saved by an earlier search is sent, encoded for Base64 URL
						// use, along with a fresh one-time token.
						if(account.SSOSessionID != null)
						{
							_req.XDordetiaBrowserAuthSessionid = WebConst.URLEncodeForBase64(account.SSOSessionID);
						}
						_req.XDordetiaRedirectBrowseToken = Utils.CreateOneTimeKey();
						
						await _req.OnExecuteAsync();
						if (_req.ExceptionConnected != null) { throw _req.ExceptionConnected; }

						//-- リクエスト実行　
						GetBucketSearchResponse res = (GetBucketSearchResponse)_req.GetResponse();
						
						// Collaboration mode returns the server URI alone and leaves the saved
						// session as it is.
						if(account.IsOtgCollaborate)
						{
							resp_body.Uri = res.Uri;
							res.Close();
						}
						else
						{
							resp_body.Uri = res.Uri + _req.XDordetiaRedirectBrowseToken;
							resp_body.CookieName = res.CookieValue.Name;
							resp_body.CookieValue = res.CookieValue.Value;
							resp_body.CookieDomain = res.CookieValue.Domain;
							resp_body.CookiePath = res.CookieValue.Path;
							// bool.ToString gives True or False, so the field carries true or
							// false.
							resp_body.CookieSecure = res.CookieValue.Secure.ToString().ToLower();							
							resp_body.CookieExpires = res.CookieValue.ExpiresText;

							res.Close();

							// Saving the cookie value lets the next search send it as the browser
							// session.
							account.SSOSessionID = resp_body.CookieValue;

							DataHelper.UpdateAccount(account);
						}

						resp_header.ReturnCode = ReturnCode.Success;
						resp_body.Write(req_body.Header.MemoryName);
						return;
					}

					catch (WebException ex)
					{
						//-- 証明書エラー処理
						if (ex.Message.Contains("証明書") && !retry_flag)
						{
							// The account is reloaded, and the retry happens only once and only
							// when both a certificate file and a password are set.
							Account account_tmp = DataHelper.GetAccountByGUID(requestHeader.Guid.ToString());
							if (account_tmp != null && !string.IsNullOrEmpty(account_tmp.CertificationPassword) && !string.IsNullOrEmpty(account_tmp.CertificationFile))
							{
								retry_flag = true;
								continue;
							}
						}

						HttpWebResponse errRes = (HttpWebResponse)(ex.Response);

						//-- エラー系分岐
						if (Utils.CheckErrorTypeAndRetry(ex) == WebExceptionType.NetworkError)
						{
							b = Properties.Resources.errMessNetworkError;
						}
						else
						{
							b = Utils.GetMessageFromWebException(ex);
						}

						// The error message is shown to the user; no response body is written in
						// this case, and the shared memory is released as on the other errors.
						ErrorData.SendError(b);

						resp_header.ReturnCode = ReturnCode.Error;
						resp_body.DisposeMemory(requestHeader.MemoryName);

						return;
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(MethodBase.GetCurrentMethod(), ex);
				new QueryObjectSearchResponseMessage().DisposeMemory(requestHeader.MemoryName);
				return;
			}
			finally
			{
				// Runs on every exit, with id empty if the account was not found.
				Log.WriteOperation(Properties.Resources.OperationTypeSearch, Properties.Resources.messStart, "", id, dt);
			}
		}
	}
}
