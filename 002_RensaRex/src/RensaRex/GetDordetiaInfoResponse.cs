/*
 * Parses a DordetiaNoticeResult XML body into a list of Info notices, one for each Notice element,
 * in document order. type and text are required and throw if they are missing. file falls back to
 * an empty string, and version falls back to long.MaxValue when it is absent or cannot be read.
 * Info maps the type text onto DordetiaInfomationType, falls back to Infomation, and keeps the raw
 * text beside the enum value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace RensaRex
{
    public class GetDordetiaInfoResponse : DordetiaResponseBase
    {
        /// <summary>
        /// インフォメーションリスト
        /// </summary>
        protected List<Info> infoList;
        /// <summary>
        /// インフォメーションリスト
        /// </summary>
        public List<Info> InfoList { get { return infoList; } }
        public override bool IsBinaryBody { get { return false; } }
        /// <summary>
        /// GetInfo応答を作成
        /// </summary>
        /// <param name="response">GetInfo応答</param>
        public GetDordetiaInfoResponse(HttpWebResponse response)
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
            infoList = new List<Info>();
            XmlNodeList xnList = xml.SelectNodes("/ns:DordetiaNoticeResult/ns:Notice", nsm);
            foreach (XmlNode xn in xnList)
            {
                // Both type and text must have text nodes; if either is missing, Value is read on
                // null and the whole parse throws.
                string type = xn.SelectSingleNode("ns:type/text()", nsm).Value;
                string text = xn.SelectSingleNode("ns:text/text()", nsm).Value;
                string file = string.Empty;
                // file is optional. An absent element gives an empty string, but an element
                // present without text throws.
                XmlNode xNode = xn.SelectSingleNode("ns:file", nsm);
                if (xNode != null)
                {
                    file = xNode.SelectSingleNode("text()", nsm).Value;
                }
                // long.MaxValue marks a version that is missing or unreadable. "12" gives 12,
                // while "abc", an overflowing number, or an empty element (null Value) is caught
                // by the empty catch, which leaves long.MaxValue.
                long version = long.MaxValue;
                XmlNode verNode = xn.SelectSingleNode("ns:version", nsm);
                if (verNode != null)
                {
                    try
                    {
                        version = long.Parse(verNode.SelectSingleNode("text()", nsm).Value);
                    }
                    catch
                    {
                    }
                }
                Info i = new Info(type, text, file, version);
                this.infoList.Add(i);
            }
        }
        /// <summary>
        /// インフォメーションクラス
        /// </summary>
        public class Info
        {
            protected DordetiaInfomationType type;
            protected string typeText;
            protected string text;
            protected string file;
            protected long version;

            public DordetiaInfomationType Type { get { return type; } }
            public string TypeText { get { return typeText; } }
            public string Text { get { return text; } }
            public string File { get { return file; } }
            public long Version { get { return version; } }
            /// <summary>
            /// インフォメーションクラスを初期化
            /// </summary>
            public Info(string type, string text, string file, long version)
            {
                DordetiaInfomationType ntype;
                // Enum.TryParse matches member names case-sensitively and also accepts numeric
                // text, even a number with no defined member. Any other text, including null,
                // falls back to DordetiaInfomationType.Infomation.
                if (Enum.TryParse(type, out ntype)) {
                    this.type = ntype;
                }
                else {
                    this.type = DordetiaInfomationType.Infomation;
                }
                // The raw type string is kept so that callers can still see the server's value
                // when the enum has fallen back.
                typeText = type;
                this.text = text;
                this.file = file;
                this.version = version;
            }
        }

    }
}
