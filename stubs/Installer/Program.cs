// スタンドイン: 本物のインストーラー install.exe (004 setup.exe が実行する) の代わり。インストールの実作業だけを行う:
//   インストールフォルダに本体 (このフォルダのファイル: RensaRex.exe ほか) と、002 の同梱スキーマから作った空の account.db / object.db を置き、
//   <ProgramData>\IXLARIO CORPORATION\RensaRexClient\InstallInfo.DordetiaClient.xml (InstallPath, Version) を書き、
//   HKLM software\IXLARIO CORPORATION\RensaRexClient にサーバーの URL (クラウドのスタンドイン http://127.0.0.1:<port>)、
//   InstallId (無ければ新しく)、InstallUserId / InstallPassword / InstallDordetiaFolder (RensaRex が起動時に登録して消す) を書く。
// 成功で 0、できなければ理由を表示して 1 (引数の誤りは 2)。
// 引数: install.exe /d <インストールフォルダ> /u <ID> /p <パスワード> /f <キャビネットフォルダ> [/port <N> (既定 8080)]
// 004 は対話のとき install.exe を引数なしで実行するので、引数が無いとき (/s と 004 が渡す setup.exe のパスは数えない) は、
// 同じ引数を 1 行に 1 つ ("/u user1" の形で) 書いた、このフォルダの install.args から読む。
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Installer
{
    static class Program
    {
        static int Main(string[] args)
        {
            string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            List<string> words = args.SkipWhile(a => !a.StartsWith("/")).Where(a => a != "/s" && a != "/S").ToList();
            if (words.Count == 0 && File.Exists(Path.Combine(here, "install.args")))
            {
                words = File.ReadAllLines(Path.Combine(here, "install.args")).Where(l => l.Trim().Length > 0)
                    .SelectMany(l => l.Trim().Split(new[] { ' ' }, 2)).ToList();
            }
            Dictionary<string, string> options = new Dictionary<string, string> { { "/port", "8080" } };
            for (int i = 0; i + 1 < words.Count; i += 2)
            {
                options[words[i]] = words[i + 1];
            }
            if (!new[] { "/d", "/u", "/p", "/f" }.All(options.ContainsKey))
            {
                Console.Error.WriteLine("usage: install.exe /d INSTALLDIR /u ID /p PASSWORD /f CABINETFOLDER [/port N]  (or the same in install.args)");
                return 2;
            }
            try
            {
                string installPath = Path.GetFullPath(options["/d"]);
                Directory.CreateDirectory(installPath);
                foreach (string file in Directory.GetFiles(here).Where(f => !Path.GetFileName(f).StartsWith("install.")))
                {
                    File.Copy(file, Path.Combine(installPath, Path.GetFileName(file)), true);
                }
                CreateDb(Path.Combine(installPath, "account.db"), "account.sql");
                CreateDb(Path.Combine(installPath, "object.db"), "object.sql");

                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName);
                Directory.CreateDirectory(dataFolder);
                new XDocument(new XElement("InstallInfo", new XElement("InstallPath", installPath), new XElement("Version", Application.ProductVersion)))
                    .Save(Path.Combine(dataFolder, "InstallInfo.DordetiaClient.xml"));

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(string.Format(@"software\{0}\{1}", Application.CompanyName, Application.ProductName)))
                {
                    string server = "http://127.0.0.1:" + options["/port"];
                    key.SetValue("DordetiaServerUrl", server);
                    key.SetValue("UserAPIUrl", server);
                    if (string.IsNullOrEmpty((string)key.GetValue("InstallId")))
                    {
                        key.SetValue("InstallId", Guid.NewGuid().ToString());
                    }
                    key.SetValue("InstallUserId", options["/u"]);
                    key.SetValue("InstallPassword", options["/p"]);
                    key.SetValue("InstallDordetiaFolder", Path.GetFullPath(options["/f"]));
                }
                Console.WriteLine("installed to " + installPath);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("install failed: " + e.Message);
                return 1;
            }
        }

        /// <summary>空の DB を同梱スキーマ (埋め込みリソース) から作る (あれば作り直す)</summary>
        static void CreateDb(string path, string schema)
        {
            File.Delete(path);
            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(schema)))
            using (SQLiteConnection connection = new SQLiteConnection("data source=\"" + path + "\""))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = reader.ReadToEnd();
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
