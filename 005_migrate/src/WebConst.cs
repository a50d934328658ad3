/*
 * Holds URI, encoding and size constants, the profile request URL and percent-encoding helpers.
 * The profile URL is the UserAPIUrl app setting followed by a fixed path.
 */
using System;
using System.Text;

namespace migrate
{
    public static class WebConst
    {
        public const string URI_GET_GET_CERTIFICATION_INFO = "/account/profile ";
        public const string HTTP_ENCODE = "UTF-8";
        public const string XML_NAMESPACE = "http://rest.storage.example/doc/2012-04-01";
        public const string HTTP_DORDETIA_VERSION = "1.0";
        public const Int64 HTTP_MAX_FILESIZE = 2147483646;

        public static string GetGetCertificationInfoRequestUrl(Account account)
        {
            // A missing UserAPIUrl setting concatenates as "", leaving only the path.
            return System.Configuration.ConfigurationManager.AppSettings["UserAPIUrl"] + "/usr/account/profile ";
        }

        public static string URLEncode(string src)
        {
            // EscapeUriString leaves the reserved characters + # ? & as they are, so they are
            // escaped afterwards, turning "a+b&c" into "a%2Bb%26c". The % signs added here are not
            // escaped again.
            StringBuilder strB = new StringBuilder(System.Uri.EscapeUriString(src));
            strB.Replace("+", "%2B");
            strB.Replace("#", "%23");
            strB.Replace("?", "%3F");
            strB.Replace("&", "%26");

            return strB.ToString();
        }

        public static string URLEncodeForBase64(string src)
        {
            StringBuilder strB = new StringBuilder(URLEncode(src));
            // Also escapes Base64's = and / characters, so "ab/c==" becomes "ab%2Fc%3D%3D".
            strB.Replace("=", "%3D");
            strB.Replace("/", "%2F");

            return strB.ToString();
        }
    }
}
