/*
 * Builds a GET that lists a bucket's contents. AppendRequestParameter turns the optional marker,
 * delimiter, key limit, prefix and modified-since date into a query on the WebConst bucket URL
 * before the base constructor runs. The constructor then stores the arguments and asks for gzip.
 * The two shorter constructors pass null or zero, which add no parameter, so the plain bucket URL
 * is requested. The reply is wrapped as GetBucketResponse.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RensaRex
{
    /// <summary>フォルダ中身一覧を取得する
    /// </summary>
    public class GetBucketRequest : DordetiaRequestBase
    {
        /// <summary>
        /// Cap on max-keys; a larger request is sent as 100000.
        /// </summary>
        public const int MAX_KEYS = 100000;    //becauseOf HTTPの仕様。

        protected string bucketName;
        protected string marker;
        protected string delimiter;
        protected int maxKeys;
        protected string prefix;
        protected DateTime? modifiedSince;
        

        public string BucketName {
            get { return this.bucketName; }
        }

        /// <summary>
        /// Returns the marker passed to the constructor, which is null in the short forms.
        /// </summary>
        public string Maker {
            get { return this.marker; }
        }

        /// <summary>
        /// Holds the value as passed, before the clamp in AppendRequestParameter.
        /// </summary>
        public int MaxKeys {
            get { return this.maxKeys; }
        }

        public string Prefix {
            get { return this.prefix; }
        }

        public DateTime? ModifiedSince {
            get { return this.modifiedSince; }
        }

        public GetBucketRequest(bool isOtgCollaborate, string bucketName, string accountGuid)
            : this(isOtgCollaborate, bucketName, null, null, 0, null, null, accountGuid)
        {
        }

        public GetBucketRequest(bool isOtgCollaborate, string bucketName, string marker, int maxKeys, string accountGuid)
            : this(isOtgCollaborate, bucketName, marker, null, maxKeys, null, null, accountGuid)
        {
        }

        public GetBucketRequest(bool isOtgCollaborate, string bucketName, string marker, string delimiter, int maxKeys, string prefix, DateTime? modifiedSince, string accountGuid)
            : base(isOtgCollaborate, AppendRequestParameter(WebConst.GetGetBucketUrl(isOtgCollaborate, accountGuid, bucketName), marker, delimiter, maxKeys, prefix, modifiedSince), accountGuid)
        {
            this.request.Method = "GET";
            this.bucketName = bucketName;
            this.marker = marker;
            this.delimiter = delimiter;
            this.maxKeys = maxKeys;
            this.prefix = prefix;
            this.modifiedSince = modifiedSince;
            this.request.Headers.Add("Accept-Encoding", "gzip");
        }

        protected override DordetiaResponseBase GetResponse(System.Net.WebResponse hwr)
        {
            return new GetBucketResponse((System.Net.HttpWebResponse)hwr);
        }

        /// <summary>
        /// Null or empty strings, a maxKeys of zero or less and a null date add nothing. String
        /// values are URL-encoded through WebConst.URLEncode.
        /// </summary>
        protected static string AppendRequestParameter(string url, string marker, string delimiter, int maxKeys, string prefix, DateTime? modifiedSince)
        {
            Dictionary<string, string> queryDic = new Dictionary<string,string>();
            if (!string.IsNullOrEmpty(marker)) {
                queryDic.Add("marker", WebConst.URLEncode(marker));
            }
            // A delimiter always brings prefixGrouping=FALSE with it; without a delimiter, neither
            // is sent.
            if (!string.IsNullOrEmpty(delimiter)) {
                queryDic.Add("delimiter", WebConst.URLEncode(delimiter));
                queryDic.Add("prefixGrouping", "FALSE");
            }
            // Example: maxKeys 1000 gives max-keys=1000, 200000 gives max-keys=100000, and 0
            // leaves it out.
            if (maxKeys > 0) {
                if (maxKeys > MAX_KEYS) {
                    maxKeys = MAX_KEYS;
                }
                queryDic.Add("max-keys", maxKeys.ToString());
            }
            if (!string.IsNullOrEmpty(prefix)) {
                queryDic.Add("prefix", WebConst.URLEncode(prefix));
            }
            if (modifiedSince != null) {
                // The date is converted to UTC, with Local or Unspecified values treated as local
                // time, and written in RFC 1123 form before encoding.
                DateTime modifiedSinceGmt = TimeZoneInfo.ConvertTimeToUtc((DateTime)modifiedSince);
                queryDic.Add("modified-since", WebConst.URLEncode((modifiedSinceGmt.ToString("r"))));
            }
            string query = string.Empty;
            foreach(string key in queryDic.Keys){
                query += string.Format("{0}={1}&", key, queryDic[key]);
            }
            query = query.TrimEnd(new char[] { '&' });
            string absoluteUrl = url;
            // Here the query starts with '?'. With no parameters the URL stays as WebConst built
            // it.
            if(query != string.Empty){
                absoluteUrl +=  "?" + query;
            }

            return absoluteUrl;
        }
    }
}
