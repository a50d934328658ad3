/*
 * Sends requests to another process through Utils.SendMessage2Exe and, for queries, reads the
 * reply back from a memory file. Each method fills a RequestMessageHeader with version 100, a
 * process code, the account GUID (or Guid.Empty for file send and receive) and a fresh GUID as
 * MemoryName, then attaches the header to a request message and sends it. Query methods create the
 * memory file under that same GUID before sending, read it inside the using block and split the
 * text into CRLF-separated lines. Refresh, ClientRefresh, FileSend and FileReceive create no
 * memory file and return without reading a reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text.RegularExpressions;

namespace PelnoNor
{
    public static class MessageHelper
    {
        /// <summary>複数の情報を取得</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="pathList">ファイルパスリスト</param>
        /// <returns>データモデルリスト</returns>
        public static List<InfoData> GetInfos(string accountGuid, List<string> pathList)
        {
            // An empty list goes straight to the three-argument overload with a 0-byte buffer (0 *
            // 530); a null list fails this test and reaches the foreach, which throws
            // NullReferenceException.
            if (pathList?.Count == 0) { return GetInfos(accountGuid, pathList, pathList.Count * 530); }

            var infoDatas = new List<InfoData>();
            // Otherwise each path is queried on its own with a 530-byte buffer; paths that return
            // nothing are dropped, so the result can be shorter than pathList and its indexes need
            // not match.
            foreach (var path in pathList)
            {
                var subList = new List<string> {path};
                var ret = GetInfos(accountGuid, subList, 530);
                if (ret?.Count > 0)
                {
                    infoDatas.Add(ret[0]);
                }
            }

            return infoDatas;
        }

        /// <summary>複数の情報を取得</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="pathList">ファイルパスリスト</param>
        /// <param name="bufferSize">メモリバッファサイズ</param>
        /// <returns>データモデルリスト</returns>
        public static List<InfoData> GetInfos(string accountGuid, List<string> pathList, int bufferSize)
        {
            #region Set Request Parameter
            RequestMessageHeader header = new RequestMessageHeader();
            EnumRequestMessage message = new EnumRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.Info;
            // new Guid throws FormatException when accountGuid is not in a GUID format, and this
            // happens before anything is sent.
            header.Guid = new System.Guid(accountGuid);
            header.DataNum = pathList.Count;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            // The same GUID names the memory file below, so the name sent in the header matches
            // the file that is read.
            header.MemoryName = guid;
            message.Header = header;
            message.PathList = pathList;
            #endregion

            Utils client = new Utils();
            List<InfoData> list = new List<InfoData>();
            string memoryValue = string.Empty;
            // The file is created before sending and read before disposal, so it exists for the
            // whole exchange; bufferSize is the size passed for it.
            using (var mf = Utils.CreateMemoryFile(guid.ToString(), bufferSize))
            {
                if (mf == null) { throw new ApplicationException("メモリ割り当てに失敗しました。"); }
                client.SendMessage2Exe(message.Write());
                // Trim((char)0) strips leading and trailing NUL characters, so a reply made only
                // of NULs counts as empty and yields an empty list.
                memoryValue = Utils.ReadMemoryFile(mf, guid.ToString()).Trim((char)0);
            }

            if (string.IsNullOrEmpty(memoryValue)) { return list; }

            // The pattern holds CR and LF characters, which the regex matches literally, so the
            // text splits exactly at each CRLF.
            string[] infoArray = System.Text.RegularExpressions.Regex.Split(memoryValue, "\r\n");
            // Each record spans four lines: attribute, size, last modified and path. The three i++
            // in the initializer plus the loop's i++ advance four per pass, so 8 lines give
            // records at 0-3 and 4-7. A line count that is not a multiple of four, including the
            // empty element a trailing CRLF leaves, makes the initializer index past the end and
            // throw IndexOutOfRangeException.
            for (int i = 0; i < infoArray.Length; i++)
            {
                // Date records when the reply was read and is not taken from the reply; every
                // field except Date is stored as a string.
                var data = new InfoData
                {
                    Guid = accountGuid,
                    Attribute = infoArray[i++],
                    FileSize = infoArray[i++],
                    LastModified = infoArray[i++],
                    Path = infoArray[i],
                    Date = DateTime.Now
                };
                list.Add(data);
            }

            return list;
        }

        /// <summary>１つの情報を取得</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="path">ファイルパス</param>
        /// <returns>データモデル</returns>
        public static InfoData GetInfo(string accountGuid, string path)
        {
            var pathList = new List<string> { path };
            // A single path uses the same 530-byte buffer as the per-path loop in GetInfos; null
            // means that no record came back.
            var infos = MessageHelper.GetInfos(accountGuid, pathList, pathList.Count * 530);
            if (infos?.Count > 0)
            {
                return infos[0];
            }

            return null;
        }

        /// <summary>Paste実行の命令を送信</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="fromPath">カットしたファイルパス</param>
        /// <param name="toPath">ペースト先のファイルパス</param>
        public static void SendCopy(string accountGuid, string fromPath, string toPath)
        {
            #region Set Request Parameter
            RequestMessageHeader header = new RequestMessageHeader();
            CopyRequestMessage message = new CopyRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.Copy;
            header.Guid = new System.Guid(accountGuid);
            header.DataNum = 1;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            header.MemoryName = guid;
            message.Header = header;
            message.SourcePath = fromPath;
            message.DestinationPath = toPath;
            #endregion

            Utils client = new Utils();
            // The memory file exists only while the request is sent; nothing is read from it.
            using (var mf = Utils.CreateMemoryFile(guid.ToString(), 1000))
            {
                if (mf == null) { throw new ApplicationException("メモリ割り当てに失敗しました。"); }
                client.SendMessage2Exe(message.Write());
            }
        }

        /// <summary>ロック確認を送信</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="filePath">ファイルパス</param>
        /// <returns>Lockの状態</returns>
        public static LockData CheckServerLock(string accountGuid, string filePath)
        {
            #region Set Request Parameter
            RequestMessageHeader header = new RequestMessageHeader();
            CheckServerLockRequestMessage message = new CheckServerLockRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.CheckServerLock;
            header.Guid = new System.Guid(accountGuid);
            header.DataNum = 1;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            header.MemoryName = guid;
            message.Header = header;
            message.Path = filePath;
            #endregion

            Utils client = new Utils();
            string memoryValue = string.Empty;
            // Starts as NoLocked, which is also the value returned for an empty reply.
            var data = new LockData { LockStatus = LockStatus.NoLocked } ;
            using (var mf = Utils.CreateMemoryFile(guid.ToString(), 1000))
            {
                if (mf == null) { throw new ApplicationException("メモリ割り当てに失敗しました。"); }
                client.SendMessage2Exe(message.Write());
                memoryValue = Utils.ReadMemoryFile(mf, guid.ToString()).Trim((char)0);
            }

            if (string.IsNullOrEmpty(memoryValue)) { return data; }

            var results = Regex.Split(memoryValue, "\r\n");
            if (results == null || results.Length == 0) { return data; }
            // The first line must be an integer; non-numeric text makes Convert.ToInt32 throw
            // FormatException, while a number outside LockStatus is cast without error.
            data.LockStatus = (LockStatus)Convert.ToInt32(results[0]);
            // An OtherLocked status needs a second line; without one, results[1] throws
            // IndexOutOfRangeException.
            if (data.LockStatus == LockStatus.OtherLocked)
            {
                // A second line, the lock holder's name, is read only for OtherLocked.
                data.LockUserName = results[1].ToString();
            }

            return data;
        }

        /// <summary>リフレッシュ要求を送信</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="folderPath">フォルダパス</param>
        public static void Refresh(string accountGuid, string folderPath)
        {
            // Both flags default to false.
            Refresh(accountGuid, folderPath, false, false);
        }

        /// <summary>リフレッシュ要求を送信</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="folderPath">フォルダパス</param>
        /// <param name="isFullSync">フルリフレッシュ</param>
        /// <param name="isSyncAll">全ファイル更新</param>
        public static void Refresh(string accountGuid, string folderPath, bool isFullSync, bool isSyncAll)
        {
            #region Set Request Parameter
            RequestMessageHeader header = new RequestMessageHeader();
            RefreshRequestMessage message = new RefreshRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.Refresh;
            header.Guid = new System.Guid(accountGuid);
            header.DataNum = 1;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            header.MemoryName = guid;
            message.IsFullSync = isFullSync;
            message.IsSyncAll = isSyncAll;
            // The folder is added to the message's own PathList rather than replacing that list.
            message.PathList.Add(folderPath);
            message.Header = header;
            #endregion

            Utils client = new Utils();
            client.SendMessage2Exe(message.Write());
        }

        /// <summary>フォルダステータスを取得</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="pathList">フォルダパスリスト</param>
        public static FolderStatusData GetFolderStatus(string accountGuid, List<string> pathList)
        {
            RequestMessageHeader header = new RequestMessageHeader();
            FolderStatusRequestMessage message = new FolderStatusRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.FolderStatus;
            header.Guid = new System.Guid(accountGuid);
            header.DataNum = pathList.Count;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            header.MemoryName = guid;
            message.Header = header;
            // DataNum is the number of paths, yet the reply parsed below is a single set of four
            // totals.
            message.PathList = pathList;

            Utils client = new Utils();
            string memoryValue = string.Empty;
            FolderStatusData data = new FolderStatusData();
            using (var mf = Utils.CreateMemoryFile(guid.ToString(), 1000))
            {
                if (mf == null) { throw new ApplicationException("メモリ割り当てに失敗しました。"); }
                client.SendMessage2Exe(message.Write());
                // This read passes a third argument of 60, which the other reads in this class
                // leave out.
                memoryValue = Utils.ReadMemoryFile(mf, guid.ToString(), 60).Trim((char)0);
            }
            
            // An empty reply is treated as a failure rather than as zero totals.
            if (string.IsNullOrEmpty(memoryValue)) { throw new InvalidOperationException(); }

            // The lines are, in order: virtual file size, file count, cabinet count and folder
            // count; fewer than four lines throws IndexOutOfRangeException, and non-numeric text
            // throws FormatException.
            var results = Regex.Split(memoryValue, "\r\n");
            data.VirtualFileSize = Convert.ToInt64(results[0]);
            data.VirtualFileCount = Convert.ToInt64(results[1]);
            data.VirtualCabinetCount = Convert.ToInt64(results[2]);
            data.VirtualFolderCount = Convert.ToInt64(results[3]);

            return data;
        }

        /// <summary>クライアントリフレッシュコマンドを送信</summary>
        /// <param name="accountGuid">アカウントGUID</param>
        /// <param name="folderPath">フォルダパス</param>
        /// <param name="isFullSync">フルリフレッシュ</param>
        public static void ClientRefresh(string accountGuid, string folderPath, bool isFullSync)
        {
            RequestMessageHeader header = new RequestMessageHeader();
            ClientRefreshRequestMessage message = new ClientRefreshRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.ClientRefresh;
            header.Guid = new System.Guid(accountGuid);
            header.DataNum = 1;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            header.MemoryName = guid;
            // Builds the same single-folder request as Refresh but sets only IsFullSync.
            message.PathList.Add(folderPath);
            message.Header = header;
            message.IsFullSync = isFullSync;

            Utils client = new Utils();
            client.SendMessage2Exe(message.Write());
        }

        /// <summary>DoCabファイル送信コマンドを送信</summary>
        /// <param name="pathList">ファイルパスリスト</param>
        public static void FileSend(List<string> pathList)
        {
            RequestMessageHeader header = new RequestMessageHeader();
            FileSendRequestMessage message = new FileSendRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.FileSend;
            // Unlike the account-based requests, this method takes no accountGuid and sends
            // Guid.Empty.
            header.Guid = System.Guid.Empty;
            header.DataNum = pathList.Count;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            header.MemoryName = guid;
            message.Header = header;
            // The caller's list is attached by reference, and its count is sent as DataNum.
            message.PathList = pathList;

            Utils client = new Utils();
            client.SendMessage2Exe(message.Write());
        }

        /// <summary>DoCabファイル受信コマンドを送信</summary>
        public static void FileReceive()
        {
            RequestMessageHeader header = new RequestMessageHeader();
            FileReceiveRequestMessage message = new FileReceiveRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.FileReceive;
            header.Guid = System.Guid.Empty;
            header.DataNum = 1;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            header.MemoryName = guid;
            message.Header = header;

            Utils client = new Utils();
            client.SendMessage2Exe(message.Write());
        }

        /// <summary>
        /// Returns the first line of the reply; an empty or all-NUL reply throws
        /// InvalidOperationException.
        /// </summary>
        public static string GetObjectVersion(string accountGuid, string path)
        {
            RequestMessageHeader header = new RequestMessageHeader();
            QueryObjectVersionRequestMessage message = new QueryObjectVersionRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.QueryObjectVersion;
            header.Guid = new System.Guid(accountGuid);
            header.DataNum = 1;
            header.DataLength = 1;
            Guid guid = Guid.NewGuid();
            header.MemoryName = guid;
            message.Header = header;
            message.Path = path;

            Utils client = new Utils();
            string memoryValue = string.Empty;
            using (var mf = Utils.CreateMemoryFile(guid.ToString(), 1000))
            {
                if (mf == null) { throw new ApplicationException("メモリ割り当てに失敗しました。"); }
                client.SendMessage2Exe(message.Write());
                memoryValue = Utils.ReadMemoryFile(mf, guid.ToString()).Trim((char)0);
            }

            if (string.IsNullOrEmpty(memoryValue)) { throw new InvalidOperationException(); }

            // Splitting on Environment.NewLine, which is CRLF on Windows, keeps only the text
            // before the first line break; a single-line reply is returned whole.
            return memoryValue.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)[0];
        }

        /// <summary>
        /// guid here is the account GUID placed in the header, while memoryGuid is a separate fresh
        /// GUID that names the memory file; the reply is cut to its first line as in
        /// GetObjectVersion.
        /// </summary>
        public static string GetObjectSearch(string guid)
        {
            RequestMessageHeader header = new RequestMessageHeader();
            QueryObjectSearchRequestMessage message = new QueryObjectSearchRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.QueryObjectSearch;
            header.Guid = new System.Guid(guid);
            header.DataNum = 1;
            header.DataLength = 1;
            System.Guid memoryGuid = Guid.NewGuid();
            header.MemoryName = memoryGuid;
            message.Header = header;

            Utils client = new Utils();
            string memoryValue = string.Empty;
            using (var mf = Utils.CreateMemoryFile(memoryGuid.ToString(), 1000))
            {
                if (mf == null) { throw new ApplicationException("メモリ割り当てに失敗しました。"); }
                client.SendMessage2Exe(message.Write());
                memoryValue = Utils.ReadMemoryFile(mf, memoryGuid.ToString()).Trim((char)0);
            }

            if (string.IsNullOrEmpty(memoryValue)) { throw new InvalidOperationException(); }

            return memoryValue.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)[0];
        }

        /// <summary>
        /// Follows the same exchange as GetObjectSearch with the QueryObjectTrash process code; an
        /// empty reply throws InvalidOperationException.
        /// </summary>
        public static string GetObjectTrash(string guid)
        {
            RequestMessageHeader header = new RequestMessageHeader();
            QueryObjectTrashRequestMessage message = new QueryObjectTrashRequestMessage();
            header.Version = 100;
            header.ProcessCode = ProcessCode.QueryObjectTrash;
            header.Guid = new System.Guid(guid);
            header.DataNum = 1;
            header.DataLength = 1;
            System.Guid memoryGuid = Guid.NewGuid();
            header.MemoryName = memoryGuid;
            message.Header = header;

            Utils client = new Utils();
            string memoryValue = string.Empty;
            using (var mf = Utils.CreateMemoryFile(memoryGuid.ToString(), 1000))
            {
                if (mf == null) { throw new ApplicationException("メモリ割り当てに失敗しました。"); }
                client.SendMessage2Exe(message.Write());
                memoryValue = Utils.ReadMemoryFile(mf, memoryGuid.ToString()).Trim((char)0);
            }

            if (string.IsNullOrEmpty(memoryValue)) { throw new InvalidOperationException(); }

            return memoryValue.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)[0];
        }
    }
}
