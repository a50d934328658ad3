/*
 * Signs Dordetia storage requests. CreateStringToSign reads the request's method, Content-MD5,
 * content type, Date, x-dordetia headers and resource path. CreateSignature HMAC-SHA1s that string
 * with a secret, and SetAuthorizationHeader writes the Base64 result into the Authorization header
 * under one of two schemes. The string is taken from the live request when signing runs, so every
 * header and the URI must be final first; any later change leaves the signature stale. The
 * CreateSecretAccessKey helpers derive 40-character keys from an ID and password or from OTG
 * credentials.
 */
using Dordetia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace RensaRex
{
    public static class Authorization
    {
        /// <summary>
        /// The OTG branch keys the HMAC with the account's OTG token and lists user,
        /// service-provider entity and account ID. The other branch keys it with account.Password
        /// as given, not with a key from CreateSecretAccessKey.
        /// </summary>
        public static void SetAuthorizationHeader(Account account, DordetiaRequestBase req)
        {
            // Removing first leaves exactly one Authorization value when the same request is
            // signed again.
            req.Request.Headers.Remove("Authorization");

            if (account.IsOtgCollaborate) {
                req.Request.Headers.Add("Authorization",
                    string.Format("OTGDOCAB {0}:{1}:{2}:{3}", account.OtgUserId, account.OtgSpEntityId, account.ID, CreateSignature(account.OtgToken, req)));
            }
            else {
                req.Request.Headers.Add("Authorization",
                    string.Format("DORDETIA {0}:{1}", account.ID, CreateSignature(account.Password, req)));
            }
        }

        /// <summary>
        /// The HMAC is keyed with the UTF-8 bytes of secretAccessKey and run over the UTF-8
        /// string-to-sign. The 20-byte digest becomes a 28-character Base64 string with no line
        /// breaks. The same request, key and Date always give the same value.
        /// </summary>
        public static string CreateSignature(string secretAccessKey, DordetiaRequestBase req)
        {
            string key = secretAccessKey;
            string data = CreateStringToSign(req);

            return Convert.ToBase64String(
                new HMACSHA1(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(data)),
                Base64FormattingOptions.None);
        }

        /// <summary>
        /// The key is derived from userId and password first, so the result equals CreateSignature
        /// called with CreateSecretAccessKey's output.
        /// </summary>
        public static string CreateSignatureWithPassword(string userId, string password, DordetiaRequestBase req)
        {
            return CreateSignature(CreateSecretAccessKey(userId, password), req);
        }

        /// <summary>権威キー(SecretAccessKey)を生成する
        /// </summary>
        /// <param name="userId">アカウントID</param>
        /// <param name="password">パスワード</param>
        /// <returns>40文字のSecretAccessKey</returns>
        public static string CreateSecretAccessKey(string userId, string password)
        {
            // Lowercase hex SHA-1 of the password. BitConverter writes 20 bytes as "ab-cd-...",
            // and removing the dashes leaves exactly 40 characters.
            byte[] bs = Encoding.UTF8.GetBytes(password);
            string sha1sum = System.BitConverter.ToString(
                new System.Security.Cryptography.SHA1CryptoServiceProvider().ComputeHash(bs)).Replace("-", "").ToLower();

            // The hex digest is appended to userId, so one password yields different keys for
            // different IDs.
            byte[] bs2 = Encoding.UTF8.GetBytes(userId + sha1sum);

            string base64hash = Convert.ToBase64String((new SHA256Managed()).ComputeHash(bs2));
            // SHA-256 gives 32 bytes, which Base64 writes as 44 characters ending in one '='. This
            // cut therefore always runs and keeps the first 40 characters.
            if (base64hash.Length > 40) {
                base64hash = base64hash.Substring(0, 40);
            }

            return base64hash;
        }
        /// <summary>権威キー(SecretAccessKey)を生成する
        /// </summary>
        /// <param name="otgUserId">OTG ユーザーID</param>
        /// <param name="spEntityId">OTG サービスプロバイダーID</param>
        /// <param name="otgToken">OTGトークン</param>
        /// <returns>SecretAccessKey</returns>
        public static string CreateOtgSecretAccessKey(string otgUserId, string spEntityId, string otgToken)
        {
            // otgToken must hold at least 37 characters or Substring throws. Characters after the
            // 37th do not affect the key.
            string token = otgToken.Substring(0, 37);
            byte[] bs = Encoding.UTF8.GetBytes(otgUserId + spEntityId + token);
            string base64hash = Convert.ToBase64String((new SHA256Managed()).ComputeHash(bs));
            if (base64hash.Length > 40) {
                base64hash = base64hash.Substring(0, 40);
            }
            return base64hash;
        }

        public static string CreateSecretAccessKey4AppRest(string userId, string password)
        {
            return CreateSecretAccessKey(userId, password);
        }

        /// <summary>
        /// These are the query items NormalizeResource keeps. An item matches only when it equals a
        /// name exactly and case-sensitively, so "acl=1" or "ACL" is dropped.
        /// </summary>
        static string[] Subresources = new string[] { "acl", "dordetia", "dordetiaNotice", "lock", "versions" };


        /// <summary>
        /// Method, Content-MD5 (an empty line when absent), content type and Date each end in a
        /// newline, followed by the x-dordetia block and the resource. A null ContentType or
        /// missing Date gives an empty line. Example: a GET with Date D, header x-dordetia-a: 1 and
        /// URI /b/?acl gives "GET\n\n\nD\nx-dordetia-a:1\n/b/?acl".
        /// </summary>
        private static string CreateStringToSign(DordetiaRequestBase req)
        {
            string stringToSign = String.Empty;


            stringToSign += req.Request.Method + "\n";

            if (req.Request.Headers.AllKeys.Contains("Content-MD5")) {
                stringToSign += req.Request.Headers["Content-MD5"];
            }
            stringToSign += "\n";

            stringToSign += req.Request.ContentType + "\n";

            stringToSign += req.Request.Headers["Date"] + "\n";

            // The x-dordetia header block and the resource are appended without a separating newline;
            // the header block ends with its own newline.
            stringToSign += NormalizeDordetiaHeader(req.Request);

            stringToSign += NormalizeResource(req.Request);

            return stringToSign;
        }

        /// <summary>
        /// Same layout as CreateStringToSign, read from a bare HttpWebRequest.
        /// </summary>
        private static string CreateStringToSign4AppRest(HttpWebRequest request)
        {
            string stringToSign = String.Empty;
            stringToSign += request.Method + "\n";
            if (request.Headers.AllKeys.Contains("Content-MD5")) {
                stringToSign += request.Headers["Content-MD5"];
            }
            stringToSign += "\n";
            stringToSign += request.ContentType + "\n";
            stringToSign += request.Headers["Date"] + "\n";
            stringToSign += NormalizeDordetiaHeader4AppRest(request);
            stringToSign += NormalizeResource(request);
            return stringToSign;
        }

        /// <summary>
        /// Collects x-dordetia headers case-insensitively by prefix and emits "name:value" lines
        /// sorted by name under the default culture comparer, with the name case kept as sent.
        /// </summary>
        private static string NormalizeDordetiaHeader(HttpWebRequest request)
        {
            string canonicalizedDordetia = string.Empty;
            string[] keys = request.Headers.AllKeys;

            // Names keep their original case as keys. WebHeaderCollection already merges repeated
            // values of one name, so request.Headers[key] returns them comma-joined.
            SortedDictionary<string, List<string>> groupdKeys = new SortedDictionary<string, List<string>>();
            foreach (string key in keys) {
                // The prefix test ignores case, so "X-Dordetia-Meta" qualifies and is emitted as
                // "X-Dordetia-Meta:value".
                if (key.ToLower().StartsWith("x-dordetia")) {
                    if (!groupdKeys.ContainsKey(key)) {
                        List<string> list = new List<string>();
                        list.Add(request.Headers[key]);
                        groupdKeys.Add(key, list);
                    }
                    else {
                        groupdKeys[key].Add(request.Headers[key]);
                    }
                }
            }

            // Each name becomes "name:v1, v2\n". The inner loop appends ", " after every value,
            // and the check below removes only the last one.
            foreach (string key in groupdKeys.Keys) {
                canonicalizedDordetia += key + ":";
                foreach (string value in groupdKeys[key]) {
                    canonicalizedDordetia += value + ", ";
                }

                // The test looks at the whole accumulated string, but that string ends with the
                // separator just added, so only this entry's tail is trimmed.
                if (canonicalizedDordetia.EndsWith(", ")) {
                    canonicalizedDordetia = canonicalizedDordetia.Substring(0, canonicalizedDordetia.Length - 2);
                }

                canonicalizedDordetia += "\n";
            }

            return canonicalizedDordetia;
        }

        private static string NormalizeDordetiaHeader4AppRest(HttpWebRequest request)
        {
            string canonicalizedDordetia = string.Empty;
            string[] keys = request.Headers.AllKeys;
            SortedDictionary<string, List<string>> groupdKeys = new SortedDictionary<string, List<string>>();
            foreach (string key in keys) {
                if (key.ToLower().StartsWith("x-dordetia")) {
                    if (!groupdKeys.ContainsKey(key)) {
                        List<string> list = new List<string>();
                        list.Add(request.Headers[key]);
                        groupdKeys.Add(key, list);
                    }
                    else {
                        groupdKeys[key].Add(request.Headers[key]);
                    }
                }
            }
            foreach (string key in groupdKeys.Keys) {
                canonicalizedDordetia += key + ":";
                foreach (string value in groupdKeys[key]) {
                    canonicalizedDordetia += value + ", ";
                }
                if (canonicalizedDordetia.EndsWith(", ")) {
                    canonicalizedDordetia = canonicalizedDordetia.Substring(0, canonicalizedDordetia.Length - 2);
                }
                canonicalizedDordetia += "\n";
            }
            return canonicalizedDordetia;
        }

        /// <summary>
        /// The resource is the URI's AbsolutePath. When there is a query, it adds '?' and only the
        /// subresource items, in query order, joined by '&amp;'. Example: /b/?foo=1&amp;acl gives
        /// /b/?acl, and /b/?foo=1 gives /b/? which the rule below trims to /b/.
        /// </summary>
        private static string NormalizeResource(HttpWebRequest request)
        {
            string canonicalizedResource = string.Empty;

            canonicalizedResource = request.RequestUri.AbsolutePath;
            if (request.RequestUri.Query != string.Empty) {
                string[] strQueryList = request.RequestUri.Query.TrimStart(new char[] { '?' }).Split(new char[] { '&' });
                List<string> hitSubresource = new List<string>();

                foreach (string key in strQueryList) {
                    if (Subresources.Contains(key)) {
                        hitSubresource.Add(key);
                    }
                }

                canonicalizedResource += "?" + string.Join("&", hitSubresource.ToArray());
                // The trailing '?' is dropped only when the path ends in '/'.
                if (canonicalizedResource.EndsWith("/?")) {
                    canonicalizedResource = canonicalizedResource.Substring(0, canonicalizedResource.Length - 1);
                }

            }

            return canonicalizedResource;
        }
    }
}
