/*
 * Builds a GET for an object's versions from bucket and key names. Automatic redirects are off, so
 * a redirect reply reaches GetResponse and becomes a GetObjectVersionResponse. The token and
 * session-id properties read and write their x-dordetia headers directly.
 */
using System;

namespace RensaRex
{
    /// <summary>バージョン管理機能の設定を取得するクラス
    /// </summary>
    public class GetObjectVersionsRequest : DordetiaRequestBase
    {
        protected string bucketName;
        protected string keyName;

        public string BucketName {
            get { return this.bucketName; }
        }

        public string KeyName {
            get { return this.keyName; }
        }

        /// <summary>
        /// A missing or empty header reads as true. Other text is parsed by bool.Parse, which
        /// throws on anything but true or false. The setter writes lowercase text.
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
        /// Reads null until set; each set replaces the earlier value.
        /// </summary>
        public string XDordetiaRedirectBrowseToken {
            get { return this.request.Headers["x-dordetia-redirect-browse-token"]; }
            set { this.request.Headers["x-dordetia-redirect-browse-token"] = value; }
        }

        public string XDordetiaBrowserAuthSessionid {
            get { return this.request.Headers["x-dordetia-browser-auth-sessionid"]; }
            set { this.request.Headers["x-dordetia-browser-auth-sessionid"] = value; }
        }

        public GetObjectVersionsRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid)
            : base(isOtgCollaborate, WebConst.GetGetObjectVersionsUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            this.request.Method = "GET";
            this.request.AllowAutoRedirect = false;
            this.bucketName = bucketName;
            this.keyName = keyName;
            // Setting the header here puts it on every request of this type, even though the
            // getter would already read true without it.
            this.XDordetiaRedirectBrowse = true;
        }

        protected override DordetiaResponseBase GetResponse(System.Net.WebResponse hwr)
        {
            return new GetObjectVersionResponse((System.Net.HttpWebResponse)hwr);
        }

    }
}
