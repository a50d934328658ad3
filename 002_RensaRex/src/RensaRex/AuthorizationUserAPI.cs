/*
 * Signs user-API requests with HMAC-SHA256. CreateStringToSign joins the method, URI path, sorted
 * query, content type, Date, req.XDocApiContentSha256 and the lower-cased x-docapi headers, one
 * per line. SetAuthorizationHeader writes the Base64 signature under an OTG, OTGDOCAPI or DOCAPI
 * scheme. All headers and the URI must be final before signing. The key-derivation helpers compute
 * the same 40-character keys as Authorization's.
 */
using Dordetia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RensaRex
{
    public static class AuthorizationUserAPI
    {
        public static void SetAuthorizationHeader(Account account, UserAPIRequestBase req)
        {
            // Removing any earlier value keeps a single Authorization header when a request is
            // signed again.
            req.Request.Headers.Remove("Authorization");
            if (account.IsOtgCollaborate) {
                // The whole URI text, query included, must end in "signature" to select the short
                // OTG scheme, which leaves out account.ID. Other OTG requests use OTGDOCAPI with
                // the ID.
                if (req.Request.RequestUri.ToString().EndsWith("signature")) {
                    req.Request.Headers.Add("Authorization",
                        string.Format("OTG {0}:{1}:{2}", account.OtgUserId, account.OtgSpEntityId, CreateSignature(account.OtgToken, req)));
                } else {
                    req.Request.Headers.Add("Authorization",
                        string.Format("OTGDOCAPI {0}:{1}:{2}:{3}", account.OtgUserId, account.OtgSpEntityId, account.ID, CreateSignature(account.OtgToken, req)));
                }
            }
            else {
                // Non-OTG accounts use account.Password itself as the HMAC key.
                req.Request.Headers.Add("Authorization",
                    string.Format("DOCAPI {0}:{1}", account.ID, CreateSignature(account.Password, req)));
            }
        }

        /// <summary>
        /// HMAC-SHA256 gives 32 bytes, so the signature is 44 Base64 characters including one
        /// trailing '='.
        /// </summary>
        public static string CreateSignature(string secretAccessKey, UserAPIRequestBase req)
        {
            string key = secretAccessKey;
            string data = CreateStringToSign(req);

            return Convert.ToBase64String(
                new HMACSHA256(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(data)),
                Base64FormattingOptions.None);
        }

        /// <summary>
        /// Signs with the derived key rather than the raw password.
        /// </summary>
        public static string CreateSignatureWithPassword(string userId, string password, UserAPIRequestBase req)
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
            // Same derivation as Authorization.CreateSecretAccessKey: the hex SHA-1 of the
            // password is appended to userId, hashed with SHA-256, and the Base64 text is cut from
            // 44 to 40 characters.
            byte[] bs = Encoding.UTF8.GetBytes(password);
            string sha1sum = System.BitConverter.ToString(
                new System.Security.Cryptography.SHA1CryptoServiceProvider().ComputeHash(bs)).Replace("-", "").ToLower();

            byte[] bs2 = Encoding.UTF8.GetBytes(userId + sha1sum);

            string base64hash = Convert.ToBase64String((new SHA256Managed()).ComputeHash(bs2));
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
            // otgToken needs at least 37 characters or Substring throws. Only those 37 affect the
            // key.
            string token = otgToken.Substring(0, 37);
            byte[] bs = Encoding.UTF8.GetBytes(otgUserId + spEntityId + token);
            string base64hash = Convert.ToBase64String((new SHA256Managed()).ComputeHash(bs));
            if (base64hash.Length > 40) {
                base64hash = base64hash.Substring(0, 40);
            }
            return base64hash;
        }

        private static string CreateStringToSign(UserAPIRequestBase req)
        {
            string stringToSign = String.Empty;

            stringToSign += req.Request.Method + "\n";
            Regex reg = new Regex(@"^(.+?)://(.+?):?(\d+)?(/.*?)?(\?.*?)?$");
            stringToSign += reg.Replace(req.Request.Address.AbsoluteUri, "$4") + "\n";
            // The match starts at the first '?' and stops at the first character outside letters,
            // digits and . / - = _ &. A percent-escape and everything after it are therefore left
            // out of this line. With no '?' the value is empty and the line is blank.
            Regex r = new Regex(@"\?[a-zA-Z0-9./\-=_&]*");
            stringToSign += GetNormarizedQuery(r.Match(req.Request.Address.AbsoluteUri).Value.TrimStart(new char[] { '?' })) + "\n";
            stringToSign += req.Request.ContentType + "\n";
            stringToSign += req.Request.Headers["Date"] + "\n";
            // The content hash gets its own line, which is why the header block skips
            // x-docapi-content-sha256.
            stringToSign += req.XDocApiContentSha256 + "\n";
            stringToSign += GetNormalizeDordetiaHeader(req.Request);

            return stringToSign;
        }
        /// <summary>
        /// Unlike Authorization's header block, names are lower-cased before grouping and sorting,
        /// so X-DocApi-Key-Type: NODE is emitted as "x-docapi-key-type:NODE\n". Only names starting
        /// with "x-docapi-", trailing dash included, qualify.
        /// </summary>
        private static string GetNormalizeDordetiaHeader(HttpWebRequest request)
        {
            string normarizedDordetia = string.Empty;
            string[] keys = request.Headers.AllKeys;

            SortedDictionary<string, List<string>> groupdKeys = new SortedDictionary<string, List<string>>();
            foreach (string key in keys)
            {
                string lower = key.ToLower();
                if (lower.StartsWith("x-docapi-") && lower != "x-docapi-content-sha256".ToLower()) {
                    if (!groupdKeys.ContainsKey(lower)) {
                        List<string> list = new List<string>();
                        list.Add(request.Headers[key]);
                        groupdKeys.Add(lower, list);
                    }
                    else {
                        groupdKeys[lower].Add(request.Headers[key]);
                    }
                }
            }

            foreach (string key in groupdKeys.Keys) {
                normarizedDordetia += key + ":";
                foreach (string value in groupdKeys[key]) {
                    normarizedDordetia += value + ", ";
                }
                // TrimEnd strips trailing spaces and then trailing commas, so the entry ends at
                // its last value.
                if (normarizedDordetia.EndsWith(", ")) {
                    normarizedDordetia = normarizedDordetia.TrimEnd(' ');
                    normarizedDordetia = normarizedDordetia.TrimEnd(',');
                }
                normarizedDordetia += "\n";
            }

            return normarizedDordetia;
        }

        private static string NormalizeResource(HttpWebRequest request)
        {
            string normarizedResource = string.Empty;

            normarizedResource = request.RequestUri.AbsolutePath;
            if (request.RequestUri.Query != string.Empty) {
                string[] strQueryList = request.RequestUri.Query.TrimStart(new char[] { '?' }).Split(new char[] { '&' });
                List<string> hitSubresource = new List<string>();

                normarizedResource += "?" + string.Join("&", hitSubresource.ToArray());
                if (normarizedResource.EndsWith("/?")) {
                    normarizedResource = normarizedResource.Substring(0, normarizedResource.Length - 1);
                }

            }

            return normarizedResource;
        }

        /// <summary>
        /// Splits on '&amp;', sorts ordinally and rejoins. Uppercase sorts before lowercase, so
        /// b=2&amp;a=1&amp;B=3 becomes B=3&amp;a=1&amp;b=2. Null or empty input gives an empty
        /// string.
        /// </summary>
        private static string GetNormarizedQuery(string query)
        {
            string result = "";
            if (string.IsNullOrEmpty(query))
            {
                return result;
            }
            string[] queryParameterList = query.Split(new char[] { '&' });
            Array.Sort(queryParameterList, StringComparer.Ordinal);
            foreach (string queryParameter in queryParameterList)
            {
                if (result != "")
                {
                    result += "&";
                }
                result += queryParameter;
            }
            return result;
        }
    }
}
