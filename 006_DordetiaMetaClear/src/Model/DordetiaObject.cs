/*
 * Holds a cabinet entry as a Path, which CleanupEscapedDirectory treats as relative to the escape
 * folder, and resets an account's object database. DeleteObjects deletes every file in the common
 * application data folder whose name starts with <guid>_object.db, which also covers companions
 * such as <guid>_object.db-journal. It then copies object.db from the InstallPath given in the
 * InstallInfo XML under the name <guid>_object.db.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DordetiaMetaClear.Model
{
    public class DordetiaObject
    {
        private string path;
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public DordetiaObject()
        {
        }

        public DordetiaObject(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// アカウントのObjectデータベースを削除し、インストールフォルダの管理DBをコピーし、使用できるようにします
        /// </summary>
        /// <param name="account">DordetiaAccount</param>
        public static void DeleteObjects(DordetiaAccount account)
        {

            string filePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Application.CompanyName,
                Application.ProductName);

            //ユーザーフォルダ配下のObjectデータベースを全て削除
            string[] files = System.IO.Directory.GetFiles(filePath, account.Guid.ToString() + "_object.db" + "*", System.IO.SearchOption.TopDirectoryOnly);
            foreach (string file in files)
            {
                System.IO.File.Delete(file);
            }

            //管理フォルダのObjectDBを配置
            XDocument ins;
            string execPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Application.CompanyName,
                Application.ProductName,
                "InstallInfo.DordetiaClient.xml"
                );

            // Load throws when the XML is missing, and by then the old databases are already
            // deleted.
            ins = XDocument.Load(execPath);
            var directory = ins.XPathSelectElement("InstallInfo/InstallPath");

            // The InstallPath element must exist; otherwise this throws before anything is
            // copied.
            string fileName = System.IO.Path.Combine(directory.Value, "object.db");

            // File.Copy does not overwrite, so the deletion above is what lets this copy succeed.
            File.Copy(fileName,
                System.IO.Path.Combine(
                    filePath,
                    account.Guid.ToString() + "_object.db"));
        }
    }
}
