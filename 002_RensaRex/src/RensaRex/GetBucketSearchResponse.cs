/*
 * Parses a Redirection XML body into a URI and at most one DordetiaSSOCookie, exposed through Uri
 * and CookieValue. The URI and every cookie field except Expires are required, and each throws
 * when its element or text is missing. Only the first Cookie element is read; when there is none,
 * CookieValue stays null.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace RensaRex
{
    public class GetBucketSearchResponse : DordetiaResponseBase
    {
        protected string uri;
        protected DordetiaSSOCookie cookie;
        public override bool IsBinaryBody { get { return false; } }
        /// <summary>
        /// URI
        /// </summary>
        public string Uri { get { return uri; } }
        public DordetiaSSOCookie CookieValue { get { return cookie; } }
        /// <summary>
        /// GetBucketSearch応答を作成
        /// </summary>
        /// <param name="response">GetBucketSearch応答</param>
        public GetBucketSearchResponse(HttpWebResponse response)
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
            // URI is required: a missing element makes SelectSingleNode return null, and reading
            // Value then throws.
            string n = xml.SelectSingleNode("/ns:Redirection/ns:URI/text()", nsm).Value;
            uri = n;

            XmlNodeList xnList = xml.SelectNodes("/ns:Redirection/ns:Cookies/ns:Cookie", nsm);
            // The break after the first iteration means only the first Cookie is used and any
            // later ones are ignored.
            foreach (XmlNode xn in xnList)
            {
                string name = xn.SelectSingleNode("ns:Name/text()", nsm).Value;
                string value = xn.SelectSingleNode("ns:Value/text()", nsm).Value;
                string domain = xn.SelectSingleNode("ns:Domain/text()", nsm).Value;
                string path = xn.SelectSingleNode("ns:Path/text()", nsm).Value;
                string secure = xn.SelectSingleNode("ns:Secure/text()", nsm).Value;
                string expires = string.Empty;
                // Expires is optional and becomes an empty string when its element is absent. If
                // the element is present but has no text, the text() lookup returns null and
                // reading Value throws.
                XmlNode xNode = xn.SelectSingleNode("ns:Expires", nsm);
                if (xNode != null) {
                    expires = xNode.SelectSingleNode("text()", nsm).Value;
                }
                cookie = new DordetiaSSOCookie(name, value, domain, path, secure, expires);
                break;
            }
        }
    }
}
