/*
 * Declares the Shell folder COM interfaces that let the Shell browse a namespace. Through them it
 * lists items as PIDLs, compares and names them, reads their attributes, and binds to child
 * folders or to UI objects such as context menus and tooltips. IShellFolder2 adds column details
 * and search support for detail views. Every method keeps PreserveSig, so failures come back as
 * HRESULT values, and member order must match the native vtable.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace PelnoNor
{
    /// <summary>
    /// 仮想ドライブフォルダ用のインターフェース
    /// </summary>
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder
    {
        /// <summary>
        /// pchEaten reports how many characters were consumed; pdwAttributes goes in as the
        /// attributes asked for and comes back filled.
        /// </summary>
        [PreserveSig]
        int ParseDisplayName(
            IntPtr hwnd,
            IntPtr pbc,
            [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
            ref uint pchEaten,
            out IntPtr ppidl,
            ref SFGAO pdwAttributes
        );

        [PreserveSig()]
        int EnumObjects(IntPtr hwnd, SHCONTF grfFlags, out IEnumIDList ppenumIDList);

        /// <summary>
        /// pidl is relative to this folder; ppv receives a raw interface pointer of type riid,
        /// which the caller releases.
        /// </summary>
        [PreserveSig()]
        int BindToObject(IntPtr pidl, IntPtr pbc, [In] ref Guid riid, out IntPtr ppv);

        [PreserveSig()]
        int BindToStorage(IntPtr pidl, IntPtr pbc, [In] ref Guid riid, out IntPtr ppv);

        /// <summary>
        /// The HRESULT code field carries the order: its low word, read as signed, is negative,
        /// zero or positive, e.g. 0xFFFF when pidl1 sorts first; lParam's low word picks the
        /// column.
        /// </summary>
        [PreserveSig()]
        int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);

        [PreserveSig()]
        int CreateViewObject(IntPtr hwndOwner, [In] ref Guid riid, out IntPtr ppv);

        /// <summary>
        /// apidl points to an array of cidl PIDL pointers; rgfInOut comes back holding only the
        /// attributes shared by all of them.
        /// </summary>
        [PreserveSig()]
        int GetAttributesOf(
            uint cidl, 
            IntPtr apidl,
            ref SFGAO rgfInOut);

        // 各アイテムに対応するメニューハンドラを作成し、ppvに保管する
        [PreserveSig()]
        int GetUIObjectOf(
            IntPtr hwndOwner,
            uint cidl,
            IntPtr apidl,
            [In] ref Guid riid,
            uint rgfReserved,
            out IntPtr ppv);

        /// <summary>
        /// A string in the STRRET may be COM-allocated and is freed by the caller; uFlags chooses
        /// between the display, editing and parsing forms.
        /// </summary>
        [PreserveSig()]
        int GetDisplayNameOf(IntPtr pidl, SHGDNF uFlags, out STRRET pName);

        [PreserveSig]
        int SetNameOf(
            IntPtr hwnd,
            IntPtr pidl,
            [MarshalAs(UnmanagedType.LPWStr)] string pszName, 
            SHGDNF uFlags, 
            out IntPtr ppidlOut);
    };

    /// <summary>
    /// 仮想ドライブフォルダ用のインターフェース(拡張版)
    /// </summary>
    [ComImport, Guid("93F2F68C-1D1B-11d3-A30E-00C04F79ABD1"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder2 : IShellFolder
    {
        /// <summary>
        /// Inherited members are redeclared with new, in base order, because a ComImport interface
        /// does not carry its base's vtable slots.
        /// </summary>
        [PreserveSig()]
        new int ParseDisplayName(
                IntPtr hwnd,
                IntPtr pbc,
                [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
                ref uint pchEaten,
                out IntPtr ppidl,
                ref SFGAO pdwAttributes);

        [PreserveSig()]
        new int EnumObjects(IntPtr hwnd, SHCONTF grfFlags, out IEnumIDList ppenumIDList);

        [PreserveSig()]
        new int BindToObject(IntPtr pidl, IntPtr pbc, [In] ref Guid riid, out IntPtr ppv);

        [PreserveSig()]
        new int BindToStorage(IntPtr pidl, IntPtr pbc, [In] ref Guid riid, out IntPtr ppv);

        [PreserveSig()]
        new int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);

        [PreserveSig()]
        new int CreateViewObject(IntPtr hwndOwner, [In] ref Guid riid, out IntPtr ppv);

        [PreserveSig()]
        new int GetAttributesOf(uint cidl, IntPtr apidl, ref SFGAO rgfInOut);


        // 各要素のプロパティ画面などのメニュー項目を返す
        [PreserveSig()]
        new int GetUIObjectOf(IntPtr hwndOwner, uint cidl, IntPtr apidl,
            [In] ref Guid riid, uint rgfReserved, out IntPtr ppv);

        [PreserveSig()]
        new int GetDisplayNameOf(IntPtr pidl, SHGDNF uFlags, out STRRET pName);

        [PreserveSig]
        new int SetNameOf(
            IntPtr hwnd,
            IntPtr pidl,
            [MarshalAs(UnmanagedType.LPWStr)] string pszName,
            SHGDNF uFlags,
            out IntPtr ppidlOut);

        [PreserveSig()]
        int GetDefaultSearchGUID(out Guid pguid);

        [PreserveSig()]
        int EnumSearches(out IEnumExtraSearch ppenum);

        /// <summary>
        /// dwRes is reserved; pSort and pDisplay receive the column indices used for default
        /// sorting and display.
        /// </summary>
        [PreserveSig()]
        int GetDefaultColumn(uint dwRes, out uint pSort, out uint pDisplay);

        [PreserveSig()]
        int GetDefaultColumnState(uint iColumn, out SHCOLSTATEF pcsFlags);

        /// <summary>
        /// pscid names the property; pv comes back as a VARIANT converted to object.
        /// </summary>
        [PreserveSig()]
        int GetDetailsEx(IntPtr pidl, ref PROPERTYKEY pscid, out object pv);

        /// <summary>
        /// A zero pidl asks for the column header, and an iColumn past the last column fails, which
        /// ends the caller's column scan.
        /// </summary>
        [PreserveSig()]
        int GetDetailsOf(IntPtr pidl, uint iColumn, out SHELLDETAILS psd);

        /// <summary>
        /// Maps a column index to the PROPERTYKEY that GetDetailsEx accepts.
        /// </summary>
        [PreserveSig()]
        int MapColumnToSCID(uint iColumn, out PROPERTYKEY pscid);
    }
}
