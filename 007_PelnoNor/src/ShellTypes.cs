using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace PelnoNor
{
    /// <summary>シェル項目の属性 (SFGAO_*)</summary>
    [Flags]
    public enum SFGAO : uint
    {
        SFGAO_FOLDER = 0x20000000,
        SFGAO_HASSUBFOLDER = 0x80000000,
    }

    /// <summary>EnumObjects で列挙する項目の種類 (SHCONTF_*)</summary>
    [Flags]
    public enum SHCONTF : uint
    {
    }

    /// <summary>GetDisplayNameOf / SetNameOf の名前の種類 (SHGDN_*)</summary>
    [Flags]
    public enum SHGDNF : uint
    {
    }

    /// <summary>GetInfoTip のフラグ (QITIPF_*)</summary>
    [Flags]
    public enum QITIPF : uint
    {
    }

    /// <summary>CMINVOKECOMMANDINFO の fMask (CMIC_MASK_*)</summary>
    [Flags]
    public enum CMIC : uint
    {
    }

    /// <summary>列の既定の状態 (SHCOLSTATE_*)</summary>
    [Flags]
    public enum SHCOLSTATEF : uint
    {
        SHCOLSTATE_DEFAULT = 0x0,
        SHCOLSTATE_TYPE_STR = 0x1,
        SHCOLSTATE_ONBYDEFAULT = 0x10,
    }

    /// <summary>シェルが返す文字列 (STRRET)</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct STRRET
    {
        private const uint STRRET_WSTR = 0;

        public uint uType;
        public STRRETUnion data;

        /// <summary>CoTaskMem に確保した Unicode 文字列の STRRET を作る (解放は受け取った側)</summary>
        public static STRRET CreateUnicode(string s)
        {
            STRRET ret = new STRRET();
            ret.uType = STRRET_WSTR;
            ret.data.pOleStr = Marshal.StringToCoTaskMemUni(s);
            return ret;
        }

        /// <summary>pOleStr / uOffset / cStr[260] の共用部</summary>
        [StructLayout(LayoutKind.Explicit, Size = 260)]
        public struct STRRETUnion
        {
            [FieldOffset(0)]
            public IntPtr pOleStr;
        }
    }

    /// <summary>列の詳細 (SHELLDETAILS)</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SHELLDETAILS
    {
        public int fmt;
        public int cxChar;
        public STRRET str;
    }

    /// <summary>プロパティのキー (PROPERTYKEY)</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROPERTYKEY
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>ITEMIDLIST の列挙子 (本拡張は列挙子を返さない)</summary>
    [ComImport, Guid("000214F2-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumIDList
    {
    }

    /// <summary>検索の列挙子 (本拡張は列挙子を返さない)</summary>
    [ComImport, Guid("0E700BE1-9DB6-11D1-A1CE-00C04FD75D13"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumExtraSearch
    {
    }

    /// <summary>
    /// フォルダの初期化 (IPersist の GetClassID を含む)
    /// </summary>
    [ComImport, Guid("000214EA-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPersistFolder
    {
        [PreserveSig]
        int GetClassID(out Guid pClassID);

        [PreserveSig]
        int Initialize(IntPtr pidl);
    }

    /// <summary>
    /// シェル拡張の初期化 (選択項目のデータオブジェクトを受け取る)
    /// </summary>
    [ComImport, Guid("000214E8-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellExtInit
    {
        void Initialize(IntPtr pidlFolder, [MarshalAs(UnmanagedType.Interface)] IDataObject pDataObj, IntPtr hKeyProgID);
    }

    /// <summary>MENUITEMINFO の fMask (MIIM_*)</summary>
    [Flags]
    public enum MIIM : uint
    {
        MIIM_STATE = 0x1,
        MIIM_ID = 0x2,
        MIIM_STRING = 0x40,
        MIIM_BITMAP = 0x80,
        MIIM_FTYPE = 0x100,
    }

    /// <summary>メニュー項目の種類 (MFT_*)</summary>
    public enum MFT : uint
    {
        MFT_STRING = 0x0,
        MFT_SEPARATOR = 0x800,
    }

    /// <summary>メニュー項目の状態 (MFS_*)</summary>
    public enum MFS : uint
    {
        MFS_ENABLED = 0x0,
        MFS_DISABLED = 0x3,
    }

    /// <summary>メニュー項目 (MENUITEMINFOW)</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MENUITEMINFO
    {
        public uint cbSize;
        public MIIM fMask;
        public MFT fType;
        public MFS fState;
        public uint wID;
        public IntPtr hSubMenu;
        public IntPtr hbmpChecked;
        public IntPtr hbmpUnchecked;
        public IntPtr dwItemData;
        public string dwTypeData;
        public uint cch;
        public IntPtr hbmpItem;
    }

    /// <summary>オーバーレイの種類 (アイコンの番号と同じ順)</summary>
    public enum eName
    {
        VIRTUAL,
        AUTO,
        PROCESSING,
        UNREGISTERED,
    }

    /// <summary>HRESULT の定数</summary>
    public static class ConstValues
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
    }

    /// <summary>CopyCallback の戻り値 (COPYCALLBACK_STATUS と同じ値)</summary>
    public static class ERROR_CONST
    {
        public const uint IDYES = (uint)COPYCALLBACK_STATUS.IDYES;
        public const uint IDNO = (uint)COPYCALLBACK_STATUS.IDNO;
    }

    /// <summary>winerror.h のマクロ</summary>
    public static class WinError
    {
        /// <summary>MAKE_HRESULT(sev, fac, code)</summary>
        public static int MAKE_HRESULT(uint sev, uint fac, uint code)
        {
            return unchecked((int)((sev << 31) | (fac << 16) | code));
        }
    }

    /// <summary>Win32 API</summary>
    internal static class NativeMethods
    {
        public const int WM_COPYDATA = 0x004A;

        [DllImport("shell32.dll", EntryPoint = "ILClone")]
        private static extern IntPtr ShellILClone(IntPtr pidl);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref DordetiaCommon.COPYDATASTRUCT lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InsertMenuItem(IntPtr hMenu, uint uItem, [MarshalAs(UnmanagedType.Bool)] bool fByPosition, ref MENUITEMINFO lpmii);

        /// <summary>ITEMIDLIST を複製する (解放は呼出し側)</summary>
        public static IntPtr ILClone(IntPtr pidl)
        {
            try
            {
                return ShellILClone(pidl);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // shell32 の無い環境 (Mono): SHITEMID (cb の 2 バイト + データ) を cb = 0 の終端まで写す
                if (pidl == IntPtr.Zero) return IntPtr.Zero;
                int size = 0;
                for (ushort cb; (cb = (ushort)Marshal.ReadInt16(pidl, size)) != 0; size += cb) { }
                byte[] bytes = new byte[size + 2];
                Marshal.Copy(pidl, bytes, 0, bytes.Length);
                IntPtr copy = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, copy, bytes.Length);
                return copy;
            }
        }
    }

    /// <summary>シェル拡張の中で共有する状態</summary>
    public sealed class Static
    {
        /// <summary>唯一のインスタンス</summary>
        public static Static Instance { get; } = new Static();

        /// <summary>ダウンロード中のファイル (ダイアログの重複防止)</summary>
        public System.Collections.Generic.List<string> DownloadingFiles { get; } = new System.Collections.Generic.List<string>();

        private Static()
        {
        }
    }
}
