/*
 * Reads a cabinet folder's desktop.ini to get the account GUID and the cabinet path, and writes
 * the shell desktop.ini files when the folder is rebuilt. Load reads through
 * GetPrivateProfileString and needs an Account entry that parses as a GUID. CreateDesktopIni hands
 * that GUID to makecb, which writes the same Cabinet and Account entries that Load later reads.
 * The braced GUID links both sides: makecb names the conflict folder with it, and Load rebuilds
 * that name in ConflictDirectoryName.
 */
using DordetiaMetaClear.Common;
using DordetiaMetaClear.Properties;
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DordetiaMetaClear.Logic
{
    /// <summary>
    /// Holds the values read from a cabinet folder's desktop.ini [PelnoNor] section and writes
    /// the shell desktop.ini files when the folder is rebuilt.
    /// </summary>
    public class DesktopIni
    {
        private string conflictDirectoryName;

        public string ConflictDirectoryName
        {
            get { return conflictDirectoryName; }
            set { conflictDirectoryName = value; }
        }
        private Guid accountGuid;

        public Guid AccountGuid
        {
            get { return accountGuid; }
            set { accountGuid = value; }
        }
        private string managePath;

        public string ManagePath
        {
            get { return managePath; }
            set { managePath = value; }
        }
        private string cabinetPath;

        public string CabinetPath
        {
            get { return cabinetPath; }
            set { cabinetPath = value; }
        }

        private DesktopIni()
        {
        }

        /// <summary>
        /// If desktop.ini or its Account entry is missing, the empty default reaches new Guid(""),
        /// so this throws instead of returning.
        /// </summary>
        public static DesktopIni Load(string cabinetPath)
        {
            string fileName = Path.Combine(cabinetPath, "desktop.ini");
            DesktopIni desktopIni = new DesktopIni();
            StringBuilder sb = new StringBuilder(1024);
            WinApi.GetPrivateProfileString("PelnoNor", "Account", "", sb, (uint)sb.Capacity, fileName);
            string guid = sb.ToString();
            // Collapses doubled braces so a value written as {{guid}} still parses; the single
            // braces that makecb writes are accepted by new Guid as they are.
            guid = guid.Replace("{{", "{").Replace("}}", "}");
            desktopIni.AccountGuid = new Guid(guid);
            // コンフリクトファイルはGUIDを名前にしたフォルダ (makecb が作る) に退避されている
            desktopIni.ConflictDirectoryName = "{" + desktopIni.AccountGuid.ToString() + "}";
            sb.Clear();
            WinApi.GetPrivateProfileString("PelnoNor", "Cabinet", "", sb, (uint)sb.Capacity, fileName);
            // Gets the Cabinet value, which makecb sets to the folder passed to CreateDesktopIni;
            // it stays empty if the key is absent.
            desktopIni.CabinetPath = sb.ToString();
            return desktopIni;
        }

        public void CreateDesktopIni(string cabinetPath)
        {
            // makecb adds the braces itself, because Guid.ToString() returns the bare hyphenated
            // form.
            makecb(accountGuid.ToString(), cabinetPath);
        }

        private static void makecb(string guid, string folder)
        {
            string accountGuid = "{" + guid + "}";

            // GUIDを名前にしたフォルダを作る
            Directory.CreateDirectory(System.IO.Path.Combine(folder, accountGuid));
            DirectoryInfo dirInfo = new DirectoryInfo(System.IO.Path.Combine(folder, accountGuid));

            // GUIDフォルダも読み取り専用にしておく
            dirInfo.Attributes = dirInfo.Attributes | FileAttributes.ReadOnly;
            string execPath;

            string xmlPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Application.CompanyName,
                Application.ProductName,
                "InstallInfo.DordetiaClient.xml");

            // When the InstallInfo XML exists but lacks InstallInfo/InstallPath,
            // XPathSelectElement returns null and .Value throws. Without the file, a fixed path is
            // chosen by OS bitness.
            if(File.Exists(xmlPath))
            {
                var ins = XDocument.Load(xmlPath);
                var directory = ins.XPathSelectElement("InstallInfo/InstallPath");
                execPath = directory.Value;
            }
            else if (Environment.Is64BitOperatingSystem)
            {
                execPath = @"C:\Program Files (x86)\IXLARIO CORPORATION\RensaRexClient";
            }
            else
            {
                execPath = @"C:\Program Files\IXLARIO CORPORATION\RensaRexClient";
            }

            FileAttributes flag;

            // GUIDフォルダのdesktop.iniを作る。
            // iniファイルも読み取り専用にしておく
            using (FileStream fs = System.IO.File.Create(System.IO.Path.Combine(folder, accountGuid, "desktop.ini")))
            using (StreamWriter streamWriter = new StreamWriter(fs, Encoding.GetEncoding("Shift_JIS")))
            {
                
                // LocalizedResourceName sets the name Explorer shows for the GUID folder.
                // WriteLine adds one more line break after the text.
                string value = "\r\n[.ShellClassInfo]\r\nLocalizedResourceName=" + Resources.EscapeFolderName + "\r\n";
                streamWriter.WriteLine(value);
            }
            // Hidden, System and ReadOnly are added only after the writer closes. File.Create
            // throws on an existing desktop.ini that carries Hidden or ReadOnly, so this method
            // expects folders that have no desktop.ini yet.
            flag = File.GetAttributes(System.IO.Path.Combine(folder, accountGuid, "desktop.ini"));
            File.SetAttributes(System.IO.Path.Combine(folder, accountGuid, "desktop.ini"),
                flag |
                FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);

            // こことは別に、folderフォルダにもdesktop.iniを作る。
            // iniファイルも読み取り専用にしておく
            using (FileStream fs = System.IO.File.Create(System.IO.Path.Combine(folder, "desktop.ini")))
            using (StreamWriter streamWriter = new StreamWriter(fs, Encoding.GetEncoding("Shift_JIS")))
            {
                // IconResource names this icon at index 0. {1} is the folder itself and {2} the
                // braced GUID, which become the Cabinet and Account entries.
                string icoPath = System.IO.Path.Combine(execPath, @"Icon\RensaRex.ico");
                string value =
                    "[.ShellClassInfo] \r\nIconResource={0},0\r\n" +
                    "[PelnoNor]\r\nCabinet = {1}\r\nAccount = {2}\r\n";
                streamWriter.WriteLine(string.Format(value, icoPath, folder, accountGuid));
            }
            flag = File.GetAttributes(System.IO.Path.Combine(folder, "desktop.ini"));
            File.SetAttributes(System.IO.Path.Combine(folder, "desktop.ini"),
                flag |
                FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);

            // さらに、そのフォルダ自身も読み取り専用にしておく
            flag = File.GetAttributes(folder);
            // Explorer applies a folder's desktop.ini only when the folder has ReadOnly or System
            // set, so both this folder and the GUID folder get ReadOnly.
            File.SetAttributes(folder, flag | FileAttributes.ReadOnly);
        }

    }
}
