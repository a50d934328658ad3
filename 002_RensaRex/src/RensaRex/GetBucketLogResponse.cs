/*
 * Parses a ListBucketLog XML body into bucket-level fields and a list of Log entries. It can also
 * return those entries with one entry per key, in key order. BindResponseBody fills every field,
 * and until it runs the public properties return null, zero or false. Name, MaxItems and
 * IsTruncated are required and throw if they are missing, while the other elements fall back to
 * empty strings. Each Log keeps the raw time text and a parsed DateTime, and a bad timestamp is
 * swallowed so that it does not stop the rest of the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace RensaRex
{
    /// <summary>
    /// GetBucketLog応答
    /// </summary>
    public class GetBucketLogResponse : DordetiaResponseBase
    {
        /// <summary>
        /// バケット名
        /// </summary>
        protected string name;
        /// <summary>
        /// ノードキー
        /// </summary>
        protected string nodeKey;
        /// <summary>
        /// マーカーID
        /// </summary>
        protected string markerId;
        /// <summary>
        /// 応答の最大数
        /// </summary>
        protected string maxItemsText;
        /// <summary>
        /// 応答の最大数（int）
        /// </summary>
        protected int maxItems;
        /// <summary>
        /// オブジェクトキーリスト取得結果が途中かどうか
        /// </summary>
        protected string isTruncatedText;
        /// <summary>
        /// オブジェクトキーリスト取得結果が途中かどうか
        /// </summary>
        protected bool isTruncated;
        /// <summary>
        /// ログリスト
        /// </summary>
        protected List<Log> logList;
        /// <summary>
        /// ログの取得対象
        /// </summary>
        public string modifiedSinceToText { get; set; }
        /// <summary>
        /// ログの取得対象
        /// </summary>
        public DateTime modifiedSinceTo { get; set; }
        /// <summary>
        /// バケット名
        /// </summary>
        public string Name { get { return name; } }
        /// <summary>
        /// ノードキー
        /// </summary>
        public string NodeKey { get { return nodeKey; } }
        /// <summary>
        /// マーカーID
        /// </summary>
        public string MarkerId { get { return markerId; } }
        /// <summary>
        /// 応答の最大数
        /// </summary>
        public string MaxItemsText { get { return maxItemsText; } }
        /// <summary>
        /// 応答の最大数
        /// </summary>
        public int MaxItems { get { return maxItems; } }
        /// <summary>
        /// オブジェクトキーリスト取得結果が途中かどうか
        /// </summary>
        public string IsTruncatedText { get { return isTruncatedText; } }
        /// <summary>
        /// オブジェクトキーリスト取得結果が途中かどうか
        /// </summary>
        public bool IsTruncated { get { return isTruncated; } }
        /// <summary>
        /// リストラップ結果
        /// </summary>
        public List<Log> LogList { get { return logList; } }
        /// <summary>
        /// パラメータ設定結果
        /// </summary>
        public override bool IsBinaryBody { get { return false; } }
        /// <summary>
        /// GetBucketLog応答を作成
        /// </summary>
        /// <param name="response">GetBucketLog応答</param>
        public GetBucketLogResponse(HttpWebResponse response)
            : base(response)
        {
        }
        /// <summary>
        /// Body解析処理
        /// </summary>
        /// <param name="hwr"></param>
        /// <param name="xml"></param>
        protected override void BindResponseBody(HttpWebResponse response, XmlDocument xml)
        {
            // The root element's own namespace URI is bound to the prefix ns. Without this, the
            // XPath queries below would not match the namespaced elements, because XPath 1.0 has
            // no default namespace.
            XmlNamespaceManager nsm = new XmlNamespaceManager(xml.NameTable);
            nsm.AddNamespace("ns", xml.DocumentElement.NamespaceURI);
            // Name is required: if the element or its text is absent, SelectSingleNode returns
            // null and reading Value throws, which ends the parse.
            name = xml.SelectSingleNode("/ns:ListBucketLog/ns:Name/text()", nsm).Value;
            // NodeKey and MarkerId are optional and become empty strings when absent, so their
            // properties are never null after binding.
            XmlNode node = xml.SelectSingleNode("/ns:ListBucketLog/ns:NodeKey/text()", nsm);
            if (node != null) nodeKey = node.Value;
            else nodeKey = string.Empty;
            node = xml.SelectSingleNode("/ns:ListBucketLog/ns:MarkerId/text()", nsm);
            if (node != null) markerId = node.Value;
            else markerId = string.Empty;
            // MaxItems is kept both as the raw text and as an int. For example, "1000" becomes
            // 1000, while non-numeric text makes Convert.ToInt32 throw FormatException.
            maxItemsText = xml.SelectSingleNode("/ns:ListBucketLog/ns:MaxItems/text()", nsm).Value;
            maxItems = Convert.ToInt32(maxItemsText);
            isTruncatedText = xml.SelectSingleNode("/ns:ListBucketLog/ns:IsTruncated/text()", nsm).Value;
            // Convert.ToBoolean on a string accepts "true" or "false" in any letter case, with
            // surrounding whitespace, so the XML values parse; text such as "1" or "0" throws
            // FormatException.
            isTruncated = Convert.ToBoolean(isTruncatedText);
            // A new list is created on each bind, so an empty Log set yields an empty list rather
            // than null.
            logList = new List<Log>();
            XmlNodeList xnList = xml.SelectNodes("/ns:ListBucketLog/ns:Log", nsm);
            // ModifiedSinceTo is optional. When its text is present it is parsed strictly with the
            // invariant culture and a bad value throws. When it is absent, the text becomes empty
            // and modifiedSinceTo keeps default(DateTime), which is DateTime.MinValue.
            node = xml.SelectSingleNode("/ns:ListBucketLog/ns:ModifiedSinceTo/text()", nsm);
            if (node != null) {
                modifiedSinceToText = node.Value;
                if (!string.IsNullOrEmpty(modifiedSinceToText)) {
                    modifiedSinceTo = DateTime.Parse(modifiedSinceToText, DateTimeFormatInfo.InvariantInfo);
                }
            }
            else modifiedSinceToText = string.Empty;
            // Each Log element becomes one Log, in document order. Every child is optional and
            // missing text becomes an empty string, so entries with partial data are still kept.
            foreach (XmlNode xn in xnList) {
                string logId = "";
                node = xn.SelectSingleNode("ns:LogId/text()", nsm);
                if (node != null) logId = node.Value;

                string key = "";
                node = xn.SelectSingleNode("ns:Key/text()", nsm);
                if (node != null) key = node.Value;

                string operationTime = "";
                node = xn.SelectSingleNode("ns:OperationTime/text()", nsm);
                if (node != null) operationTime = node.Value;

                string operationType = "";
                node = xn.SelectSingleNode("ns:OperationType/text()", nsm);
                if (node != null) operationType = node.Value;

                string objectType = "";
                node = xn.SelectSingleNode("ns:ObjectType/text()", nsm);
                if (node != null) objectType = node.Value;

                // ContentLastModified falls back in three steps: its own element, then the
                // OperationTime text, then the current UTC time in ISO 8601 form with
                // milliseconds. Log therefore always receives a non-empty value, unless
                // OperationTime is absent and ContentLastModified is present but empty.
                string contentLastModified;
                node = xn.SelectSingleNode("ns:ContentLastModified/text()", nsm);
                if (node != null) {
                    contentLastModified = node.Value;
                }
                else if (operationTime != "") {
                    contentLastModified = operationTime;
                }
                else {
                    contentLastModified = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", DateTimeFormatInfo.InvariantInfo);
                }
                string etag = "";
                node = xn.SelectSingleNode("ns:ETag/text()", nsm);
                // Surrounding double quotes are trimmed, so an ETag written as "abc" in quotes is
                // stored as abc.
                if (node != null) etag = node.Value.Trim(new char[] { '"' });

                string size = "";
                node = xn.SelectSingleNode("ns:Size/text()", nsm);
                if (node != null) {
                    size = node.Value;
                }
                string srckey = "";
                node = xn.SelectSingleNode("ns:SrcKey/text()", nsm);
                if (node != null) {
                    srckey = node.Value;
                }
                // The arguments are positional and must follow the order of Log's constructor
                // parameters, with srckey last.
                Log l = new Log(logId, key, operationTime, operationType, objectType, contentLastModified, etag, size, srckey);
                this.logList.Add(l);
            }
        }
        /// <summary>
        /// ログリストを整列
        /// </summary>
        public IList<Log> GetSortedCotentsList()
        {
            // SortedList orders the entries by Key with the default string comparer. Only the
            // first Log seen for each key is kept. For keys b, a, b the result is the a entry
            // followed by the first b entry. The keys produced by BindResponseBody are never null,
            // which ContainsKey requires. The returned Values collection is a read-only view
            // backed by this SortedList.
            SortedList<string, Log> sl = new SortedList<string, Log>();

            foreach (Log log in logList)
            {
                if (!sl.ContainsKey(log.Key)) {
                    sl.Add(log.Key, log);
                }
            }
            return sl.Values;
        }
        /// <summary>
        /// ログクラス
        /// </summary>
        public class Log
            {
            /// <summary>
            /// ログID
            /// </summary>
            public string LogId { get; set; }
            /// <summary>
            /// キー
            /// </summary>
            public string Key { get; set; }
            /// <summary>
            /// 操作の日時はISO8601 の規格に沿った文字列
            /// </summary>
            public string OperationTimeText { get; set; }
            /// <summary>
            /// 操作の日時
            /// </summary>
            public DateTime? OperationTime { get; set; }
            /// <summary>
            /// 操作種別
            /// </summary>
            public string OperationType { get; set; }
            /// <summary>
            /// 対象種別。空文字はファイルと判断する
            /// </summary>
            public string ObjectType { get; set; }
            /// <summary>
            /// ContentLastModifiedはISO8601 の規格に沿った文字列
            /// </summary>
            public string ContentLastModifiedText { get; set; }
            /// <summary>
            /// ContentLastModified
            /// </summary>
            public DateTime ContentLastModified { get; set; }
            /// <summary>
            /// ETag
            /// </summary>
            public string ETag { get; set; }
            /// <summary>
            /// Size
            /// </summary>
            public string Size { get; set; }
            /// <summary>
            /// 移動元のキー。CopyObject以外では値は無い
            /// </summary>
            public string SrcKey { get; set; }
            /// <summary>
            /// ログクラスを初期化
            /// </summary>
            public Log(string logId, string key, string operationTime, string operationType, string objectType, string contentLastModified, string etag, string size, string srcKey)
            {
                // The constructor stores each time twice: the raw text unchanged, and a parsed
                // DateTime. Parse failures are swallowed, so the text survives even when it cannot
                // be read as a date.
                LogId = logId;
                Key = key;
                OperationTimeText = operationTime;
                try
                {
                    // If parsing fails, including on an empty string, OperationTime stays null, so
                    // callers can tell an unparsed time from a parsed one.
                    OperationTime = DateTime.Parse(operationTime, DateTimeFormatInfo.InvariantInfo);
                }
                catch
                {
                    ;
                }
                OperationType = operationType;
                ObjectType = objectType;
                ContentLastModifiedText = contentLastModified;
                try
                {
                    // ContentLastModified is not nullable, so a failed parse leaves it at
                    // DateTime.MinValue instead of null.
                    ContentLastModified = DateTime.Parse(contentLastModified, DateTimeFormatInfo.InvariantInfo);
                }
                catch
                {
                    ;
                }
                ETag = etag;
                Size = size;
                SrcKey = srcKey;
            }
        }
    }
}
