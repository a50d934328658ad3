using System;
using Microsoft.Win32;

namespace PelnoNor
{
    /// <summary>
    /// シェル拡張のレジストリ登録 ([ComRegisterFunction] / [ComUnregisterFunction] から呼ばれる)。
    /// CLSID 自体 (InprocServer32 など) は regasm が書く。
    /// </summary>
    public static class ShellExtReg
    {
        /// <summary>オーバーレイアイコンの識別子の置き場所</summary>
        private const string OVERLAY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";

        /// <summary>シェルフォルダを登録する (HKCR\CLSID\{clsid} の名前と ShellFolder の属性)</summary>
        public static void RegisterShellFolder(Guid clsid, string friendlyName)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid.ToString("B")))
            {
                key.SetValue(null, friendlyName);
                using (RegistryKey folder = key.CreateSubKey("ShellFolder"))
                {
                    folder.SetValue("Attributes", unchecked((int)(SFGAO.SFGAO_FOLDER | SFGAO.SFGAO_HASSUBFOLDER)), RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>シェルフォルダの登録を消す</summary>
        public static void UnRegisterShellFolder(Guid clsid)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + clsid.ToString("B"), false);
        }

        /// <summary>ファイルの種類 (拡張子なら、その ProgID) のコンテキストメニューハンドラを登録する</summary>
        public static void RegisterShellExtContextMenuHandler(Guid clsid, string fileType, string friendlyName)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ContextMenuHandlerKey(clsid, fileType)))
            {
                key.SetValue(null, friendlyName);
            }
        }

        /// <summary>コンテキストメニューハンドラの登録を消す</summary>
        public static void UnregisterShellExtContextMenuHandler(Guid clsid, string fileType)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(ContextMenuHandlerKey(clsid, fileType), false);
        }

        /// <summary>ファイルの種類 (Directory など) のコピーフックハンドラを name で登録する</summary>
        public static void RegisterShellExtCopyHookHandler(Guid clsid, string fileType, string name)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(fileType + @"\shellex\CopyHookHandlers\" + name))
            {
                key.SetValue(null, clsid.ToString("B"));
            }
        }

        /// <summary>コピーフックハンドラの登録を消す</summary>
        public static void UnregisterShellExtCopyHookHandler(Guid clsid, string fileType, string name)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(fileType + @"\shellex\CopyHookHandlers\" + name, false);
        }

        /// <summary>オーバーレイアイコンの識別子をクラス名で登録する</summary>
        public static void Register(Type t)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(OVERLAY_KEY + @"\" + t.Name))
            {
                key.SetValue(null, t.GUID.ToString("B"));
            }
        }

        /// <summary>オーバーレイアイコンの識別子の登録を消す</summary>
        public static void Unregister(Type t)
        {
            Registry.LocalMachine.DeleteSubKeyTree(OVERLAY_KEY + @"\" + t.Name, false);
        }

        /// <summary>HKCR\&lt;ProgID または種類&gt;\shellex\ContextMenuHandlers\{clsid}</summary>
        private static string ContextMenuHandlerKey(Guid clsid, string fileType)
        {
            if (fileType.StartsWith("."))
            {
                using (RegistryKey ext = Registry.ClassesRoot.OpenSubKey(fileType))
                {
                    string progId = ext?.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(progId)) fileType = progId;
                }
            }
            return fileType + @"\shellex\ContextMenuHandlers\" + clsid.ToString("B");
        }
    }
}
