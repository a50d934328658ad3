using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PelnoNor
{
    /// <summary>
    /// キャビネットフォルダ内で選択した項目のコンテキストメニュー。
    /// 各コマンドは RensaRex への要求 (MessageHelper) かダウンロードのダイアログで行う。
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class FileContextMenuExt : IShellExtInit, IContextMenu
    {
        /// <summary>「開く」(ダウンロードして開く) のコマンド ID (DordetiaMenuIcon の続き)</summary>
        protected const uint CMD_OPEN = (uint)DordetiaMenuIcon.FileReceive + 1;

        /// <summary>「貼り付け」のコマンド ID</summary>
        protected const uint CMD_PASTE = CMD_OPEN + 1;

        /// <summary>選択された項目のパス</summary>
        protected List<string> selectedPaths = new List<string>();

        /// <summary>選択された項目のアカウントGUID (同じキャビネットフォルダの中でなければ null)</summary>
        protected string accountGuid;

        /// <summary>メニュー項目 (QueryContextMenu で作る)</summary>
        protected List<DordetiaMenuItem> menuItems = new List<DordetiaMenuItem>();

        /// <summary>「開く」の表示有無</summary>
        protected virtual bool IsVerbosOnlyEspace
        {
            get { return true; }
        }

        #region IShellExtInit

        /// <summary>選択された項目 (データオブジェクトのファイル一覧) を受け取る</summary>
        public void Initialize(IntPtr pidlFolder, System.Runtime.InteropServices.ComTypes.IDataObject pDataObj, IntPtr hKeyProgID)
        {
            var data = pDataObj as System.Windows.Forms.IDataObject ?? new DataObject(pDataObj);
            selectedPaths = new List<string>((string[])data.GetData(DataFormats.FileDrop) ?? new string[0]);

            // すべてが同じキャビネットフォルダの中 (退避領域を除く) のときだけメニューを出す
            accountGuid = null;
            foreach (string path in selectedPaths)
            {
                string root;
                string escape;
                string guid = Utils.IsDordetiaFolder(path, out root) && !Utils.IsEscapeFolder(path, out escape) ? Utils.GetGUID(root) : null;
                if (guid == null || (accountGuid != null && accountGuid != guid))
                {
                    accountGuid = null;
                    return;
                }
                accountGuid = guid;
            }
        }

        #endregion

        #region IContextMenu

        /// <summary>メニュー項目を位置 iMenu から挿入し、使ったコマンド ID の数を返す</summary>
        public int QueryContextMenu(IntPtr hMenu, uint iMenu, uint idCmdFirst, uint idCmdLast, uint uFlags)
        {
            const uint CMF_DEFAULTONLY = 0x1;
            menuItems.Clear();
            if (accountGuid == null || (uFlags & CMF_DEFAULTONLY) != 0)
            {
                return WinError.MAKE_HRESULT(0, 0, 0);
            }

            bool isFiles = selectedPaths.All(File.Exists);
            bool isFolders = selectedPaths.All(Directory.Exists);
            if (IsVerbosOnlyEspace && isFiles)
            {
                AddItem("ダウンロードして開く", CMD_OPEN, null, false);
            }
            AddItem(null, 0, null, false);
            AddItem("サーバーチェック", (uint)DordetiaMenuIcon.ServerCheck, Properties.Resources.ContextServerCheck, !isFolders);
            AddItem("サーバーチェック (すべて)", (uint)DordetiaMenuIcon.ServerCheckAll, Properties.Resources.ContextServerCheckAll, !isFolders);
            AddItem("クライアントチェック", (uint)DordetiaMenuIcon.ClientCheck, Properties.Resources.ContextClientCheck, false);
            AddItem("ステータス", (uint)DordetiaMenuIcon.FileStatus, Properties.Resources.ContextStatus, !isFolders);
            AddItem("自動ダウンロードにする", (uint)DordetiaMenuIcon.Auto, Properties.Resources.ContextAutoDownload, false);
            AddItem("自動ダウンロードにする (サブフォルダーを含む)", (uint)DordetiaMenuIcon.AutoAll, Properties.Resources.ContextAutoDownloadAll, false);
            AddItem("仮想ファイルにする", (uint)DordetiaMenuIcon.Virtual, Properties.Resources.ContextVirtual, false);
            AddItem("ロックする", (uint)DordetiaMenuIcon.Lock, Properties.Resources.ContextLock, false);
            AddItem("ロックを解除する", (uint)DordetiaMenuIcon.Unlock, Properties.Resources.ContextUnlock, false);
            AddItem("バージョン一覧", (uint)DordetiaMenuIcon.Version, Properties.Resources.ContextFileVersion, !(isFiles && selectedPaths.Count == 1));
            AddItem("サーバーで検索", (uint)DordetiaMenuIcon.Search, Properties.Resources.ContextFindServer, false);
            AddItem("ごみ箱", (uint)DordetiaMenuIcon.Trash, Properties.Resources.ContextTrashCans, false);
            AddItem("ファイル送信", (uint)DordetiaMenuIcon.FileSend, Properties.Resources.ContextFileSend, false);
            AddItem("ファイル受信", (uint)DordetiaMenuIcon.FileReceive, Properties.Resources.ContextFileReceive, false);
            AddItem("貼り付け", CMD_PASTE, null, !(isFolders && selectedPaths.Count == 1 && Clipboard.ContainsFileDropList()));
            AddItem(null, 0, null, false);

            try
            {
                foreach (DordetiaMenuItem item in menuItems)
                {
                    MENUITEMINFO mii = item.MakeMenuItemInfo();
                    if (!item.IsSeparator) mii.wID += idCmdFirst;
                    NativeMethods.InsertMenuItem(hMenu, iMenu + item.Index, true, ref mii);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // user32 の無い環境 (Mono) ではメニューに挿さず、項目だけを持つ
            }
            return WinError.MAKE_HRESULT(0, 0, menuItems.Max(i => i.Id) + 1);
        }

        /// <summary>選ばれたコマンド (idCmdFirst からの番号) を実行する</summary>
        public void InvokeCommand(IntPtr pici)
        {
            CMINVOKECOMMANDINFO ici = (CMINVOKECOMMANDINFO)Marshal.PtrToStructure(pici, typeof(CMINVOKECOMMANDINFO));
            if ((ici.verb.ToInt64() >> 16) != 0)
            {
                // 動詞の文字列で呼ばれるコマンドは無い
                throw new ArgumentException();
            }

            try
            {
                RunCommand((uint)ici.verb.ToInt64());
            }
            catch (ApplicationException ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>コマンドの説明 (ステータスバー用) を返す</summary>
        public void GetCommandString(nuint idCmd, uint uFlags, IntPtr pReserved, StringBuilder pszName, uint cchMax)
        {
            DordetiaMenuItem item = menuItems.Find(i => !i.IsSeparator && i.Id == idCmd);
            if (item == null)
            {
                throw new ArgumentException();
            }
            switch ((GCS)uFlags)
            {
                case GCS.GCS_HELPTEXTW:
                    pszName.Clear().Append(item.Name.Length < cchMax ? item.Name : item.Name.Substring(0, (int)cchMax - 1));
                    break;
                case GCS.GCS_VALIDATEW:
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        #endregion

        /// <summary>コマンドを実行する</summary>
        protected virtual void RunCommand(uint id)
        {
            switch (id)
            {
                case CMD_OPEN:
                    Open();
                    break;
                case (uint)DordetiaMenuIcon.ServerCheck:
                    new FormDownloadList(selectedPaths.ToArray(), false, accountGuid).ShowDialog();
                    break;
                case (uint)DordetiaMenuIcon.ServerCheckAll:
                    if (Confirm(Properties.Resources.MessServerCheckAll))
                    {
                        new FormDownloadList(selectedPaths.ToArray(), true, accountGuid).ShowDialog();
                    }
                    break;
                case (uint)DordetiaMenuIcon.ClientCheck:
                    selectedPaths.ForEach(path => MessageHelper.ClientRefresh(accountGuid, path, false));
                    break;
                case (uint)DordetiaMenuIcon.FileStatus:
                    FolderStatusData status = MessageHelper.GetFolderStatus(accountGuid, selectedPaths);
                    MessageBox.Show(string.Format("仮想ファイルのサイズ: {0:N0} バイト\r\nファイル数: {1:N0}\r\nキャビネット数: {2:N0}\r\nフォルダー数: {3:N0}",
                        status.VirtualFileSize, status.VirtualFileCount, status.VirtualCabinetCount, status.VirtualFolderCount),
                        Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case (uint)DordetiaMenuIcon.Auto:
                    SendChange(AttributeType.Auto, 0);
                    break;
                case (uint)DordetiaMenuIcon.AutoAll:
                    if (Confirm(Properties.Resources.MessConfirmAllDownload)) SendChange(AttributeType.Auto, 1);
                    break;
                case (uint)DordetiaMenuIcon.Virtual:
                    if (Confirm(Properties.Resources.MessConfirmAllDownloadCancel)) SendChange(AttributeType.None, 1);
                    break;
                case (uint)DordetiaMenuIcon.Lock:
                    Send(ProcessCode.Lock, new LockRequestMessage { PathList = selectedPaths });
                    break;
                case (uint)DordetiaMenuIcon.Unlock:
                    Send(ProcessCode.Unlock, new UnlockRequestMessage { PathList = selectedPaths });
                    break;
                case (uint)DordetiaMenuIcon.Version:
                    Process.Start(MessageHelper.GetObjectVersion(accountGuid, selectedPaths[0]));
                    break;
                case (uint)DordetiaMenuIcon.Search:
                    Process.Start(MessageHelper.GetObjectSearch(accountGuid));
                    break;
                case (uint)DordetiaMenuIcon.Trash:
                    Process.Start(MessageHelper.GetObjectTrash(accountGuid));
                    break;
                case (uint)DordetiaMenuIcon.FileSend:
                    MessageHelper.FileSend(selectedPaths);
                    break;
                case (uint)DordetiaMenuIcon.FileReceive:
                    MessageHelper.FileReceive();
                    break;
                case CMD_PASTE:
                    // Explorer の貼り付けと同じくファイルを複写し、RensaRex にはアップロードでなくサーバー上の複写と知らせる
                    foreach (string from in Clipboard.GetFileDropList())
                    {
                        string to = Path.Combine(selectedPaths[0], Path.GetFileName(from));
                        File.Copy(from, to);
                        MessageHelper.SendCopy(accountGuid, from, to);
                    }
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>ダウンロードして開く (1 ファイルならロックの確認付き、複数ならまとめてダウンロード)</summary>
        private void Open()
        {
            if (selectedPaths.Count == 1)
            {
                LockData lockData = MessageHelper.CheckServerLock(accountGuid, selectedPaths[0]);
                bool isLock = lockData.LockStatus == LockStatus.NoLocked && Confirm(Properties.Resources.MessConfirmLock);
                new FormDownload(selectedPaths[0], isLock, accountGuid) { IsExecute = true }.ShowDialog();
            }
            else
            {
                new FormDownloadN { FilePaths = selectedPaths.ToArray(), GUID = accountGuid }.ShowDialog();
            }
        }

        /// <summary>選択項目の自動ダウンロード/仮想の切替えを送る</summary>
        private void SendChange(AttributeType attribute, int isRecursive)
        {
            Send(ProcessCode.Change, new ChangeRequestMessage
            {
                ChangeParam = selectedPaths.Select(path => new ChangeParameter { Attribute = (int)attribute, IsRecuresive = isRecursive, Path = path }).ToList()
            });
        }

        /// <summary>要求を RensaRex に送る (応答は読まない)</summary>
        private void Send(ProcessCode processCode, DordetiaMessageRequestBodyBase message)
        {
            RequestMessageHeader header = new RequestMessageHeader();
            header.Version = 100;
            header.ProcessCode = processCode;
            header.Guid = new Guid(accountGuid);
            header.DataNum = message.DataNum;
            header.DataLength = 1;
            header.MemoryName = Guid.NewGuid();
            message.Header = header;
            new Utils().SendMessage2Exe(message.Write());
        }

        private static bool Confirm(string text)
        {
            return MessageBox.Show(text, Properties.Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void AddItem(string name, uint id, Bitmap icon, bool disabled)
        {
            menuItems.Add(new DordetiaMenuItem(name, id, (uint)menuItems.Count, disabled, icon, name == null));
        }
    }
}
