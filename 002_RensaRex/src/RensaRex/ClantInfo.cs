namespace RensaRex
{
    /// <summary>
    /// キャビネットフォルダの desktop.ini に書くシェルフォルダの CLSID
    /// </summary>
    public static class ClantInfo
    {
        /// <summary>ログイン中: シェル拡張のシェルフォルダ (PelnoNor の DordetiaShellFolderImpl)</summary>
        public const string RensaRexGuid = "{7CEF5053-B64D-4F38-A43A-78A79B167D00}";

        /// <summary>ログアウト中: Windows 標準のファイルシステムフォルダ (CLSID_ShellFSFolder)</summary>
        public const string RensaRexLogoutGuid = "{0E5AAE11-A475-4C5B-AB00-C66DE400274E}";
    }
}
