/*
 * WebException that carries the JSON error body of a failed user API call. UserAPIRequestBase
 * creates it when the body has a top-level common object. It keeps the raw text, takes an error
 * code from common.reason (replaced by info.reason when present) and a URI from info.uri. This
 * constructor never sets the other properties, so they stay empty strings.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace migrate
{
    class StreamReadWebExceptionUserAPI : WebException
    {
        public string content = "";
        protected string dordetiaErrorCode = "";
        protected string dordetiaErrorMessage = "";
        protected string dordetiaErrorResource = "";
        protected string dordetiaErrorRequestId = "";
        protected string dordetiaCertificationURI = "";
        protected string dordetiaCertificateId = "";

        public StreamReadWebExceptionUserAPI(string json, WebException innerEx)
            : base(json, innerEx, innerEx.Status, innerEx.Response)
        {
            // Content is stored before parsing, so the raw body survives even when the text is not
            // JSON or has no common object. In that case the code stays empty.
            try
            {
                content = json;
                JObject jo = JObject.Parse(json);
                JObject common = (JObject)jo["common"];
                dordetiaErrorCode = ((JValue)common["reason"]).Value.ToString();
                // A missing info object throws here and is swallowed, so the code from
                // common.reason stands. For example,
                // {"common":{"reason":"A"},"info":{"reason":"B","uri":"u"}} gives code B and URI
                // u.
                try
                {
                    JObject info = (JObject)jo["info"];

                    if (info["reason"] != null)
                    {
                        dordetiaErrorCode = ((JValue)info["reason"]).Value.ToString();
                    }

                    if (info["uri"] != null)
                    {
                        dordetiaCertificationURI = ((JValue)info["uri"]).Value.ToString();
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }

        }

        public string Content
        {
            get { return this.content; }
        }

        public string DordetiaErrorCode
        {
            get { return this.dordetiaErrorCode; }
        }
        public string DordetiaErrorMessage
        {
            get { return this.dordetiaErrorMessage; }
        }
        public string DordetiaErrorResource
        {
            get { return this.dordetiaErrorResource; }
        }
        public string DordetiaErrorRequestId
        {
            get { return this.dordetiaErrorRequestId; }
        }
        public string DordetiaCertificationURI
        {
            get { return this.dordetiaCertificationURI; }
        }
        public string DordetiaCertificateId
        {
            get { return this.dordetiaCertificateId; }
        }
    }
}
