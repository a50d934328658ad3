/*
 * Base for signed user API requests. The constructor creates the HttpWebRequest with its timeout,
 * User-Agent and proxy. OnExecuteAsync then runs on a thread-pool task: it fixes the Date, sets
 * the content hash header, signs, streams any body, sends, and stores either the derived class's
 * typed response or the exception in ExceptionConnected. Callers await it and then read
 * GetResponse() or ExceptionConnected, since the task itself does not fault. The body stream is
 * closed at the end of every run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace migrate
{
    public abstract class UserAPIRequestBase : RequestBase
    {
        private const int AUTH_RETRY_INTERVAL = 1000;

        /// <summary>
        /// Hook for derived classes to wrap the raw WebResponse, called only when sending succeeds.
        /// </summary>
        protected abstract UserAPIResponseBase GetResponse(WebResponse hwr);

        public string UserID
        {
            get;
            set;
        }

        public string SecretAccessKey
        {
            get;
            set;
        }

        /// <summary>
        /// Reads and writes the header directly; removing before adding makes a set replace any
        /// earlier value.
        /// </summary>
        public string XDocApiContentSha256
        {
            get { return request.Headers["x-docapi-content-sha256"]; }
            set { request.Headers.Remove("x-docapi-content-sha256"); request.Headers.Add("x-docapi-content-sha256", value); }
        }

        public HttpWebRequest Request
        {
            get { return request; }
        }

        public UserAPIRequestBase(string url, Account account, string proxyServer, string proxyPort, string proxyAccount, string proxyPassword)
        {
            // The HttpWebRequest comes from the shared WebRequest.Create factory, so the url
            // string decides which request type is returned and the cast requires an HTTP or HTTPS
            // address.
            Guid = account.GUID;
            request = (HttpWebRequest)WebRequest.Create(url);
            // The timeout is 600000 ms, which is ten minutes.
            request.Timeout = 600000;

            SetUserAgent();

            // An empty proxyServer sets Proxy to null, which sends directly and skips any system
            // default proxy. proxyPort must parse as an int, or Convert.ToInt32 throws out of the
            // constructor.
            if (proxyServer != string.Empty)
            {
                request.Proxy = new WebProxy(proxyServer, Convert.ToInt32(proxyPort));
                if (proxyAccount != string.Empty)
                {
                    request.Proxy.Credentials = new NetworkCredential(proxyAccount, proxyPassword);
                }
            }
            else
            {
                request.Proxy = null;
            }
        }

        public void SetTimeOut(int timeout)
        {
            request.Timeout = timeout;
        }


        /// <summary>
        /// RequestStreamにStreamを書き込む
        /// 
        /// UserAPIRequestBaseの派生クラスがこのメソッドを使用します
        /// これを使用する時は、派生クラスの中でXDocApiContentSha256プロパティを上書きする必要があります
        /// 
        /// </summary>
        /// <param name="stream">RequestStreamに書きこむStream</param>
        public void SetBodyStream(Stream stream)
        {
            // Any earlier stream is closed and disposed with its errors ignored, so the request
            // takes ownership of each stream it is given.
            if (contentStream != null)
            {
                try
                {
                    contentStream.Close();
                }
                catch (Exception)
                {
                }

                try
                {
                    contentStream.Dispose();
                }
                catch (Exception)
                {
                }
            }

            contentStream = stream;
        }

        /// <summary>
        /// 非同期リクエストを実行する
        /// 
        /// 非同期リクエストのクエリを実行します。
        /// 結果はGetResponseメソッドで受け取ります。
        /// </summary>
        /// <returns></returns>
        public async Task OnExecuteAsync(string id, string password)
        {

            // Every exception is caught inside the task and stored in ExceptionConnected, so
            // awaiting never throws for a failed call.
            await Task.Run(() =>
            {

                try
                {
                    //当年から1年以内に設定してある場合は、そのままの値で送信する
                    DateTime tempDate = request.Date;
                    // Only a Date two or more years before the current year is replaced. With
                    // current year Y, a Date in Y-1 is sent as is, while one in Y-2 or an unset
                    // Date is replaced with now. This happens before signing because the Date
                    // header is signed.
                    if (request.Date.Year < DateTime.Now.Year - 1)
                    {
                        request.Date = DateTime.Now;
                    }

                    // x-docapi-content-sha256
                    if (this.XDocApiContentSha256 == null)
                    {
                        this.XDocApiContentSha256 = CreateXDocApiContentSha256();
                    }

                    // Authorization
                    // パスワードで認証する場合はAuthorizationHeaderが設定済になっているので以下の処理は行わない
                    if (this.Request.Headers["Authorization"] == null)
                    {
                        // Signing runs only after Date and the hash header are set, because both
                        // feed the signed string. The password argument is passed straight in as
                        // the secret access key.
                        AuthorizationUserAPI.SetAuthorizationHeader(id, password, this);
                    }

                    if (contentStream != null)
                    {
                        // Rewinding means the length and the upload both cover the whole stream,
                        // which therefore has to be seekable.
                        contentStream.Position = 0;
                        Int64 len = contentStream.Length;
                        request.ContentLength = len;

                        // With buffering off the body goes straight to the socket, which needs
                        // ContentLength set beforehand, as done just above.
                        request.AllowWriteStreamBuffering = false;
                        using (Stream rs = request.GetRequestStream())
                        {
                            // Copies the body in 128 KiB chunks until Read returns 0.
                            byte[] bytes = new byte[128 * 1024];
                            int readSize = 0;
                            long totalSize = 0;

                            while ((readSize = contentStream.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                rs.Write(bytes, 0, readSize);
                                totalSize += readSize;
                            }
                            rs.Flush();
                        }
                    }

                    DumpRequestLog();
                    
                    // HttpWebRequest.GetResponse throws a WebException for error status codes, so
                    // only success replies reach the derived GetResponse.
                    this.response = GetResponse(this.Request.GetResponse());

                }
                catch (WebException wex)
                {
                    string resBody = "";
                    this.DumpResponseErrorLog(wex, out resBody);
                    // Only bodies that parse as JSON with a top-level common object are wrapped as
                    // StreamReadWebExceptionUserAPI. Connection failures and other bodies keep the
                    // original WebException.
                    if (Utils.IsUserApiErrorContent(resBody))
                    {
                        StreamReadWebExceptionUserAPI e2 = new StreamReadWebExceptionUserAPI(resBody, wex);
                        this.ExceptionConnected = e2;
                    }
                    else
                    {
                        this.ExceptionConnected = wex;
                    }
                }
                catch (Exception e)
                {
                    this.ExceptionConnected = e;
                }
                finally
                {
                    // The stream is closed whether the call succeeded or failed, so a new stream
                    // must be set before the body can be sent again.
                    if (contentStream != null)
                    {
                        contentStream.Close();
                        contentStream.Dispose();
                    }

                }

            });
        }

        public UserAPIResponseBase GetResponse()
        {
            // Null when the call failed or has not run yet.
            return (UserAPIResponseBase)this.response;
        }

        protected void DumpRequestLog()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\n_/_/_/_/_/_/_/_/_/_ HTTP REQUEST LOG _/_/_/_/_/_/_/_/_/_\n");
            sb.Append(request.Method + " " + request.RequestUri.AbsolutePath + "\n");
            foreach (string key in request.Headers.AllKeys)
            {
                sb.Append(key + ":" + request.Headers[key]);
                sb.Append("\n");
            }
            sb.Append("_/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_/_/_/_\n");
        }

        protected void DumpResponseLog(HttpWebResponse res)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\n_/_/_/_/_/_/_/_/_/_ HTTP RESPONSE LOG _/_/_/_/_/_/_/_/_/_\n");
            sb.Append(res.Method + " " + res.ResponseUri.AbsolutePath + "\n");
            foreach (string key in res.Headers.AllKeys)
            {
                sb.Append(key + ":" + request.Headers[key]);
                sb.Append("\n");
            }
            sb.Append("_/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_/_/_/_\n");
        }

        protected void DumpResponseErrorLog(WebException wex, out string json)
        {
            // json stays "" when there is no response, for example when the connection itself
            // failed.
            json = "";
            HttpWebResponse res = (HttpWebResponse)wex.Response;


            if (res != null)
            {
                // The error body is read here once; its stream cannot be read a second time
                // afterwards.
                StreamReader stream = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8);
                StringBuilder sb = new StringBuilder();
                json = stream.ReadToEnd();

                // Only protocol errors, meaning the server answered with an error status, get the
                // formatted error block.
                if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    DumpResponseLog(res);
                    sb.Append("\n_/_/_/_/_/_/_/_/_/_ HTTP RESPONSE ERROR JSON DATA _/_/_/_/_/_/_/_/_/_\n");
                    sb.Append(json + "\n");
                    sb.Append("_/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_/_/_/__/_/_/_/_/_/_\n");
                }
                stream.Close();
            }
        }

        public string CreateXDocApiContentSha256()
        {
            var md5 = new SHA256Managed();
            // Returns the lowercase hex SHA-256 of the UTF-8 bytes of Content, which is always 64
            // characters.
            return System.BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.GetEncoding("UTF-8").GetBytes(this.Content))).Replace("-", string.Empty).ToLower();
        }
    }
}
