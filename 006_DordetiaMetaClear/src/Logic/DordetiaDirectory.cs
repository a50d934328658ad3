/*
 * Manages one cabinet folder while it is cleared. It pairs the folder with a sibling escape path
 * ending in "_" and with the values DesktopIni.Load reads from its desktop.ini. EscapeDirectory
 * moves the folder to the escape path, and RecreateDirectory builds an empty original with fresh
 * desktop.ini files. CleanupEscapedDirectory deletes from the escaped copy everything except the
 * given paths and the conflict folder named by the account GUID. CheckDordetiaDirectory and
 * CheckEscapedDirectory walk a tree, logging each folder and file and raising CheckProgressChanged
 * for each entry; GetObjectCount gives the matching total.
 */
using DordetiaMetaClear.Common;
using DordetiaMetaClear.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace DordetiaMetaClear.Logic
{


    public class DordetiaDirectory
    {
        /// <summary>
        /// Raised once for every folder and every non-ini file that CheckDirectory logs, always
        /// with an empty EventArgs, so a handler tracks progress by counting calls.
        /// </summary>
        public event EventHandler CheckProgressChanged;

        private void OnCheckProgressChanged(EventArgs e)
        {
            if (CheckProgressChanged != null)
                CheckProgressChanged(this, e);
        }

        private string directory;

        public string Directory
        {
            get { return directory; }
        }
        private string escapedDirectory;

        public string EscapedDirectory
        {
            get { return escapedDirectory; }
        }
        private DesktopIni desktopIni;

        public DesktopIni DesktopIni
        {
            get { return desktopIni; }
        }

        /// <summary>
        /// DesktopIni.Load runs here, so construction throws when the folder's desktop.ini has no
        /// parsable Account GUID.
        /// </summary>
        public DordetiaDirectory(string directory)
        {
            this.directory = directory;
            this.escapedDirectory = CreateEscapedDirectoryPath(this.directory);
            this.desktopIni = DesktopIni.Load(this.directory);
        }

        public void EscapeDirectory()
        {
            // Refuses to merge into an escape folder that already exists; any folder at that path
            // must be removed first.
            if (System.IO.Directory.Exists(this.escapedDirectory))
            {
                throw new EscapedDirectoryException("以下のフォルダーにどこでもキャビネットフォルダーを退避しようとしましたが、" +
                    "同名のフォルダーが存在したため退避できませんでした。" +
                    "処理を中止します。" +
                    string.Format("\r\n\r\n{0}", this.escapedDirectory));
            }
            // Retries Directory.Move after 5-second pauses: one attempt plus 12 retries. After the
            // 13th failure the last exception is rethrown, following about 60 seconds of waiting.
            int count = 0;
            int maxTimes = 12;
            while (true)
            {
                try
                {
                    System.IO.Directory.Move(this.directory, this.escapedDirectory);
                    break;
                }
                catch (Exception e)
                {
                    count++;
                    if (count > maxTimes)
                    {
                        throw e;
                    }
                    Thread.Sleep(5000);
                }
            }

            // 退避先のdesktop.iniを削除する
            string desktopIniFile = Path.Combine(this.escapedDirectory, "desktop.ini");
            // Each attribute is cleared on its own and then re-read, because File.Delete throws on
            // a read-only file. Only the top-level desktop.ini is removed here.
            if (File.Exists(desktopIniFile))
            {
                FileAttributes iniAttr = File.GetAttributes(desktopIniFile);
                if ((iniAttr & FileAttributes.System) == FileAttributes.System)
                {
                    File.SetAttributes(desktopIniFile, iniAttr & ~FileAttributes.System);
                    iniAttr = File.GetAttributes(desktopIniFile);
                }
                if ((iniAttr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(desktopIniFile, iniAttr & ~FileAttributes.ReadOnly);
                    iniAttr = File.GetAttributes(desktopIniFile);
                }
                if ((iniAttr & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    File.SetAttributes(desktopIniFile, iniAttr & ~FileAttributes.Hidden);
                    iniAttr = File.GetAttributes(desktopIniFile);
                }

                File.Delete(desktopIniFile);
            }
        }

        public void CleanupEscapedDirectory(List<DordetiaObject> remainFiles)
        {
            List<string> remains = new List<string>();
            // Each kept path is combined with the escape folder and lowercased, so DeleteDirectory
            // compares paths without regard to case, and duplicates are dropped. A rooted
            // file.Path is returned unchanged by Path.Combine.
            foreach (DordetiaObject file in remainFiles)
            {
                string path = Path.Combine(
                    escapedDirectory, file.Path).ToLower();
                if (!remains.Contains(path))
                {
                    remains.Add(path);
                }
            }
            DeleteDirectory(this.escapedDirectory, remains);
        }

        /// <summary>
        /// Removes every desktop.ini and dococabi.ini in the escaped tree and nothing else. System
        /// and ReadOnly are cleared first so the delete can succeed on files made read-only.
        /// </summary>
        public void CleanupEscapedDirectory()
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(this.escapedDirectory);
            foreach (FileInfo info in directoryInfo.GetFiles("desktop.ini", SearchOption.AllDirectories))
            {
                info.Attributes &= ~FileAttributes.System;
                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    info.Attributes &= ~FileAttributes.ReadOnly;
                }
                info.Delete();
            }
            foreach (FileInfo info in directoryInfo.GetFiles("dococabi.ini", SearchOption.AllDirectories))
            {
                info.Attributes &= ~FileAttributes.System;
                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    info.Attributes &= ~FileAttributes.ReadOnly;
                }
                info.Delete();
            }
        }

        public void CheckDordetiaDirectory()
        {
            CheckDirectory(this.directory);
        }

        public void CheckEscapedDirectory()
        {
            CheckDirectory(this.escapedDirectory);
        }

        /// <summary>
        /// Walks depth first: this folder is logged, then each subfolder is walked fully, then this
        /// folder's files. Folder entries end in a backslash and carry an empty size and hash.
        /// </summary>
        private void CheckDirectory(string directoryPath)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
            DirectoryInfo[] directories = directoryInfo.GetDirectories();

            //フォルダ
            string path = directoryInfo.FullName;
            if (!path.EndsWith(@"\"))
            {
                path += @"\";
            }
            // The timestamp is the local LastWriteTime as 14 digits, formatted with the invariant
            // culture so its layout never depends on user settings.
            Log.CreateInstance().WriteCheckLog(path, "", "", directoryInfo.LastWriteTime.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo));

            OnCheckProgressChanged(new EventArgs());

            //ディレクトリ
            foreach (DirectoryInfo directory in directories)
            {
                CheckDirectory(directory.FullName);
            }

            //ファイル
            foreach (FileInfo fileInfo in directoryInfo.GetFiles())
            {
                // Files whose names end in desktop.ini or dococabi.ini, in any case, are left out
                // of both the log and the progress events.
                if (fileInfo.FullName.ToLower().EndsWith("desktop.ini") || fileInfo.FullName.ToLower().EndsWith("dococabi.ini"))
                {
                    continue;
                }
                string objectPath = fileInfo.FullName;
                string objectSize = fileInfo.Length.ToString();
                string objectHash = Utils.CreateFileHash(objectPath);
                string lastWriteDate = fileInfo.LastWriteTime.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo);

                Log.CreateInstance().WriteCheckLog(objectPath, objectSize, objectHash, lastWriteDate);

                OnCheckProgressChanged(new EventArgs());
            }
        }

        /// <summary>
        /// CreateDirectory also succeeds when the folder exists. The desktop.ini writing that
        /// follows expects the folder to have no desktop.ini yet, as holds after EscapeDirectory
        /// has moved it away.
        /// </summary>
        public void RecreateDirectory()
        {
            System.IO.Directory.CreateDirectory(this.directory);
            this.desktopIni.CreateDesktopIni(this.directory);
        }

        public int GetObjectCount()
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(this.directory);
            // Mirrors the events that CheckDirectory raises. Example: a root with 2 subfolders and
            // 5 files, 2 of them desktop.ini, gives 1 + 5 + 2 - 0 - 2 = 6: one for the root, 2
            // folders and 3 files.
            return 1 +
                  directoryInfo.GetFiles("*", SearchOption.AllDirectories).Length +
                  directoryInfo.GetDirectories("*", SearchOption.AllDirectories).Length -
                  directoryInfo.GetFiles("dococabi.ini", SearchOption.AllDirectories).Length -
                  directoryInfo.GetFiles("desktop.ini", SearchOption.AllDirectories).Length;
        }

        /// <summary>
        /// Replaces the trailing separator with "_", or appends "_": "C:\Dordetia\" and
        /// "C:\Dordetia" both become "C:\Dordetia_".
        /// </summary>
        private string CreateEscapedDirectoryPath(string directory)
        {
            return directory.TrimEnd(Path.DirectorySeparatorChar) + "_";
        }

        /// <summary>
        /// コンフリクトディレクトリ配下か判定する
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <returns>
        /// true:コンフリクトディレクトリ配下
        /// false:コンフリクトディレクトリ配下ではない</returns>
        private bool IsConflictDirectory(string path)
        {
            // Example: escape path C:\Cab_ and GUID g give c:\cab_\{g}. All comparisons here use
            // lowercased strings.
            string conflictDirectory = Path.Combine(this.escapedDirectory, this.desktopIni.ConflictDirectoryName).ToLower();
            string targetDirectory = path.ToLower();

            //desktop.iniとdococabi.iniは実施
            if (targetDirectory.EndsWith("desktop.ini") ||
                targetDirectory.EndsWith("dococabi.ini"))
            {
                // An existing desktop.ini or dococabi.ini counts as outside the conflict folder
                // even when it lies inside it, so the file loop of DeleteDirectory deletes it.
                if (File.Exists(targetDirectory))
                {
                    return false;
                }
            }

            //指定したディレクトリがコンフリクトで使用するディレクトリ配下の場合はコンフリクトファイルとみなす
            if (targetDirectory.StartsWith(conflictDirectory))
            {
                // StartsWith is a plain prefix test, so both the conflict folder itself and
                // everything below it match.
                return true;
            }

            return false;
        }

        /// <summary>
        /// フォルダ配下を削除する
        /// </summary>
        /// <param name="directoryPath">削除したいフォルダのPath</param>
        /// <param name="remains">残したいファイル</param>
        private void DeleteDirectory(String directoryPath, List<string> remains)
        {
            // Subfolders are handled before files. A subfolder that is the conflict folder, or
            // that is listed in remains, is skipped with all its contents; any other subfolder is
            // emptied recursively and deleted if nothing is left.
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
            foreach (DirectoryInfo info in directoryInfo.GetDirectories())
            {
                //コンフリクトディレクトリ配下の場合は除外
                if (IsConflictDirectory(info.FullName))
                {
                    continue;
                }

                if (remains.Contains(info.FullName.ToLower()))
                {
                    continue;
                }

                DeleteDirectory(info.FullName, remains);

                //空のディレクトリだったら削除
                info.Refresh();
                // A folder that still holds a kept file or a skipped entry is not empty, so it
                // survives. ReadOnly is cleared before the delete, as it is for files.
                if (info.GetDirectories().Length == 0 && info.GetFiles().Length == 0)
                {
                    if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        info.Attributes &= ~FileAttributes.ReadOnly;
                    }
                    info.Delete();
                    string target = info.FullName;
                    if (!target.EndsWith(@"\"))
                    {
                        target += @"\";
                    }
                    // Deleted folders are logged with a trailing backslash, matching the folder
                    // entries written by CheckDirectory.
                    Log.CreateInstance().Write(target);
                }
            }
            foreach (FileInfo info in directoryInfo.GetFiles())
            {
                //コンフリクトディレクトリ配下の場合は除外
                if (IsConflictDirectory(info.FullName))
                {
                    continue;
                }

                if (remains.Contains(info.FullName.ToLower()))
                {
                    continue;
                }
                // File deletion fails on read-only files, so ReadOnly is cleared first; Hidden and
                // System are left as they are.
                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    info.Attributes &= ~FileAttributes.ReadOnly;
                }

                info.Delete();

                // Ini files are deleted like any other file but are not written to the log.
                if (!info.FullName.ToLower().EndsWith("desktop.ini") && !info.FullName.ToLower().EndsWith("dococabi.ini"))
                {
                    //ログに書き込み
                    Log.CreateInstance().Write(info.FullName);
                }
            }

            // desktop.iniをすべて削除する
            foreach (FileInfo info in directoryInfo.GetFiles("desktop.ini", SearchOption.AllDirectories))
            {
                // This sweep covers the whole subtree below directoryPath, including kept paths
                // and the conflict folder, so no desktop.ini or dococabi.ini remains anywhere
                // under it.
                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    info.Attributes &= ~FileAttributes.ReadOnly;
                }
                info.Delete();
            }
            foreach (FileInfo info in directoryInfo.GetFiles("dococabi.ini", SearchOption.AllDirectories))
            {
                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    info.Attributes &= ~FileAttributes.ReadOnly;
                }
                info.Delete();
            }
        }
    }
}
