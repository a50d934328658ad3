/*
 * Fetches the address of the account bucket's trash view from the server and returns it, with any
 * session cookie, through shared memory. The request runs asynchronously inside a loop that
 * normally makes one pass. A WebException whose message contains 証明書 is retried once if the
 * account has a certificate file and password. Any other WebException is shown to the user through
 * ErrorData, and the memory is released. Process is async void, so callers cannot await it. The
 * finally block logs the trash operation with the account ID and the start time however the method
 * ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using DordetiaCommon;
using Dordetia.Common;
using Dordetia.DB;
using RensaRex.Properties;

namespace RensaRex
{
    /// <summary>
    /// 処理種別9000番ゴミ箱一覧取得のプロセッサです
    /// </summary>
    public class QueryObjectTrashProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override async void Process()
        {
            // Stays empty until the account is found, so the operation log in finally records a
            // blank ID when the request cannot be read or the account is missing.
            string id = "";
            // Taken before any work, so the log records when the request started.
            DateTime dt = DateTime.Now;

            try
            {
                QueryObjectTrashRequestMessage requestMessage = new QueryObjectTrashRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                string accountGuid = requestMessage.Header.Guid.ToString();

                Account account = DataHelper.GetAccountByGUID(requestMessage.Header.Guid.ToString());

                if (account == null)
                {
                    QueryObjectTrashResponseMessage responseMessage1 = new QueryObjectTrashResponseMessage();
                    responseMessage1.DisposeMemory(requestHeader.MemoryName);
                    return;
                }

                QueryObjectTrashResponseMessage responseMessage = new QueryObjectTrashResponseMessage();
                ResponseMessageHeader responseHeader = new ResponseMessageHeader();
                responseHeader.Version = 100;
                responseHeader.ProcessCode = ProcessCode.Refresh;
                responseHeader.Guid = requestHeader.Guid;

                id = account.ID;
                // Allows exactly one retry per call; once it is set, a second certificate error
                // falls through to the error report.
                bool retry_flag = false;

                // Each pass builds a fresh request. The loop ends only by a return, after a
                // response or an error report, or by a non-WebException reaching the outer catch.
                while (true)
                {
                    string messageStr = string.Empty;
                    
                    try
                    {
                        GetBucketTrashRequest _req = new GetBucketTrashRequest(account.IsOtgCollaborate, account.BucketName, accountGuid);

                        // A session ID saved by an earlier successful call is sent back
                        // URL-encoded; while it is null, the header is left unset.
                        if (account.SSOSessionID != null)
                        {
                            _req.XDordetiaBrowserAuthSessionid = WebConst.URLEncodeForBase64(account.SSOSessionID);
                        }

                        //ここを生成したTokenを設定する
                        //cookieの認証を使わず、このTokenでブラウザ側で再認証する
                        _req.XDordetiaRedirectBrowseToken = Utils.CreateOneTimeKey();

                        //非同期リクエスト
                        await _req.OnExecuteAsync();
                        // Connection failures are kept on the request instead of escaping
                        // OnExecuteAsync. Rethrowing them sends them to the matching catch below.
                        if (_req.ExceptionConnected != null)
                        {
                            throw _req.ExceptionConnected;
                        }                        
                        
                        GetBucketTrashResponse _res = (GetBucketTrashResponse)_req.GetResponse();

                        // Collaborating accounts get the server URI unchanged and no cookie. Other
                        // accounts get the one-time token appended to the URI, and each cookie
                        // field copied into the response.
                        if (account.IsOtgCollaborate)
                        {
                            responseMessage.Uri = _res.Uri;

                            _res.Close();
                        }
                        else
                        {
                            responseMessage.Uri = _res.Uri + _req.XDordetiaRedirectBrowseToken;

                            responseMessage.CookieName = _res.CookieValue.Name;
                            responseMessage.CookieValue = _res.CookieValue.Value;
                            responseMessage.CookieDomain = _res.CookieValue.Domain;
                            responseMessage.CookiePath = _res.CookieValue.Path;
                            // Secure is sent as the lowercase text true or false.
                            responseMessage.CookieSecure = _res.CookieValue.Secure.ToString().ToLower();
                            responseMessage.CookieExpires = _res.CookieValue.ExpiresText;

                            _res.Close();

                            // account保存
                            account.SSOSessionID = responseMessage.CookieValue;

                            // Saving the cookie value as SSOSessionID means the next request for
                            // this account sends it in the session header.
                            DataHelper.UpdateAccount(account);
                        }

                        responseMessage.Write(requestMessage.Header.MemoryName);

                        return;
                    }
                    catch (WebException ex)
                    {
                        // Certificate errors are recognised by message text. The account is
                        // reloaded, and the retry happens only if it has both a certificate file
                        // and a password; otherwise the error is reported like any other.
                        if (ex.Message.Contains("証明書") && retry_flag == false)
                        {
                            Account acc = DataHelper.GetAccountByGUID(accountGuid);
                            if (acc != null && !string.IsNullOrEmpty(acc.CertificationPassword) && !string.IsNullOrEmpty(acc.CertificationFile))
                            {
                                retry_flag = true;
                                continue;
                            }
                        }

                        HttpWebResponse errResponse = (HttpWebResponse)ex.Response;

                        // Network-level failures get a fixed resource message; any other failure
                        // takes its text from the WebException.
                        if (Utils.CheckErrorTypeAndRetry(ex) == WebExceptionType.NetworkError)
                        {
                            messageStr = Resources.errMessNetworkError;
                        }
                        else
                        {
                            messageStr = Utils.GetMessageFromWebException(ex);
                        }

                        // The error is shown to the user, and the shared memory is released
                        // without a response, as on the other errors.
                        ErrorData.SendError(messageStr, "");

                        responseHeader.ReturnCode = ReturnCode.Error;
                        responseMessage.DisposeMemory(requestHeader.MemoryName);

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);

                QueryObjectTrashResponseMessage responseMessage = new QueryObjectTrashResponseMessage();
                responseMessage.DisposeMemory(requestHeader.MemoryName);

                return;
            }
            finally
            {
                // Runs on every exit, including the early return for a missing account and the
                // error paths.
                Log.WriteOperation(Resources.OperationTypeTrash, Resources.messStart, "", id, dt, "", "");
            }
        }
    }

}
