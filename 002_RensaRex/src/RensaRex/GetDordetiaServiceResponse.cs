/*
 * Parses a ListAllMyBucketsResult XML body into an Owner and a list of Bucket entries. The owner's
 * ID is always an empty string, and only DisplayName comes from the XML. Each Bucket element
 * becomes one Bucket, in document order, and Name and CreationDate are both required. Bucket
 * parses the creation date strictly, so one malformed date throws and stops the whole parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace RensaRex
{
    public class GetDordetiaServiceResponse : DordetiaResponseBase
    {
        /// <summary>
        /// バケット所有者
        /// </summary>
        protected Owner owner;
        /// <summary>
        /// バケットリスト
        /// </summary>
        protected List<Bucket> buckets;
        public Owner OwnerValue { get { return owner; } }
        public List<Bucket> Buckets { get { return buckets; } }
        public override bool IsBinaryBody { get { return false; } }
        /// <summary>
        /// GetDordetiaService応答を作成
        /// </summary>
        /// <param name="response">GetDordetiaService応答</param>
        public GetDordetiaServiceResponse(HttpWebResponse response)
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
            XmlNamespaceManager nsm = new XmlNamespaceManager(xml.NameTable);
            nsm.AddNamespace("ns", xml.DocumentElement.NamespaceURI);
            // The ID is never read from the response, so OwnerValue.ID is always an empty string.
            string id = string.Empty;
            // DisplayName is required; if it is absent, SelectSingleNode returns null and reading
            // Value throws.
            string displayName = xml.SelectSingleNode("/ns:ListAllMyBucketsResult/ns:Owner/ns:DisplayName/text()", nsm).Value;
            this.owner = new Owner(id, displayName);
            buckets = new List<Bucket>();
            // When there are no Bucket elements, Buckets is an empty list, not null.
            XmlNodeList xn2List = xml.SelectNodes("/ns:ListAllMyBucketsResult/ns:Buckets/ns:Bucket", nsm);
            foreach (XmlNode xn in xn2List)
            {
                // Name and CreationDate must both be present in every Bucket element, otherwise
                // reading Value on a null node throws.
                string name = xn.SelectSingleNode("ns:Name/text()", nsm).Value;
                string creationDate = xn.SelectSingleNode("ns:CreationDate/text()", nsm).Value;
                Bucket b = new Bucket(name, creationDate);
                this.buckets.Add(b);
            }
        }
        /// <summary>
        /// バケット所有者クラス
        /// </summary>
        public class Owner
        {
            private string id;
            private string displayName;
            public string ID { get { return id; } }
            public string DisplayName { get { return displayName; } }
            /// <summary>
            /// バケット所有者クラスを初期化
            /// </summary>
            public Owner(string id, string displayName)
            {
                // Owner only assigns fields in its constructor and exposes getters, so the values
                // cannot change after it is built.
                this.id = id;
                this.displayName = displayName;
            }
        }
        /// <summary>
        /// バケットクラス
        /// </summary>
        public class Bucket
        {
            /// <summary>
            /// 名前
            /// </summary>
            private string name;
            /// <summary>
            /// 作成日
            /// </summary>
            private string creationDateText;
            /// <summary>
            /// 作成日DateTime
            /// </summary>
            private DateTime creationDate;
            public string Name { get { return name; } }
            public string CreationDateText { get { return creationDateText; } }
            public DateTime CreationDate { get { return creationDate; } }
            /// <summary>
            /// バケットクラスを初期化
            /// </summary>
            public Bucket(string name, string creationDate)
            {
                this.name = name;
                creationDateText = creationDate;
                // DateTime.Parse with the invariant culture has no fallback here. Unreadable text
                // throws FormatException, unlike the tolerant parsing in Log.
                this.creationDate = DateTime.Parse(creationDate, DateTimeFormatInfo.InvariantInfo);
            }
        }
    }
}
