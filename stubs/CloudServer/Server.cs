// スタンドイン: クラウドファイルストレージサービスの代わり (127.0.0.1 の TcpListener の上の小さな HTTP/1.1)。
// ここはサーバー本体: アカウントとその状態、API 区分ごとのハンドラーの登録と、メソッド+パスによる振り分け。
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CloudServer
{
    /// <summary>
    /// スタンドインのサーバー。テストからは new Server { ... }.Start(port) / Stop() で使う。
    /// </summary>
    public class Server
    {
        /// <summary>
        /// アカウント: ID → パスワード。署名鍵はこの値そのもの (クライアントのアカウントDB の PASSWORD 列と同じ値) か、
        /// クライアントの CreateSecretAccessKey(ID, パスワード) の値。どちらで署名してもよい。
        /// </summary>
        public Dictionary<string, string> Accounts { get; } = new Dictionary<string, string>();

        /// <summary>パスワードの有効期限が切れたアカウント (パスワード変更のほかは PasswordExpired)</summary>
        public HashSet<string> ExpiredPasswords { get; } = new HashSet<string>();

        /// <summary>
        /// クライアント証明書が要るアカウント: ID → 証明書のシリアルキー。証明書の入口 (Url + CertificatePrefix) を通らない呼び出しは
        /// CertificateRequired、証明書をまだダウンロードしていなければ CertificationFailed。
        /// </summary>
        public Dictionary<string, string> CertificateSerials { get; } = new Dictionary<string, string>();

        /// <summary>証明書をダウンロードしたアカウント</summary>
        public HashSet<string> IssuedCertificates { get; } = new HashSet<string>();

        /// <summary>お知らせ (?dordetiaNotice の答え)</summary>
        public List<Notice> Notices { get; } = new List<Notice>();

        /// <summary>ブラウザーのセッション (リダイレクト閲覧の Cookie の値): アカウント ID → セッション</summary>
        public Dictionary<string, string> Sessions { get; } = new Dictionary<string, string>();

        /// <summary>オブジェクトの保存領域 (未指定なら Start で一時フォルダーに作り、Stop で消す)</summary>
        public Store Store { get; set; }

        /// <summary>証明書付きの入口 (CertificateRequired で知らせる URL は Url + これ)</summary>
        public const string CertificatePrefix = "/_cert";

        /// <summary>ごみ箱 (未指定なら空)</summary>
        public Trash Trash { get; set; } = new Trash(null);

        /// <summary>一覧 1 ページの最大件数 (クライアントの maxItems がこれより大きければこちら)</summary>
        public int PageSize { get; set; } = 1000;

        /// <summary>待ち受け URL (http://127.0.0.1:port)</summary>
        public string Url { get; private set; }

        private readonly List<Route> routes = new List<Route>();
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private TcpListener listener;
        private Thread thread;
        /// <summary>Start が作った一時フォルダーの保存領域 (Stop で消す)</summary>
        private Store temporaryStore;

        public Server()
        {
            new UserApi(this);
            new DocumentApi(this);
        }

        /// <summary>ID の署名鍵の候補 (アカウントがなければ空)</summary>
        public IEnumerable<string> SigningKeys(string id)
        {
            string password;
            if (!Accounts.TryGetValue(id, out password))
            {
                return new string[0];
            }
            // クライアントの Authorization.CreateSecretAccessKey と同じ導き方
            string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLower();
            string derived = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(id + sha1))).Substring(0, 40);
            return new[] { password, derived };
        }

        /// <summary>
        /// 署名の合ったアカウントをその状態で断る理由 (なければ null): PasswordExpired、CertificateRequired、CertificationFailed。
        /// </summary>
        public string Refusal(Call call, bool passwordChange, bool withoutCertificate)
        {
            if (!passwordChange && ExpiredPasswords.Contains(call.AccountId))
            {
                return "PasswordExpired";
            }
            if (!withoutCertificate && CertificateSerials.ContainsKey(call.AccountId))
            {
                if (!call.Certified)
                {
                    return "CertificateRequired";
                }
                if (!IssuedCertificates.Contains(call.AccountId))
                {
                    return "CertificationFailed";
                }
            }
            return null;
        }

        /// <summary>
        /// ハンドラーを登録する。pattern はクエリを除いたパスに全体一致する正規表現。
        /// </summary>
        public void Map(string method, string pattern, Action<Call> handler)
        {
            routes.Add(new Route { Method = method, Path = new Regex("^" + pattern + "$"), Handler = handler });
        }

        public void Start(int port)
        {
            Url = "http://127.0.0.1:" + port;
            if (Store == null)
            {
                temporaryStore = Store = new Store(Path.Combine(Path.GetTempPath(), "CloudServer-" + Guid.NewGuid().ToString("N")));
            }
            // 削除したファイルはごみ箱へ (ごみ箱の指定がなければ保存領域の .trash)
            Store.TrashDir = Store.TrashDir ?? Trash.Dir ?? Path.Combine(Store.Dir, ".trash");
            Trash = Trash.Dir == null ? new Trash(Store.TrashDir) : Trash;
            // アカウントごとに同じ名前のバケット (クライアントのアカウントDB の BUCKET_NAME)
            foreach (string id in Accounts.Keys)
            {
                Store.CreateBucket(id);
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
            thread.Join();
            lock (connections)
            {
                foreach (TcpClient client in connections)
                {
                    client.Close();
                }
            }
            if (temporaryStore != null)
            {
                Directory.Delete(temporaryStore.Dir, true);
            }
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (connections)
                {
                    connections.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// 1 接続の HTTP/1.1 のリクエストを順に答える。Mono の HttpListener は本文のない PUT/POST (Content-Length なし、
        /// Mono の HttpWebRequest のコピーと名前の変更) を 411 で断るので、リクエストはここで読む。
        /// </summary>
        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream net = client.GetStream())
                {
                    BufferedStream input = new BufferedStream(net);
                    Call call;
                    while ((call = Call.Read(input, net)) != null)
                    {
                        Dispatch(call);
                        call.Response.Send(net, call.Request.HttpMethod == "HEAD");
                        if ((call.Request.Headers["Connection"] ?? "").ToLower() == "close")
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 切れた接続、読めないリクエスト: この接続だけを閉じる
            }
            finally
            {
                lock (connections)
                {
                    connections.Remove(client);
                }
            }
        }

        private void Dispatch(Call call)
        {
            try
            {
                foreach (Route route in routes)
                {
                    Match match = route.Path.Match(call.Path);
                    if (match.Success && route.Method == call.Request.HttpMethod)
                    {
                        call.Match = match;
                        route.Handler(call);
                        return;
                    }
                }
                Error(call, 404, "NotFound", "ありません。");
            }
            catch (StoreError ex)
            {
                call.Response.Clear();
                Error(call, ex.Status, ex.Code, ex.Message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                call.Response.Clear();
                Error(call, 500, "InternalError", ex.Message);
            }
        }

        /// <summary>エラー応答: ユーザーAPI (/usr/...) は JSON、ほかはドキュメントAPI の XML</summary>
        private static void Error(Call call, int status, string code, string message)
        {
            if (call.Path.StartsWith("/usr/"))
            {
                UserApi.Error(call, status, code);
            }
            else
            {
                DocumentApi.Error(call, status, code, message);
            }
        }

        private class Route
        {
            public string Method;
            public Regex Path;
            public Action<Call> Handler;
        }
    }

    /// <summary>
    /// 1 件のリクエスト: 送られたままのパスとクエリ、パスの一致結果、署名を確かめたアカウント。
    /// </summary>
    public class Call
    {
        public Request Request { get; }
        public Response Response { get; } = new Response();
        /// <summary>送られたままのパス (エスケープされたまま、署名はこれで確かめる)</summary>
        public string RawPath { get; }
        /// <summary>振り分けに使うパス (RawPath から証明書付きの入口 /_cert を除いたもの)</summary>
        public string Path { get; }
        /// <summary>証明書付きの入口を通ったか</summary>
        public bool Certified { get; }
        /// <summary>送られたままのクエリ ('?' なし)</summary>
        public string RawQuery { get; }
        public Match Match { get; set; }
        public string AccountId { get; set; }

        public Call(Request request)
        {
            Request = request;
            string raw = request.RawUrl;
            int q = raw.IndexOf('?');
            RawPath = q < 0 ? raw : raw.Substring(0, q);
            RawQuery = q < 0 ? "" : raw.Substring(q + 1);
            Certified = RawPath.StartsWith(Server.CertificatePrefix + "/");
            Path = Certified ? RawPath.Substring(Server.CertificatePrefix.Length) : RawPath;
        }

        /// <summary>
        /// 接続から 1 件読む (要求行、ヘッダー、Content-Length の本文。Expect: 100-continue には net に 100 を返す)。接続が閉じていれば null
        /// </summary>
        public static Call Read(Stream input, Stream net)
        {
            List<string> lines = new List<string>();
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    if (line.Length == 0 && lines.Count > 0)
                    {
                        break;
                    }
                    if (line.Length > 0)
                    {
                        lines.Add(line.ToString());
                    }
                    line.Clear();
                }
                else if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            if (b < 0)
            {
                return null;
            }
            string[] first = lines[0].Split(' ');
            Request request = new Request { HttpMethod = first[0], RawUrl = first[1] };
            foreach (string header in lines.Skip(1))
            {
                int colon = header.IndexOf(':');
                request.Headers.Add(header.Substring(0, colon).Trim(), header.Substring(colon + 1).Trim());
            }
            if ((request.Headers["Expect"] ?? "").ToLower() == "100-continue")
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                net.Write(proceed, 0, proceed.Length);
            }
            long length;
            long.TryParse(request.Headers["Content-Length"], out length);
            byte[] body = new byte[length];
            for (int read = 0, n; read < length; read += n)
            {
                if ((n = input.Read(body, read, (int)length - read)) == 0)
                {
                    return null;
                }
            }
            request.InputStream = new MemoryStream(body);
            return new Call(request);
        }

        /// <summary>値のないクエリ (?acl など) があるか</summary>
        public bool Flag(string name)
        {
            return RawQuery.Split('&').Contains(name);
        }

        /// <summary>クエリの値 (デコード済み)。なければ null</summary>
        public string Query(string name)
        {
            foreach (string pair in RawQuery.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq) == name)
                {
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
            return null;
        }

        /// <summary>パスの一致の n 番目 (デコード済み)</summary>
        public string Part(int n)
        {
            return Uri.UnescapeDataString(Match.Groups[n].Value);
        }
    }

    /// <summary>受けたリクエスト</summary>
    public class Request
    {
        public string HttpMethod;
        /// <summary>送られたままのパスとクエリ</summary>
        public string RawUrl;
        public NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        public Stream InputStream;
    }

    /// <summary>返す応答 (本文はためておき、Send で Content-Length 付きで送る)</summary>
    public class Response
    {
        public int StatusCode = 200;
        public string ContentType;
        /// <summary>本文の長さ (HEAD で本文なしに長さだけ知らせるとき。ふつうは書いた本文の長さ)</summary>
        public long ContentLength64 = -1;
        public NameValueCollection Headers = new NameValueCollection();
        public MemoryStream OutputStream = new MemoryStream();

        public void AddHeader(string name, string value)
        {
            Headers.Add(name, value);
        }

        /// <summary>ハンドラーの途中で失敗したとき、書きかけを捨てる</summary>
        public void Clear()
        {
            Headers.Clear();
            OutputStream.SetLength(0);
            ContentLength64 = -1;
        }

        public void Send(Stream net, bool head)
        {
            bool noBody = head || StatusCode == 204 || StatusCode == 304;
            StringBuilder text = new StringBuilder("HTTP/1.1 " + StatusCode + " " + (HttpStatusCode)StatusCode + "\r\n");
            text.Append("Date: " + DateTime.UtcNow.ToString("r") + "\r\n");
            if (ContentType != null)
            {
                text.Append("Content-Type: " + ContentType + "\r\n");
            }
            if (StatusCode != 204 && StatusCode != 304)
            {
                text.Append("Content-Length: " + (head && ContentLength64 >= 0 ? ContentLength64 : OutputStream.Length) + "\r\n");
            }
            foreach (string name in Headers.AllKeys)
            {
                text.Append(name + ": " + Headers[name] + "\r\n");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text.Append("\r\n").ToString());
            net.Write(bytes, 0, bytes.Length);
            if (!noBody)
            {
                OutputStream.WriteTo(net);
            }
            net.Flush();
        }
    }

    /// <summary>お知らせの 1 件 (type は Update か Infomation)</summary>
    public class Notice
    {
        public string Type = "Infomation";
        public string Text;
        public string File;
        public long? Version;
    }
}
