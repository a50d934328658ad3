/*
 * Declares the interface a Shell folder object uses to receive and report its own absolute
 * location as a PIDL.
 */
using System;
using System.Runtime.InteropServices;

namespace PelnoNor
{
    /// <summary>
    /// IShellFolder を実装しているオブジェクトが持つインターフェース
    /// </summary>
    [ComImport, Guid("1AC3D9F0-175C-11d1-95BE-00609797EA4F"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPersistFolder2 : IPersistFolder
    {
        /// <summary>
        /// Base members are redeclared ahead of GetCurFolder because a ComImport interface does not
        /// inherit its base's vtable slots.
        /// </summary>
        [PreserveSig] 
        new int GetClassID(out Guid pClassID);  // IPersist から継承

        [PreserveSig()]
        int Initialize(IntPtr pidl);     // IPersistFolder から継承

        [PreserveSig()]
        int GetCurFolder(out IntPtr ppidl);
    }
}
