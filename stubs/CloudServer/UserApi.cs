// スタンドイン: クラウドファイルストレージサービスのユーザーAPI (JSON, /usr/...) の代わり。
// 署名 DOCAPI の確認、エラー応答の形、アカウントのプロファイル・パスワード変更・証明書・トークン削除、
// キーの一覧とフォルダー削除、ごみ箱の一覧とダウンロード。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CloudServer
{
    /// <summary>
    /// ユーザーAPI。どの呼び出しも DOCAPI 署名 (HMAC-SHA256、鍵はアカウントのパスワードかそれから導いた鍵) を確かめてから答える。
    /// </summary>
    public class UserApi
    {
        private readonly Server server;
        /// <summary>証明書のダウンロード: 一回限りのトークン → アカウント ID</summary>
        private readonly Dictionary<string, string> downloads = new Dictionary<string, string>();
        /// <summary>発行した証明書 (PFX): アカウント ID → 中身</summary>
        private readonly Dictionary<string, byte[]> certificates = new Dictionary<string, byte[]>();

        public UserApi(Server server)
        {
            this.server = server;
            server.Map("GET", "/usr/account/profile", Signed(Profile, false, true));
            server.Map("PUT", "/usr/account/password", Signed(ChangePassword, true, false));
            server.Map("POST", "/usr/account/certs/docabwin", Signed(Certificate, false, true));
            server.Map("GET", "/usr/account/certs/download/([0-9a-f]+)", CertificateDownload);
            server.Map("DELETE", "/usr/account/federation/otsgate/token/signature", Signed(DeleteToken, false, true));
            server.Map("GET", "/usr/cab/buckets/([^/]+)/keys", Signed(Keys));
            server.Map("DELETE", "/usr/cab/buckets/([^/]+)/keys/(.+)", Signed(DeleteKeys));
            server.Map("GET", "/usr/cab/trashbox/files", Signed(TrashFiles));
            server.Map("GET", @"/usr/cab/trashbox/files/(\d+)/download", Signed(TrashDownload));
        }

        /// <summary>
        /// 署名が合わなければ SignatureDoesNotMatch、アカウントの状態で断るならその理由を返し、どちらでもなければハンドラーを呼ぶ。
        /// </summary>
        public Action<Call> Signed(Action<Call> handler)
        {
            return Signed(handler, false, false);
        }

        /// <summary>
        /// passwordChange: 有効期限切れでも通す、withoutCertificate: 証明書が要るアカウントでも通す
        /// (クライアントがいつも既定の URL に送るもの: プロファイル、証明書の取得、トークン削除)
        /// </summary>
        public Action<Call> Signed(Action<Call> handler, bool passwordChange, bool withoutCertificate)
        {
            return call =>
            {
                call.AccountId = Verify(call);
                string refusal = call.AccountId == null ? "SignatureDoesNotMatch" : server.Refusal(call, passwordChange, withoutCertificate);
                if (refusal != null)
                {
                    Error(call, 403, refusal, refusal.StartsWith("Certific") ? server.Url + Server.CertificatePrefix : null);
                    return;
                }
                handler(call);
            };
        }

        /// <summary>
        /// Authorization: DOCAPI {ID}:{署名} を確かめ、合えば ID を返す。
        /// クエリは、全体を並べ替えた形 (MelleVia) と、[A-Za-z0-9./-=_&amp;] の続く所までを並べ替えた形 (002/005) のどちらでもよい。
        /// </summary>
        private string Verify(Call call)
        {
            string authorization = call.Request.Headers["Authorization"] ?? "";
            int colon = authorization.LastIndexOf(':');
            if (!authorization.StartsWith("DOCAPI ") || colon < 0)
            {
                return null;
            }
            string id = authorization.Substring(7, colon - 7);
            string signature = authorization.Substring(colon + 1);
            string cut = Regex.Match("?" + call.RawQuery, @"\?[a-zA-Z0-9./\-=_&]*").Value.TrimStart('?');
            foreach (string secret in server.SigningKeys(id))
            foreach (string query in new[] { call.RawQuery, cut })
            {
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                {
                    string sign = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(StringToSign(call, query))));
                    if (sign == signature)
                    {
                        return id;
                    }
                }
            }
            return null;
        }

        private static string StringToSign(Call call, string query)
        {
            string[] pairs = query.Length == 0 ? new string[0] : query.Split('&');
            Array.Sort(pairs, StringComparer.Ordinal);
            var headers = call.Request.Headers;
            StringBuilder sts = new StringBuilder();
            sts.Append(call.Request.HttpMethod + "\n" + call.RawPath + "\n" + string.Join("&", pairs) + "\n");
            sts.Append((headers["Content-Type"] ?? "") + "\n" + headers["Date"] + "\n" + headers["x-docapi-content-sha256"] + "\n");
            // クライアントと同じく既定の比較で並べる
            SortedDictionary<string, string> docapi = new SortedDictionary<string, string>();
            foreach (string name in headers.AllKeys)
            {
                string lower = name.ToLower();
                if (lower.StartsWith("x-docapi-") && lower != "x-docapi-content-sha256")
                {
                    docapi[lower] = headers[name];
                }
            }
            foreach (var header in docapi)
            {
                sts.Append(header.Key + ":" + header.Value + "\n");
            }
            return sts.ToString();
        }

        /// <summary>GET /usr/account/profile: 証明書が要るアカウントなら、使えて、求める</summary>
        private void Profile(Call call)
        {
            bool certificate = server.CertificateSerials.ContainsKey(call.AccountId);
            Json(call, 200, new JObject { ["profile"] = new JObject { ["certAvailable"] = certificate, ["certRequired"] = certificate } });
        }

        /// <summary>
        /// PUT /usr/account/password {"password":"新"}: 本文のハッシュが x-docapi-content-sha256 と合えば、パスワードを替えて有効期限切れを解く
        /// </summary>
        private void ChangePassword(Call call)
        {
            string body = new StreamReader(call.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "").ToLower();
            string password = null;
            try
            {
                password = (string)JObject.Parse(body)["password"];
            }
            catch (Exception)
            {
            }
            if (hash != call.Request.Headers["x-docapi-content-sha256"] || string.IsNullOrEmpty(password))
            {
                Error(call, 400, hash != call.Request.Headers["x-docapi-content-sha256"] ? "BadDigest" : "ValidationError");
                return;
            }
            if (password == server.Accounts[call.AccountId])
            {
                Error(call, 400, "PasswordPolicyViolationSameLast");
                return;
            }
            server.Accounts[call.AccountId] = password;
            server.ExpiredPasswords.Remove(call.AccountId);
            Json(call, 200, new JObject());
        }

        /// <summary>
        /// POST /usr/account/certs/docabwin?serialKey=: アカウントのシリアルキーと合えば、証明書 (PFX、パスワードはシリアルキー) のダウンロード URL を返す
        /// </summary>
        private void Certificate(Call call)
        {
            string serial;
            if (!server.CertificateSerials.TryGetValue(call.AccountId, out serial) || serial != call.Query("serialKey"))
            {
                Error(call, 400, "InvalidSerialKey");
                return;
            }
            lock (downloads)
            {
                if (!certificates.ContainsKey(call.AccountId))
                {
                    certificates[call.AccountId] = CreatePfx(call.AccountId, serial);
                }
                string token = Guid.NewGuid().ToString("N");
                downloads[token] = call.AccountId;
                Json(call, 200, new JObject { ["certDownloadURL"] = server.Url + "/usr/account/certs/download/" + token });
            }
        }

        /// <summary>GET /usr/account/certs/download/{トークン} (署名なし、一回限り): PFX を返し、証明書を発行済みにする</summary>
        private void CertificateDownload(Call call)
        {
            string id;
            lock (downloads)
            {
                if (!downloads.TryGetValue(call.Match.Groups[1].Value, out id))
                {
                    Error(call, 404, "NotFound");
                    return;
                }
                downloads.Remove(call.Match.Groups[1].Value);
                server.IssuedCertificates.Add(id);
            }
            call.Response.StatusCode = 200;
            call.Response.ContentType = "application/x-pkcs12";
            call.Response.ContentLength64 = certificates[id].Length;
            call.Response.OutputStream.Write(certificates[id], 0, certificates[id].Length);
        }

        /// <summary>自己署名の証明書と鍵の PFX (CN=アカウント ID)</summary>
        private static byte[] CreatePfx(string id, string password)
        {
            SecureRandom random = new SecureRandom(new CryptoApiRandomGenerator());
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
            var pair = keys.GenerateKeyPair();
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=" + id);
            generator.SetSerialNumber(BigInteger.ProbablePrime(64, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(pair.Public);
            X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(id, new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream stream = new MemoryStream())
            {
                store.Save(stream, password.ToCharArray(), random);
                return stream.ToArray();
            }
        }

        /// <summary>DELETE /usr/account/federation/otsgate/token/signature: アカウントのブラウザーのセッションを捨てる</summary>
        private void DeleteToken(Call call)
        {
            lock (server.Sessions)
            {
                server.Sessions.Remove(call.AccountId);
            }
            Json(call, 200, new JObject());
        }

        /// <summary>
        /// GET /usr/cab/buckets/{バケット}/keys?marker={objectId}&amp;maxItems=&amp;nodePathName=&amp;scope=UNDER|BELOW&amp;objectType=:
        /// nodePathName の直下 (UNDER、既定) か配下全部 (BELOW) の、objectType (ALL、CABINET、FOLDER、NODE = ファイル以外、FILE) のものを、
        /// marker のオブジェクトの次からキー順に返す
        /// </summary>
        private void Keys(Call call)
        {
            string bucket = call.Part(1);
            if (!server.Store.BucketExists(bucket))
            {
                Error(call, 404, "NoSuchBucket");
                return;
            }
            string node = call.Query("nodePathName") ?? "";
            string type = call.Query("objectType");
            List<StoreObject> objects = server.Store.List(bucket, node)
                .Where(o => (call.Query("scope") == "BELOW" || Store.Parent(o.Key) == node)
                    && (type == null || type == "ALL" || o.Type == type || type == "NODE" && o.Type != "FILE")).ToList();
            string marker = call.Query("marker");
            int start = marker == null ? 0 : objects.FindIndex(o => o.Meta.Id.ToString() == marker) + 1;
            int maxItems;
            if (!int.TryParse(call.Query("maxItems"), out maxItems) || maxItems > 5000 || maxItems <= 0)
            {
                maxItems = Math.Min(server.PageSize, 5000);
            }
            JArray objectList = new JArray();
            foreach (StoreObject o in objects.Skip(start).Take(maxItems))
            {
                string owner = o.Meta.LockOwner;
                objectList.Add(new JObject
                {
                    ["objectId"] = o.Meta.Id,
                    ["keyName"] = o.Key,
                    ["name"] = o.Key.TrimEnd('/').Substring(o.Key.TrimEnd('/').LastIndexOf('/') + 1),
                    ["objectType"] = o.Type,
                    ["contentType"] = o.Type == "FILE" ? "application/octet-stream" : null,
                    ["createUserName"] = o.Meta.Creator,
                    ["createTime"] = Time(o.Meta.Created.ToLocalTime()),
                    ["modifyUserName"] = o.Meta.Modifier,
                    ["modifyTime"] = Time(o.Meta.Modified.ToLocalTime()),
                    ["contentsModifyTime"] = Time(o.ContentModified.ToLocalTime()),
                    ["accessRight"] = "READ_WRITE",
                    ["lockStatus"] = owner == null ? "Unlocked" : "Locked",
                    ["lockOwnerId"] = owner,
                    ["lockOwnerName"] = owner,
                    ["deleted"] = false,
                    ["hash"] = o.ETag,
                    ["size"] = o.Size,
                    ["currentVersionNum"] = o.Type == "FILE" ? o.Meta.Version : (int?)null,
                    ["fileId"] = o.Type == "FILE" ? o.Meta.Id : (long?)null,
                    ["availableSize"] = null,
                });
            }
            Json(call, 200, new JObject { ["hasNext"] = start + objectList.Count < objects.Count, ["objectList"] = objectList });
        }

        /// <summary>
        /// DELETE /usr/cab/buckets/{バケット}/keys/{キー} (x-docapi-key-type: NODE): フォルダーを配下ごと削除。
        /// 中身があれば x-docapi-force-delete: true のときだけ。キャビネットは消せない。
        /// </summary>
        private void DeleteKeys(Call call)
        {
            string bucket = call.Part(1);
            string key = call.Part(2);
            if (call.Request.Headers["x-docapi-key-type"] != "NODE")
            {
                Error(call, 400, "InvalidRequestHeader");
                return;
            }
            if (Store.Parent(key).Length == 0)
            {
                Error(call, 403, "DeletingCabinetProhibited");
                return;
            }
            if (key.EndsWith("/") && call.Request.Headers["x-docapi-force-delete"] != "true" && server.Store.List(bucket, key).Count > 0)
            {
                Error(call, 409, "FolderNotEmpty");
                return;
            }
            try
            {
                server.Store.Delete(bucket, key, call.AccountId, null);
            }
            catch (StoreError ex)
            {
                Error(call, ex.Status, ex.Code == "NoSuchKey" ? "NoSuchNode" : ex.Code);
                return;
            }
            Json(call, 200, new JObject());
        }


        /// <summary>
        /// GET /usr/cab/trashbox/files?sortKey=&amp;maxItems=[&amp;marker={objectId}&amp;markerModifyTime={日時}]:
        /// ごみ箱をページに分けて返す。次のページは marker と markerModifyTime が指すオブジェクトの次から。
        /// </summary>
        private void TrashFiles(Call call)
        {
            List<TrashItem> items = server.Trash.List();
            if (call.Query("sortKey") == "pathName")
            {
                items = items.OrderBy(i => i.KeyName, StringComparer.Ordinal).ThenBy(i => i.ObjectId).ToList();
            }
            int start = 0;
            string marker = call.Query("marker");
            if (marker != null)
            {
                DateTimeOffset markerTime;
                if (!DateTimeOffset.TryParse(call.Query("markerModifyTime"), out markerTime))
                {
                    Error(call, 400, "ValidationError");
                    return;
                }
                start = items.FindIndex(i => i.ObjectId.ToString() == marker && new DateTimeOffset(i.ModifyTime) == markerTime) + 1;
                if (start == 0)
                {
                    Error(call, 400, "ValidationError");
                    return;
                }
            }
            int maxItems;
            if (!int.TryParse(call.Query("maxItems"), out maxItems) || maxItems > server.PageSize)
            {
                maxItems = server.PageSize;
            }
            JArray objectList = new JArray();
            foreach (TrashItem item in items.Skip(start).Take(maxItems))
            {
                objectList.Add(new JObject
                {
                    ["objectId"] = item.ObjectId,
                    ["keyName"] = item.KeyName,
                    ["name"] = item.KeyName.Substring(item.KeyName.LastIndexOf('/') + 1),
                    ["objectType"] = "FILE",
                    ["contentType"] = "application/octet-stream",
                    ["createTime"] = Time(item.ContentsModifyTime),
                    ["modifyUserName"] = call.AccountId,
                    ["modifyTime"] = Time(item.ModifyTime),
                    ["contentsModifyTime"] = Time(item.ContentsModifyTime),
                    ["lockStatus"] = "Unlocked",
                    ["lockOwnerId"] = 0,
                    ["deleted"] = true,
                    ["hash"] = Md5(item.File),
                    ["size"] = item.Size,
                    ["currentVersionNum"] = 1,
                    ["fileId"] = item.ObjectId,
                    ["availableSize"] = item.Size,
                });
            }
            Json(call, 200, new JObject { ["hasNext"] = start + objectList.Count < items.Count, ["objectList"] = objectList });
        }

        /// <summary>GET /usr/cab/trashbox/files/{objectId}/download: 中身を Content-Length 付きで返す</summary>
        private void TrashDownload(Call call)
        {
            TrashItem item = server.Trash.Find(long.Parse(call.Match.Groups[1].Value));
            if (item == null)
            {
                Error(call, 404, "NoSuchFile");
                return;
            }
            call.Response.StatusCode = 200;
            call.Response.ContentType = "application/octet-stream";
            call.Response.ContentLength64 = item.Size;
            using (FileStream file = File.OpenRead(item.File))
            {
                file.CopyTo(call.Response.OutputStream);
            }
        }

        /// <summary>
        /// ユーザーAPIのエラー応答 {"common":{category, reason, resource, requestId}}。
        /// 証明書のエラーには {"info":{reason, uri (証明書付きの入口、末尾の '/' と "/usr" なし)}} も付ける。
        /// </summary>
        public static void Error(Call call, int status, string reason, string uri = null)
        {
            JObject body = new JObject
            {
                ["common"] = new JObject
                {
                    ["category"] = status >= 500 ? "ServerError" : "ClientError",
                    ["reason"] = reason,
                    ["resource"] = call.Path,
                    ["requestId"] = Guid.NewGuid().ToString("N"),
                }
            };
            if (uri != null)
            {
                body["info"] = new JObject { ["reason"] = reason, ["uri"] = uri };
            }
            Json(call, status, body);
        }

        public static void Json(Call call, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            call.Response.StatusCode = status;
            call.Response.ContentType = "application/json; charset=utf-8";
            call.Response.ContentLength64 = bytes.Length;
            call.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>日時の表記: ローカル時刻にオフセットを付ける (例 2024-01-02T03:04:05.678+09:00)</summary>
        private static string Time(DateTime time)
        {
            return time.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
        }

        private static string Md5(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }
    }
}
