/*
 * Builds a GET for a bucket's log listing. The constructor passes the WebConst log URL through
 * AppendRequestParameter, which adds only the filters that were given, then records the raw
 * arguments and asks for gzip. The reply is wrapped as GetBucketLogResponse. The fields keep the
 * caller's values, so MaxItems can differ from what the URL carries.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RensaRex
{
    /// <summary>logフォルダ以下のファイル一覧を取得するクラス
    /// </summary>
    public class GetBucketLogRequest : DordetiaRequestBase
    {
        /// <summary>
        /// Upper bound for the maxItems query value; larger requests are clamped to it.
        /// </summary>
        public const int MAX_ITEMS = 100000;    //becauseOf HTTPの仕様。

        protected string bucketName;
        protected string nodeKey;
        protected string scope;
        protected int maxItems;
        protected string markerId;
        protected DateTime? modifiedSince;
        protected DateTime? modifiedSinceTo;

        public string BucketName {
            get { return this.bucketName; }
        }

        public string NodeKey {
            get { return this.nodeKey; }
        }

        public string Scope {
            get { return this.scope; }
        }

        public int MaxItems {
            get { return this.maxItems; }
        }

        public string MarkerId {
            get { return this.markerId; }
        }

        public DateTime? ModifiedSince {
            get { return this.modifiedSince; }
        }

        public DateTime? ModifiedSinceTo {
            get { return this.modifiedSinceTo; }
        }

        /// <summary>
        /// Short form: an empty marker, which AppendRequestParameter omits, and no upper date
        /// bound.
        /// </summary>
        public GetBucketLogRequest(bool isOtgCollaborate, string bucketName, string nodeKey, string scope, int maxItems, DateTime? modifiedSince, string accountGuid)
            : this(isOtgCollaborate, bucketName, nodeKey, scope, maxItems, modifiedSince, "", accountGuid, null)
        {
        }

        /// <summary>
        /// The URL, query included, is built before the base constructor runs and is fixed from
        /// then on.
        /// </summary>
        public GetBucketLogRequest(bool isOtgCollaborate, string bucketName, string nodeKey, string scope, int maxItems, DateTime? modifiedSince, string markerId, string accountGuid, DateTime? modifiedSinceTo)
            : base(isOtgCollaborate, AppendRequestParameter(WebConst.GetGetBucketLogUrl(isOtgCollaborate, accountGuid, bucketName), nodeKey, scope, maxItems, markerId, modifiedSince, modifiedSinceTo), accountGuid)
        {
            this.request.Method = "GET";
            this.bucketName = bucketName;
            this.nodeKey = nodeKey;
            this.scope = scope;
            // Stores the value before clamping: with 250000 passed, MaxItems returns 250000 while
            // the URL carries maxItems=100000.
            this.maxItems = maxItems;
            this.markerId = markerId;
            this.modifiedSince = modifiedSince;
            this.modifiedSinceTo = modifiedSinceTo;
            this.request.Headers.Add("Accept-Encoding", "gzip");
        }

        protected override DordetiaResponseBase GetResponse(System.Net.WebResponse hwr)
        {
            return new GetBucketLogResponse((System.Net.HttpWebResponse)hwr);
        }

        /// <summary>
        /// Null or empty strings, a maxItems of zero or less and null dates add nothing. String
        /// values go through WebConst.URLEncode; parameter names are not encoded.
        /// </summary>
        protected static string AppendRequestParameter(string url, string nodeKey, string scope, 
            int maxItems, string markerId, DateTime? modifiedSince, DateTime? modifiedSinceTo)
        {
            Dictionary<string, string> queryDic = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(nodeKey)) {
                queryDic.Add("nodeKey", WebConst.URLEncode(nodeKey));
            }
            if (!string.IsNullOrEmpty(markerId)) {
                queryDic.Add("markerId", WebConst.URLEncode(markerId));
            }
            // Example: 0 or -5 drops the parameter, 500 stays 500, and 250000 becomes 100000.
            if (maxItems > 0) {
                if (maxItems > MAX_ITEMS) {
                    maxItems = MAX_ITEMS;
                }
                queryDic.Add("maxItems", maxItems.ToString());
            }
            if (!string.IsNullOrEmpty(scope)) {
                queryDic.Add("scope", WebConst.URLEncode(scope));
            }
            if (modifiedSince != null) {
                // ConvertTimeToUtc treats Local or Unspecified values as local time and leaves Utc
                // values unchanged. Format "r" then writes the RFC 1123 form ending in GMT, whose
                // spaces, commas and colons are URL-encoded.
                DateTime modifiedSinceGmt = TimeZoneInfo.ConvertTimeToUtc((DateTime)modifiedSince);
                queryDic.Add("modifiedSince", WebConst.URLEncode((modifiedSinceGmt.ToString("r"))));
            }
            if (modifiedSinceTo != null) {
                DateTime modifiedSinceGmt = TimeZoneInfo.ConvertTimeToUtc((DateTime)modifiedSinceTo);
                queryDic.Add("modifiedSinceTo", WebConst.URLEncode((modifiedSinceGmt.ToString("r"))));
            }
            string query = string.Empty;
            // Each pair gets a trailing '&', and TrimEnd removes the last one, so "maxItems=10&"
            // becomes "maxItems=10".
            foreach (string key in queryDic.Keys) {
                query += string.Format("{0}={1}&", key, queryDic[key]);
            }
            query = query.TrimEnd(new char[] { '&' });
            string absoluteUrl = url;
            if (query != string.Empty) {
                // The query is joined to the URL with '&', not '?'. With no parameters the URL is
                // returned unchanged.
                absoluteUrl += "&" + query;
            }

            return absoluteUrl;
        }
    }
}
