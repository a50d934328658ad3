/*
 * Builds a GET request that lists the keys in a bucket and wraps the reply in GetKeysResponse.
 * Optional query parameters are added to the URL that WebConst provides. The query string is built
 * by a static helper while the base constructor call is being evaluated, so later changes to the
 * public properties do not alter the URL. The request also asks for a gzip-compressed response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;

namespace RensaRex
{
    /// <summary>
    /// キー一覧を取得するリクエスト
    /// </summary>
    public class GetKeysRequest : UserAPIRequestBase
    {
        /// <summary>
        /// 最大応答数
        /// </summary>
        /// <remarks>旧仕様 セキュリティツリー対応で検索結果5000件上限</remarks>
        public const int MAX_ITEMS = 5000;

        /// <summary>
        /// ドキュメント保管庫のバケット名
        /// </summary>
        public string BucketName { get; set; }

        /// <summary>
        /// ノードパス
        /// </summary>
        public string NodePathName { get; set; }

        /// <summary>
        /// 続きのページから結果を取得するためのマーカー
        /// </summary>
        public string Marker { get; set; }

        /// <summary>
        /// マーカーの更新日時
        /// </summary>
        public string MarkerModifyTime { get; set; }

        /// <summary>
        /// キー一覧を取得する範囲
        /// </summary>
        public string Scope { get; set; }

        /// <summary>
        /// フォルダのみを返すか、ファイルのみを返すか、両方を返すか
        /// </summary>
        public string ObjectType { get; set; }

        /// <summary>
        /// ソートキー
        /// </summary>
        public string SortKey { get; set; }

        /// <summary>
        /// 降順ソートか否か
        /// </summary>
        public string DescendingOrder { get; set; }

        /// <summary>
        /// 取得を希望するキーの最大数
        /// </summary>
        public int MaxItems { get; set; }

        /// <summary>
        /// キー一覧を取得するリクエスト
        /// </summary>
        public GetKeysRequest(bool isOtgCollaborate, string bucketName, string nodePathName, string marker, string scope, string objectType, int maxItems, string accountGuid)
            : base(isOtgCollaborate, AppendRequestParameter(WebConst.GetGetKeysUrl(isOtgCollaborate, accountGuid, bucketName), nodePathName, marker, scope, objectType, maxItems), accountGuid)
        {
            // The properties copy the constructor arguments as given. MaxItems is stored without
            // the MAX_ITEMS cap, so it can differ from the maxItems value sent in the URL.
            request.Method = "GET";
            BucketName = bucketName;
            NodePathName = nodePathName;
            Marker = marker;
            Scope = scope;
            ObjectType = objectType;
            MaxItems = maxItems;

            // 圧縮転送のサポート対象
            request.Headers.Add("Accept-Encoding", "gzip");
        }

        /// <summary>
        /// Each non-empty string parameter is URL-encoded and added. maxItems is added only when it
        /// is positive, capped at MAX_ITEMS. For example, maxItems 8000 with every string empty
        /// gives url?maxItems=5000, while maxItems 0 with every string empty returns url unchanged.
        /// </summary>
        protected static string AppendRequestParameter(string url, string nodePathName, string marker, string scope, string objectType, int maxItems)
        {
            System.Collections.Generic.Dictionary<string, string> dic = new System.Collections.Generic.Dictionary<string, string>();
            if (!string.IsNullOrEmpty(marker)) dic.Add("marker", WebConst.URLEncode(marker));
            if (maxItems > 0) {
                if (maxItems > MAX_ITEMS) maxItems = MAX_ITEMS;
                dic.Add("maxItems", maxItems.ToString());
            }
            if (!string.IsNullOrEmpty(nodePathName)) dic.Add("nodePathName", WebConst.URLEncode(nodePathName));
            if (!string.IsNullOrEmpty(scope)) dic.Add("scope", WebConst.URLEncode(scope));
            if (!string.IsNullOrEmpty(objectType)) dic.Add("objectType", WebConst.URLEncode(objectType));
            string s = string.Empty;
            foreach (string key in dic.Keys) {
                s += string.Format("{0}={1}&", key, dic[key]);
            }
            // Every pair was written with a trailing &, and TrimEnd removes the last one.
            s = s.TrimEnd(new char[] { '&' });
            string reuturl = url;
            // The '?' is added only when at least one parameter was written, so a URL with no
            // parameters is left as it is.
            if (s != string.Empty) {
                reuturl = reuturl + '?' + s;
            }
            return reuturl;
        }

        protected override UserAPIResponseBase GetResponse(WebResponse hwr)
        {
            // The cast requires an HttpWebResponse; any other WebResponse type throws
            // InvalidCastException.
            return new GetKeysResponse((HttpWebResponse)hwr);
        }
    }
}
