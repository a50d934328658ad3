// スタンドイン: クラウドファイルストレージサービスの代わり (HttpListener で 127.0.0.1 に立つ)。
// ここはサーバー本体: アカウント、API 区分ごとのハンドラーの登録と、メソッド+パスによる振り分け。
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace CloudServer
{
    /// <summary>
    /// スタンドインのサーバー。テストからは new Server { ... }.Start(port) / Stop() で使う。
    /// </summary>
    public class Server
    {
        /// <summary>アカウント: ID → 署名鍵 (クライアントのアカウントDB の PASSWORD 列と同じ値)</summary>
        public Dictionary<string, string> Accounts { get; } = new Dictionary<string, string>();

        /// <summary>ごみ箱 (未指定なら空)</summary>
        public Trash Trash { get; set; } = new Trash(null);

        /// <summary>一覧 1 ページの最大件数 (クライアントの maxItems がこれより大きければこちら)</summary>
        public int PageSize { get; set; } = 1000;

        /// <summary>待ち受け URL (http://127.0.0.1:port)</summary>
        public string Url { get; private set; }

        private readonly List<Route> routes = new List<Route>();
        private HttpListener listener;
        private Thread thread;

        public Server()
        {
            new UserApi(this);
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
            listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
            thread.Join();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Dispatch(context));
            }
        }

        private void Dispatch(HttpListenerContext context)
        {
            Call call = new Call(context);
            try
            {
                foreach (Route route in routes)
                {
                    Match match = route.Path.Match(call.Path);
                    if (match.Success && route.Method == context.Request.HttpMethod)
                    {
                        call.Match = match;
                        route.Handler(call);
                        return;
                    }
                }
                UserApi.Error(call, 404, "NotFound");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try
                {
                    UserApi.Error(call, 500, "InternalError");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                context.Response.Close();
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
        public HttpListenerContext Context { get; }
        public HttpListenerRequest Request { get { return Context.Request; } }
        public HttpListenerResponse Response { get { return Context.Response; } }
        /// <summary>送られたままのパス (エスケープされたまま)</summary>
        public string Path { get; }
        /// <summary>送られたままのクエリ ('?' なし)</summary>
        public string RawQuery { get; }
        public Match Match { get; set; }
        public string AccountId { get; set; }

        public Call(HttpListenerContext context)
        {
            Context = context;
            string raw = context.Request.RawUrl;
            int q = raw.IndexOf('?');
            Path = q < 0 ? raw : raw.Substring(0, q);
            RawQuery = q < 0 ? "" : raw.Substring(q + 1);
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
    }
}
