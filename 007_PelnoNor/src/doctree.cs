/*
 * Declares more Shell COM interfaces, along with the Win32 enums, structures and callbacks
 * exchanged with the Shell. They cover owner-drawn menu messages, icon overlays, command
 * invocation, copy-hook results and search definitions. The native side fixes these layouts and
 * values, so field order, sizes and numbers must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace PelnoNor
{
    /// <summary>
    /// IContextMenu の派生型
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F4-0000-0000-C000-000000000046")]
    interface IContextMenu2 : IContextMenu
    {
        /// <summary>
        /// Receives menu messages such as owner-draw requests for the items this handler added.
        /// </summary>
        [PreserveSig]
        int HandleMenuMsg([In] uint uMsg, [In] IntPtr wParam, [In] IntPtr lParam);
    }

    /// <summary>
    /// IContextMenu2 の派生型
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719")]
    interface IContextMenu3: IContextMenu2
    {
        /// <summary>
        /// Works like HandleMenuMsg but also returns a message result through plResult, which
        /// messages such as WM_MENUCHAR need.
        /// </summary>
        [PreserveSig]
        int HandleMenuMsg2([In] uint uMsg, [In] IntPtr wParam, [In] IntPtr lParam, out IntPtr plResult);
    }

    /// <summary>
    /// 仮想フォルダオーバレイアイコン
    /// </summary>
    [ComImport]
    [ComVisible(false)]
    [Guid("0C6C4200-C589-11D0-999A-00C04FD655E1")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellIconOverlayIdentifier
    {
        /// <summary>
        /// Returning S_OK shows the overlay on path; S_FALSE leaves it off.
        /// </summary>
        [PreserveSig]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string path, uint attributes);

        /// <summary>
        /// Writes the icon path into iconFileBuffer, up to iconFileBufferSize characters, and sets
        /// flags from ISIOI to tell which outputs are valid.
        /// </summary>
        [PreserveSig]
        int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out Int32 iconIndex, out uint flags);

        /// <summary>
        /// When several overlays claim one item, the lower value wins, in the range 0 to 100.
        /// </summary>
        [PreserveSig]
        int GetPriority(out Int32 priority);
    };

    public enum FlgType : int
    {
        OFF = 0,
        ON = 1,
        OTHER = 2
    };

    // Explorer 拡張のサポートしているアイコン
    public enum DordetiaMenuIcon
    {
        /// <summary>
        /// Later members count up from here, so ServerCheck is 1 and FileReceive is 14; inserting a
        /// member shifts every value after it.
        /// </summary>
        None = 0,
        ServerCheck,
        ServerCheckAll,
        Auto,
        AutoAll,
        Virtual,
        Trash,
        Search,
        Lock,
        Unlock,
        Version,
        ClientCheck,
        FileStatus,
        FileSend,
        FileReceive
    }


    /// <summary>
    /// The flags combine: 3 means both the path and iconIndex were filled.
    /// </summary>
    public enum ISIOI : uint
    {
        ISIOI_ICONFILE = 0x00000001,    // File is full path
        ISIOI_ICONINDEX = 0x00000002,
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CMINVOKECOMMANDINFO
    {
        /// <summary>
        /// Must hold the structure's byte size so the receiver can tell which layout it was given.
        /// </summary>
        public UInt32 cbSize;
        public CMIC fMask;
        public IntPtr hwnd;
        /// <summary>
        /// An IntPtr because it holds either a string pointer or a command offset in its low word.
        /// </summary>
        public IntPtr verb;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string parameters;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string directory;

        public Int32 nShow;
        public UInt32 dwHotKey;
        public IntPtr hIcon;
    };

    [StructLayout(LayoutKind.Sequential)]
    internal struct HANDLETOMAPPINGS
    {
        public uint uNumberOfMappings;
        public IntPtr lpSHNameMapping;
    };

    /// <summary>
    /// シェル検索拡張の定義構造
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct EXTRASEARCH
    {
        public Guid guidSearch;
        
        /// <summary>
        /// Inline buffers of 80 and 2084 UTF-16 units keep the structure's size constant.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string wszFriendlyName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2084)]
        public string wszUrl;
    };

    public delegate bool AddPropertySheetPageDelegate(IntPtr hPropSheetPage, IntPtr lParam);
    public delegate IntPtr DialogProc(IntPtr hwndDlg, UInt32 uMsg, IntPtr wParam, IntPtr lParam);

    internal enum GCS : uint
    {
        GCS_VERBA = 0,              // canonical verb
        GCS_HELPTEXTA = 1,  // help text (for status bar)
        GCS_VALIDATEA = 2,  // validate command exists
        /// <summary>
        /// Each W value is its A value plus GCS_UNICODE (4), e.g. GCS_HELPTEXTW 5 = 1 + 4.
        /// </summary>
        GCS_VERBW = 4,              // canonical verb (unicode)
        GCS_HELPTEXTW = 5,  // help text (unicode version)
        GCS_VALIDATEW = 6,  // validate command exists (unicode version)
        GCS_VERBICONW = 20, // canonical verb (unicode)
        GCS_UNICODE = GCS_VERBW    // string type is unicode
    }

    [Flags]
    public enum COPYCALLBACK_STATUS : uint
    {
        /// <summary>
        /// Win32 dialog result values returned from CopyCallback.
        /// </summary>
        IDCANCEL = 2,
        IDYES = 6,
        IDNO = 7
    };
}
