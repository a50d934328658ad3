/*
 * Declares the interface through which the Shell asks an item for its tooltip text.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace PelnoNor
{
    /// <summary>
    /// 仮想ドライブのファイルのプロパティウインドウなどに情報を表示するため
    /// </summary>
    [ComImport, Guid("00021500-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IQueryInfo
    {
        /// <summary>
        /// ppwszTip is a COM-allocated string that the caller frees; PreserveSig returns failure as
        /// an HRESULT.
        /// </summary>
        [PreserveSig]
        int GetInfoTip(
            QITIPF dwFlags,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppwszTip
        );

        [PreserveSig]
        int GetInfoFlags(out Int32 pdwFlags);
    }
}
