/*
 * Declares a COM interop interface for a shell shortcut object, with a read-only full name and a
 * read-write target path, each marshalled as a BSTR string.
 */
namespace IWshRuntimeLibrary {
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// FullName is the default member; TypeIdentifier with this GUID lets the embedded type match
    /// the COM interface.
    /// </summary>
    [System.Reflection.DefaultMemberAttribute("FullName")]
    [TypeIdentifierAttribute()]
    [GuidAttribute("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [ComImport()]
    public interface IWshShortcut {
        
        [DispId(0)]
        string FullName {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            get;
        }
        
        [DispId(1005)]
        string TargetPath {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            get;
            // The setter marshals the new path in as a BSTR.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In()]
            set;
        }
    }
}
