// スタンドイン: クラウドファイルストレージサービス (ユーザーAPI) の代わり。起動と引数の読み取りだけ。
using System;
using System.Threading;

namespace CloudServer
{
    /// <summary>
    /// コマンドライン: CloudServer.exe --port N [--account ID:SECRET]... [--trash DIR] [--page-size N]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 8080;
            Server server = new Server();
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (value.Length == 0 ? "" : args[i])
                {
                    case "--port": port = int.Parse(value); break;
                    case "--account":
                        string[] account = value.Split(new[] { ':' }, 2);
                        server.Accounts[account[0]] = account.Length > 1 ? account[1] : "";
                        break;
                    case "--trash": server.Trash = new Trash(value); break;
                    case "--page-size": server.PageSize = int.Parse(value); break;
                    default:
                        Console.Error.WriteLine("usage: CloudServer.exe --port N [--account ID:SECRET]... [--trash DIR] [--page-size N]");
                        return 2;
                }
            }
            server.Start(port);
            Console.WriteLine("listening on " + server.Url);
            // Ctrl+C または kill で終わるまで応答し続ける
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
