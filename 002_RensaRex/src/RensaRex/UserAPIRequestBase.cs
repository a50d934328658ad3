/*
 * Builds signed HTTP requests to the document service's user API, sends them, and turns failures
 * into a stored exception plus user-facing handling. The constructor creates the HttpWebRequest.
 * When the URL lies under the account's user-API base it attaches a client certificate, and it
 * always sets the timeout, user agent and proxy. SetBodyStream hands over an optional body.
 * OnExecuteAsync then hashes, signs, uploads, has the subclass build the typed response, and on
 * error reacts to the service's error code. Results come back through shared fields: the response
 * through GetResponse(), failures through ExceptionConnected, and the body stream is closed when
 * execution ends.
 */
using Dordetia.Common;
using Dordetia.DB;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RensaRex
{
    /// <summary>
    /// WebAPIの基底クラス
    /// </summary>
    abstract public class UserAPIRequestBase : RequestBase
    {
        #region 定数
        const int AUTH_RETRY_INTERVAL = 1000;
        #endregion

        /// <summary>
        /// レスポンスの取得
        /// </summary>
        /// <param name="hwr">WebResponseクラス</param>
        /// <returns>実装済みレスポンスクラスのインスタンス</returns>
        abstract protected UserAPIResponseBase GetResponse(WebResponse hwr);

        #region プロパティ
        /// <summary>
        /// 認証情報：ユーザーＩＤ
        /// </summary>
        public string UserID { set; get; }
        /// <summary>
        /// 認証情報：秘密鍵
        /// </summary>
        public string SecretAccessKey { set; get; }
        /// <summary>
        /// コンテンツのSHA256ハッシュ
        /// </summary>
        public string XDocApiContentSha256
        {
            set
            {
                // Remove before Add keeps exactly one value, because WebHeaderCollection.Add
                // appends to an existing header instead of replacing it.
                request.Headers.Remove("x-docapi-content-sha256");
                request.Headers.Add("x-docapi-content-sha256", value);
            }
            // Returns null while the header is absent, which OnExecuteAsync uses to decide whether
            // to compute the hash itself.
            get { return request.Headers["x-docapi-content-sha256"]; }
        }

        /// <summary>
        /// Exposes the underlying request so code handed this object, such as the signing call in
        /// OnExecuteAsync, can read and add its headers.
        /// </summary>
        public HttpWebRequest Request
        {
            get { return this.request; }
        }
        #endregion

        /// <summary>
        /// Chains with an empty account Guid and empty certificate arguments.
        /// </summary>
        public UserAPIRequestBase(bool isOtgCollaborate, string url) : this(isOtgCollaborate, url, "", "", "", "")
        {

        }

        /// <summary>
        /// Passes empty certificate arguments, so when the URL falls under the account's user-API
        /// base the certificate is loaded from the stored account.
        /// </summary>
        public UserAPIRequestBase(bool isOtgCollaborate, string url, string Guid) : this(isOtgCollaborate, url, Guid, "", "", "")
        {

        }
    
        public UserAPIRequestBase(bool isOtgCollaborate, string url, string accountGuid, string certificateKey, string certificatePassword, string certificate)
        {
            // Guid is set first because the base-URL lookup and the account lookup below both read
            // it.
            this.Guid = accountGuid;
            // The URL is logged through MaskSecretQuery so a serialKey value is not written in
            // clear.
            Log.Write(MethodBase.GetCurrentMethod(), string.Format("RequestUrl:{0}", MaskSecretQuery(url)));
            // Requestの取得           
            request = (HttpWebRequest)WebRequest.Create(url);
            // A client certificate is attached only when the account has a user-API base and the
            // URL starts with it; other URLs go out without one. OnExecuteAsync stores a new base
            // on CertificateRequired, so the next request built for that base picks up the
            // certificate here.
            if (!String.IsNullOrEmpty(DordetiaURLBase.Instance.GetUserApiUrlBase(Guid)) && url.StartsWith(DordetiaURLBase.Instance.GetUserApiUrlBase(Guid)))
            {
                // An empty certificateKey means no certificate was passed in, so the stored
                // account supplies it.
                if (String.IsNullOrEmpty(certificateKey))
                {
                    var account = DataHelper.GetAccountByGUID(Guid);
                    // With either encrypted field empty, certification is requested for the
                    // account and construction fails with TrustFailure, so the caller gets no
                    // request object.
                    if (String.IsNullOrEmpty(account.CertificationPassword) || String.IsNullOrEmpty(account.CertificationFile))
                    {
                        QueryCertification(account, null);
                        throw new System.Net.WebException("証明書エラー", WebExceptionStatus.TrustFailure);
                    }
                    else
                    {
                        try
                        {
                            // Both the password and the Base64 certificate data are decrypted with
                            // Utils.DecryptRijndael before X509Certificate2 loads them into the
                            // machine key set.
                            string passwd = Utils.DecryptRijndael(account.CertificationPassword);
                            X509Certificate x509 = new X509Certificate2(Convert.FromBase64String(Utils.DecryptRijndael(account.CertificationFile)), passwd, X509KeyStorageFlags.MachineKeySet);
                            request.ClientCertificates.Add(x509);
                        }
                        catch (CryptographicException cex)
                        {
                            // A wrong password or damaged certificate data raises
                            // CryptographicException; it is logged, certification is requested
                            // again, and the same TrustFailure is thrown. Errors on the
                            // explicit-certificate path below are not caught and leave the
                            // constructor unchanged.
                            Log.WriteException(MethodBase.GetCurrentMethod(), cex);
                            QueryCertification(account, null);
                            throw new System.Net.WebException("証明書エラー", WebExceptionStatus.TrustFailure);
                        }
                    }
                }
                else
                {
                    string passwd = Utils.DecryptRijndael(certificatePassword);
                    X509Certificate x509 = new X509Certificate2(Convert.FromBase64String(Utils.DecryptRijndael(certificate)), passwd, X509KeyStorageFlags.MachineKeySet);
                    request.ClientCertificates.Add(x509);
                }
            }
            // The value is in milliseconds: 10 × 60 × 1000 = 600000. SetTimeOut can replace it
            // before execution.
            request.Timeout = 10 * 60 * 1000;   // 600秒：タイムアウト #60525対応で出来るだけ継続する
            SetUserAgent();
            // プロキシの設定
            string proxyName, proxyPort, proxyUserName, proxyPassword;
            // Config fills the four strings for either the collaboration or the normal connection,
            // chosen by isOtgCollaborate.
            Config.GetProxy(isOtgCollaborate, out proxyName, out proxyPort, out proxyUserName, out proxyPassword);
            if (proxyName != string.Empty)
            {
                // proxyPort must parse as an integer; otherwise Convert.ToInt32 throws out of the
                // constructor.
                request.Proxy = new WebProxy(proxyName, Convert.ToInt32(proxyPort));
                string proxyMsg;
                if (proxyUserName != string.Empty)
                {
                    request.Proxy.Credentials = new NetworkCredential(proxyUserName, proxyPassword);
                    proxyMsg = "use proxy with Authenticate:" + proxyName + ":" + proxyPort;
                }
                else
                {
                    proxyMsg = "use proxy:" + proxyName + ":" + proxyPort;
                }
                Log.Write(MethodBase.GetCurrentMethod(), proxyMsg);
            }
            else
            {
                // A null Proxy makes the request connect directly instead of using the default
                // system proxy.
                request.Proxy = null;
            }
        }

        // リクエストのタイムアウト
        public void SetTimeOut(int timeout)
        {
            // Milliseconds; only takes effect if called before OnExecuteAsync sends the request.
            request.Timeout = timeout;
        }

        // 送信するボディのストリーム
        public void SetBodyStream(Stream stream)
        {
            // A stream set earlier is closed and disposed first, with any error ignored, so this
            // object holds at most one body stream; passing null drops the current body.
            if (this.contentStream != null)
            {
                try
                {
                    this.contentStream.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    this.contentStream.Dispose();
                }
                catch (Exception)
                {
                }
            }
            // The stream must support Position and Length, because OnExecuteAsync rewinds it and
            // sends its length; it is closed in OnExecuteAsync's finally block.
            this.contentStream = stream;
        }


        /// <summary>
        /// 非同期メソッド
        /// </summary>
        public async Task OnExecuteAsync()
        {
            // The whole exchange runs on a thread-pool thread. Only the first stop check sits
            // outside the try, so that abort faults the returned Task. Every later failure is
            // caught, logged and stored in ExceptionConnected, and the Task then completes
            // normally, so callers must check ExceptionConnected.
            await Task.Run(() =>
           {
               if (!Static.Instance.IsRunning)
               {
                   Exception ex = new Exception("サービスの停止を検知しました。通信を終了します。");
                   ex.Source = "Abort";
                   throw ex;
               }
               Account account = null;
               try
               {
                   account = DataHelper.GetAccountByGUID(this.Guid);
                   // A missing account is accepted only when an Authorization header was already
                   // set, because signing, which needs the account, is then skipped below.
                   if (account == null && this.request.Headers["Authorization"] == null)
                   {
                       // アカウント情報が見つからない
                       throw new Exception("アカウントが見つかりません。");
                   }
                   if (!Static.Instance.IsRunning)
                   {
                       Exception ex = new Exception("サービスの停止を検知しました。通信を終了します。");
                       ex.Source = "Abort";
                       throw ex;
                   }
                   // ドキャビの時刻異常対応
                   if (request.Date.Year < DateTime.Now.Year - 1)
                   {
                       // Only years are compared. With current year Y, any Date before Y−1 is
                       // replaced with local now, including an unset header that reads as
                       // DateTime.MinValue; a date early in Y−1 is kept.
                       request.Date = DateTime.Now;
                   }
                   // The hash header is filled from Content before signing, so it is already
                   // present when the Authorization header is built; a value the caller set
                   // earlier is kept.
                   if (this.XDocApiContentSha256 == null)
                   {
                       this.XDocApiContentSha256 = CreateXDocApiContentSha256();
                   }
                   // 署名付リクエストヘッダが先に作られていたら、再作成しない
                   if (this.Request.Headers["Authorization"] == null)
                   {
                       // 署名付きリクエストヘッダ作成
                       AuthorizationUserAPI.SetAuthorizationHeader(account, this);
                   }
                   // バッファ指定にせず、明示的にStreamで長さ指定して、システムに読んでもらう
                   if (this.contentStream != null)
                   {
                       // Rewinding sends the whole stream from its start, whatever position the
                       // caller left it at.
                       this.contentStream.Position = 0;
                       long streamLength = this.contentStream.Length;
                       // With write buffering off, HttpWebRequest needs ContentLength set up
                       // front, and the body goes straight to the connection instead of being held
                       // in memory.
                       this.request.ContentLength = streamLength;
                       this.request.AllowWriteStreamBuffering = false;
                       using (Stream req = this.request.GetRequestStream())
                       {
                           // file copy
                           byte[] octetData = new byte[128 * 1024];
                           // Chunks are 128 × 1024 = 131072 bytes: a 300000-byte body goes out as
                           // writes of 131072, 131072 and 37856 bytes, with a stop check after
                           // each.
                           int readSize = 0;
                           long readBytes = 0;

                           while ((readSize = this.contentStream.Read(octetData, 0, octetData.Length)) > 0)
                           {
                               req.Write(octetData, 0, readSize);
                               readBytes += readSize;
                               // 読み取り中にサービスの停止を検知したら中断する
                               if (!Static.Instance.IsRunning)
                               {
                                   Exception ex = new Exception("サービスの停止を検知しました。通信を終了します。");
                                   ex.Source = "Abort";
                                   throw ex;
                               }
                           }
                           req.Flush();
                       }
                   }
                   // Logged after signing, so the dump shows the final headers except
                   // Authorization.
                   DumpRequestLog();
                   // HttpWebRequest.GetResponse throws WebException for HTTP error statuses, which
                   // lands in the catch below; other responses are handed to the subclass.
                   this.response = this.GetResponse(Request.GetResponse());
                   // The typed response is stored before this check, so GetResponse() still
                   // returns it after an error response; the WebException thrown here carries no
                   // HTTP response, so the catch gets an empty body.
                   if (((UserAPIResponseBase)this.response).IsErrorResponse)
                   {
                       throw new System.Net.WebException(((UserAPIResponseBase)this.response).ErrorReason, System.Net.WebExceptionStatus.ReceiveFailure);
                   }
               }
               catch (System.Net.WebException wex)
               {
                   string json = "";
                   // json receives the raw error body, or stays empty when the exception carries
                   // no response.
                   DumpResponseErrorLog(wex, out json);
                   if (Utils.IsUserApiErrorContent(json))
                   {
                       // ユーザーAPIのエラーレスポンスである
                       StreamReadWebExceptionUserAPI dordetiaEx = new StreamReadWebExceptionUserAPI(json, wex);
                       // Eight credential-related codes share one path, which then splits on
                       // whether the request went to the collaboration user-API URL.
                       if (dordetiaEx.DordetiaErrorCode.Equals("SignatureDoesNotMatch") || dordetiaEx.DordetiaErrorCode.Equals("AccountLockout") || dordetiaEx.DordetiaErrorCode.Equals("PasswordExpired") || dordetiaEx.DordetiaErrorCode.Equals("InvalidAuthenticationType") || dordetiaEx.DordetiaErrorCode.Equals("LoginIdLoginRestrictedForOtsGate") || dordetiaEx.DordetiaErrorCode.Equals("OtsGateAuthenticationTimeout") || dordetiaEx.DordetiaErrorCode.Equals("OtsGateUserNotLinked") || dordetiaEx.DordetiaErrorCode.Equals("OtsGateLoginRestricted"))
                       {
                           // Collaboration requests get a message per code; SignatureDoesNotMatch,
                           // AccountLockout and PasswordExpired fall to the last branch, whose
                           // message includes the code.
                           if (request.RequestUri.ToString().StartsWith(Config.UserApiOtgUrl))
                           {
                               if (dordetiaEx.DordetiaErrorCode.Equals("InvalidAuthenticationType"))
                               {
                                   ErrorData.SendError("認証種別が不正です。", string.Empty);
                               }
                               else if (dordetiaEx.DordetiaErrorCode.Equals("LoginIdLoginRestrictedForOtsGate") || dordetiaEx.DordetiaErrorCode.Equals("OtsGateLoginRestricted"))
                               {
                                   ErrorData.SendError("IXLARIO GATE IDやどこでもキャビネットログインIDの利用が制限されています。", string.Empty);
                               }
                               else if (dordetiaEx.DordetiaErrorCode.Equals("OtsGateAuthenticationTimeout"))
                               {
                                   ErrorData.SendError("IXLARIO GATE認証に失敗しました。", string.Empty);
                               }
                               else if (dordetiaEx.DordetiaErrorCode.Equals("OtsGateUserNotLinked"))
                               {
                                   ErrorData.SendError("どこでもキャビネットログインIDの連携が設定されていません。", string.Empty);
                               }
                               else
                               {
                                   ErrorData.SendError("IXLARIO GATE認証に失敗しました。(" + dordetiaEx.DordetiaErrorCode + ")", string.Empty);
                               }
                               // A login dialog opens for SignatureDoesNotMatch or
                               // OtsGateAuthenticationTimeout, never for the certificate-download
                               // request, and only while loginForm is null; the field holds the
                               // form while its dialog is open and is cleared afterwards.
                               if ((dordetiaEx.DordetiaErrorCode.Equals("SignatureDoesNotMatch") || dordetiaEx.DordetiaErrorCode.Equals("OtsGateAuthenticationTimeout")) && GetType() != typeof(GetDownloadCertificationRequest) && Static.Instance.MainForm.loginForm == null)
                               {
                                   // The dialog runs on a separate task so this request finishes
                                   // without waiting for the user; errors there are only logged.
                                   Task.Factory.StartNew(() =>
                                   {
                                       try
                                       {
                                           Static.Instance.MainForm.loginForm = new FormLogin(account);
                                           Static.Instance.MainForm.loginForm.ShowDialog();
                                           Static.Instance.MainForm.loginForm = null;
                                       }
                                       catch (Exception eex)
                                       {
                                           Log.WriteException(MethodBase.GetCurrentMethod(), eex);
                                       }
                                   });
                               }
                           }
                           else
                           {
                               // Outside collaboration, a certificate-download request gets no
                               // message or dialog. Other requests get their own messages for
                               // SignatureDoesNotMatch and PasswordExpired, and every remaining
                               // code of the group, such as AccountLockout or
                               // InvalidAuthenticationType, gets the account-lock message.
                               if (GetType() != typeof(GetDownloadCertificationRequest))
                               {
                                   if (dordetiaEx.DordetiaErrorCode.Equals("SignatureDoesNotMatch"))
                                   {
                                       ErrorData.SendError(RensaRex.Properties.Resources.errMessSignatureDoesNotMatch, string.Empty);
                                   }
                                   else if (dordetiaEx.DordetiaErrorCode.Equals("PasswordExpired"))
                                   {
                                       ErrorData.SendError(dordetiaEx.DordetiaErrorMessage, string.Empty);
                                   }
                                   else
                                   {
                                       ErrorData.SendError(RensaRex.Properties.Resources.errMessAccountLock, string.Empty);
                                   }
                                   // A reset dialog for SignatureDoesNotMatch and a
                                   // password-change dialog for PasswordExpired open only with a
                                   // known account and while the matching form field is null; each
                                   // field is cleared when its dialog closes.
                                   if (dordetiaEx.DordetiaErrorCode.Equals("SignatureDoesNotMatch") && account != null && Static.Instance.MainForm.ResetForm == null)
                                   {
                                       Task.Factory.StartNew(() =>
                                       {
                                           try
                                           {
                                               Static.Instance.MainForm.ResetForm = new FormResetAccount(account.ID);
                                               Static.Instance.MainForm.ResetForm.ShowDialog();
                                               Static.Instance.MainForm.ResetForm = null;
                                           }
                                           catch (Exception eex)
                                           {
                                               Log.WriteException(MethodBase.GetCurrentMethod(), eex);
                                           }
                                       });
                                   }
                                   else if (dordetiaEx.DordetiaErrorCode.Equals("PasswordExpired") && account != null && Static.Instance.MainForm.ChangePasswordForm == null)
                                   {
                                       Task.Factory.StartNew(() =>
                                       {
                                           try
                                           {
                                               Static.Instance.MainForm.ChangePasswordForm = new FormChangePassword(account.ID);
                                               Static.Instance.MainForm.ChangePasswordForm.ShowDialog();
                                               Static.Instance.MainForm.ChangePasswordForm = null;
                                           }
                                           catch (Exception eex)
                                           {
                                               Log.WriteException(MethodBase.GetCurrentMethod(), eex);
                                           }
                                       });
                                   }
                               }
                           }
                           // The parsed exception is stored whatever the message and dialog
                           // handling did.
                           this.ExceptionConnected = dordetiaEx;
                       }
                       else if (dordetiaEx.DordetiaErrorCode.Equals("CertificateRequired"))
                       {
                           // An account without stored certificate data goes through
                           // QueryCertification with the URI from the error. One that has the data
                           // only gets its user-API base switched to that URI, so the next request
                           // built for it attaches the certificate in the constructor.
                           if (account != null)
                           {
                               if (String.IsNullOrEmpty(account.CertificationPassword) || String.IsNullOrEmpty(account.CertificationFile))
                               {
                                   QueryCertification(account, dordetiaEx.DordetiaCertificationURI);
                               }
                               else
                               {
                                   DordetiaURLBase.Instance.SetUserApiUrlBase(this.Guid, dordetiaEx.DordetiaCertificationURI);
                               }
                           }
                           else
                           {
                               // BaseURLだけは更新しておく
                               DordetiaURLBase.Instance.SetUserApiUrlBase(this.Guid, dordetiaEx.DordetiaCertificationURI);
                           }
                           // Every case of this branch leaves the caller a TrustFailure.
                           this.ExceptionConnected = new System.Net.WebException("証明書エラー", WebExceptionStatus.TrustFailure);
                       }
                       else if (dordetiaEx.DordetiaErrorCode.Equals("CertificationFailed"))
                       {
                           // Drops the stored document-server base and blanks the certificate key,
                           // password and file on the loaded account object before certification
                           // is queried again.
                           DordetiaURLBase.Instance.DeleteDordetiaUrlBase(this.Guid);
                           if (account != null)
                           {
                               account.CertificationSecretKey = "";
                               account.CertificationPassword = "";
                               account.CertificationFile = "";
                               QueryCertification(account, dordetiaEx.DordetiaCertificationURI);
                           }
                           // 認証失敗。証明書はやり直しが必要
                           this.ExceptionConnected = new System.Net.WebException("証明書無効", WebExceptionStatus.TrustFailure);
                       }
                       else
                       {
                           // 通常の認証エラーまたはエラーコードがExceptionではない
                           Log.WriteException(MethodBase.GetCurrentMethod(), dordetiaEx);
                           this.ExceptionConnected = dordetiaEx;
                       }
                   }
                   else
                   {
                       // 通常の認証エラーまたはエラーコードがExceptionではない
                       Log.WriteException(MethodBase.GetCurrentMethod(), wex);
                       // Errors without a user-API error body, such as connection failures or
                       // timeouts, are stored unchanged.
                       this.ExceptionConnected = wex;
                   }
               }
               catch (Exception ex)
               {
                   Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                   // Any other failure, including a later stop abort, a missing account or an
                   // error in signing, is logged and stored the same way.
                   this.ExceptionConnected = ex;
               }
               finally
               {
                   // The body stream is released after every attempt that reached the try,
                   // successful or not, so running again needs a new stream from SetBodyStream.
                   if (this.contentStream != null)
                   {
                       this.contentStream.Close();
                       this.contentStream.Dispose();
                   }
               }
           });
        }

        public UserAPIResponseBase GetResponse()
        {
            // Returns what OnExecuteAsync stored; the value is not updated when the failure came
            // before the response was read, and holds the error response when IsErrorResponse
            // caused the failure.
            return (UserAPIResponseBase)this.response;
        }

        /// <summary>
        /// リクエストのダンプログ
        /// </summary>
        protected void DumpRequestLog()
        {
            StringBuilder log = new StringBuilder();
            log.Append(this.request.Method + " " + MaskSecretQuery(this.request.RequestUri.ToString()) + "\n");
            foreach (string key in this.request.Headers.AllKeys)
            {
                // The Authorization header is left out so the signature does not reach the log;
                // every other request header is written as a key:value line.
                if (key != "Authorization")
                {
                    log.Append(key + ":" + this.request.Headers[key] + "\n");
                }
            }
            Log.Write(MethodBase.GetCurrentMethod(), log.ToString());
        }

        /// <summary>
        /// レスポンスのダンプログ
        /// </summary>
        /// <param name="res"></param>
        protected void DumpResponseLog(HttpWebResponse res)
        {
            StringBuilder log = new StringBuilder();
            // Only the URL is masked; every response header is written as it arrived.
            log.Append(res.Method + " " + MaskSecretQuery(res.ResponseUri.ToString()) + "\n");
            foreach (string key in res.Headers.AllKeys)
            {
                log.Append(key + ":" + res.Headers[key] + "\n");
            }
            Log.Write(MethodBase.GetCurrentMethod(), log.ToString());
        }

        /// <summary>
        /// レスポンス(エラー)のダンプログ
        /// </summary>
        /// <param name="wex">WebException</param>
        protected void DumpResponseErrorLog(WebException wex, out string json)
        {
            // The exception itself only goes to the debug log.
            Log.WriteException2Debug(MethodBase.GetCurrentMethod(), wex);
            json = "";
            // Timeouts and connection failures carry no response, which leaves json empty.
            HttpWebResponse res = (HttpWebResponse)wex.Response;
            if (res != null)
            {
                // The body is decoded as UTF-8 whatever charset the response declares, and it is
                // read for every status, so the caller gets json even when nothing is dumped.
                StreamReader sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8);
                StringBuilder log = new StringBuilder();
                json = sr.ReadToEnd();
                // Headers and body are dumped only for HTTP error statuses that
                // ErrorData.IsErrorResponse accepts.
                if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    // プロトコルエラー
                    if (ErrorData.IsErrorResponse(res))
                    {
                        //ヘッダー
                        DumpResponseLog(res);
                        //ボディ（JSON)
                        log.Append("\n_/_/_/_/_/_/_/_/_/_ HTTP RESPONSE ERROR JSON DATA _/_/_/_/_/_/_/_/_/_\n");
                        log.Append(json + "\n");
                        log.Append("_/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_\n");
                        Log.WriteDebug(MethodBase.GetCurrentMethod(), log.ToString());
                    }
                }
                // Closing the reader also closes the response stream it wraps.
                sr.Close();
            }
        }

        public string CreateXDocApiContentSha256()
        {
            SHA256Managed sha256 = new SHA256Managed();
            // Hashes the UTF-8 bytes of Content and returns 64 lowercase hex characters:
            // BitConverter yields "AB-CD-…", which becomes "abcd…".
            return BitConverter.ToString(sha256.ComputeHash(Encoding.GetEncoding("UTF-8").GetBytes(this.Content))).Replace("-", string.Empty).ToLower();
        }

        /// <summary>
        /// ログ出力用にURL中のシリアルキーを伏せる
        /// </summary>
        private static string MaskSecretQuery(string url)
        {
            // Null or empty input is returned unchanged, so the regex below always gets a real
            // string.
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            // Matches case-insensitively up to the next &: "certs?serialKey=abc123&x=1" becomes
            // "certs?serialKey=***&x=1", and "SERIALKEY=z" keeps its casing as "SERIALKEY=***".
            return Regex.Replace(url, "(serialKey=)[^&]*", "$1***", RegexOptions.IgnoreCase);
        }
    }
}
