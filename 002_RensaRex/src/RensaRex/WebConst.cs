/*
 * Builds absolute request URLs for the document service from path templates. Object and bucket
 * operations resolve a document-server base. Keys, password and account operations resolve a
 * user-API base. Most builders go through the flag, per-account base and configured default in
 * turn. The certificate-download, certificate-info and token-delete builders go straight from the
 * flag to a configured user-API base. Key names are escaped by URLEncode or EncodeKeyName, while
 * bucket names are inserted as given.
 */
using System;

namespace RensaRex
{
    /// <summary>
    /// URI templates and URL builders for the document service. Every builder picks the
    /// collaboration base when isOtgCollaborate is true, otherwise the per-account base from
    /// DordetiaURLBase, and falls back to the configured default base only when that per-account base
    /// is null or empty.
    /// </summary>
    public static class WebConst
    {
        /// <summary>
        /// string.Format fills the templates in the builders: {0} takes the bucket name as given
        /// and {1} the escaped key. A query suffix such as ?acl, ?lock or ?versions selects a
        /// sub-resource on the same object path.
        /// </summary>
        public const string URI_GETDOCABSERVICE = "/?dordetia";
        public const string URI_GETDOCABINFO = "/?dordetiaNotice";
        public const string URI_GETBUCKET = "/{0}/";
        public const string URI_GETBUCKETLOG = "/{0}/?log";
        public const string URI_GETKEYS = "/cab/buckets/{0}/keys";
        public const string URI_DELETEKEYS = "/cab/buckets/{0}/keys/{1}";
        public const string URI_GETOBJECT = "/{0}/{1}";
        public const string URI_HEADOBJECT = "/{0}/{1}";
        public const string URI_GETOBJECTACL = "/{0}/{1}?acl";
        public const string URI_PUTOBJECT = "/{0}/{1}";
        public const string URI_DELETEOBJECT = "/{0}/{1}";
        public const string URI_PUTOBJECTCOPY = "/{0}/{1}";
        public const string URI_POSTOBJECTRENAME = "/{0}/{1}";
        public const string URI_PUTOBJECTLOCK = "/{0}/{1}?lock";
        public const string URI_GETOBJECTVERSIONS = "/{0}/{1}?versions";
        public const string URI_GETBUCKETTRASH = "/{0}/?trash";
        public const string URI_GETBUCKETSEARCH = "/{0}/?search";
        public const string URI_GETDIAGNOSTIC = "/static/servicecheck.html";
        public const string URI_PUT_CHANGE_PASSWORD = "/account/password";
        /// <summary>
        /// {0} receives the serial key escaped by URLEncode; MaskSecretQuery in UserAPIRequestBase
        /// hides its value when such URLs are logged.
        /// </summary>
        public const string URI_POST_DOWNLOAD_CERTIFICATION = "/account/certs/docabwin?serialKey={0}";
        public const string URI_GET_GET_CERTIFICATION_INFO = "/account/profile ";
        public const string URI_DELETE_TOKEN = "/account/federation/otsgate/token/signature";

        public const string HTTP_ENCODE = "UTF-8";
        public const string XML_NAMESPACE = "http://rest.cabinet-service.example/doc/2012-04-01";
        public const string HTTP_DORDETIA_VERSION = "1.0";
        public const long HTTP_MAX_FILESIZE = 2147483646L;
        public const int HTTP_MAX_KEYLENGTH = 255;

