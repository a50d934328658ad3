using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace PelnoNor.Properties
{
    /// <summary>
    /// ローカライズされた文字列や画像を参照するためのリソースクラス
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode]
    public class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("PelnoNor.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        private static string GetText(string name)
        {
            return ResourceManager.GetString(name, resourceCulture);
        }

        private static Bitmap GetBitmap(string name)
        {
            return (Bitmap)ResourceManager.GetObject(name, resourceCulture);
        }

        private static Icon GetIcon(string name)
        {
            return (Icon)ResourceManager.GetObject(name, resourceCulture);
        }

        public static string AppFullName { get { return GetText("AppFullName"); } }

        public static string AppName { get { return GetText("AppName"); } }

        public static Bitmap ContextAutoDownload { get { return GetBitmap("ContextAutoDownload"); } }

        public static Bitmap ContextAutoDownloadAll { get { return GetBitmap("ContextAutoDownloadAll"); } }

        public static Bitmap ContextClientCheck { get { return GetBitmap("ContextClientCheck"); } }

        public static Bitmap ContextFileSend { get { return GetBitmap("ContextFileSend"); } }

        public static Bitmap ContextFileReceive { get { return GetBitmap("ContextFileReceive"); } }

        public static Bitmap ContextFileVersion { get { return GetBitmap("ContextFileVersion"); } }

        public static Bitmap ContextFindServer { get { return GetBitmap("ContextFindServer"); } }

        public static Bitmap ContextLock { get { return GetBitmap("ContextLock"); } }

        public static Bitmap ContextServerCheck { get { return GetBitmap("ContextServerCheck"); } }

        public static Bitmap ContextServerCheckAll { get { return GetBitmap("ContextServerCheckAll"); } }

        public static Bitmap ContextStatus { get { return GetBitmap("ContextStatus"); } }

        public static Bitmap ContextTrashCans { get { return GetBitmap("ContextTrashCans"); } }

        public static Bitmap ContextUnlock { get { return GetBitmap("ContextUnlock"); } }

        public static Bitmap ContextVirtual { get { return GetBitmap("ContextVirtual"); } }

        public static Icon RensaRex { get { return GetIcon("RensaRex"); } }

        public static string errMessDordetiaOffCheck { get { return GetText("errMessDordetiaOffCheck"); } }

        public static string errMessDownload { get { return GetText("errMessDownload"); } }

        public static string errMessDownloadCancel { get { return GetText("errMessDownloadCancel"); } }

        public static string errMessDownloadDuplicate { get { return GetText("errMessDownloadDuplicate"); } }

        public static string errMessDownloadFromResident { get { return GetText("errMessDownloadFromResident"); } }

        public static string errMessGetList { get { return GetText("errMessGetList"); } }

        public static string errMessGetListCancel { get { return GetText("errMessGetListCancel"); } }

        public static string labelCopy { get { return GetText("labelCopy"); } }

        public static string labelMove { get { return GetText("labelMove"); } }

        public static string MessConfirmAllDownload { get { return GetText("MessConfirmAllDownload"); } }

        public static string MessConfirmAllDownloadCancel { get { return GetText("MessConfirmAllDownloadCancel"); } }

        public static string MessConfirmLock { get { return GetText("MessConfirmLock"); } }

        public static string MessConfirmMoveObjectOutOfDordetia { get { return GetText("MessConfirmMoveObjectOutOfDordetia"); } }

        public static string MessDeleteConfirm { get { return GetText("MessDeleteConfirm"); } }

        public static string MessDeleteConfirmN { get { return GetText("MessDeleteConfirmN"); } }

        public static string MessDownloadCancel { get { return GetText("MessDownloadCancel"); } }

        public static string MessGetListCancel { get { return GetText("MessGetListCancel"); } }

        public static string MessServerCheckAll { get { return GetText("MessServerCheckAll"); } }

        public static Icon Overlay1Virtual { get { return GetIcon("Overlay1Virtual"); } }

        public static Icon Overlay2AutoDownload { get { return GetIcon("Overlay2AutoDownload"); } }

        public static Icon Overlay3Processing { get { return GetIcon("Overlay3Processing"); } }

        public static Icon Overlay4Unregistered { get { return GetIcon("Overlay4Unregistered"); } }
    }
}
