/*
 * Builds the DOCAPI Authorization header for user API requests. It joins the request's method,
 * path, sorted query, content type, Date header, content hash header and the other x-docapi-
 * headers into one canonical string. That string is signed with HMAC-SHA256 under the secret
 * access key and Base64-encoded. The key can instead be derived from a user ID and password. Date
 * and the content hash header must be set before signing because both are part of the signed
 * string, and UserAPIRequestBase.OnExecuteAsync sets them in that order.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using System.Dynamic;

namespace migrate
{

    public static class AuthorizationUserAPI
    {
        public static void SetAuthorizationHeader(string userId, string secretAccessKey, UserAPIRequestBase req)
        {
            // Removing the header first means a second call replaces the header instead of adding
            // a second Authorization value.
            req.Request.Headers.Remove("Authorization");
            req.Request.Headers.Add("Authorization", String.Format("DOCAPI {0}:{1}", userId, CreateSignature(userId, secretAccessKey, req)));
        }

        public static string CreateSignature(string userId, string secretAccessKey, UserAPIRequestBase req)
        {
            string key = secretAccessKey;
            string toSign = CreateStringToSign(req);
            // The HMAC key is the UTF-8 bytes of the key string itself, not a Base64-decoded
            // value.
            HMACSHA256 hs = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            return Convert.ToBase64String(hs.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
        }

        //パスワードから署名を作る場合の実装です。
        public static string CreateSignatureWithPassword(string userId, string password, UserAPIRequestBase req)
        {
            string key = CreateSecretAccessKey(userId, password);
            return CreateSignature(userId, key, req);
        }

        //SecretAccessKeyの作成方法です。
        public static string CreateSecretAccessKey(string userId, string password)
        {
            // The password's SHA-1 becomes 40 lowercase hex characters, which are appended to the
            // user ID. That string is hashed with SHA-256 and Base64-encoded, giving 44 characters
            // with one trailing '=' for the 32 bytes, and the result is cut to its first 40
            // characters.
            byte[] pbyte = Encoding.UTF8.GetBytes(password);
            SHA1CryptoServiceProvider sp = new SHA1CryptoServiceProvider();
            string hashedpass = BitConverter.ToString(sp.ComputeHash(pbyte)).Replace("-", "").ToLower();
            byte[] ubyte = Encoding.UTF8.GetBytes(userId + hashedpass);
            var so = new SHA256Managed();
            string result = Convert.ToBase64String(so.ComputeHash(ubyte));
            // SHA-256 output always encodes to 44 characters, so this branch always runs.
            if (result.Length > 40)
            {
                result = result.Substring(0, 40);
            }
            return result;
        }

        private static string CreateStringToSign(UserAPIRequestBase req)
        {
            return string.Empty + req.Request.Method + "\n" +
                   new Regex("^(.+?)://(.+?):?(\\d+)?(/.*?)?(\\?.*?)?$").Replace(req.Request.Address.AbsoluteUri, "$4") + "\n" +
                   GetNormarizedQuery(Regex.Match(req.Request.Address.AbsoluteUri, "\\?[a-zA-Z0-9./\\-=_&]*").Value.TrimStart(('?'))) + "\n" +
                   req.Request.ContentType + "\n" +
                   req.Request.Headers["Date"] + "\n" +
                   req.XDocApiContentSha256 + "\n" +
                   GetNormalizeDordetiaHeader(req.Request);
        }

        /// <summary>
        /// Collects headers whose lowercased name starts with x-docapi-, except the content hash
        /// that already has its own line. They are sorted by the dictionary's default string
        /// comparer and each is written as "name:value\n", with several values joined by ", ". For
        /// example, X-DocApi-B: 2 and x-docapi-a: 1 give "x-docapi-a:1\nx-docapi-b:2\n". With no
        /// such headers the result is "".
        /// </summary>
        private static string GetNormalizeDordetiaHeader(System.Net.HttpWebRequest request)
        {
            string headers = String.Empty;
            string[] requestHeaders = request.Headers.AllKeys;

            SortedDictionary<string, List<string>> dict = new SortedDictionary<string, List<string>>();
            foreach (string key in requestHeaders)
            {
                string keys = key.ToLower();
                if (keys.StartsWith("x-docapi-") && keys != "x-docapi-content-sha256".ToLower())
                {
                    if (!dict.ContainsKey(keys))
                    {
                        List<string> value = new List<string>();
                        value.Add(request.Headers[key].ToString());
                        dict.Add(keys, value);
                    }
                    else
                    {
                        dict[keys].Add(request.Headers[key].ToString());
                    }
                }
            }

            foreach (string key in dict.Keys)
            {
                headers = headers + key + ":";
                foreach (string d in dict[key])
                {
                    headers = headers + d + ", ";
                }

                // Removes the separator that follows the last value before the line ends.
                if (headers.EndsWith(", "))
                {
                    headers = headers.TrimEnd(' ');
                    headers = headers.TrimEnd(',');
                }
                headers = headers + "\n";
            }
            return headers;
        }

        //UserAPIのリソースは署名付きのクエリストリングを持たないので、この処理は必要ありません。
        //認証に失敗した時はこのメソッドの処理を見直して下さい。
        private static string NormalizeResource(System.Net.HttpWebRequest request)
        {
            string result = String.Empty;

            result = request.RequestUri.AbsolutePath;
            if (request.RequestUri.Query != String.Empty)
            {
                string[] querys = request.RequestUri.Query.TrimStart('?').Split('&');
                var list = new System.Collections.Generic.List<String>();

                result = result + "?" + String.Join("&", list.ToArray());
                if (result.EndsWith("/?"))
                {
                    result = result.Substring(0, result.Length - 1);
                }
            }

            return result;
        }

        private static string GetNormarizedQuery(string query)
        {
            string result = "";
            // A null or empty query yields "", so the signed string then has an empty query line.
            if (string.IsNullOrEmpty(query)) { return result; }

            string[] keyAndValues = query.Split('&');
            // Ordinal sort of whole "key=value" pairs by character code, so "b=2&a=1&a=0" becomes
            // "a=0&a=1&b=2" and uppercase sorts before lowercase.
            Array.Sort(keyAndValues, StringComparer.Ordinal);

            foreach (var keyAndValue in keyAndValues)
            {
                if (result != "")
                {
                    result += "&";
                }
                result += keyAndValue;
            }
            return result;
        }

    }

}