        /// <summary>
        /// Example: bucket "docs" gives base + "/docs/"; with isOtgCollaborate false and no
        /// per-account base, that base is Config.DordetiaServerUrl.
        /// </summary>
        public static string GetGetBucketUrl(bool isOtgCollaborate, string accountGuid, string bucketName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETBUCKET, bucketName);
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_GETBUCKET, bucketName);
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETBUCKET, bucketName);
            }
        }
        /// <summary>
        /// Same resolution as GetGetBucketUrl with ?log after the trailing slash: "docs" gives
        /// "/docs/?log".
        /// </summary>
        public static string GetGetBucketLogUrl(bool isOtgCollaborate, string accountGuid, string bucketName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETBUCKETLOG, bucketName);
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_GETBUCKETLOG, bucketName);
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETBUCKETLOG, bucketName);
            }
        }
        /// <summary>
        /// Keys live under the user-API bases, not the document-server ones; for "docs" the result
        /// ends in "/cab/buckets/docs/keys".
        /// </summary>
        public static string GetGetKeysUrl(bool isOtgCollaborate, string accountGuid, string bucketName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.UserApiOtgUrl + WebConst.URI_GETKEYS, bucketName);
            }
            else
            {
                // This is the same user-API base that UserAPIRequestBase compares URLs against, so
                // URLs built from it get the account's client certificate attached.
                var newUrlBase = DordetiaURLBase.Instance.GetUserApiUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_GETKEYS, bucketName);
                }
                return string.Format(Dordetia.Common.Config.UserAPIUrl + WebConst.URI_GETKEYS, bucketName);
            }
        }
        /// <summary>
        /// The key goes through EncodeKeyName rather than URLEncode, so &amp; and # are escaped
        /// while / stays a separator: bucket "docs" and key "a b/c&amp;d" give
        /// "/cab/buckets/docs/keys/a%20b/c%26d".
        /// </summary>
        public static string GetDeleteKeysUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string nodeKeyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.UserApiOtgUrl + WebConst.URI_DELETEKEYS, bucketName, EncodeKeyName(nodeKeyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetUserApiUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_DELETEKEYS, bucketName, EncodeKeyName(nodeKeyName));
                }
                return string.Format(Dordetia.Common.Config.UserAPIUrl + WebConst.URI_DELETEKEYS, bucketName, EncodeKeyName(nodeKeyName));
            }
        }
        /// <summary>
        /// Takes no bucket or key; only the base choice varies, and the fixed query path is
        /// appended without formatting.
        /// </summary>
        public static string GetGetDordetiaInfoUrl(bool isOtgCollaborate, string accountGuid)
        {
            if (isOtgCollaborate)
            {
                return Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETDOCABINFO;
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return newUrlBase + WebConst.URI_GETDOCABINFO;
                }
                return Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETDOCABINFO;
            }
        }
        /// <summary>
        /// Same base choice as GetGetDordetiaInfoUrl with a different fixed query appended.
        /// </summary>
        public static string GetGetDordetiaServiceUrl(bool isOtgCollaborate, string accountGuid)
        {
            if (isOtgCollaborate)
            {
                return Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETDOCABSERVICE;
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return newUrlBase + WebConst.URI_GETDOCABSERVICE;
                }
                return Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETDOCABSERVICE;
            }
        }
        /// <summary>
        /// Keys are escaped with URLEncode, which leaves / alone: bucket "docs" and key "a b/c.txt"
        /// give "/docs/a%20b/c.txt" after the base.
        /// </summary>
        public static string GetGetObjectUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETOBJECT, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_GETOBJECT, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETOBJECT, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// The template is the same as for get-object, so the URL matches GetGetObjectUrl for the
        /// same arguments.
        /// </summary>
        public static string GetHeadObjectUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_HEADOBJECT, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_HEADOBJECT, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_HEADOBJECT, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// ?acl follows the escaped key; a literal ? inside the key becomes %3F in URLEncode, so it
        /// cannot start the query early.
        /// </summary>
        public static string GetGetObjectAclUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETOBJECTACL, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_GETOBJECTACL, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETOBJECTACL, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// Resolves to the plain object path, identical to get, head and delete for the same
        /// arguments.
        /// </summary>
        public static string GetPutObjectUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_PUTOBJECT, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_PUTOBJECT, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_PUTOBJECT, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// Only the object path goes into the URL; the template carries no target name.
        /// </summary>
        public static string GetPostObjectRenameUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_POSTOBJECTRENAME, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_POSTOBJECTRENAME, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_POSTOBJECTRENAME, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// Plain object path, with the same base choice as the other object builders.
        /// </summary>
        public static string GetDeleteObjectUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_DELETEOBJECT, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_DELETEOBJECT, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_DELETEOBJECT, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// Copy also resolves to the plain object path of the key passed in.
        /// </summary>
        public static string GetPutObjectCopyUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_PUTOBJECTCOPY, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_PUTOBJECTCOPY, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_PUTOBJECTCOPY, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// Bucket "docs" and key "a.txt" give "/docs/a.txt?lock" after the base.
        /// </summary>
        public static string GetPutObjectLockUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_PUTOBJECTLOCK, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_PUTOBJECTLOCK, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_PUTOBJECTLOCK, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// Bucket "docs" and key "a.txt" give "/docs/a.txt?versions".
        /// </summary>
        public static string GetGetObjectVersionsUrl(bool isOtgCollaborate, string accountGuid, string bucketName, string keyName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETOBJECTVERSIONS, bucketName, URLEncode(keyName));
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_GETOBJECTVERSIONS, bucketName, URLEncode(keyName));
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETOBJECTVERSIONS, bucketName, URLEncode(keyName));
            }
        }
        /// <summary>
        /// Bucket "docs" gives "/docs/?trash"; the bucket name is not escaped.
        /// </summary>
        public static string GetGetBucketTrashUrl(bool isOtgCollaborate, string accountGuid, string bucketName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETBUCKETTRASH, bucketName);
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return string.Format(newUrlBase + WebConst.URI_GETBUCKETTRASH, bucketName);
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETBUCKETTRASH, bucketName);
            }
        }
        /// <summary>
        /// Appends a fixed static page path to the chosen base, without formatting.
        /// </summary>
        public static string GetGetDiagnosticRequestUrl(bool isOtgCollaborate, string accountGuid)
        {
            if (isOtgCollaborate)
            {
                return Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETDIAGNOSTIC;
            }
            else
            {
                var newUrlBase = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!String.IsNullOrEmpty(newUrlBase))
                {
                    return newUrlBase + WebConst.URI_GETDIAGNOSTIC;
                }
                return Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETDIAGNOSTIC;
            }
        }
        /// <summary>
        /// Password change follows the user-API base chain, like the keys builders.
        /// </summary>
        public static string GetPutChangePasswordRequestUrl(bool isOtgCollaborate, string accountGuid)
        {
            if (isOtgCollaborate)
            {
                return Dordetia.Common.Config.UserApiOtgUrl + WebConst.URI_PUT_CHANGE_PASSWORD;
            }
            else
            {
                var userApiUrlBase = DordetiaURLBase.Instance.GetUserApiUrlBase(accountGuid);
                if (!string.IsNullOrEmpty(userApiUrlBase))
                {
                    return userApiUrlBase + WebConst.URI_PUT_CHANGE_PASSWORD;
                }
                return Dordetia.Common.Config.UserAPIUrl + WebConst.URI_PUT_CHANGE_PASSWORD;
            }
        }


        /// <summary>
        /// No per-account base is consulted. The serial key is escaped with URLEncode, so
        /// "a+b&amp;c" becomes "a%2Bb%26c" and cannot end the query value early.
        /// </summary>
        public static string GetPostDownloadCertificationRequestUrl(bool isOtgCollaborate, string secretKey)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.UserApiOtgUrl + WebConst.URI_POST_DOWNLOAD_CERTIFICATION, URLEncode(secretKey));
            }
            else
            {
                return string.Format
                    (Dordetia.Common.Config.UserAPIUrl + WebConst.URI_POST_DOWNLOAD_CERTIFICATION, URLEncode(secretKey));
            }
        }

        /// <summary>
        /// Search follows the document-server chain; "docs" gives "/docs/?search".
        /// </summary>
        public static string GetGetBucketSearchUrl(bool isOtgCollaborate, string accountGuid, string bucketName)
        {
            if (isOtgCollaborate)
            {
                return string.Format(Dordetia.Common.Config.DordetiaServerOtgUrl + WebConst.URI_GETBUCKETSEARCH, bucketName);
            }
            else
            {
                string url = DordetiaURLBase.Instance.GetDordetiaUrlBase(accountGuid);
                if (!string.IsNullOrEmpty(url))
                {
                    return string.Format(url + WebConst.URI_GETBUCKETSEARCH, bucketName);
                }
                return string.Format(Dordetia.Common.Config.DordetiaServerUrl + WebConst.URI_GETBUCKETSEARCH, bucketName);
            }
        }

        /// <summary>
        /// Built from the configured user-API base for the flag alone, without the per-account
        /// lookup.
        /// </summary>
        public static string GetGetCertificationInfoRequestUrl(bool isOtgCollaborate, string accountGuid)
        {
            if (isOtgCollaborate)
            {
                return Dordetia.Common.Config.UserApiOtgUrl + WebConst.URI_GET_GET_CERTIFICATION_INFO;
            }
            else
            {
                return Dordetia.Common.Config.UserAPIUrl + WebConst.URI_GET_GET_CERTIFICATION_INFO;
            }
        }

        /// <summary>
        /// Like the certificate-info builder, picks only between the two configured user-API bases.
        /// </summary>
        public static string DeleteTokenRequestUrl(bool isOtgCollaborate, string accountGuid)
        {
            if (isOtgCollaborate)
            {
                return Dordetia.Common.Config.UserApiOtgUrl + WebConst.URI_DELETE_TOKEN;
            }
            else
            {
                return Dordetia.Common.Config.UserAPIUrl + WebConst.URI_DELETE_TOKEN;
            }
        }
        public static string URLEncode(string src)
        {
            // EscapeUriString escapes spaces and non-ASCII characters but keeps URI delimiters, so
            // +, #, ? and & are escaped afterwards: "a b&c" becomes "a%20b%26c". Slashes stay, so
            // a key containing / spans several path segments.
            System.Text.StringBuilder versatileStringBuilder = new System.Text.StringBuilder(Uri.EscapeUriString(src));
            versatileStringBuilder.Replace("+", "%2B").Replace("#", "%23").Replace("?", "%3F").Replace("&", "%26");
            return versatileStringBuilder.ToString();
        }

        /// <summary>
        /// キー名をエンコードする（不具合#58407対応 URLEncodeから置き換え）
        /// </summary>
        /// <param name="keyName">キー名</param>
        /// <returns>エンコード済みキー名</returns>
        public static string EncodeKeyName(string keyName)
        {
            // Null and empty keys yield an empty string, so the delete-keys URL then ends in
            // "/keys/".
            if (string.IsNullOrEmpty(keyName))
            {
                return "";
            }
            // EscapeDataString escapes every reserved character, including &, ?, #, + and /:
            // "dir/a b.txt" becomes "dir%2Fa%20b.txt", and after the replace below
            // "dir/a%20b.txt".
            string key = Uri.EscapeDataString(keyName);
            key = key.Replace("%2F", "/");//キー名の中の"/"は、実態が存在するため、エンコードしない
            return key;
        }

        public static string URLEncodeForBase64(string src)
        {
            System.Text.StringBuilder versatileStringBuilder = new System.Text.StringBuilder(WebConst.URLEncode(src));
            // After URLEncode has escaped +, the = and / of Base64 are escaped too: "ab+/=" gives
            // "ab%2B%2F%3D". The escapes URLEncode produced contain neither character, so they
            // pass through unchanged.
            versatileStringBuilder.Replace("=", "%3D").Replace("/", "%2F");
            return versatileStringBuilder.ToString();
        }
    }
}
