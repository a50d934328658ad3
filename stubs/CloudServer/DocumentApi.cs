// スタンドイン: クラウドファイルストレージサービスのドキュメントAPI (XML、/{バケット}/{キー}) の代わり。
// 署名 DORDETIA の確認、XML のエラー応答、バケット一覧、お知らせ、一覧、操作ログ、オブジェクトの取得・置く・写す・
// 名前の変更・削除・ロック・ACL、ブラウザーへのリダイレクト (ごみ箱・検索・版)、サービスチェック。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace CloudServer
{
    /// <summary>
    /// ドキュメントAPI。どの呼び出しも DORDETIA 署名 (HMAC-SHA1) を確かめてから答える。
    /// </summary>
    public class DocumentApi
    {
        /// <summary>応答の XML の名前空間 (クライアントの WebConst.XML_NAMESPACE)</summary>
        private static readonly XNamespace Ns = "http://rest.cabinet-service.example/doc/2012-04-01";

        /// <summary>署名の対象になる値なしクエリ (クライアントの Authorization.Subresources)</summary>
        private static readonly string[] Subresources = { "acl", "dordetia", "dordetiaNotice", "lock", "versions" };

        private readonly Server server;

        public DocumentApi(Server server)
        {
            this.server = server;
            server.Map("GET", "/static/servicecheck.html", ServiceCheck);
            server.Map("GET", "/", Signed(Service));
            server.Map("GET", "/([^/]+)/", Signed(Bucket));
            server.Map("GET", "/([^/]+)/(.+)", Signed(GetObject));
            server.Map("HEAD", "/([^/]+)/(.+)", Signed(HeadObject));
            server.Map("PUT", "/([^/]+)/(.+)", Signed(PutObject));
            server.Map("POST", "/([^/]+)/(.+)", Signed(Rename));
            server.Map("DELETE", "/([^/]+)/(.+)", Signed(Delete));
        }

        /// <summary>
        /// 署名が合わなければ SignatureDoesNotMatch、アカウントの状態で断るならその理由を返し、どちらでもなければハンドラーを呼ぶ。
        /// </summary>
        private Action<Call> Signed(Action<Call> handler)
        {
            return call =>
            {
                call.AccountId = Verify(call);
                string refusal = call.AccountId == null ? "SignatureDoesNotMatch" : server.Refusal(call, false, false);
                if (refusal != null)
                {
                    Error(call, 403, refusal, Messages[refusal], refusal.StartsWith("Certific") ? server.Url + Server.CertificatePrefix : null);
                    return;
                }
                handler(call);
            };
        }

        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            ["SignatureDoesNotMatch"] = "署名が一致しません。",
            ["PasswordExpired"] = "パスワードの有効期限が切れています。パスワードを変更してください。",
            ["CertificateRequired"] = "クライアント証明書が必要です。",
            ["CertificationFailed"] = "クライアント証明書の認証に失敗しました。",
        };

        /// <summary>
        /// Authorization: DORDETIA {ID}:{署名} を確かめ、合えば ID を返す。署名する文字列はメソッド、Content-MD5、Content-Type、Date、
        /// x-dordetia で始まるヘッダー (送られた名前の既定の順)、送られたままのパスと署名対象のクエリ。
        /// </summary>
        private string Verify(Call call)
        {
            string authorization = call.Request.Headers["Authorization"] ?? "";
            int colon = authorization.LastIndexOf(':');
            if (!authorization.StartsWith("DORDETIA ") || colon < 0)
            {
                return null;
            }
            string id = authorization.Substring(9, colon - 9);
            var headers = call.Request.Headers;
            StringBuilder sts = new StringBuilder();
            sts.Append(call.Request.HttpMethod + "\n" + headers["Content-MD5"] + "\n" + headers["Content-Type"] + "\n" + headers["Date"] + "\n");
            SortedDictionary<string, string> dordetia = new SortedDictionary<string, string>();
            foreach (string name in headers.AllKeys.Where(n => n.ToLower().StartsWith("x-dordetia")))
            {
                dordetia[name] = headers[name];
            }
            foreach (var header in dordetia)
            {
                sts.Append(header.Key + ":" + header.Value + "\n");
            }
            string resource = call.RawPath;
            if (call.RawQuery.Length > 0)
            {
                resource += "?" + string.Join("&", call.RawQuery.Split('&').Where(q => Subresources.Contains(q)));
                if (resource.EndsWith("/?"))
                {
                    resource = resource.TrimEnd('?');
                }
            }
            sts.Append(resource);
            foreach (string key in server.SigningKeys(id))
            {
                using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
                {
                    if (Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(sts.ToString()))) == authorization.Substring(colon + 1))
                    {
                        return id;
                    }
                }
            }
            return null;
        }

        /// <summary>GET /static/servicecheck.html: 動いていることだけを返す</summary>
        private void ServiceCheck(Call call)
        {
            Send(call, 200, "text/html", Encoding.UTF8.GetBytes("<html><body>OK</body></html>"));
        }

        /// <summary>GET /?dordetia: アカウントのバケット一覧 / GET /?dordetiaNotice: お知らせ</summary>
        private void Service(Call call)
        {
            if (call.Flag("dordetia"))
            {
                XElement buckets = new XElement(Ns + "Buckets");
                if (server.Store.BucketExists(call.AccountId))
                {
                    buckets.Add(new XElement(Ns + "Bucket",
                        new XElement(Ns + "Name", call.AccountId),
                        new XElement(Ns + "CreationDate", LogEntry.Iso(server.Store.BucketCreated(call.AccountId)))));
                }
                Xml(call, 200, new XElement(Ns + "ListAllMyBucketsResult", Owner(call.AccountId), buckets));
            }
            else if (call.Flag("dordetiaNotice"))
            {
                XElement result = new XElement(Ns + "DordetiaNoticeResult");
                lock (server.Notices)
                {
                    foreach (Notice notice in server.Notices)
                    {
                        result.Add(new XElement(Ns + "Notice",
                            new XElement(Ns + "type", notice.Type),
                            new XElement(Ns + "text", notice.Text),
                            notice.File == null ? null : new XElement(Ns + "file", notice.File),
                            notice.Version == null ? null : new XElement(Ns + "version", notice.Version)));
                    }
                }
                Xml(call, 200, result);
            }
            else
            {
                Error(call, 404, "NoSuchBucket", "バケットがありません。");
            }
        }

        /// <summary>GET /{バケット}/: 一覧、?log: 操作ログ、?trash / ?search: ブラウザーへのリダイレクト</summary>
        private void Bucket(Call call)
        {
            string bucket = call.Part(1);
            if (!server.Store.BucketExists(bucket))
            {
                Error(call, 404, "NoSuchBucket", "バケットがありません。");
            }
            else if (call.Flag("log"))
            {
                Log(call, bucket);
            }
            else if (call.Flag("trash") || call.Flag("search"))
            {
                Redirect(call, bucket, call.Flag("trash") ? "trash" : "search", null);
            }
            else
            {
                List(call, bucket);
            }
        }

        /// <summary>
        /// 一覧 ?marker=&amp;delimiter=&amp;max-keys=&amp;prefix=: prefix で始まるキー (delimiter が "/" なら直下だけ) を marker の次から。
        /// ロック所有者の ID は呼んだアカウント自身のロックのときだけ。
        /// </summary>
        private void List(Call call, string bucket)
        {
            string prefix = call.Query("prefix") ?? "";
            string delimiter = call.Query("delimiter") ?? "";
            string marker = call.Query("marker") ?? "";
            int maxKeys = Max(call.Query("max-keys"), 100000);
            List<StoreObject> objects = server.Store.List(bucket, prefix).Where(o =>
            {
                int at = delimiter.Length == 0 ? -1 : o.Key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
                return (at < 0 || at == o.Key.Length - delimiter.Length) && string.CompareOrdinal(o.Key, marker) > 0;
            }).ToList();
            XElement result = new XElement(Ns + "ListBucketResult",
                new XElement(Ns + "Name", bucket),
                new XElement(Ns + "Prefix", prefix),
                new XElement(Ns + "Marker", marker),
                new XElement(Ns + "MaxKeys", maxKeys),
                new XElement(Ns + "IsTruncated", objects.Count > maxKeys ? "true" : "false"));
            foreach (StoreObject o in objects.Take(maxKeys))
            {
                string lockOwner = o.Meta.LockOwner;
                result.Add(new XElement(Ns + "Contents",
                    new XElement(Ns + "Key", o.Key),
                    new XElement(Ns + "LastModified", LogEntry.Iso(o.Meta.Modified)),
                    new XElement(Ns + "ContentLastModified", LogEntry.Iso(o.ContentModified)),
                    new XElement(Ns + "ETag", "\"" + o.ETag + "\""),
                    new XElement(Ns + "Size", o.Size),
                    new XElement(Ns + "StorageClass", "STANDARD"),
                    new XElement(Ns + "ObjectType", o.Type),
                    new XElement(Ns + "LockStatus", lockOwner == null ? "Unlocked" : "Locked"),
                    new XElement(Ns + "Lock",
                        new XElement(Ns + "Status", lockOwner == null ? "Unlocked" : "Locked"),
                        lockOwner == null ? null : new XElement(Ns + "Owner",
                            lockOwner == call.AccountId ? new XElement(Ns + "ID", lockOwner) : null,
                            new XElement(Ns + "DisplayName", lockOwner))),
                    new XElement(Ns + "Deleted", "false"),
                    Owner(o.Meta.Creator),
                    new XElement(Ns + "Grant", new XElement(Ns + "Permission", "READ"), new XElement(Ns + "Permission", "WRITE"))));
            }
            Xml(call, 200, result);
        }

        /// <summary>
        /// 操作ログ ?log&amp;nodeKey=&amp;markerId=&amp;maxItems=&amp;scope=UNDER|BELOW&amp;modifiedSince=&amp;modifiedSinceTo=:
        /// nodeKey の直下 (UNDER) か配下 (BELOW) のキー (移動は元か先) の、markerId より後で期間内の操作。
        /// 期間の終わりが来なければいま (それを ModifiedSinceTo で返す、クライアントは次の起点にする)。
        /// </summary>
        private void Log(Call call, string bucket)
        {
            string node = call.Query("nodeKey") ?? "";
            bool under = call.Query("scope") == "UNDER";
            long markerId;
            long.TryParse(call.Query("markerId"), out markerId);
            int maxItems = Max(call.Query("maxItems"), 100000);
            DateTime since = HttpDate(call.Query("modifiedSince")) ?? DateTime.MinValue;
            DateTime now = DateTime.UtcNow;
            DateTime to = HttpDate(call.Query("modifiedSinceTo")) ?? new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            Func<string, bool> inScope = k => k.Length > node.Length && k.StartsWith(node, StringComparison.Ordinal) && (!under || Store.Parent(k) == node);
            List<LogEntry> entries = server.Store.Log(bucket)
                .Where(l => l.Id > markerId && l.Time >= since && l.Time <= to && (inScope(l.Key) || inScope(l.SrcKey))).ToList();
            XElement result = new XElement(Ns + "ListBucketLog",
                new XElement(Ns + "Name", bucket),
                new XElement(Ns + "NodeKey", node),
                new XElement(Ns + "MarkerId", markerId == 0 ? "" : markerId.ToString()),
                new XElement(Ns + "MaxItems", maxItems),
                new XElement(Ns + "IsTruncated", entries.Count > maxItems ? "true" : "false"),
                new XElement(Ns + "ModifiedSinceTo", LogEntry.Iso(to)));
            foreach (LogEntry l in entries.Take(maxItems))
            {
                result.Add(new XElement(Ns + "Log",
                    new XElement(Ns + "LogId", l.Id),
                    new XElement(Ns + "Key", l.Key),
                    new XElement(Ns + "OperationTime", LogEntry.Iso(l.Time)),
                    new XElement(Ns + "OperationType", l.Operation),
                    new XElement(Ns + "ObjectType", l.ObjectType),
                    new XElement(Ns + "ContentLastModified", LogEntry.Iso(l.ContentModified)),
                    l.ETag.Length == 0 ? null : new XElement(Ns + "ETag", "\"" + l.ETag + "\""),
                    new XElement(Ns + "Size", l.Size),
                    l.SrcKey.Length == 0 ? null : new XElement(Ns + "SrcKey", l.SrcKey)));
            }
            Xml(call, 200, result);
        }

        /// <summary>
        /// ?trash / ?search / ?versions (x-dordetia-redirect-browse): ブラウザーで開く URI (末尾にクライアントがワンタイムキーを足す) と
        /// セッションの Cookie。送られたセッション (x-dordetia-browser-auth-sessionid) がいまのものならそのまま、でなければ新しく。
        /// </summary>
        private void Redirect(Call call, string bucket, string view, string key)
        {
            string sent = Uri.UnescapeDataString(call.Request.Headers["x-dordetia-browser-auth-sessionid"] ?? "");
            string session;
            lock (server.Sessions)
            {
                if (!server.Sessions.TryGetValue(call.AccountId, out session) || session != sent)
                {
                    byte[] random = new byte[24];
                    new RNGCryptoServiceProvider().GetBytes(random);
                    session = server.Sessions[call.AccountId] = Convert.ToBase64String(random);
                }
            }
            string uri = server.Url + "/browse/" + Uri.EscapeDataString(bucket) + "/" + view
                + (key == null ? "" : "/" + string.Join("/", key.Split('/').Select(Uri.EscapeDataString))) + "?token=";
            Xml(call, 200, new XElement(Ns + "Redirection",
                new XElement(Ns + "URI", uri),
                new XElement(Ns + "Cookies", new XElement(Ns + "Cookie",
                    new XElement(Ns + "Name", "DORDETIA_SESSION"),
                    new XElement(Ns + "Value", session),
                    new XElement(Ns + "Domain", new Uri(server.Url).Host),
                    new XElement(Ns + "Path", "/"),
                    new XElement(Ns + "Secure", "false"),
                    new XElement(Ns + "Expires", DateTime.UtcNow.AddDays(1).ToString("r"))))));
        }

        /// <summary>GET /{バケット}/{キー}: 中身 (If-None-Match が同じ ETag なら 304)、?acl: ACL、?versions: 版の画面へのリダイレクト</summary>
        private void GetObject(Call call)
        {
            string bucket = call.Part(1);
            string key = call.Part(2);
            StoreObject obj = Found(bucket, key);
            if (call.Flag("versions"))
            {
                Redirect(call, bucket, "versions", key);
                return;
            }
            if (call.Flag("acl"))
            {
                XElement acl = new XElement(Ns + "AccessControlList");
                foreach (string permission in new[] { "READ", "WRITE" })
                {
                    acl.Add(new XElement(Ns + "Grant",
                        new XElement(Ns + "Grantee", new XElement(Ns + "DisplayName", call.AccountId)),
                        new XElement(Ns + "Permission", permission)));
                }
                Xml(call, 200, new XElement(Ns + "AccessControlPolicy", Owner(obj.Meta.Creator), acl));
                return;
            }
            ObjectHeaders(call, obj);
            if (call.Request.Headers["If-None-Match"] == "\"" + obj.ETag + "\"")
            {
                call.Response.StatusCode = 304;
                return;
            }
            call.Response.StatusCode = 200;
            call.Response.ContentType = "application/octet-stream";
            if (obj.Type != "FILE")
            {
                call.Response.ContentLength64 = 0;
                return;
            }
            using (FileStream file = new FileStream(obj.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                call.Response.ContentLength64 = file.Length;
                file.CopyTo(call.Response.OutputStream);
            }
        }

        /// <summary>HEAD /{バケット}/{キー}: GET と同じヘッダー</summary>
        private void HeadObject(Call call)
        {
            StoreObject obj = Found(call.Part(1), call.Part(2));
            ObjectHeaders(call, obj);
            call.Response.StatusCode = 200;
            call.Response.ContentType = "application/octet-stream";
            call.Response.ContentLength64 = obj.Size;
        }

        /// <summary>
        /// PUT /{バケット}/{キー}: ?lock はロック、x-dordetia-copy-source があればコピー、キーが '/' で終わるか
        /// x-dordetia-object-type が FOLDER ならフォルダー、ほかはファイル
        /// (Content-MD5 は本文の MD5 の Base64、If-None-Match: * は新規だけ、If-Match はいまの ETag のときだけ)。
        /// </summary>
        private void PutObject(Call call)
        {
            string bucket = call.Part(1);
            string key = call.Part(2);
            var headers = call.Request.Headers;
            if (call.Flag("lock"))
            {
                string status = null;
                try
                {
                    status = XDocument.Load(call.Request.InputStream).Descendants().First(e => e.Name.LocalName == "Status").Value;
                }
                catch (Exception)
                {
                }
                if (status != "Locked" && status != "Unlocked")
                {
                    Error(call, 400, "MalformedXML", "ロックの指定が正しくありません。");
                    return;
                }
                StoreObject locked = server.Store.Lock(bucket, key, call.AccountId, status == "Locked");
                call.Response.AddHeader("ETag", "\"" + locked.ETag + "\"");
                call.Response.AddHeader("Last-Modified", locked.Meta.Modified.ToString("r"));
                call.Response.StatusCode = 200;
                return;
            }
            if (Store.Parent(key).Length == 0)
            {
                Error(call, 403, "AccessDenied", "バケットの直下には作れません。");
                return;
            }
            StoreObject obj;
            string source = headers["x-dordetia-copy-source"];
            if (source != null)
            {
                obj = server.Store.Copy(bucket, SameBucketKey(bucket, source), key, call.AccountId,
                    Unquote(headers["x-dordetia-copy-source-if-match"]), Unquote(headers["If-Match"]), headers["If-None-Match"] == "*");
                Xml(call, 200, new XElement(Ns + "CopyObjectResult",
                    new XElement(Ns + "LastModified", LogEntry.Iso(obj.Meta.Modified)),
                    new XElement(Ns + "ETag", "\"" + obj.ETag + "\"")));
                return;
            }
            if (key.EndsWith("/") || headers["x-dordetia-object-type"] == "FOLDER")
            {
                obj = server.Store.CreateFolder(bucket, key.TrimEnd('/') + "/", call.AccountId);
            }
            else
            {
                string temp = server.Store.TempFile();
                string md5;
                using (FileStream file = File.Create(temp))
                using (MD5 hash = MD5.Create())
                using (CryptoStream stream = new CryptoStream(file, hash, CryptoStreamMode.Write))
                {
                    call.Request.InputStream.CopyTo(stream);
                    stream.FlushFinalBlock();
                    md5 = Convert.ToBase64String(hash.Hash);
                }
                if (headers["Content-MD5"] != null && headers["Content-MD5"] != md5)
                {
                    File.Delete(temp);
                    Error(call, 400, "InvalidDigest", "Content-MD5 が本文と一致しません。");
                    return;
                }
                DateTime modified = HttpDate(headers["x-dordetia-content-last-modified"]) ?? DateTime.UtcNow;
                obj = server.Store.PutFile(bucket, key, temp, modified, call.AccountId, Unquote(headers["If-Match"]), headers["If-None-Match"] == "*");
            }
            call.Response.AddHeader("ETag", "\"" + obj.ETag + "\"");
            call.Response.AddHeader("x-dordetia-object-type", obj.Type);
            call.Response.AddHeader("Last-Modified", obj.Meta.Modified.ToString("r"));
            call.Response.StatusCode = 200;
        }

        /// <summary>POST /{バケット}/{キー} (x-dordetia-rename-to: /{バケット}/{新しいキー}): 名前の変更・移動</summary>
        private void Rename(Call call)
        {
            string bucket = call.Part(1);
            string key = call.Part(2);
            string dest = SameBucketKey(bucket, call.Request.Headers["x-dordetia-rename-to"] ?? "");
            if (Store.Parent(key).Length == 0 || Store.Parent(dest).Length == 0)
            {
                Error(call, 403, "AccessDenied", "キャビネットは移動できません。");
                return;
            }
            server.Store.Rename(bucket, key, dest, call.AccountId);
            call.Response.StatusCode = 200;
        }

        /// <summary>DELETE /{バケット}/{キー} (If-Match: いまの ETag のときだけ): 削除 (ファイルはごみ箱へ)</summary>
        private void Delete(Call call)
        {
            string key = call.Part(2);
            if (Store.Parent(key).Length == 0)
            {
                Error(call, 403, "AccessDenied", "キャビネットは削除できません。");
                return;
            }
            server.Store.Delete(call.Part(1), key, call.AccountId, Unquote(call.Request.Headers["If-Match"]));
            call.Response.StatusCode = 204;
        }

        /// <summary>オブジェクトのヘッダー: ETag、種類、ロック (所有者の ID は呼んだアカウント自身のときだけ)、内容とサーバーの更新日時</summary>
        private static void ObjectHeaders(Call call, StoreObject obj)
        {
            string owner = obj.Meta.LockOwner;
            call.Response.AddHeader("ETag", "\"" + obj.ETag + "\"");
            call.Response.AddHeader("x-dordetia-object-type", obj.Type);
            call.Response.AddHeader("x-dordetia-lock-status", owner == null ? "Unlocked" : "Locked");
            if (owner != null)
            {
                if (owner == call.AccountId)
                {
                    call.Response.AddHeader("x-dordetia-lock-owner-id", Uri.EscapeDataString(owner));
                }
                call.Response.AddHeader("x-dordetia-lock-owner-name", Uri.EscapeDataString(owner));
            }
            call.Response.AddHeader("x-dordetia-content-last-modified", obj.ContentModified.ToString("r"));
            call.Response.AddHeader("Last-Modified", obj.Meta.Modified.ToString("r"));
        }

        private StoreObject Found(string bucket, string key)
        {
            StoreObject obj = server.Store.Find(bucket, key);
            if (obj == null)
            {
                throw new StoreError(404, "NoSuchKey", "オブジェクトがありません。");
            }
            return obj;
        }

        /// <summary>"/{バケット}/{エスケープしたキー}" のキー (別のバケットなら 400)</summary>
        private static string SameBucketKey(string bucket, string value)
        {
            string prefix = "/" + Uri.EscapeDataString(bucket) + "/";
            if (!value.StartsWith(prefix) && !value.StartsWith("/" + bucket + "/"))
            {
                throw new StoreError(400, "InvalidRequestHeader", "同じバケットのキーではありません。");
            }
            return Uri.UnescapeDataString(value.Substring(value.IndexOf('/', 1) + 1));
        }

        private static XElement Owner(string name)
        {
            return new XElement(Ns + "Owner", new XElement(Ns + "ID", name), new XElement(Ns + "DisplayName", name));
        }

        private static string Unquote(string etag)
        {
            return etag == null ? null : etag.Trim('"');
        }

        /// <summary>RFC1123 の日時 (UTC)。なければ null</summary>
        private static DateTime? HttpDate(string text)
        {
            DateTime time;
            if (text == null || !DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out time))
            {
                return null;
            }
            return DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        /// <summary>件数の上限 (なければ 1000、limit より大きければ limit)</summary>
        private static int Max(string text, int limit)
        {
            int max;
            return int.TryParse(text, out max) && max > 0 ? Math.Min(max, limit) : 1000;
        }

        /// <summary>ドキュメントAPIのエラー応答 &lt;Error&gt;&lt;Code/&gt;&lt;Message/&gt;&lt;Resource/&gt;&lt;RequestId/&gt;[&lt;CertificationDetail&gt;&lt;URI/&gt;]&lt;/Error&gt;</summary>
        public static void Error(Call call, int status, string code, string message, string uri = null)
        {
            Xml(call, status, new XElement(Ns + "Error",
                new XElement(Ns + "Code", code),
                new XElement(Ns + "Message", message),
                new XElement(Ns + "Resource", Uri.UnescapeDataString(call.Path)),
                new XElement(Ns + "RequestId", Guid.NewGuid().ToString("N")),
                uri == null ? null : new XElement(Ns + "CertificationDetail", new XElement(Ns + "URI", uri))));
        }

        /// <summary>XML の応答 (Content-Type は "/xml" で終わること: クライアントはそのときだけ本文を読む)</summary>
        private static void Xml(Call call, int status, XElement body)
        {
            Send(call, status, "application/xml", Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "UTF-8", null), body).Declaration + body.ToString(SaveOptions.DisableFormatting)));
        }

        private static void Send(Call call, int status, string contentType, byte[] bytes)
        {
            call.Response.StatusCode = status;
            call.Response.ContentType = contentType;
            call.Response.ContentLength64 = bytes.Length;
            call.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
