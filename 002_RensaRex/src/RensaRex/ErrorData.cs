/*
 * Turns exceptions or message strings into an error balloon on the main form, and classifies HTTP
 * responses as errors by status code. The Exception overload runs a fixed chain of checks: null,
 * timeout, server error exception, certificate text, proxy authentication, then the REST error
 * body. Each branch ends by calling the string overload, which adds the path and falls back to the
 * generic system error text. The request base class in Rest.cs uses IsErrorResponse to decide
 * whether to log an error body.
 */
using Dordetia.Common;
using Dordetia.DB;
using System;
using System.Net;
using System.Windows.Forms;

namespace RensaRex
{
    /// <summary>
    /// BackgroundErrorWindowに表示する内容を保持する構造体
    /// </summary>
    public class ErrorData
    {
        #region フィールド
        private const int TIMEOUT = 15 * 1000;

        private ErrorCode errorCode;
        private string message = "";

        #endregion

        #region プロパティ

        public ErrorCode ErrorCode
        {
            get { return errorCode; }
        }

        public string Message
        {
            get { return message; }
        }

        #endregion

        #region 初期化

        // デフォルトコンストラクタ
        public ErrorData()
        {

        }

        #endregion

        #region メソッド

        /// <summary>
        /// エラーを通知する
        /// </summary>
        /// <param name="ex">例外</param>
        public static void SendError(Exception ex)
        {
            SendError(ex, string.Empty);
        }
        public static void SendError(Exception ex, string path)
        {
            // A null exception still produces a balloon, because the empty message is replaced by
            // the generic system error text further down.
            if (ex == null)
            {
                SendError(string.Empty, path);
                return;
            }

            // Timeouts are tested before the type checks, so a timed-out WebException shows the
            // timeout text instead of entering the WebException branch.
            if (Utils.isTimeoutError(ex))
            {
                SendError(RensaRex.Properties.Resources.errMessNetworkTimeOut, path);
                return;
            }

            if (ex is StreamReadWebException)
            {
                // If reading DordetiaErrorMessage throws, the user still gets a balloon with the
                // generic system error instead of an unhandled exception.
                try
                {
                    SendError(((StreamReadWebException)ex).DordetiaErrorMessage, path);
                }
                catch
                {
                    SendError(string.Empty, path);
                }
            }
            else if (ex is WebException)
            {
                // The certificate test looks only at the exception text, for the Japanese word for
                // certificate. It runs before Response is touched, so a certificate failure with
                // no HTTP reply still gets its own message.
                if (ex.Message.Contains("証明書"))
                {
                    SendError(RensaRex.Properties.Resources.errMessCertificationFailed, path);
                    return;
                }
                WebResponse res = null;
                try
                {
                    res = ((WebException)ex).Response;
                    // When no HTTP reply arrived, Response is null or not an HttpWebResponse. The
                    // resulting exception lands in the catch below, which shows the generic system
                    // error.
                    if (((HttpWebResponse)res).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        SendError(RensaRex.Properties.Resources.errMessProxyAuthRequired, path);
                        return;
                    }
                    else
                    {
                        // The whole body is read and tested for the server's REST error format. A
                        // match shows the server's own message; any other body shows the generic
                        // system error.
                        var xml = new System.IO.StreamReader(res.GetResponseStream()).ReadToEnd();
                        if (Utils.IsDordetiaRestErrorContent(xml))
                        {
                            StreamReadWebException sr = new StreamReadWebException(xml, (WebException)ex);
                            SendError(sr.DordetiaErrorMessage, path);
                            return;
                        }
                        else
                        {
                            SendError(RensaRex.Properties.Resources.errMessSystemError, path);
                            return;
                        }
                    }
                }
                catch
                {
                    SendError(RensaRex.Properties.Resources.errMessSystemError, path);
                    return;
                }
                finally
                {
                    // Runs for every branch above, including the returns and the catch, so the
                    // response and its connection are released.
                    if (res != null)
                        res.Close();
                }
            }
            else
            {
                SendError(String.Empty, path);
            }
        }

        /// <summary>
        /// Every overload ends here. A null or empty msg becomes the generic system error text. A
        /// non-empty path is added on a new line with backslashes turned into slashes, so msg "X"
        /// with path "C:\a\b.txt" gives "X\nC:/a/b.txt".
        /// </summary>
        public static void SendError(string msg, string path = "")
        {
            if (string.IsNullOrEmpty(msg))
            {
                msg = RensaRex.Properties.Resources.errMessSystemError;
            }

            string m;
            if (string.IsNullOrEmpty(path))
            {
                m = msg;
            }
            else
            {
                m = msg + "\n" + path.Replace("\\", "/");
            }

            // Static.Instance.MainForm must already exist; the balloon title is the application
            // name resource.
            Static.Instance.MainForm.ShowBalloon(ToolTipIcon.Error, Properties.Resources.AppName, m);
          }

        /// <summary>
        /// Returns true only for the listed 4xx and 5xx codes. Success, redirect and any status not
        /// named here return false, and res must not be null.
        /// </summary>
        public static bool IsErrorResponse(HttpWebResponse res)
        {
            if (
            res.StatusCode == HttpStatusCode.BadGateway ||
            res.StatusCode == HttpStatusCode.BadRequest ||
            res.StatusCode == HttpStatusCode.Conflict ||
            res.StatusCode == HttpStatusCode.ExpectationFailed ||
            res.StatusCode == HttpStatusCode.Forbidden ||
            res.StatusCode == HttpStatusCode.GatewayTimeout ||
            res.StatusCode == HttpStatusCode.Gone ||
            res.StatusCode == HttpStatusCode.HttpVersionNotSupported ||
            res.StatusCode == HttpStatusCode.InternalServerError ||
            res.StatusCode == HttpStatusCode.LengthRequired ||
            res.StatusCode == HttpStatusCode.MethodNotAllowed ||
            res.StatusCode == HttpStatusCode.NotAcceptable ||
            res.StatusCode == HttpStatusCode.NotFound ||
            res.StatusCode == HttpStatusCode.NotImplemented ||
            res.StatusCode == HttpStatusCode.PaymentRequired ||
            res.StatusCode == HttpStatusCode.PreconditionFailed ||
            res.StatusCode == HttpStatusCode.ProxyAuthenticationRequired ||
            res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable ||
            res.StatusCode == HttpStatusCode.RequestEntityTooLarge ||
            res.StatusCode == HttpStatusCode.RequestTimeout ||
            res.StatusCode == HttpStatusCode.RequestUriTooLong ||
            res.StatusCode == HttpStatusCode.ServiceUnavailable ||
            res.StatusCode == HttpStatusCode.Unauthorized ||
            res.StatusCode == HttpStatusCode.UnsupportedMediaType
            )
                return true;
            return false;
        }
        #endregion
    }
}
