// スタンドイン: クラウドファイルストレージサービス (ドキュメントAPI とユーザーAPI) の代わり。起動と引数の読み取りだけ。
using System;
using System.Threading;

namespace CloudServer
{
    /// <summary>
    /// コマンドライン: CloudServer.exe --port N [--account ID:PASSWORD]... [--store DIR] [--trash DIR] [--page-size N]
    /// [--expired ID]... [--cert ID:SERIAL]... [--notice TYPE:TEXT]...
    /// </summary>
    static class Program
    {
        const string Usage = "usage: CloudServer.exe --port N [--account ID:PASSWORD]... [--store DIR] [--trash DIR] [--page-size N]"
            + " [--expired ID]... [--cert ID:SERIAL]... [--notice TYPE:TEXT]...";

        static int Main(string[] args)
        {
            int port = 8080;
            Server server = new Server();
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : "";
                string[] pair = value.Split(new[] { ':' }, 2);
                switch (value.Length == 0 ? "" : args[i])
                {
                    case "--port": port = int.Parse(value); break;
                    case "--account": server.Accounts[pair[0]] = pair.Length > 1 ? pair[1] : ""; break;
                    case "--store": server.Store = new Store(value); break;
                    case "--trash": server.Trash = new Trash(value); break;
                    case "--page-size": server.PageSize = int.Parse(value); break;
                    case "--expired": server.ExpiredPasswords.Add(value); break;
                    case "--cert": server.CertificateSerials[pair[0]] = pair.Length > 1 ? pair[1] : ""; break;
                    case "--notice": server.Notices.Add(new Notice { Type = pair[0], Text = pair.Length > 1 ? pair[1] : "" }); break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            server.Start(port);
            Console.WriteLine("listening on " + server.Url + (server.Store != null ? ", store " + server.Store.Dir : ""));
            // Ctrl+C または kill で終わるまで応答し続ける
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
