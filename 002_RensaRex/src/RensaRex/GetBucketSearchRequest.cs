/*
 * Builds a GET for a bucket's search setting with automatic redirects turned off. A redirect reply
 * therefore reaches GetResponse and is wrapped as GetBucketSearchResponse instead of being
 * followed. The three properties read and write x-dordetia request headers directly, with no
 * backing fields.
 */
using System;

namespace RensaRex
{
    /// <summary>検索機能の設定を取得するクラス
    /// </summary>
    public class GetBucketSearchRequest : DordetiaRequestBase
    {
        protected string bucketName;

        public string BucketName {
            get { return this.bucketName; }
        }

        /// <summary>
        /// Reads true when the header is absent or empty; otherwise bool.Parse decides and throws
        /// on text other than true or false. The setter writes lowercase "true" or "false".
        /// </summary>
        public bool XDordetiaRedirectBrowse {
            get {
                string headerValue = this.request.Headers["x-dordetia-redirect-browse"];
                if (string.IsNullOrEmpty(headerValue)) {
                    return true;
                } else {
                    return bool.Parse(headerValue);
                }
            }
            set { request.Headers["x-dordetia-redirect-browse"] = value.ToString().ToLower(); }
        }

        /// <summary>
        /// Setting through the header indexer replaces any earlier value instead of adding a second
        /// one. Reading returns null while the header is unset.
        /// </summary>
        public string XDordetiaRedirectBrowseToken {
            get { return this.request.Headers["x-dordetia-redirect-browse-token"]; }
            set { this.request.Headers["x-dordetia-redirect-browse-token"] = value; }
        }

        public string XDordetiaBrowserAuthSessionid {
            get { return this.request.Headers["x-dordetia-browser-auth-sessionid"]; }
            set { this.request.Headers["x-dordetia-browser-auth-sessionid"] = value; }
        }

        public GetBucketSearchRequest(bool isOtgCollaborate, string bucketName, string accountGuid)
            : base(isOtgCollaborate, WebConst.GetGetBucketSearchUrl(isOtgCollaborate, accountGuid, bucketName), accountGuid)
        {
            this.request.Method = "GET";
            this.request.AllowAutoRedirect = false;
            this.bucketName = bucketName;
            // The header is set explicitly, so it is always sent and is part of the signed x-dordetia
            // headers.
            this.XDordetiaRedirectBrowse = true;
        }

        protected override DordetiaResponseBase GetResponse(System.Net.WebResponse hwr)
        {
            return new GetBucketSearchResponse((System.Net.HttpWebResponse)hwr);
        }
    }
}
