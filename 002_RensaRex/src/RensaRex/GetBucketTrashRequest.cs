/*
 * Builds a GET for a bucket's trash listing with automatic redirects off, so a redirect reply is
 * passed to GetResponse and wrapped as GetBucketTrashResponse. The redirect-browse header is set
 * to true at construction, so it is present before any signing. The token and session-id
 * properties map straight onto x-dordetia headers.
 */
using System;

namespace RensaRex
{
    /// <summary>トラッシュフォルダの一覧を取得するクラス
    /// </summary>
    public class GetBucketTrashRequest : DordetiaRequestBase
    {
        protected string bucketName;

        public string BucketName {
            get { return this.bucketName; }
        }

        /// <summary>
        /// An absent or empty header reads as true. Any other value must parse as a boolean, or
        /// bool.Parse throws.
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
        /// Setting replaces the header's value; reading returns null while it is unset.
        /// </summary>
        public string XDordetiaRedirectBrowseToken {
            get { return this.request.Headers["x-dordetia-redirect-browse-token"]; }
            set { this.request.Headers["x-dordetia-redirect-browse-token"] = value; }
        }

        public string XDordetiaBrowserAuthSessionid {
            get { return this.request.Headers["x-dordetia-browser-auth-sessionid"]; }
            set { this.request.Headers["x-dordetia-browser-auth-sessionid"] = value; }
        }
        
        public GetBucketTrashRequest(bool isOtgCollaborate, string bucketName, string accountGuid)
            : base(isOtgCollaborate, WebConst.GetGetBucketTrashUrl(isOtgCollaborate, accountGuid, bucketName), accountGuid)
        {
            this.request.Method = "GET";
            this.request.AllowAutoRedirect = false;
            this.bucketName = bucketName;
            this.XDordetiaRedirectBrowse = true;
        }

        protected override DordetiaResponseBase GetResponse(System.Net.WebResponse hwr)
        {
            return new GetBucketTrashResponse((System.Net.HttpWebResponse)hwr);
        }
    }
}
