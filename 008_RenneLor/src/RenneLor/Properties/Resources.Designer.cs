namespace RenneLor.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトを再ビルドします。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RenneLor.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Resets the CurrentUICulture property of the current thread for
        ///   all resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;Notary2&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;Dordetia&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string EscapeFolderName {
            get {
                return ResourceManager.GetString("EscapeFolderName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストール&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string LabelUninstalling {
            get {
                return ResourceManager.GetString("LabelUninstalling", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;RenneLor&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string ModuleName {
            get {
                return ResourceManager.GetString("ModuleName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストーラーを終了します。よろしいですか?&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgConfirmCancel {
            get {
                return ResourceManager.GetString("MsgConfirmCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストール結果をレポートまたはブラウザに出力しました。
        ///システムを再起動しますか?&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgConfirmReboot {
            get {
                return ResourceManager.GetString("MsgConfirmReboot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストールを開始してよろしいですか?&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgConfirmUninstall {
            get {
                return ResourceManager.GetString("MsgConfirmUninstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;スタートアップから削除しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDelete2StartUp {
            get {
                return ResourceManager.GetString("MsgDelete2StartUp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;スタートアップから削除」を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDelete2StartUpEnd {
            get {
                return ResourceManager.GetString("MsgDelete2StartUpEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;スタートアップから削除」を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDelete2StartUpStart {
            get {
                return ResourceManager.GetString("MsgDelete2StartUpStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;config.xmlを削除しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteConfigXml {
            get {
                return ResourceManager.GetString("MsgDeleteConfigXml", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;config.xml削除」を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteConfigXmlEnd {
            get {
                return ResourceManager.GetString("MsgDeleteConfigXmlEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;config.xml削除」を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteConfigXmlStart {
            get {
                return ResourceManager.GetString("MsgDeleteConfigXmlStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;スタートメニューフォルダを削除しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteFolder2StartMenu {
            get {
                return ResourceManager.GetString("MsgDeleteFolder2StartMenu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;フォルダ削除」を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteFolder2StartMenuEnd {
            get {
                return ResourceManager.GetString("MsgDeleteFolder2StartMenuEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;フォルダ削除」を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteFolder2StartMenuStart {
            get {
                return ResourceManager.GetString("MsgDeleteFolder2StartMenuStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;ログを削除しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteLogs {
            get {
                return ResourceManager.GetString("MsgDeleteLogs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;プログラムフォルダを削除しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeletePrograms {
            get {
                return ResourceManager.GetString("MsgDeletePrograms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;レジストリを削除しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteRegistry {
            get {
                return ResourceManager.GetString("MsgDeleteRegistry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;レジストリ削除を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteRegistryEnd {
            get {
                return ResourceManager.GetString("MsgDeleteRegistryEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;レジストリ削除を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteRegistryStart {
            get {
                return ResourceManager.GetString("MsgDeleteRegistryStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストーラーファイルの削除を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteUninstallerEnd {
            get {
                return ResourceManager.GetString("MsgDeleteUninstallerEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストーラーファイルの削除を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgDeleteUninstallerStart {
            get {
                return ResourceManager.GetString("MsgDeleteUninstallerStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストールを終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgFinishUninstall {
            get {
                return ResourceManager.GetString("MsgFinishUninstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストールは正常に終了しませんでした。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgFinishUninstallResultFail {
            get {
                return ResourceManager.GetString("MsgFinishUninstallResultFail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストールは終了しました。
        ///システムを再起動してください。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgFinishUninstallResultNeedtoReboot {
            get {
                return ResourceManager.GetString("MsgFinishUninstallResultNeedtoReboot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;ログの削除を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgLogsDeleteEnd {
            get {
                return ResourceManager.GetString("MsgLogsDeleteEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;ログの削除を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgLogsDeleteStart {
            get {
                return ResourceManager.GetString("MsgLogsDeleteStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;本体ファイルの削除を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgProgramDeleteEnd {
            get {
                return ResourceManager.GetString("MsgProgramDeleteEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;本体ファイルの削除を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgProgramDeleteStart {
            get {
                return ResourceManager.GetString("MsgProgramDeleteStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;拡張機能を再読み込みしました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgReloadExp {
            get {
                return ResourceManager.GetString("MsgReloadExp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;再読み込み」を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgReloadExpEnd {
            get {
                return ResourceManager.GetString("MsgReloadExpEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;再読み込み」を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgReloadExpStart {
            get {
                return ResourceManager.GetString("MsgReloadExpStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;シェル拡張を削除しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgRemoveShellExt {
            get {
                return ResourceManager.GetString("MsgRemoveShellExt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;シェル拡張削除」を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgRemoveShellExtEnd {
            get {
                return ResourceManager.GetString("MsgRemoveShellExtEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;シェル拡張削除」を開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgRemoveShellExtStart {
            get {
                return ResourceManager.GetString("MsgRemoveShellExtStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストーラー削除処理を設定しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgSetDeleteUninstaller {
            get {
                return ResourceManager.GetString("MsgSetDeleteUninstaller", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;Notary2を終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgStopDordetiaEnd {
            get {
                return ResourceManager.GetString("MsgStopDordetiaEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;Notary2を終了しています。 。。。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgStopDordetiaStart {
            get {
                return ResourceManager.GetString("MsgStopDordetiaStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;Notary2プログラムを終了中・・・&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgStoppingDordetia {
            get {
                return ResourceManager.GetString("MsgStoppingDordetia", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストールをキャンセルしました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgUninstallCancel {
            get {
                return ResourceManager.GetString("MsgUninstallCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストールを終了しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgUninstallEnd {
            get {
                return ResourceManager.GetString("MsgUninstallEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ローカライズされた &quot;アンインストールを開始しました。&quot; に類似した文字列を検索します。
        /// </summary>
        internal static string MsgUninstallStart {
            get {
                return ResourceManager.GetString("MsgUninstallStart", resourceCulture);
            }
        }
    }
}
