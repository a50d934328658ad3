// スタンドイン: クラウドファイルストレージサービスのユーザーAPI (JSON, /usr/...) の代わり。
// 署名 DOCAPI の確認、エラー応答の形、アカウントのプロファイル、ごみ箱の一覧とダウンロード。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>
    /// ユーザーAPI。どの呼び出しも DOCAPI 署名 (HMAC-SHA256、鍵はアカウントの保存パスワード) を確かめてから答える。
    /// </summary>
    public class UserApi
    {
        private readonly Server server;

        public UserApi(Server server)
        {
            this.server = server;
            server.Map("GET", "/usr/account/profile", Signed(Profile));
            server.Map("GET", "/usr/cab/trashbox/files", Signed(TrashFiles));
            server.Map("GET", @"/usr/cab/trashbox/files/(\d+)/download", Signed(TrashDownload));
        }

        /// <summary>
        /// 署名が合わなければ SignatureDoesNotMatch を返し、合えばハンドラーを呼ぶ。
        /// </summary>
        public Action<Call> Signed(Action<Call> handler)
        {
            return call =>
            {
                call.AccountId = Verify(call);
                if (call.AccountId == null)
                {
                    Error(call, 403, "SignatureDoesNotMatch");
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
            string secret;
            if (!server.Accounts.TryGetValue(id, out secret))
            {
                return null;
            }
            string cut = Regex.Match("?" + call.RawQuery, @"\?[a-zA-Z0-9./\-=_&]*").Value.TrimStart('?');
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
            sts.Append(call.Request.HttpMethod + "\n" + call.Path + "\n" + string.Join("&", pairs) + "\n");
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

        /// <summary>GET /usr/account/profile: 証明書は使えず、求めもしない</summary>
        private void Profile(Call call)
        {
            Json(call, 200, new JObject { ["profile"] = new JObject { ["certAvailable"] = false, ["certRequired"] = false } });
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

        /// <summary>ユーザーAPIのエラー応答 {"common":{category, reason, resource, requestId}}</summary>
        public static void Error(Call call, int status, string reason)
        {
            Json(call, status, new JObject
            {
                ["common"] = new JObject
                {
                    ["category"] = status >= 500 ? "ServerError" : "ClientError",
                    ["reason"] = reason,
                    ["resource"] = call.Path,
                    ["requestId"] = Guid.NewGuid().ToString("N"),
                }
            });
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
