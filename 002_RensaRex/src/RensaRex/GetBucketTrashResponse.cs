/*
 * Parses a Redirection XML body into a URI and at most one DordetiaSSOCookie, readable through Uri
 * and CookieValue. URI, Name, Value, Domain, Path and Secure must all be present or the parse
 * throws, while Expires may be left out. When the Cookies list is empty, CookieValue remains null.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace RensaRex
{
    public class GetBucketTrashResponse : DordetiaResponseBase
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
        /// GetBucketTrash応答を作成
        /// </summary>
        /// <param name="response">GetBucketTrash応答</param>
        public GetBucketTrashResponse(HttpWebResponse response)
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
            // The URI is read first and is required; if it is absent, reading Value on a null node
            // throws before any cookie is looked at.
            string n = xml.SelectSingleNode("/ns:Redirection/ns:URI/text()", nsm).Value;
            uri = n;

            XmlNodeList xnList = xml.SelectNodes("/ns:Redirection/ns:Cookies/ns:Cookie", nsm);
            // The loop ends with break, so only the first Cookie element builds the cookie and
            // later ones are skipped.
            foreach (XmlNode xn in xnList)
            {
                string name = xn.SelectSingleNode("ns:Name/text()", nsm).Value;
                string value = xn.SelectSingleNode("ns:Value/text()", nsm).Value;
                string domain = xn.SelectSingleNode("ns:Domain/text()", nsm).Value;
                string path = xn.SelectSingleNode("ns:Path/text()", nsm).Value;
                string secure = xn.SelectSingleNode("ns:Secure/text()", nsm).Value;
                string expires = string.Empty;
                // An absent Expires element leaves expires as an empty string. An Expires element
                // with no text makes the inner text() lookup return null, and reading Value then
                // throws.
                XmlNode xNode = xn.SelectSingleNode("ns:Expires", nsm);
                if (xNode != null)
                {
                    expires = xNode.SelectSingleNode("text()", nsm).Value;
                }
                cookie = new DordetiaSSOCookie(name, value, domain, path, secure, expires);
                break;
            }
        }
    }
}
