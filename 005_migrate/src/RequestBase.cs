/*
 * Base for HTTP requests. It holds the HttpWebRequest, the response, the body stream and the
 * exception from the last run, and builds the User-Agent. Creating any instance replaces the
 * process-wide ServicePointManager certificate callback, so every later TLS connection in the
 * process goes through OnRemoteCertificateValidationCallback.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json.Linq;

namespace migrate
{
    public class RequestBase
    {
        private const int AUTH_RETRY_INTERVAL = 1000;	//認証を再試行する間隔時間(ms)

        public string Uri;
        public string Query;

        protected string Content = "";
        protected string Guid;
        protected HttpWebRequest request;
        protected ResponseBase response;
        protected Stream contentStream;

        public Exception ExceptionConnected
        {
            get;
            set;
        }

        /// <summary>
        /// Forwards to the wrapped request, so a derived constructor must create request before
        /// this property is used.
        /// </summary>
        public long ContentLength
        {
            get
            {
                return request.ContentLength;
            }

            set
            {
                request.ContentLength = value;
            }
        }

        public RequestBase()
        {
            ServicePointManager.ServerCertificateValidationCallback = OnRemoteCertificateValidationCallback;
        }

        /// <summary>
        /// ユーザーエージェントの設定はキモです
        /// </summary>
        protected void SetUserAgent()
        {
            // The version is fixed, so version2 becomes "0.0". The "1.0" default only applies to a
            // string with fewer than two dot-separated parts.
            string version = "0.0.0.0";

            string version2 = "1.0";
            string[] versionArray = version.Split(new char[] { '.' });
            if (versionArray.Length >= 2)
            {
                version2 = versionArray[0] + "." + versionArray[1];
            }

            // The slots fill the format below in order: the short version, the OS major and minor
            // numbers, an empty SN value, the full version and the text from Config.CreateOSInfo.
            string[] userFormat = new string[]{
                version2,
                Environment.OSVersion.Version.Major.ToString(),
                Environment.OSVersion.Version.Minor.ToString(),
                "",
                version,
                Config.CreateOSInfo()
            };

            request.UserAgent = String.Format("Dordetia/{0} (Windows; Windows NT {1}.{2}) SN/{3} V/{4} OS/({5})", userFormat);
        }

        /// <summary>
        /// TLS接続時にサーバー証明書を検証する
        /// </summary>
        /// <remarks>UserAPIにTLS証明書の検証実装</remarks>
        private static bool OnRemoteCertificateValidationCallback(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when no chain, name or availability error was reported;
            // any policy error fails the connection.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

    }
}
