/*
 * Builds signed HTTP requests for object operations (get, head, ACL read, copy, delete, rename,
 * put) on a shared base class. The base prepares the HttpWebRequest, client certificate and proxy,
 * then signs it, streams the body and maps server errors to user prompts. Each subclass passes its
 * own WebConst URL to the base, sets the HTTP method, and wraps the reply in its matching response
 * type. Callers construct a request, set headers, optionally call SetBodyStream, await
 * OnExecuteAsync, then read GetResponse or ExceptionConnected. Failures inside OnExecuteAsync's
 * try block are stored in ExceptionConnected rather than thrown.
 */
using Dordetia.Common;
using Dordetia.DB;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RensaRex
{
    /// <summary>
    /// GetObject
    /// </summary>
    public class GetObjectRequest : DordetiaRequestBase
    {
        #region Getプロパティ
        /// <summary>
        /// Exposed only through the getters below; the constructor has already built the URL from
        /// the same values.
        /// </summary>
        protected string bucketName;
        protected string keyName;

        /// <summary>
        /// バケット名を取得する
        /// </summary>
        public string BucketName
        {
            get { return this.bucketName; }
        }

        /// <summary>
        /// オブジェクト名（ファイルのパス＋ファイル名）を取得する
        /// </summary>
        public string KeyName
        {
            get { return this.keyName; }
        }
        #endregion

        #region リクエストヘッダ

        public DateTime IfModifiedSince
        {
            get
            {
                // Reads back the header text and parses it with the invariant culture. The lookup
                // yields null if the header was never set, and DateTime.Parse then throws.
                return DateTime.Parse(request.Headers["If-Modified-Since"], DateTimeFormatInfo.InvariantInfo);
            }
            set
            {
                // The request property replaces any existing value rather than adding a second
                // header entry, and formats the time as RFC 1123 in GMT. The value is converted
                // to UTC first. Example: 2020-01-01 09:00 local at UTC+9 becomes "Wed, 01 Jan 2020
                // 00:00:00 GMT".
                DateTime d = TimeZoneInfo.ConvertTimeToUtc(value);
                // If-Modified-Since is a restricted header on HttpWebRequest and cannot be added
                // through Headers.Add, so the typed property is used here.
                this.request.IfModifiedSince = d;
            }
        }

        /// <summary>
        /// Setting the header with Remove and then Add keeps a single If-None-Match entry; Add
        /// alone would append the value to an existing one.
        /// </summary>
        public string IfNoneMatch
        {
            get
            {
                return request.Headers["If-None-Match"];
            }
            set
            {
                this.request.Headers.Remove("If-None-Match");
                this.request.Headers.Add("If-None-Match", value);
            }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// リクエストインスタンスを生成する
        /// </summary>
        /// <param name="bucketName">バケット名</param>
        /// <param name="keyName">オブジェクト名（ファイルのパスとファイル名）</param>
        /// <param name="accountGuid">アカウントのguid</param>
        public GetObjectRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid) :
            base(isOtgCollaborate, WebConst.GetGetObjectUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            // The base constructor has already created the request, attached any certificate and
            // chosen the proxy, so only the method and the kept names are set here.
            this.request.Method = "GET";
            this.bucketName = bucketName;
            this.keyName = keyName;
        }

        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            // Called by the base once the server replies. The cast holds because WebRequest.Create
            // returns an HttpWebRequest for http and https URLs.
            return new GetObjectResponse((HttpWebResponse)hwr);
        }
        #endregion

    }

    /// <summary>
    /// HeadObject
    /// </summary>
    public class HeadObjectRequest : DordetiaRequestBase
    {
        #region プロパティ

        protected string bucketName;
        protected string keyName;

        /// <summary>
        /// バケット名を取得する
        /// </summary>
        public string BucketName
        {
            get { return this.bucketName; }
        }

        /// <summary>
        /// オブジェクト名（ファイルのパス＋ファイル名）を取得する
        /// </summary>
        public string KeyName
        {
            get { return this.keyName; }
        }

        public DateTime IfModifiedSince
        {
            get
            {
                // The GMT string is parsed back as a local-kind DateTime, so a round trip returns
                // the local moment that was set, to the second.
                return DateTime.Parse(request.Headers["If-Modified-Since"], DateTimeFormatInfo.InvariantInfo);
            }
            set
            {
                // Converted to UTC so the header's GMT label is correct.
                DateTime d = TimeZoneInfo.ConvertTimeToUtc(value);
                this.request.IfModifiedSince = d;
            }
        }
        public string IfNoneMatch
        {
            get
            {
                return request.Headers["If-None-Match"];
            }
            set
            {
                this.request.Headers.Remove("If-None-Match");
                this.request.Headers.Add("If-None-Match", value);
            }
        }
        #endregion

        #region メソッド

        /// <summary>
        /// リクエストインスタンスを生成する
        /// </summary>
        /// <param name="bucketName">バケット名</param>
        /// <param name="keyName">オブジェクト名（ファイルのパスとファイル名）</param>
        /// <param name="accountGuid">アカウントのguid</param>
        public HeadObjectRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid) :
            base(isOtgCollaborate, WebConst.GetHeadObjectUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            // HEAD asks for headers only, so the response carries no body to read.
            this.request.Method = "HEAD";
            this.bucketName = bucketName;
            this.keyName = keyName;
        }

        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            // Wraps the header-only reply; the base class treats it like any other response.
            return new HeadObjectResponse((HttpWebResponse)hwr);
        }
        #endregion

    }

    /// <summary>
    /// GetObjectACL
    /// </summary>
    public class GetObjectAclRequest : DordetiaRequestBase
    {
        #region プロパティ

        protected string bucketName;
        protected string keyName;

        /// <summary>
        /// バケット名を取得する
        /// </summary>
        public string BucketName
        {
            get { return this.bucketName; }
        }

        /// <summary>
        /// オブジェクト名（ファイルのパス＋ファイル名）を取得する
        /// </summary>
        public string KeyName
        {
            get { return this.keyName; }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// リクエストインスタンスを生成する
        /// </summary>
        /// <param name="bucketName">バケット名</param>
        /// <param name="keyName">オブジェクト名（ファイルのパスとファイル名）</param>
        /// <param name="accountGuid">アカウントのguid</param>
        public GetObjectAclRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid) :
            base(isOtgCollaborate, WebConst.GetGetObjectAclUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            // A plain GET. The URL from GetGetObjectAclUrl, not the HTTP method, selects the ACL
            // resource.
            this.request.Method = "GET";
            this.bucketName = bucketName;
            this.keyName = keyName;
        }

        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            return new GetObjectAclResponse((HttpWebResponse)hwr);
        }
        #endregion

    }

    /// <summary>
    /// PutObjectCopy
    /// </summary>
    public class PutObjectCopyRequest : DordetiaRequestBase
    {
        #region プロパティ
        protected string bucketName;
        protected string keyName;

        /// <summary>
        /// バケット名を取得する
        /// </summary>
        public string BucketName
        {
            get { return this.bucketName; }
        }

        /// <summary>
        /// オブジェクト名（ファイルのパス＋ファイル名）を取得する
        /// </summary>
        public string KeyName
        {
            get { return this.keyName; }
        }
        #endregion

        #region リクエストヘッダ

        /// <summary>
        /// コピー元オブジェクト名
        /// </summary>
        public string XDordetiaCopySource
        {
            // Like every header setter in these classes, the setter uses Remove before Add so that
            // setting twice replaces the value.
            get { return this.request.Headers["x-dordetia-copy-source"]; }
            set
            {
                this.request.Headers.Remove("x-dordetia-copy-source");
                this.request.Headers.Add("x-dordetia-copy-source", value);
            }
        }
        /// <summary>
        /// コピー元オブジェクトのETagと比較
        /// </summary>
        public string XDordetiaCopySourceIfMatch
        {
            get { return request.Headers["x-dordetia-copy-source-if-match"]; }
            set
            {
                this.request.Headers.Remove("x-dordetia-copy-source-if-match");
                this.request.Headers.Add("x-dordetia-copy-source-if-match", value);
            }
        }

        /// <summary>
        /// コピー元が更新されているか
        /// </summary>
        public System.DateTime XDordetiaCopySourceIfUnmodifiedSince
        {
            get
            {
                return DateTime.Parse(request.Headers["x-dordetia-copy-source-if-unmodified-since"], DateTimeFormatInfo.InvariantInfo);
            }
            set
            {
                this.request.Headers.Remove("x-dordetia-copy-source-if-unmodified-since");
                DateTime d = TimeZoneInfo.ConvertTimeToUtc(value);
                // Format "r" writes an RFC 1123 string labelled GMT but does no conversion itself,
                // so the UTC step above is what makes the label true. For example, 09:00 local
                // time at UTC+9 is sent as 00:00:00 GMT.
                this.request.Headers.Add("x-dordetia-copy-source-if-unmodified-since", d.ToString("r"));

            }
        }

        /// <summary>
        /// コピー先オブジェクトのETagと比較
        /// </summary>
        [Obsolete("I/F未提供")]
        public string XDordetiaCopyDestIfMatch
        {
            get { return request.Headers["x-dordetia-copy-dest-if-match"]; }
            set
            {
                this.request.Headers.Remove("x-dordetia-copy-dest-if-match");
                this.request.Headers.Add("x-dordetia-copy-dest-if-match", value);
            }
        }

        /// <summary>
        /// コピー先が更新されているか
        /// </summary>
        [Obsolete("I/F未提供")]
        public System.DateTime XDordetiaCopyDestIfUnmodifiedSince
        {
            get
            {
                return DateTime.Parse(request.Headers["x-dordetia-copy-dest-if-unmodified-since"], DateTimeFormatInfo.InvariantInfo);
            }
            set
            {
                this.request.Headers.Remove("x-dordetia-copy-dest-if-unmodified-since");
                DateTime d = TimeZoneInfo.ConvertTimeToUtc(value);
                this.request.Headers.Add("x-dordetia-copy-dest-if-unmodified-since", d.ToString("r"));
            }
        }

        /// <summary>
        /// オブジェクト名を比較
        /// </summary>
        public string IfMatch
        {
            get { return request.Headers["If-Match"]; }
            set
            {
                this.request.Headers.Remove("If-Match");
                // The value is sent exactly as given, so an ETag must keep its surrounding quotes
                // if the server expects them.
                this.request.Headers.Add("If-Match", value);
            }
        }

        public string IfNoneMatch
        {
            get { return request.Headers["If-None-Match"]; }
            set
            {
                this.request.Headers.Remove("If-None-Match");
                this.request.Headers.Add("If-None-Match", value);
            }
        }
        #endregion

        #region メソッド

        /// <summary>
        /// リクエストインスタンスを生成する
        /// </summary>
        /// <param name="bucketName">バケット名</param>
        /// <param name="keyName">オブジェクト名（ファイルのパスとファイル名）</param>
        /// <param name="accountGuid">アカウントのguid</param>
        public PutObjectCopyRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid) :
            base(isOtgCollaborate, WebConst.GetPutObjectCopyUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            // The copy is a PUT to the target URL. The source is named only by the
            // x-dordetia-copy-source header set by the caller.
            this.request.Method = "PUT";
            this.bucketName = bucketName;
            this.keyName = keyName;
            
        }
        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            return new PutObjectCopyResponse((HttpWebResponse)hwr);
        }
        #endregion

    }

    /// <summary>
    /// DeleteObject
    /// </summary>
    public class DeleteObjectRequest : DordetiaRequestBase
    {
        #region プロパティ

        protected string bucketName;
        protected string keyName;

        /// <summary>
        /// バケット名を取得する
        /// </summary>
        public string BucketName
        {
            get { return this.bucketName; }
        }

        /// <summary>
        /// オブジェクト名（ファイルのパス＋ファイル名）を取得する
        /// </summary>
        public string KeyName
        {
            get { return this.keyName; }
        }
        #endregion

        #region リクエストヘッダ

        /// <summary>
        /// オブジェクト名を比較
        /// </summary>
        public string IfMatch
        {
            // Same Remove-then-Add pattern; an empty string is still sent as an empty header.
            get { return request.Headers["If-Match"]; }
            set
            {
                this.request.Headers.Remove("If-Match");
                this.request.Headers.Add("If-Match", value);
            }
        }

        /// <summary>
        /// オブジェクトが更新されているかどうか
        /// </summary>
        public System.DateTime IfUnmodifiedSince
        {
            get
            {
                return DateTime.Parse(request.Headers["If-Unmodified-Since"], DateTimeFormatInfo.InvariantInfo);
            }
            set
            {
                this.request.Headers.Remove("If-Unmodified-Since");
                DateTime d = TimeZoneInfo.ConvertTimeToUtc(value);
                // Unlike If-Modified-Since, this header is not restricted, so it can be added as
                // text; that is why it is formatted by hand with "r" after converting to UTC.
                this.request.Headers.Add("If-Unmodified-Since", d.ToString("r"));
            }
        }
        #endregion

        #region メソッド

        /// <summary>
        /// リクエストインスタンスを生成する
        /// </summary>
        /// <param name="bucketName">バケット名</param>
        /// <param name="keyName">オブジェクト名（ファイルのパスとファイル名）</param>
        /// <param name="accountGuid">アカウントのguid</param>
        public DeleteObjectRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid) :
            base(isOtgCollaborate, WebConst.GetDeleteObjectUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            // A DELETE carries no body, so callers do not set a body stream for this request.
            this.request.Method = "DELETE";
            this.bucketName = bucketName;
            this.keyName = keyName;
        }
        
        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            return new DeleteObjectResponse((HttpWebResponse)hwr);
        }
        #endregion

    }

    /// <summary>
    /// PostObjectRename
    /// </summary>
    public class PostObjectRenameRequest : DordetiaRequestBase
    {
        #region プロパティ

        protected string bucketName;
        protected string keyName;

        /// <summary>
        /// バケット名を取得する
        /// </summary>
        public string BucketName
        {
            get { return this.bucketName; }
        }

        /// <summary>
        /// オブジェクト名（ファイルのパス＋ファイル名）を取得する
        /// </summary>
        public string KeyName
        {
            get { return this.keyName; }
        }

        #endregion

        #region リクエストヘッダ 
        /// <summary>
        /// 名前を変更する際のオブジェクトの最上位から（ファイル名は含まない）
        /// UrlencodeでURIエンコードしなければならない
        /// </summary>
        public string XDordetiaRenameTo
        {
            // The value is placed in the header unchanged; nothing in this class encodes it.
            get { return this.request.Headers["x-dordetia-rename-to"]; }
            set {
                this.request.Headers.Remove("x-dordetia-rename-to");
                this.request.Headers.Add("x-dordetia-rename-to", value);
            }
        }
        #endregion

        #region メソッド

        /// <summary>
        /// リクエストインスタンスを生成する
        /// </summary>
        /// <param name="bucketName">バケット名</param>
        /// <param name="keyName">オブジェクト名（ファイルのパスとファイル名）</param>
        /// <param name="accountGuid">アカウントのguid</param>
        public PostObjectRenameRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid) :
            base(isOtgCollaborate, WebConst.GetPostObjectRenameUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            // The rename is a POST to the source object's URL. The new name travels only in the
            // x-dordetia-rename-to header.
            this.request.Method = "POST";
            this.bucketName = bucketName;
            this.keyName = keyName;
        }
        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            return new PostObjectRenameResponse((HttpWebResponse)hwr);
        }
        #endregion

    }

    /// <summary>
    /// PutObject
    /// </summary>
    public class PutObjectRequest : DordetiaRequestBase
    {
        #region プロパティ
        protected string bucketName;
        protected string keyName;

        /// <summary>
        /// バケット名を取得する
        /// </summary>
        public string BucketName
        {
            get { return this.bucketName; }
        }

        /// <summary>
        /// オブジェクト名（ファイルのパス＋ファイル名）を取得する
        /// </summary>
        public string KeyName
        {
            get { return this.keyName; }
        }
        #endregion

        #region リクエストヘッダ

        /// <summary>
        /// コンテンツのMD5チェックサム
        /// </summary>
        public string ContentMD5
        {
            // Stored as given; nothing here computes the digest from the body stream.
            get { return request.Headers["Content-MD5"]; }
            set
            {
                this.request.Headers.Remove("Content-MD5");
                this.request.Headers.Add("Content-MD5", value);
            }
        }

        /// <summary>
        /// 100-continueを指定したら100Continueを受け取る
        /// Deprecated
        /// </summary>
        public bool Expect
        {
            get
            {
                // True whenever the key exists, whatever its value; the setter's false branch
                // leaves the key absent.
                return request.Headers.AllKeys.Contains("Expect");
            }
            set
            {
                this.request.Headers.Remove("Expect");
                
                if(value)
                    this.request.Headers.Add("Expect", "100-continue");
            }
        }

        /// <summary>
        /// オブジェクト名を比較
        /// </summary>
        public string IfMatch
        {
            get { return request.Headers["If-Match"]; }
            set
            {
                this.request.Headers.Remove("If-Match");
                this.request.Headers.Add("If-Match", value);
            }
        }

        /// <summary>
        /// オブジェクトが更新されているかどうか
        /// </summary>
        public System.DateTime IfUnmodifiedSince
        {
            get
            {
                return DateTime.Parse(request.Headers["If-Unmodified-Since"], DateTimeFormatInfo.InvariantInfo);
            }
            set
            {
                this.request.Headers.Remove("If-Unmodified-Since");
                DateTime d = TimeZoneInfo.ConvertTimeToUtc(value);
                this.request.Headers.Add("If-Unmodified-Since", d.ToString("r"));
            }
        }

        public string IfNoneMatch
        {
            get { return request.Headers["If-None-Match"]; }
            // The indexer replaces any existing value, which has the same effect as the Remove and
            // Add pair used elsewhere.
            set { request.Headers["If-None-Match"] = value; }
        }

        /// <summary>
        /// オブジェクトのタイプ。末尾 '/' のオブジェクト、エイリアス、フォルダ
        /// </summary>
        public DordetiaObjectType XDordetiaObjectType
        {
            // Throws if the header is missing or holds a name that is not a DordetiaObjectType
            // member.
            get { return (DordetiaObjectType)Enum.Parse(typeof(DordetiaObjectType), request.Headers["x-dordetia-object-type"]); }
            // ToString writes the member's name, which is the form the getter's Enum.Parse reads
            // back.
            set { request.Headers["x-dordetia-object-type"] = value.ToString(); }
        }

        /// <summary>
        /// オブジェクト更新日時
        /// </summary>
        public System.DateTime XDordetiaContentLastModified
        {
            get
            {
                return DateTime.Parse(request.Headers["x-dordetia-content-last-modified"], DateTimeFormatInfo.InvariantInfo);
            }
            set
            {
                this.request.Headers.Remove("x-dordetia-content-last-modified");
                DateTime d = TimeZoneInfo.ConvertTimeToUtc(value);
                // Format "r" keeps whole seconds only, so a time with milliseconds reads back up
                // to a second earlier than the value that was set.
                this.request.Headers.Add("x-dordetia-content-last-modified", d.ToString("r"));
            }
        }
        #endregion



        #region メソッド

        /// <summary>
        /// リクエストインスタンスを生成する
        /// </summary>
        /// <param name="bucketName">バケット名</param>
        /// <param name="keyName">オブジェクト名（ファイルのパスとファイル名）</param>
        /// <param name="accountGuid">アカウントのguid</param>
        public PutObjectRequest(bool isOtgCollaborate, string bucketName, string keyName, string accountGuid) :
            base(isOtgCollaborate, WebConst.GetPutObjectUrl(isOtgCollaborate, accountGuid, bucketName, keyName), accountGuid)
        {
            // The body is not attached here; callers supply it through SetBodyStream before
            // OnExecuteAsync.
            this.request.Method = "PUT";
            this.bucketName = bucketName;
            this.keyName = keyName;
        }

        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            // The wrapped reply is what GetResponse returns after execution, unless the base flags
            // it as an error.
            return new PutObjectResponse((HttpWebResponse)hwr);
        }
        #endregion

    }

    /// <summary>
    /// リクエスト生成用クラスの抽象クラス
    /// </summary>
    public abstract class DordetiaRequestBase : RequestBase
    {
        #region リクエストヘッダー

        private const int AUTH_RETRY_INTERVAL = 1000;

        #endregion

        /// <summary>
        /// Each subclass wraps the raw reply in its own response type. OnExecuteAsync calls this
        /// once per run and keeps the result in response.
        /// </summary>
        protected abstract DordetiaResponseBase GetResponse(WebResponse hwr);


        public HttpWebRequest Request
        {
            // Exposes the live request so headers and signing can be applied before execution.
            get { return this.request; }
        }

        /// <summary>
        /// リクエストインスタンスの生成
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="accountGuid">アカウントのguid</param>
        /// <param name="isOtgCollaborate">OTG連携かOTG連携のURL</param>        
        public DordetiaRequestBase(bool isOtgCollaborate, string url, string accountGuid) : this(isOtgCollaborate, url, accountGuid, "", "", "") { }

        /// <summary>
        /// リクエストインスタンスの生成
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="accountGuid">アカウントのguid</param>
        /// <param name="certificateKey">証明書キー</param>
        /// <param name="certificatePassword">証明書パスワード</param>
        /// <param name="certificate">証明書</param>        
        /// <param name="isOtgCollaborate">OTG連携かOTG連携のURL</param>        
        public DordetiaRequestBase(bool isOtgCollaborate, string url, string accountGuid, string certificateKey, string certificatePassword, string certificate)
        {
            // Guid must be set first, because the certificate branch and OnExecuteAsync both look
            // up the account with it.
            Guid = accountGuid;

            
            Log.Write(MethodInfo.GetCurrentMethod(), string.Format("RequestUrl:{0}", url), null, "");
            // WebRequest.Create chooses the handler by URL scheme, so the cast assumes an http or
            // https URL.
            request = (HttpWebRequest)WebRequest.Create(url);

            //証明書の設定
            if (!String.IsNullOrEmpty(DordetiaURLBase.Instance.GetDordetiaUrlBase(Guid)) && url.StartsWith(DordetiaURLBase.Instance.GetDordetiaUrlBase(Guid)))
            {
                // A client certificate is attached only when the URL starts with this account's
                // stored base address. An empty certificateKey means the account's saved
                // certificate is used; otherwise the certificate and password arguments are
                // decrypted and used instead.
                if (string.IsNullOrEmpty(certificateKey))
                {
                    Account account = DataHelper.GetAccountByGUID(Guid);
                    
                    // If the saved password or file is missing, the user is prompted through
                    // QueryCertification and the constructor throws a TrustFailure WebException.
                    // The caller then never receives the request object.
                    if (string.IsNullOrEmpty(account.CertificationPassword) || string.IsNullOrEmpty(account.CertificationFile))
                    {
                        QueryCertification(account, null);
                        throw new WebException("証明書エラー", WebExceptionStatus.TrustFailure);
                    }

                    try
                    {
                        // Both saved values are encrypted: the password decrypts to text, and the
                        // file decrypts to Base64 that is then decoded to the certificate bytes.
                        // MachineKeySet keeps the private key in the machine key store rather than
                        // the user profile.
                        String pass = Utils.DecryptRijndael(account.CertificationPassword);
                        var cert = new X509Certificate2(Convert.FromBase64String(Utils.DecryptRijndael(account.CertificationFile)), pass, X509KeyStorageFlags.MachineKeySet);
                        request.ClientCertificates.Add(cert);
                    }
                    catch (System.Security.Cryptography.CryptographicException ex)
                    {
                        // A wrong password or damaged certificate data surfaces as
                        // CryptographicException, and gets the same prompt and abort as missing
                        // data.
                        Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                        QueryCertification(account, null);
                        throw new WebException("証明書エラー", WebExceptionStatus.TrustFailure);
                    }
                }
                else
                {
                    #region FormAuthentication

                    // The caller's values go through the same decrypt and decode steps, but a
                    // failure here is not caught and leaves the constructor as thrown.
                    string pass = Utils.DecryptRijndael(certificatePassword);
                    var cert = new X509Certificate2(Convert.FromBase64String(Utils.DecryptRijndael(certificate)), pass, X509KeyStorageFlags.MachineKeySet);
                    request.ClientCertificates.Add(cert);

                    #endregion
                }
            }


            // 600000 ms is ten minutes. SetTimeOut can replace it before execution.
            request.Timeout = 600000;

            //Proxy, ACCept
            SetUserAgent();

            string proxyHost = "";
            string proxyPort = "";
            string proxyUser = "";
            string proxyPass = "";

            // isOtgCollaborate is passed through, so the two kinds of connection can take
            // different proxy settings.
            Config.GetProxy(isOtgCollaborate,out proxyHost, out proxyPort, out proxyUser, out proxyPass);
            // An empty host means no proxy. Otherwise the port text must convert to an integer or
            // Convert.ToInt32 throws, and credentials are attached only when a user name is
            // present.
            if (proxyHost != String.Empty)
            {
                request.Proxy = new WebProxy(proxyHost, Convert.ToInt32(proxyPort));
                if (proxyUser != String.Empty)
                {
                    request.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPass);
                    Log.Write(MethodInfo.GetCurrentMethod(), "use proxy with Authenticate:" + proxyHost + ":" + proxyPort, null, "");

                }
                else
                {
                    Log.Write(MethodInfo.GetCurrentMethod(), "use proxy:" + proxyHost + ":" + proxyPort, null, "");
                }
            }
            else
            {
                // A null Proxy makes HttpWebRequest connect directly instead of using the system
                // default proxy.
                request.Proxy = null;
            }     
        }

        public void SetTimeOut(int timeout)
        {
            // Milliseconds, as for HttpWebRequest.Timeout; it only affects a request that has not
            // been sent yet.
            this.request.Timeout = timeout;
        }

        /// <summary>
        /// バディストリームをセットする
        /// </summary>
        /// <param name="stream"></param>
        public void SetBodyStream(Stream stream)
        {
            // Any earlier stream is closed and disposed, with errors ignored, because this request
            // owns the body stream from the moment it is set.
            if (this.contentStream != null)
            {
                try
                {
                    this.contentStream.Close();
                }
                catch (System.Exception)
                {
                }
                try
                {
                    this.contentStream.Dispose();
                }
                catch (System.Exception)
                {
                }
            }
            // Passing null clears the body, and OnExecuteAsync then writes no content.
            this.contentStream = stream;
        }

        /// <summary>
        /// リクエスト送信、レスポンス受信、デコード処理を呼び出す
        /// restリクエスト送信
        /// </summary>
        public async Task OnExecuteAsync()
        {
            // The blocking HttpWebRequest calls run on a thread-pool thread so that the awaiting
            // caller is not held.
            await Task.Run(() =>
            {
                // This stop check sits outside the try, so it is the only failure that faults the
                // returned Task instead of being stored in ExceptionConnected.
                if (!Static.Instance.IsRunning)
                {
                    throw new Exception("サービスの停止を検知しました。通信を終了します。") { Source = "Abort" };
                }

                Account account = null;

                try
                {
                    account = DataHelper.GetAccountByGUID(Guid);
                    // A missing account is accepted only when the caller has already set an
                    // Authorization header, because signing needs the account.
                    if (account == null && request.Headers["Authorization"] == null)
                        throw new Exception("アカウントが見つかりません。");

                    // Checked again after the account lookup, so a stop signalled meanwhile ends
                    // the call before anything is sent.
                    if (!Static.Instance.IsRunning)
                    {
                        throw new Exception("サービスの停止を検知しました。通信を終了します。") { Source = "Abort" };
                    }

                    DateTime date = this.request.Date;
                    // A Date more than one calendar year old is replaced with the current time.
                    // This includes DateTime.MinValue, which is what an unset Date returns. In
                    // 2024, for example, any year below 2023 is reset.
                    if (this.request.Date.Year < DateTime.Now.Year - 1)
                        this.request.Date = DateTime.Now;


                    // Signing comes after the Date fix so the signature covers the Date actually
                    // sent. A caller-set Authorization header is left as it is.
                    if (this.Request.Headers["Authorization"] == null)
                    {
                        //認証ヘッダ
                        Authorization.SetAuthorizationHeader(account, this);
                    }

                    //bodyにdataを流し込む
                    if (this.contentStream != null)
                    {
                        //これやっておかないとバッファサイズｵｰﾊﾞｰﾌﾛｰで例外発生する.
                        this.contentStream.Position = 0;
                        long totalLength = this.contentStream.Length;
                        this.request.ContentLength = totalLength;
                        // With a fixed ContentLength and write buffering off, the body streams
                        // straight to the connection instead of being held in memory. The bytes
                        // written must then add up to exactly ContentLength.
                        this.request.AllowWriteStreamBuffering = false;

                        using (var reqStream = this.request.GetRequestStream())
                        {
                            byte[] buffer = new byte[0x20000];	//128k
                            int sent = 0;
                            long totalSent = 0;
                            try
                            {
                                while ((sent = this.contentStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    reqStream.Write(buffer, 0, sent);

                                    //送った部分を加算していく
                                    totalSent += sent;
                                    //進捗状況を表示する
                                    if (totalLength != 0 && !string.IsNullOrEmpty(Static.Instance.FilePath4Upload) && Static.Instance.Progress4Upload != null)
                                    {
                                        // Reports the percentage sent, truncated toward zero:
                                        // 65536 of 262144 bytes reports 25. This happens only
                                        // while an upload path and a progress sink are set, and
                                        // the zero-length check avoids dividing by zero.
                                        Static.Instance.Progress4Upload.Report((int)((double)totalSent / totalLength * 100));
                                    }

                                    // Checked after each 128 KB chunk. The exception is caught
                                    // below, the request is aborted, and it is rethrown as a
                                    // SendFailure WebException.
                                    if (!Static.Instance.IsRunning)
                                    {
                                        throw new Exception("サービスの停止を検知しました。通信を終了します。") { Source = "Abort" };
                                    }
                                }

                                reqStream.Flush();
                            }
                            catch (WebException e)
                            {
                                // A WebException during the write is logged with the bytes sent so
                                // far, then rethrown unchanged without aborting the request.
                                Log.Write(MethodInfo.GetCurrentMethod(), "アップロードサイズ：全[" + totalLength.ToString() +
                                                    "]、済[" + totalSent.ToString() + "]", account, (Static.Instance.FilePath4Upload));

                                throw e;
                            }
                            catch (Exception e)
                            {
                                Log.Write(MethodInfo.GetCurrentMethod(), "アップロードサイズ：全[" + totalLength.ToString() +
                                                    "]、済[" + totalSent.ToString() + "]", account, (Static.Instance.FilePath4Upload));
                                try
                                {
                                    request.Abort();
                                }
                                catch
                                {

                                }
                                // The wrapper has no Response, so the outer handler finds no error
                                // body and stores it in ExceptionConnected as it is.
                                throw new WebException(e.Message, WebExceptionStatus.SendFailure) { Source = "OnExecuteAsync" };
                            }
                            finally
                            {
                                try
                                {
                                    reqStream.Close();
                                }
                                catch
                                {

                                }
                                try
                                {
                                    reqStream.Dispose();
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                    // The request line and headers are logged only once the body is fully written;
                    // Authorization is left out.
                    DumpRequestLog();

                    //レスポンスの取得
                    response = GetResponse(this.Request.GetResponse());
                    // A reply that the response class flags as an error becomes a ReceiveFailure
                    // WebException with no Response. The handler below then logs it and stores it
                    // without reading a body.
                    if (((DordetiaResponseBase)response).IsErrorResponse)
                        throw new WebException(((DordetiaResponseBase)response).ErrorMessage, WebExceptionStatus.ReceiveFailure);
                }
                catch (WebException wex)
                {

                    string xml = "";
                    // xml stays empty when there is no HTTP reply. Only a body in the server's
                    // REST error format is decoded here; anything else is logged and stored as the
                    // original exception.
                    DumpResponseErrorLog(wex, out xml);

                    if (Utils.IsDordetiaRestErrorContent(xml))
                    {
                        StreamReadWebException sr = new StreamReadWebException(xml, wex);

                        // These six codes are authentication or account errors. Whatever prompts
                        // follow, the decoded exception is stored in ExceptionConnected at the end
                        // of this branch.
                        if (sr.DordetiaErrorCode.Equals("SignatureDoesNotMatch") || 
                            sr.DordetiaErrorCode.Equals("AccountLockout")||
                            sr.DordetiaErrorCode.Equals("PasswordExpired")||
                            sr.DordetiaErrorCode.Equals("AccountNotLinked")||
                            sr.DordetiaErrorCode.Equals("AuthenticationTimeout")||
                            sr.DordetiaErrorCode.Equals("OperationNotAllowedByAdministrator"))
                        {
                            //OTG連携接続のとき
                            if ((request.RequestUri.ToString().StartsWith(Config.DordetiaServerOtgUrl)))
                            {
                                //エラーメッセージを表示する
                                if (sr.DordetiaErrorCode.Equals("AccountNotLinked"))
                                {
                                    //OTG連携認証未了
                                    ErrorData.SendError("どこでもキャビネットログインIDの連携が設定されていません。", string.Empty);
                                }
                                else if (sr.DordetiaErrorCode.Equals("AuthenticationTimeout"))
                                {
                                    //OTG認証認証失敗
                                    ErrorData.SendError("IXLARIO GATE認証に失敗しました。", string.Empty);
                                }
                                else if (sr.DordetiaErrorCode.Equals("OperationNotAllowedByAdministrator"))
                                {
                                    //OTG認証が利用不可
                                    ErrorData.SendError("IXLARIO GATE IDやどこでもキャビネットログインIDの利用が制限されています。", string.Empty);
                                }
                                else
                                {
                                    // Other codes on the Config.DordetiaServerOtgUrl path show the
                                    // server's message with the code in brackets. For example,
                                    // message M with code AccountLockout gives
                                    // "M(AccountLockout)".
                                    ErrorData.SendError(sr.DordetiaErrorMessage + "(" + sr.DordetiaErrorCode + ")", string.Empty);
                                }

                                // Only SignatureDoesNotMatch and AuthenticationTimeout reopen the
                                // login dialog. GetDordetiaServiceRequest is excluded, and so is
                                // any case where MainForm already holds a login dialog.
                                if ((sr.DordetiaErrorCode.Equals("SignatureDoesNotMatch") || sr.DordetiaErrorCode.Equals("AuthenticationTimeout")) && GetType() != typeof(GetDordetiaServiceRequest)
                                    && Static.Instance.MainForm.loginForm == null)
                                {
                                    //100max版なのでログイン情報が変わっている場合がある。ログインフォームを出して再ログインさせる
                                    Task.Factory.StartNew(() =>
                                        {
                                            try
                                            {
                                                // The dialog runs on its own task, so OnExecuteAsync
                                                // finishes without waiting for the user. loginForm
                                                // is set while the dialog is shown and cleared after
                                                // it closes, which stops a second failure from
                                                // opening another.
                                                Static.Instance.MainForm.loginForm = new FormLogin(account);
                                                Static.Instance.MainForm.loginForm.ShowDialog();
                                                Static.Instance.MainForm.loginForm = null;
                                            }
                                            catch (Exception e)
                                            {
                                                Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                                            }
                                        });
                                }
                            }
                            else if (sr.DordetiaErrorCode.Equals("SignatureDoesNotMatch") ||
                                    sr.DordetiaErrorCode.Equals("PasswordExpired"))
                            {

                                // Off the Config.DordetiaServerOtgUrl path, only
                                // SignatureDoesNotMatch and PasswordExpired lead to a message and
                                // a dialog. The other four codes are only stored.
                                if (GetType() != typeof(GetDordetiaServiceRequest))
                                {
                                    ErrorData.SendError(sr.DordetiaErrorMessage, string.Empty);

                                    //パスワードがおかしいのフォームがすでに出ていない & LoginFormが出ていない
                                    if (sr.DordetiaErrorCode.Equals("SignatureDoesNotMatch"))
                                    {
                                        // The same guard as the login dialog: a non-null ResetForm
                                        // means a reset dialog is already open, so no second one
                                        // starts.
                                        if (Static.Instance.MainForm.ResetForm == null)
                                        {
                                            Task.Factory.StartNew(() =>
                                            {
                                                try
                                                {
                                                    Static.Instance.MainForm.ResetForm = new FormResetAccount(account.ID);
                                                    Static.Instance.MainForm.ResetForm.ShowDialog();
                                                    Static.Instance.MainForm.ResetForm = null;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                                                }
                                            });
                                        }
                                    }
                                    else if (sr.DordetiaErrorCode.Equals("PasswordExpired"))
                                    {
                                        // ChangePasswordForm plays the same guard role for the
                                        // password-change dialog.
                                        if (Static.Instance.MainForm.ChangePasswordForm == null)
                                        {
                                            Task.Factory.StartNew(() =>
                                            {
                                                try
                                                {
                                                    Static.Instance.MainForm.ChangePasswordForm = new FormChangePassword(account.ID);
                                                    Static.Instance.MainForm.ChangePasswordForm.ShowDialog();
                                                    Static.Instance.MainForm.ChangePasswordForm = null;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.WriteException(MethodInfo.GetCurrentMethod(), e);
                                                }
                                            });
                                        }
                                    }
                                }
                            }
                            // Reached for all six codes, whether or not any dialog was shown.
                            ExceptionConnected = sr;
                        }
                        else if (sr.DordetiaErrorCode.Equals("CertificateRequired"))
                        {
                            // With no saved certificate, the user is prompted with the URI from
                            // the error. Otherwise that URI becomes the account's base address, so
                            // the next request built for this account attaches the saved
                            // certificate.
                            if (account != null && (string.IsNullOrEmpty(account.CertificationPassword) || string.IsNullOrEmpty(account.CertificationFile)))
                            {
                                QueryCertification(account, sr.DordetiaCertificationURI);
                            }
                            else
                            {
                                DordetiaURLBase.Instance.SetDordetiaUrlBase(Guid, sr.DordetiaCertificationURI);
                            }
                            ExceptionConnected = new WebException("証明書エラー", WebExceptionStatus.TrustFailure);
                        }
                        else if (sr.DordetiaErrorCode.Equals("CertificationFailed"))
                        {
                            // Removing the base address makes later requests skip certificate
                            // attachment until it is set again. The three certificate fields are
                            // cleared on this Account object before the user is prompted.
                            DordetiaURLBase.Instance.DeleteDordetiaUrlBase(Guid);

                            if (account != null)
                            {
                                //アカウント情報の更新
                                account.CertificationSecretKey = "";
                                account.CertificationPassword = "";
                                account.CertificationFile = "";
                                QueryCertification(account, sr.DordetiaCertificationURI);
                            }
                            ExceptionConnected = new WebException("証明書無効", WebExceptionStatus.TrustFailure);
                        }
                        else
                        {
                            // Any other REST error code is logged and stored as the decoded
                            // exception, keeping the server's code and message for callers.
                            Log.WriteException(MethodInfo.GetCurrentMethod(), sr);
                            ExceptionConnected = sr;
                        }
                    }
                    else
                    {
                        Log.WriteException(MethodInfo.GetCurrentMethod(), wex);
                        // A WebException without a REST error body, including the ones raised
                        // inside this method, is stored unchanged.
                        ExceptionConnected = wex;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(MethodInfo.GetCurrentMethod(), ex);
                    // Catches everything else, such as a missing account, a signing failure or a
                    // stop raised outside the upload loop.
                    ExceptionConnected = ex;
                }
                finally
                {
                    // The body stream is closed even on success, so running the same request again
                    // needs a fresh SetBodyStream; otherwise resetting Position on a closed stream
                    // throws.
                    if (this.contentStream != null)
                    {
                        //エラーであっても、セットされたバディストリームは閉じておく
                        this.contentStream.Close();
                        this.contentStream.Dispose();

                    }
                }
            });
        }

        /// <summary>
        /// レスポンスを返す
        /// </summary>
        /// <returns></returns>
        public DordetiaResponseBase GetResponse()
        {
            // Null until a reply has been wrapped. After a failure it can be null or hold an error
            // reply, so check ExceptionConnected first.
            return (DordetiaResponseBase)this.response;
        }

        #region contents

        /// <summary>
        /// HttpWebRequestの中身をログファイルに吐き出す
        /// </summary>
        protected void DumpRequestLog()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.request.Method + " " + this.request.RequestUri.ToString() + "\n");
            foreach (string key in this.request.Headers.AllKeys)
            {
                // Skipped so that the request signature never reaches the log file.
                if(key == "Authorization")
                    continue;
                sb.Append(key + ":" + this.request.Headers[key] + "\n");
            }
            Log.Write(MethodInfo.GetCurrentMethod(), sb.ToString(), null, "");
        }

        /// <summary>
        /// HttpWebResponseの中身をログファイルに吐き出す
        /// </summary>
        protected void DumpResponseLog(HttpWebResponse res)
        {
            StringBuilder sb = new StringBuilder();
            // Writes the method and final URI, then one key:value line per header, including every
            // response header.
            sb.Append(res.Method + " " + res.ResponseUri.ToString() + "\n");
            foreach (string key in res.Headers.AllKeys)
            {
                sb.Append(key + ":" + res.Headers[key] + "\n");
            }
            Log.Write(MethodInfo.GetCurrentMethod(), sb.ToString(), null, "");
        }



        /// <summary>
        /// レスポンスエラー内容のログ出力.
        /// </summary>
        /// <param name="wex"></param>
        /// <param name="xml">ステータスコードがProtocolErrorの際は、エラーコード XMLが入って返ってくる</param>
        protected void DumpResponseErrorLog(WebException wex, out string xml)
        {
            Log.WriteException2Debug(MethodInfo.GetCurrentMethod(), wex);
            xml = "";
            // The cast assumes an HTTP reply. errRes is null for timeouts, connection failures and
            // the WebExceptions this class creates, and xml then stays empty.
            var errRes = (HttpWebResponse)wex.Response;
            if (errRes != null)
            {
                var streamReader = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8);
                var sb = new StringBuilder();
                // The body is read as UTF-8 whatever the status, so callers get xml even when
                // nothing is logged.
                xml = streamReader.ReadToEnd();
                if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    // The body is written to the debug log only for a ProtocolError whose status
                    // ErrorData.IsErrorResponse lists.
                    if (ErrorData.IsErrorResponse(errRes))
                    {
                        this.DumpResponseLog(errRes);
                        sb.Append("\n------------- HTTP RESPONSE ERROR XML DATA -----------\n");
                        sb.Append(xml + "\n");
                        sb.Append("------------------------------------------------------\n");
                        Log.WriteDebug(MethodInfo.GetCurrentMethod(), sb.ToString());
                    }
                }
                // Closing the reader also closes the response stream it wraps.
                streamReader.Close();
            }
        }
        #endregion
    }

}
