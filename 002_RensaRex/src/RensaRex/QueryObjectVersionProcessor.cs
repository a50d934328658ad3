/*
 * Obtains the server address of one file's version list and returns it, with any session cookie,
 * through shared memory. The requested path is first resolved to a client object, whose Key
 * identifies the file in the server request. If no client object matches, the memory is released
 * and no response is written. The request runs asynchronously inside a loop. A certificate error
 * is retried once when the account holds a certificate file and password; other web errors are
 * reported to the user with the path. The finally block logs the file-version operation with the
 * account ID, path and start time, even after an early return.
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
    /// 処理種別15番ファイルバージョン一覧取得のプロセッサです
    /// </summary>
    public class QueryObjectVersionProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override async void Process()
        {
            // These start empty so the log in finally still has values when the request fails
            // before they are filled.
            string id = "";
            string path = "";
            DateTime dt = DateTime.Now;

            try
            {
                QueryObjectVersionRequestMessage requestMessage = new QueryObjectVersionRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                Account account = DataHelper.GetAccountByGUID(requestMessage.Header.Guid.ToString());

                if (account == null)
                {
                    QueryObjectVersionResponseMessage responseMessage1 = new QueryObjectVersionResponseMessage();
                    responseMessage1.DisposeMemory(requestHeader.MemoryName);
                    return;
                }

                QueryObjectVersionResponseMessage responseMessage = new QueryObjectVersionResponseMessage();
                ResponseMessageHeader responseHeader = new ResponseMessageHeader();
                responseHeader.Version = 100;
                responseHeader.ProcessCode = ProcessCode.QueryObjectVersion;
                responseHeader.Guid = requestHeader.Guid;

                string accountGuid = requestMessage.Header.Guid.ToString();
                id=account.ID;
                // Set before the client-object lookup, so the log and any error report carry the
                // path even when no object is found.
                path = requestMessage.Path;

                // The request path is passed upper-cased and used as given; it is not joined to
                // the account folder as in the lock query.
                var clntobj = DataHelper.GetClntObjectByPathUpper(accountGuid, requestMessage.Path.ToUpper());
                if (clntobj == null)
                {
                    // Without a client object there is no Key to ask the server for, so the memory
                    // is released and only the finally log runs.
                    responseMessage.DisposeMemory(requestHeader.MemoryName);
                    return;
                }
                // Limits the certificate retry to one per call.
                bool retry_flag = false;

                // Ends only by a return, after the response is written or an error is reported, or
                // when a non-WebException leaves for the outer catch.
                while (true)
                {
                    try
                    {
                        // Built anew on every pass, so a retry sends a fresh request with a new
                        // one-time token.
                        GetObjectVersionsRequest _req = new GetObjectVersionsRequest(account.IsOtgCollaborate, account.BucketName, clntobj.Key, accountGuid);

                        // A session ID stored by an earlier call is sent URL-encoded; while it is
                        // null, no session header is set.
                        if (account.SSOSessionID != null)
                        {
                            _req.XDordetiaBrowserAuthSessionid = WebConst.URLEncodeForBase64(account.SSOSessionID);
                        }

                        //ここを生成したTokenを設定する
                        //cookieの認証を使わず、このTokenでブラウザ側で再認証する
                        _req.XDordetiaRedirectBrowseToken = Utils.CreateOneTimeKey();

                        //非同期リクエスト
                        await _req.OnExecuteAsync();
                        // Failures caught during the asynchronous call are held on the request;
                        // rethrowing them here lets the catch blocks handle them.
                        if (_req.ExceptionConnected != null)
                        {
                            throw _req.ExceptionConnected;
                        }

                        GetObjectVersionResponse _res = (GetObjectVersionResponse)_req.GetResponse();

                        // Collaborating accounts receive the URI alone. Other accounts get the
                        // one-time token appended, e.g. a URI ending in ?t= plus the key, along
                        // with the full cookie.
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
                            // Stored as lowercase text, true or false.
                            responseMessage.CookieSecure = _res.CookieValue.Secure.ToString().ToLower();
                            responseMessage.CookieExpires = _res.CookieValue.ExpiresText;

                            _res.Close();

                            // account保存
                            account.SSOSessionID = responseMessage.CookieValue;

                            // The new cookie value becomes the account's SSOSessionID, so it is
                            // sent on the next request.
                            DataHelper.UpdateAccount(account);
                        }

                        responseMessage.Write(requestMessage.Header.MemoryName);

                        return;
                    }
                    catch (WebException ex)
                    {
                        // The error is matched on the text 証明書 in its message. The retry happens
                        // only if the reloaded account has both a certificate password and a
                        // certificate file; otherwise control continues to the error report.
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
                        string messageStr = string.Empty;

                        // Network failures use a fixed resource message; anything else uses the
                        // text extracted from the exception.
                        if (Utils.CheckErrorTypeAndRetry(ex) == WebExceptionType.NetworkError)
                        {
                            messageStr = Resources.errMessNetworkError;
                        }
                        else
                        {
                            messageStr = Utils.GetMessageFromWebException(ex);
                        }

                        // The requested path is attached to the user-facing error, and the shared
                        // memory is released without a response, as on the other errors.
                        ErrorData.SendError(messageStr, path);

                        responseHeader.ReturnCode = ReturnCode.Error;
                        responseMessage.DisposeMemory(requestHeader.MemoryName);

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);

                QueryObjectVersionResponseMessage responseMessage = new QueryObjectVersionResponseMessage();
                responseMessage.DisposeMemory(requestHeader.MemoryName);
                return;
            }
            finally
            {
                // Logged whether the call succeeded, found no object, or failed.
                Log.WriteOperation(Resources.OperationTypeFileVersion, Resources.messStart, "", id, dt, path, "");
            }            
        }
    }
}
