/*
 * Holds one cookie's fields as read-only values, set once by the constructor. The constructor
 * parses the secure flag with bool.Parse, so only "true" or "false" in any case is accepted; other
 * text or null throws. Expires is not cached: each read parses expiresText with invariant culture,
 * returns null for null or empty text, and throws for text it cannot parse.
 */
using System;
using System.Xml.Serialization;
using System.Globalization;

namespace RensaRex
{
    public class DordetiaSSOCookie
    {
        private string name;
        private string value;
        private string domain;
        private string path;
        private bool secure;
        private string expiresText;

        public string Name
        {
            get { return this.name; }
        }

        public string Value
        {
            get { return this.value; }
        }

        public string Domain
        {
            get { return this.domain; }
        }

        public string Path
        {
            get { return this.path; }
        }

        public bool Secure
        {
            get { return this.secure; }
        }

        public string ExpiresText
        {
            get { return this.expiresText; }
        }

        public DateTime? Expires
        {
            get
            {
                if (string.IsNullOrEmpty(expiresText)) {
                    return null;
                }
                return DateTime.Parse(expiresText, DateTimeFormatInfo.InvariantInfo);
            }
        }

        public DordetiaSSOCookie(string name, string value, string domain, string path, string secure, string expires)
        {
            this.name = name;
            this.value = value;
            this.domain = domain;
            this.path = path;
            this.secure = bool.Parse(secure);
            this.expiresText = expires;
        }
    }
}
