/*
 * Empties a file in place while keeping its timestamps and attributes, and chooses an unused
 * temporary name near a given path. SafeTruncateFile gets the name to park the file under from
 * GetTempFileNameForSameDirectory, which just forwards to GetSafeFSName.
 */
using Dordetia.DB;
using System;
using System.Globalization;
using System.IO;

namespace Dordetia.Common
{
    public class FileSysHelper
    {
        public static string GetTempFileNameForSameDirectory(string path, Account account)
        {
            return GetSafeFSName(path, account);
        }

        // 元ファイルに2重ロックをかけて安全にオープンしながら、上書き。拡張属性の値をバックアップ。日付を復元。
        public static void SafeTruncateFile(FileInfo file, Account account)
        {
            string backup = GetTempFileNameForSameDirectory(file.FullName, account);
            DateTime lastCreation = file.CreationTime;
            DateTime lastAccess = file.LastAccessTime;
            DateTime lastWrite = file.LastWriteTime;

            using (FileStream readStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Write | FileShare.Delete))
            {
                FileStream truncateStream;

                try
                {
                    // Opening a write handle that shares only Read fails if any other handle is
                    // writing to the file, and the rethrow then aborts before anything has
                    // changed.
                    truncateStream = file.Open(FileMode.Open, FileAccess.Write, FileShare.Read);
                }
                catch
                {
                    throw;
                }

                file.Refresh();
                truncateStream.Dispose();

                // backup of attributes value
                FileAttributes fileAttributes = file.Attributes;
                // Attributes are saved and reset to Normal so that a read-only or similar flag
                // cannot block the rename and truncation; they are put back before the final move.
                file.Attributes = FileAttributes.Normal;

                string truncated = file.FullName;

                // MoveTo repoints this FileInfo to the backup name, so the truncating open and the
                // timestamp and attribute writes all act on the moved file. FileShare.Delete on
                // the read handle is what lets the file be renamed while that handle stays open.
                file.MoveTo(backup);
                using (FileStream writeStream = file.Open(FileMode.Truncate, FileAccess.Write, FileShare.Read))
                {
                    writeStream.Flush();
                }

                // restore days
                file.CreationTime = lastCreation;
                file.LastAccessTime = lastAccess;
                file.LastWriteTime = lastWrite;

                // set up attributes value
                file.Attributes = fileAttributes;

                // Moving back to the saved full name leaves an empty file at the original path
                // with its old times and attributes.
                file.MoveTo(truncated);

            }
        }

        /// <summary>
        /// 同名のファイルが無くなる在安全な短いファイル名を指定します。
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="account"></param>
        public static string GetSafeFSName(string fullPath, Account account)
        {
            string _fullPath = fullPath.Replace('/', '\\');
            string directory = Path.GetDirectoryName(_fullPath);
            string originalName = Path.GetFileName(_fullPath);
            string pureName = "";
            if (File.Exists(_fullPath))
            {
                // このnameがディレクトリ名だった場合でもfile起点で名前を考える
                pureName = Path.GetFileNameWithoutExtension(originalName);
                // A name that is only an extension, such as .config, leaves nothing after
                // stripping, so the full name is used.
                if (string.IsNullOrEmpty(pureName))
                {
                    pureName = originalName;
                }
            }
            else if (Directory.Exists(_fullPath))
            {
                pureName = originalName;
            }
            else
            {
                pureName = originalName;

            }
            string suffix = ".__dordetia__";

            string timeStamp = DateTime.Now.ToString("yyyyMMddHHmmssfff", DateTimeFormatInfo.InvariantInfo);
            // For C:\a\report.txt this yields C:\a\report.<17-digit timestamp>.__dordetia__.
            string fileName = string.Format("{0}.{1}{2}", pureName, timeStamp, suffix);
            string totalPath = Path.Combine(directory, fileName);
            string _dir = directory;
            // A path over 256 characters moves up to parent folders one level at a time until it
            // is short enough; the climb stops, without combining, when the parent reached equals
            // the account's DordetiaFolder.
            if (256 < totalPath.Length)
            {
                do
                {
                    _dir = Path.GetDirectoryName(_dir);
                    if (account.DordetiaFolder.Equals(_dir))
                    {
                        break;
                    }
                    totalPath = Path.Combine(_dir, fileName);
                }
                while (256 < totalPath.Length);
            }
            bool isExist = File.Exists(totalPath) || Directory.Exists(totalPath);

            // On a clash, .01 through .99 is inserted before the suffix; after 99 tries the last
            // candidate is returned even if it exists.
            for (int i = 1; isExist; i++)
            {
                if (99 < i) { break; }
                fileName = string.Format("{0}.{1}.{2}{3}", pureName, timeStamp, i.ToString("D2"), suffix);
                totalPath = Path.Combine(_dir, fileName);
                isExist = File.Exists(totalPath) || Directory.Exists(totalPath);
            }
            return totalPath;
        }
    }
}
