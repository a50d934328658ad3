/*
 * Declares the Shell copy-hook COM interface through which managed code can approve or veto a file
 * operation before the Shell performs it.
 */
using System;
using System.Runtime.InteropServices;

namespace PelnoNor
{
    /// <summary>
    /// ファイルコピーなどの操作に割り込むためのインターフェース
    /// </summary>
    [ComImport, 
    Guid("000214FC-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICopyHook
    {
        /// <summary>
        /// The result is a dialog value: IDYES lets the operation go on, IDNO skips this item, and
        /// IDCANCEL stops the whole operation.
        /// </summary>
        [PreserveSig]
        UInt32 CopyCallback(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.U4)] UInt32 wFunc,
            [MarshalAs(UnmanagedType.U4)] UInt32 wFlags,
            [MarshalAs(UnmanagedType.LPWStr)] string pszSrcFile,
            [MarshalAs(UnmanagedType.U4)] UInt32 dwSrcAttribs,
            [MarshalAs(UnmanagedType.LPWStr)] string pszDestFile,
            [MarshalAs(UnmanagedType.U4)] UInt32 dwDestAttribs);
        }
    }
