namespace migrate.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("migrate.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        internal static string AppNameV3Client {
            get {
                return ResourceManager.GetString("AppNameV3Client", resourceCulture);
            }
        }
        
        internal static string AppNameV3Server {
            get {
                return ResourceManager.GetString("AppNameV3Server", resourceCulture);
            }
        }
        
        internal static string logCheckEnvEnd {
            get {
                return ResourceManager.GetString("logCheckEnvEnd", resourceCulture);
            }
        }
        
        internal static string logCheckEnvStart {
            get {
                return ResourceManager.GetString("logCheckEnvStart", resourceCulture);
            }
        }
        
        internal static string logInstallV3ClientEnd {
            get {
                return ResourceManager.GetString("logInstallV3ClientEnd", resourceCulture);
            }
        }
        
        internal static string logInstallV3ClientStart {
            get {
                return ResourceManager.GetString("logInstallV3ClientStart", resourceCulture);
            }
        }
        
        internal static string logInstallV3ServerEnd {
            get {
                return ResourceManager.GetString("logInstallV3ServerEnd", resourceCulture);
            }
        }
        
        internal static string logInstallV3ServerStart {
            get {
                return ResourceManager.GetString("logInstallV3ServerStart", resourceCulture);
            }
        }
        
        internal static string logRenameDordetiaFolderV2End {
            get {
                return ResourceManager.GetString("logRenameDordetiaFolderV2End", resourceCulture);
            }
        }
        
        internal static string logRenameDordetiaFolderV2Start {
            get {
                return ResourceManager.GetString("logRenameDordetiaFolderV2Start", resourceCulture);
            }
        }
        
        internal static string logSaveDownloadListEnd {
            get {
                return ResourceManager.GetString("logSaveDownloadListEnd", resourceCulture);
            }
        }
        
        internal static string logSaveDownloadListStart {
            get {
                return ResourceManager.GetString("logSaveDownloadListStart", resourceCulture);
            }
        }
        
        internal static string logSaveInfoV2End {
            get {
                return ResourceManager.GetString("logSaveInfoV2End", resourceCulture);
            }
        }
        
        internal static string logSaveInfoV2Start {
            get {
                return ResourceManager.GetString("logSaveInfoV2Start", resourceCulture);
            }
        }
        
        internal static string logSavingInfoV2 {
            get {
                return ResourceManager.GetString("logSavingInfoV2", resourceCulture);
            }
        }
        
        internal static string logStopV2End {
            get {
                return ResourceManager.GetString("logStopV2End", resourceCulture);
            }
        }
        
        internal static string logStopV2Start {
            get {
                return ResourceManager.GetString("logStopV2Start", resourceCulture);
            }
        }
        
        internal static string logUninstallV2End {
            get {
                return ResourceManager.GetString("logUninstallV2End", resourceCulture);
            }
        }
        
        internal static string logUninstallV2Start {
            get {
                return ResourceManager.GetString("logUninstallV2Start", resourceCulture);
            }
        }
        
        internal static string messAbortMigrate {
            get {
                return ResourceManager.GetString("messAbortMigrate", resourceCulture);
            }
        }
        
        internal static string messAuthencateError {
            get {
                return ResourceManager.GetString("messAuthencateError", resourceCulture);
            }
        }
        
        internal static string messAuthencateUnkownError {
            get {
                return ResourceManager.GetString("messAuthencateUnkownError", resourceCulture);
            }
        }
        
        internal static string messCannotStopProcess {
            get {
                return ResourceManager.GetString("messCannotStopProcess", resourceCulture);
            }
        }
        
        internal static string messCannotStopService {
            get {
                return ResourceManager.GetString("messCannotStopService", resourceCulture);
            }
        }
        
        internal static string messCannotUseMigrater {
            get {
                return ResourceManager.GetString("messCannotUseMigrater", resourceCulture);
            }
        }
        
        internal static string messCheckEnvUnkownError {
            get {
                return ResourceManager.GetString("messCheckEnvUnkownError", resourceCulture);
            }
        }
        
        internal static string messExistEscapedPath {
            get {
                return ResourceManager.GetString("messExistEscapedPath", resourceCulture);
            }
        }
        
        internal static string messExistVer3Client {
            get {
                return ResourceManager.GetString("messExistVer3Client", resourceCulture);
            }
        }
        
        internal static string messExistVer3Server {
            get {
                return ResourceManager.GetString("messExistVer3Server", resourceCulture);
            }
        }
        
        internal static string messIncorrectInstallInfo {
            get {
                return ResourceManager.GetString("messIncorrectInstallInfo", resourceCulture);
            }
        }
        
        internal static string messInstallV3ClientError {
            get {
                return ResourceManager.GetString("messInstallV3ClientError", resourceCulture);
            }
        }
        
        internal static string messInstallV3ServerError {
            get {
                return ResourceManager.GetString("messInstallV3ServerError", resourceCulture);
            }
        }
        
        internal static string messNoAccount {
            get {
                return ResourceManager.GetString("messNoAccount", resourceCulture);
            }
        }
        
        internal static string messNotExistInstaller {
            get {
                return ResourceManager.GetString("messNotExistInstaller", resourceCulture);
            }
        }
        
        internal static string messNotExistInstallInfo {
            get {
                return ResourceManager.GetString("messNotExistInstallInfo", resourceCulture);
            }
        }
        
        internal static string messNotExistUninstaller {
            get {
                return ResourceManager.GetString("messNotExistUninstaller", resourceCulture);
            }
        }
        
        internal static string messNotExistVer2 {
            get {
                return ResourceManager.GetString("messNotExistVer2", resourceCulture);
            }
        }
        
        internal static string messNotExistVer3Client {
            get {
                return ResourceManager.GetString("messNotExistVer3Client", resourceCulture);
            }
        }
        
        internal static string messNotExistVer3Server {
            get {
                return ResourceManager.GetString("messNotExistVer3Server", resourceCulture);
            }
        }
        
        internal static string messNotMigrated {
            get {
                return ResourceManager.GetString("messNotMigrated", resourceCulture);
            }
        }
        
        internal static string messRecreateDordetiaFolderV2Error {
            get {
                return ResourceManager.GetString("messRecreateDordetiaFolderV2Error", resourceCulture);
            }
        }
        
        internal static string messRenameDordetiaFolderV2Error {
            get {
                return ResourceManager.GetString("messRenameDordetiaFolderV2Error", resourceCulture);
            }
        }
        
        internal static string messSaveDownloadListError {
            get {
                return ResourceManager.GetString("messSaveDownloadListError", resourceCulture);
            }
        }
        
        internal static string messSaveInfoV2Error {
            get {
                return ResourceManager.GetString("messSaveInfoV2Error", resourceCulture);
            }
        }
        
        internal static string messStopServiceFail {
            get {
                return ResourceManager.GetString("messStopServiceFail", resourceCulture);
            }
        }
        
        internal static string messStopV2Error {
            get {
                return ResourceManager.GetString("messStopV2Error", resourceCulture);
            }
        }
        
        internal static string messUninstallV2Error {
            get {
                return ResourceManager.GetString("messUninstallV2Error", resourceCulture);
            }
        }
        
        internal static string okVer2UninstallAttention {
            get {
                return ResourceManager.GetString("okVer2UninstallAttention", resourceCulture);
            }
        }
        
        internal static string popCheckingEnv {
            get {
                return ResourceManager.GetString("popCheckingEnv", resourceCulture);
            }
        }
        
        internal static string popInstallingV3Client {
            get {
                return ResourceManager.GetString("popInstallingV3Client", resourceCulture);
            }
        }
        
        internal static string popInstallingV3Server {
            get {
                return ResourceManager.GetString("popInstallingV3Server", resourceCulture);
            }
        }
        
        internal static string popRenamigDordetiaFolderV2 {
            get {
                return ResourceManager.GetString("popRenamigDordetiaFolderV2", resourceCulture);
            }
        }
        
        internal static string popRollingBack {
            get {
                return ResourceManager.GetString("popRollingBack", resourceCulture);
            }
        }
        
        internal static string popSavingDownloadList {
            get {
                return ResourceManager.GetString("popSavingDownloadList", resourceCulture);
            }
        }
        
        internal static string popSavingInfoV2 {
            get {
                return ResourceManager.GetString("popSavingInfoV2", resourceCulture);
            }
        }
        
        internal static string popStopingV2 {
            get {
                return ResourceManager.GetString("popStopingV2", resourceCulture);
            }
        }
        
        internal static string popUninstallingV2 {
            get {
                return ResourceManager.GetString("popUninstallingV2", resourceCulture);
            }
        }
        
        internal static string yesnoVer3ClientAttention {
            get {
                return ResourceManager.GetString("yesnoVer3ClientAttention", resourceCulture);
            }
        }
        
        internal static string yesnoVer3ServerAttention {
            get {
                return ResourceManager.GetString("yesnoVer3ServerAttention", resourceCulture);
            }
        }
    }
}
