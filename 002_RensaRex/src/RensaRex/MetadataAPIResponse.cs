/*
 * Defines four small response types. PutObjectLockResponse and GetDiagnosticResponse read nothing
 * from their XML body; the lock response reads its date and entity tag from the HTTP headers on
 * each property access. GetDownloadCertificationResponse takes a download URL from the JSON body.
 * GetGetCertificationInfoResponse reads two certificate flags from a nested profile object and
 * swallows any error, so the flags keep whatever they held before.
 */
using System;
using System.Net;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace RensaRex
{

    /// <summary>
    /// オブジェクトロックのレスポンスのクラス
    /// </summary>
    public class PutObjectLockResponse : DordetiaResponseBase
    {
        public override bool IsBinaryBody
        {
            get { return false; }
        }
        /// <summary>
        /// 最終更新日時（文字）
        /// </summary>
        public string LastModifiedText
        {
            // Read from the headers on each access; null when the response has no Last-Modified
            // header.
            get { return this.response.Headers["Last-Modified"]; }
        }
        /// <summary>
        /// 最終更新日時
        /// </summary>
        public DateTime LastModified
        {
            // Parsed anew on every access with invariant culture; a missing header makes
            // DateTime.Parse throw ArgumentNullException.
            get { return DateTime.Parse(this.response.Headers["Last-Modified"], System.Globalization.DateTimeFormatInfo.InvariantInfo); }
        }
        /// <summary>
        /// エンティティタグ
        /// </summary>
        public string Etag
        {
            get { return this.response.Headers["ETag"]; }
        }
        /// <summary>
        /// オブジェクトロックのレスポンスのコンストラクタ
        /// </summary>
        /// <param name="response">HttpWebResponseクラスのインスタンス</param>
        public PutObjectLockResponse(HttpWebResponse response) : base(response) { }

        /// <summary>
        /// レスポンスボディーのXmlドキュメントクラスのインスタンスを作成する
        /// </summary>
        /// <param name="response">HTTPレスポンスへの参照</param>
        /// <param name="xml">HTTPレスポンスから取得したXmlドキュメントへの参照</param>
        protected override void BindResponseBody(HttpWebResponse response, XmlDocument xml)
        {
        }
    }

    public class GetDownloadCertificationResponse : UserAPIResponseBase
    {
        public override bool IsBinaryBody
        {
            get { return false; }
        }

        public string CertDownloadURL { get; set; }

        public GetDownloadCertificationResponse(HttpWebResponse response) : base(response)
        {
        }

        protected override void BindResponseBody(HttpWebResponse response, JObject jobj)
        {
            //証明書のダウンロードURI
            this.CertDownloadURL = ((JValue)jobj["certDownloadURL"]).Value.ToString();
        }
    }

    public class GetGetCertificationInfoResponse : UserAPIResponseBase
    {
        //証明書の使用可否
        private bool isSecureEnabled = false;

        public bool IsSecureEnabled
        {
            get { return isSecureEnabled; }
            set { isSecureEnabled = value; }
        }

        //証明書の使用必須フラグ
        private bool isSecureRequired = false;

        public bool IsSecureRequired
        {
            get { return isSecureRequired; }
            set { isSecureRequired = value; }
        }

        public override bool IsBinaryBody
        {
            get { return false; }
        }

        public GetGetCertificationInfoResponse(HttpWebResponse response) : base(response)
        {
        }

        protected override void BindResponseBody(HttpWebResponse response, JObject jobj)
        {
            // Any failure in this block, such as a missing profile or flag, is caught and ignored.
            // Flags set before the failure keep their new values; for example, a valid
            // certAvailable with a missing certRequired sets only IsSecureEnabled.
            try
            {
                JObject node = (JObject)jobj["profile"];

                //証明書の使用可否
                string s_certAvailable = ((JValue)node["certAvailable"]).Value.ToString();
                // Comparing the lower-cased text accepts a JSON boolean, whose ToString gives
                // "True", and the strings "true" or "TRUE"; any other value, including 1, counts
                // as false.
                if (s_certAvailable.ToLower().Equals("true"))
                {
                    this.isSecureEnabled = true;
                } else {
                    this.isSecureEnabled = false;
                }

                //証明書の使用必須フラグ
                string s_certRequired = ((JValue)node["certRequired"]).Value.ToString();
                if (s_certRequired.ToLower().Equals("true"))
                {
                    this.isSecureRequired = true;
                } else {
                    this.isSecureRequired = false;
                }
            }
            catch (Exception) { }
        }
    }

    public class GetDiagnosticResponse : DordetiaResponseBase
    {
        public override bool IsBinaryBody
        {
            get { return false; }
        }

        public GetDiagnosticResponse(HttpWebResponse response) : base(response) { }

        /// <summary>
        /// Nothing is read from the XML document.
        /// </summary>
        protected override void BindResponseBody(HttpWebResponse response, XmlDocument xml)
        {
        }
    }
}
