/*
 * Declares the Shell context-menu COM interface for adding, running and describing menu items;
 * members stay in native vtable order.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelnoNor
{
    /// <summary>
    /// Shellの提供するメニュー拡張用のインターフェース
    /// </summary>
    [ComImport, Guid("000214e4-0000-0000-c000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu
    {
        /// <summary>
        /// On success the HRESULT code field holds how many command IDs were used, e.g. 3 for
        /// idCmdFirst to idCmdFirst+2.
        /// </summary>
        [PreserveSig]
        int QueryContextMenu(IntPtr hMenu,              // 呼出し側メニューハンドル
            uint iMenu,                                 // 呼出し側ポジション              
            uint idCmdFirst, uint idCmdLast, uint uFlags);

        void InvokeCommand(IntPtr pici);

        /// <summary>
        /// Without PreserveSig a failing HRESULT surfaces as an exception; pszName takes at most
        /// cchMax characters.
        /// </summary>
        void GetCommandString(
            nuint idCmd, 
            uint uFlags,
            IntPtr pReserved, 
            StringBuilder pszName, 
            uint cchMax
        );
    };
}
